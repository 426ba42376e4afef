/*
 * Checks pipe-vision selection end to end: each test calls enter(), aims and clicks through
 * Scene's see and Input, runs frames, then reads the render pass's selected prop or pipe, colours
 * looked up by kind, and HUD text. The pass and summary accessors are re-read on every use, so
 * assertions always see the state after the latest frame. The last test calls PipeVisionSelection
 * directly after load(), with no HUD involved, to check which props and pipes a selection walks.
 */
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;
using static PipeVisionTests;
using static Scene;

public unsafe class SelectionTests
{
	/// <summary>
	/// Expression-bodied, so the current pipe-vision render pass is fetched at each access rather
	/// than kept from an earlier scene.
	/// </summary>
	static PipeVisionRenderPass pass => pipeVision.renderPass;
	static string summary => text(hud.Q("selection-summary"));

	// Looks at a thing (1 pipe, 2 prop, 3 point, 4 player), clicks the button and lets the HUD follow.
	static void click(uint type, SlabRef r, int button = 0, float depth = 20)
	{
		see(type, r, depth);
		Input.Click(button);
		UnityHost.Frame();
		UnityHost.Frame();
	}

	/// <summary>
	/// Takes entry 2 of what find returns for that point and drops its low 8 bits, so it compares
	/// against 24-bit hex values.
	/// </summary>
	static uint colour(string kind, ConnectionPointHandle end) => find(kind, end.real)[2] >> 8;

	/// <summary>
	/// Same as colour, but reads entry 3 for a prop.
	/// </summary>
	static uint line(string kind, PropHandle prop) => find(kind, prop.real)[3] >> 8;

	[Fact]
	public void LeftClickSelectsTheConnectedNetworkAndDimsTheRest()
	{
		enter();
		click(2, consolidator.real);
		Assert.Equal(consolidator, pass.selectedProp);
		Assert.Equal((0x00FFFFu, 0x282828u), (line("prop", splitter), line("prop", pad))); // upstream bright, the rest grey
		ConnectionPointHandle data = point(server, 1, 0);
		Assert.Equal((0xD3F800u, 0x202020u, 0x202020u), (colour("pipe", point(cauldron, 0, 2)), colour("pipe", data), colour("point", data)));
		// Clicking a connection point (type 3) selects the prop that owns it.
		click(3, point(splitter, 0, 1).real);
		Assert.Equal(splitter, pass.selectedProp);
		// Clicking a player (type 4) leaves the current selection unchanged.
		click(4, new SlabRef { v = 1 });
		Assert.Equal(splitter, pass.selectedProp);
		ConnectionPair pipe = new ConnectionPair(world, point(splitter, 0, 0), point(sphere, 0, 1));
		// Clicking a pipe clears the prop selection and selects the pipe, and the pad stays
		// dimmed.
		click(1, pipe.a.real);
		Assert.Equal((PropHandle.Null, pipe), (pass.selectedProp, pass.selectedPipe));
		Assert.Equal(0x282828u, line("prop", pad));
		// Clicking nothing clears both, and the pad goes back to 0x00FFFF, so nothing is dimmed
		// without a selection.
		click(0, default);
		Assert.Equal((PropHandle.Null, ConnectionPair.Null), (pass.selectedProp, pass.selectedPipe));
		Assert.Equal(0x00FFFFu, line("prop", pad));
		// With shift held and nothing selected, the "top" entries are pad, emptyPad and cryopod;
		// pad and cryopod show 0x00FFFF while the splitter is dimmed.
		Input.Hold(KeyCode.LeftShift);
		UnityHost.Frame();
		Assert.Equal(ids(pad, emptyPad, cryopod), ids("top"));
		Assert.Equal((0x00FFFFu, 0x00FFFFu, 0x282828u), (line("top", pad), line("top", cryopod), line("prop", splitter)));
	}

	[Fact]
	public void TheSummaryListsPipeLengthAndPropsUntilTheSelectionEnds()
	{
		enter();
		click(2, cauldron.real);
		// The first line is the pipe length, then one line per prop kind with its count.
		Assert.Equal("14.9m of pipe\n1 Cauldron\n1 Big Pipe Splitter\n1 Consolidator", summary);
		click(0, default);
		Assert.Equal("", summary);
		click(2, cauldron.real);
		// Pressing Alpha1 also ends the selection, so the summary empties.
		Input.Press(KeyCode.Alpha1);
		UnityHost.Frame();
		Assert.Equal("", summary);
	}

