/*
 * Checks the UI elements built from game state. The access-server screen is checked for its text
 * and effort-readout classes. WorkshopTooltip is checked against inventory and research, and
 * UpgradeStatusElement for its item and active class. The test also checks fluid prototypes and
 * FixedPointPlacementTargetProvider. states turns each child of the effort stack into one letter,
 * and cauldron sets the inventory before it creates and updates a tooltip.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;
using static Scene;
using static FluidPrototypeId;
using static ResearchId;
using Item = InventoryItemPrototypeId;

public class ScreenTests
{
	static VisualElement screen => accessServerScreen;

	// The cap, applied and minimum effort readouts: h highlighted, w warning.
	static string states() => string.Concat(screen.Q(className: "substrate-effort-stack").Children()
		.Select(e => has(e, "stat-readout-warning") ? 'w' : has(e, "stat-readout-highlighted") ? 'h' : '-'));

	static bool has(VisualElement e, string c) => e.ClassListContains(c);

	// A Cauldron tooltip with its Heat Coil upgrade, updated as a workshop does.
	static WorkshopTooltip cauldron(int coils, int scrap = 25, bool hide = false, ResearchId research = Alchemy)
	{
		// The counts are set before Update so the tooltip reads the new inventory.
		world.data.inventory.setCount(Item.Scrap, scrap);
		world.data.inventory.setCount(Item.HeatCoil, coils);
		WorkshopTooltip t = WorkshopTooltip.Create(PropPrototypeId.Cauldron, hideDetailsWhenLocked: hide, upgradeMask: 1);
		t.Update(PropPrototypeId.Cauldron, research);
		return t;
	}

	[Fact]
	public void TheAccessServerScreenShowsTheLevelEffortsProgressAndTimeLeft()
	{
		load();
		UnityHost.Frame();
		Assert.Equal("access.status | Hub — Level 0 → 1 | Access level increasing | 25% | Effort Cap | 30 | Effort Applied | 20 | Minimum Effort | 10 | Time until next level | 0:23", text(screen));
		// At level 0, applied effort lies between the minimum and the cap, so only applied is
		// highlighted.
		Assert.Equal("-h-", states());
	}

	[Fact]
	public unsafe void ItHaltsBelowTheMinimumHighlightsTheCapAboveItCompletesAtLevel7AndHidesWithoutItsProp()
	{
		load();
		// Level 2 raises the minimum to 30, above the 20 applied. That halts the process, fades
		// the banner and marks applied as a warning.
		world.data.sectorAccessLevels[0] = 2;
		frames(0.6f);
		Assert.Equal("access.status | Hub — Level 2 → 3 | Insufficient effort to continue process | 6% | Effort Cap | 70 | Effort Applied | 20 | Minimum Effort | 30 | Time until next level | HALTED", text(screen));
		Label banner = screen.Q<Label>(className: "substrate-banner");
		Assert.True(has(banner, "halted") && banner.style.opacity.value < 0.5f);
		Assert.Equal("-w-", states());

		// Piping and satisfying the server's fourth node raises applied to 100. That is past the
		// cap of 70, so the cap is highlighted instead and the halt ends.
		world.connect(point(server, 3, 0), point(emptyPad, 0, 0));
		node(server, 3)->satisfied = true;
		UnityHost.Frame();
		Assert.False(has(banner, "halted"));
		Assert.Equal("h--", states());
		Assert.EndsWith("| 100 | Minimum Effort | 30 | Time until next level | 0:33", text(screen));

		// At level 7 only the completion line remains. With the server destroyed, the screen is
		// empty.
		world.data.sectorAccessLevels[0] = 7;
		UnityHost.Frame();
		Assert.Equal("access.status | Hub — Level 7 / 7 | SECTOR FULLY UNLOCKED", text(screen));
		world.destroyProp(server);
		UnityHost.Frame();
		Assert.Equal("", text(screen));
	}

	[Fact]
	public void TheWorkshopTooltipListsTheCraftItsCostsAgainstTheInventoryAndItsFluids()
	{
		load();
		WorkshopTooltip t = cauldron(0);
		// While Alchemy is locked, the tooltip names the research and is marked as locked.
		Assert.Equal("Cauldron | Requires research: Alchemy | Boils Sludge and Gel into Matter. | 20x Scrap | Have 25 | 1x Heat Coil | 0/1 | 1x  | Sludge |  (Input) | 1x  | Gel |  (Input) | 1x  | Matter |  (Output)", text(t));
		Assert.True(has(t, "workshop-locked"));
		world.data.researchData.setUnlocked(Alchemy, true);
		t.Update(PropPrototypeId.Cauldron, Alchemy);
		// Once unlocked, the first unmet cost is named. Each cost row is classed as met or unmet
		// against the inventory.
		Assert.StartsWith("Cauldron | Need 1 Heat Coil (have 0) | Boils", text(t));
		Assert.Equal("1x Heat Coil | 0/1", text(t.Q(className: "item-need-unmet")));
		Assert.Equal("20x Scrap | Have 25", text(t.Q(className: "item-need-met")));
	}

	[Fact]
	public void TheFirstUnmetCostIsNamedAffordableOrBuiltIsSaidAndLockedDetailsCanHide()
	{
		load();
		// With hide set, a locked tooltip shows only the name and the research needed.
		Assert.Equal("Cauldron | Requires research: Biology", text(cauldron(0, hide: true, research: Biology)));
		world.data.researchData.setUnlocked(Alchemy, true);
		// With 5 Scrap, the Scrap cost is the first unmet one, so it is named rather than the Heat
		// Coil.
		Assert.Equal("Need 20 Scrap (have 5)", cauldron(0, 5).Q<Label>("workshop-error").text);
		WorkshopTooltip t = cauldron(1);
		// One coil and 25 Scrap meet every cost, so the tooltip is marked affordable and shows no
		// error line.
		Assert.True(has(t, "workshop-affordable") && text(t).StartsWith("Cauldron | Boils"));
		t.Update(PropPrototypeId.Cauldron, Alchemy, alreadyBuilt: true);
		Assert.StartsWith("Cauldron | Already Built | Boils", text(t));

		ConnectionPointPrototype point(FluidPrototypeId fluid, ConnectionPointType type = ConnectionPointType.Input) => new() { connectionType = type, staticItemType = fluid };
		// The None point and the hidden outer point are left out, and the two Spark inputs merge
		// into a single 2x line.
		t = WorkshopTooltip.Create(PropPrototypeId.TeleportPad, new() { point(Spark), point(None), point(Gel, ConnectionPointType.HiddenIntermediateOuter), point(Spark) });
		Assert.EndsWith("10x Alloy | 2x  | Spark |  (Input)", text(t));
	}

	[Fact]
	public void TheUpgradeStatusShowsItsItemUnlessNoneAndSwapsTheActiveClass()
	{
		load();
		PropUpgradePrototype upgrade = PropPrototypes.instance[PropPrototypeId.Cauldron].upgrades[0];
		UpgradeStatusElement u = new UpgradeStatusElement { upgradeName = upgrade.name, upgradeDesc = upgrade.description };
		u.SetItem(upgrade.itemId);
		u.SetActive(false);
		Assert.Equal("Heat Coil | Heat Coil | Opens the Flux input.", text(u));
		Assert.Equal(Item.HeatCoil, u.Q<IconElement>().item);
		Assert.True(has(u, "upgrade-inactive") && !has(u, "upgrade-active"));
		u.SetActive(true);
		Assert.True(has(u, "upgrade-active") && !has(u, "upgrade-inactive"));
		// Setting NONE hides the icon and drops the item's name from the text.
		u.SetItem(Item.NONE);
		Assert.Equal("Heat Coil | Opens the Flux input.", text(u));
		Assert.Equal(DisplayStyle.None, u.Q<IconElement>().style.display);
	}

	[Fact]
	public void EveryFluidIdHasItsPrototypeColourAndSprite()
	{
		load();
		// Each fluid id maps to the prototype carrying that id, with a sprite named after it in
		// lower case.
		foreach (FluidPrototypeId id in Enum.GetValues<FluidPrototypeId>())
			Assert.Equal((id, "icon-" + id.ToString().ToLower()), (FluidPrototypes.instance[id].id, FluidPrototypes.instance[id].sprite.name));
		Assert.Equal(new Vector3(0.153f, 0.831f, 0.737f), (Vector3)FluidPrototypes.instance[Spark].color);
	}

	[Fact]
	public void AFixedPointProviderPlacesAtItsPointWithAZeroNormal()
	{
		UnityHost.Reset();
		GameObject bench = new GameObject("Bench");
		Transform point = new GameObject("Point").transform;
		point.SetParent(bench.transform);
		point.localPosition = Vector3.up;
		bench.transform.position = new Vector3(5, 0, 5);
		bench.AddComponent<FixedPointPlacementTargetProvider>().placementPoint = point;
		PlacementTargetProvider provider = bench.GetComponent<PlacementTargetProvider>();
		// The provider returns its point's world position, (5, 0, 5) + up, whatever position is
		// asked about. It returns a zero normal.
		Assert.Equal((new Vector3(5, 1, 5), Vector3.zero), (provider.GetPlacementPosition(Vector3.one), provider.GetPlacementNormal(Vector3.up)));
	}
}