	[Fact]
	public void TheSummaryPutsTheMostFirstLeavesOutSpectatorsAndRefreshesEachSecond()
	{
		enter();
		click(2, cauldron.real);
		PropHandle second = world.createProp(PropPrototypeId.Consolidator, new Vector3(-5, 0, 30), Vector3.zero);
		PropHandle spectator = world.createProp(PropPrototypeId.Consolidator, new Vector3(5, 0, 20), Vector3.zero, Constants.SPECTATOR_PLAYER_INDEX);
		world.connect(point(splitter, 0, 2), point(second, 0, 0));
		world.connect(point(splitter, 0, 3), point(spectator, 0, 0));
		// Two props are connected after the selection was made; after this single frame the
		// summary still shows the old length.
		UnityHost.Frame();
		Assert.StartsWith("14.9m of pipe", summary);
		frames(1);
		// After frames(1) the summary is rebuilt: the spectator-owned consolidator is left out, so
		// the count is 2, not 3, and the largest count comes first.
		Assert.Equal("28.5m of pipe\n2 Consolidator\n1 Cauldron\n1 Big Pipe Splitter", summary);
		click(2, second.real);
		// Selecting the second consolidator keeps only its upstream, so only one consolidator is
		// counted.
		Assert.Equal("15.6m of pipe\n1 Cauldron\n1 Big Pipe Splitter\n1 Consolidator", summary);
	}

	[Fact]
	public void TheTeleportPromptSaysWhyAndShiftClickWakesThePlayerAtTheReadyPad()
	{
		enter();
		VisualElement view = hud.Q("pipe-view");
		Assert.Equal("Teleport | Aim at a teleport pad or cryopod", text(view));
		// An empty pad is not ready, and the prompt says why.
		see(2, emptyPad.real, 30);
		Assert.Equal("Teleport | Missing fluid input", text(view));
		// Shift-clicking a pad that is not ready leaves the spawn point unset.
		Input.Hold(KeyCode.LeftShift);
		Input.Click(0);
		frames(1);
		Assert.Equal(PropHandle.Null, world.data.players.get(0).spawnPoint);
		see(2, pad.real, 30);
		Assert.Equal("Teleport", text(view));
		Assert.False(view.Q("teleport-prompt").ClassListContains("disabled"));
		Input.Click(0);
		// After 1.5 seconds of frames the spawn point is the pad, pipe vision is off, the HUD asks
		// the player to wake, and the player stands at the pad.
		frames(1.5f);
		Assert.Equal(pad, world.data.players.get(0).spawnPoint);
		Assert.False(pipeVision.enabled);
		Assert.Equal("Press E to wake up", text(hud));
		near(new Vector3(0, 0.25f, 40), player.transform.position);
	}

	[Fact]
	public void ACryopodIsAlwaysReadyAndTakesThePlayerBeforeItsDoor()
	{
		enter();
		see(3, point(pad, 0, 0).real);
		Assert.Equal("Teleport", text(hud.Q("pipe-view"))); // a pad's point stands for the pad
		Input.Hold(KeyCode.LeftShift);
		click(2, cryopod.real, 0, 30);
		frames(1.5f);
		Assert.Equal(cryopod, world.data.players.get(0).spawnPoint);
		// The player lands at (11.5, 0, 40).
		near(new Vector3(11.5f, 0, 40), player.transform.position);
	}

	[Fact]
	public void RightClickZoomsToTenMetresShortOfTheLookedAtThing()
	{
		enter();
		Vector3 at = player.transform.position;
		// Right-clicking at depth 9 or at nothing leaves the player where they were.
		click(2, cauldron.real, 1, 9);
		click(0, default, 1);
		near(at, player.transform.position);
		see(2, cauldron.real, 30);
		Vector3 target = pass.lookingAtWorldPos;
		Input.Click(1);
		frames(1);
		// At depth 30 the camera ends 10 m from the looked-at point, within 0.01.
		Assert.Equal(10, Vector3.Distance(player.characterCamera.transform.position, target), 0.01f);
	}

	[Fact]
	public void TheSelectionFollowsTheFlowThroughPipeSpheresAndDropsStaleHandles()
	{
		load();
		PipeVisionSelection selection = new PipeVisionSelection();
		PropHandle[] line = { cauldron, sphere, splitter, consolidator };
		// Starting from any of the three pipes on the line gives the same four props and three
		// pipes.
		foreach (ConnectionPointHandle end in new[] { point(cauldron, 0, 2), point(splitter, 0, 0), point(consolidator, 1, 0) })
		{
			selection.computeFromPipe(world, new ConnectionPair(world, end, end.p->connectedTo));
			Assert.True(selection.props.SetEquals(line));
			Assert.Equal(3, selection.pipes.Count);
		}
		PropHandle sibling = world.createProp(PropPrototypeId.Consolidator, new Vector3(-5, 0, 30), Vector3.zero);
		world.connect(point(splitter, 0, 2), point(sibling, 0, 0));
		selection.computeFromProp(world, consolidator);
		Assert.True(selection.props.SetEquals(line)); // upstream only: not the splitter's other output
		selection.computeFromProp(world, splitter);
		Assert.Contains(sibling, selection.props);
		world.destroyProp(sibling);
		// A destroyed prop's stale handle yields an empty selection rather than old results.
		selection.computeFromProp(world, sibling);
		Assert.Empty(selection.props);
		Assert.Empty(selection.pipes);
	}
}
