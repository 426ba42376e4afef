/*
 * Drives pipe-vision mode through the shared Scene helpers. enter wakes the player, sets the
 * PipeVision research and presses Alpha2. The tests then check three things: the instances the
 * render pass drew, what it reports as looked at, and what the HUD shows. drawn reads back every
 * GPU command whose material holds a _PerInstanceData buffer, and slices each instance's last four
 * uints as its id. find and ids match those ids against world handles. see plants a thing under
 * the crosshair before the mode's readback is checked.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;
using static Scene;

public unsafe class PipeVisionTests
{
	static PipeVisionRenderPass pass => pipeVision.renderPass;

	// Wakes up, then presses Alpha2 (with the research unless told not) and runs the given seconds.
	internal static void enter(float seconds = 12, bool research = true)
	{
		load();
		// The E press starts the wake-up. The 1.5 s that follow let it finish, so the player can
		// take input before Alpha2 is pressed.
		Input.Press(KeyCode.E);
		frames(1.5f);
		// Set before Alpha2 is pressed, because Alpha2 leaves the mode off without the research,
		// as the first test shows.
		world.data.researchData.setUnlocked(ResearchId.PipeVision, research);
		Input.Press(KeyCode.Alpha2);
		// The default 12 s outlasts the reveal: by then revealDepth has fallen back to NoReveal.
		frames(seconds);
	}

	// Each instance drawn last frame, as pipe, point, prop, top (on-top prop) or player, with its closing id:
	// x, y the handle; z the fill, pipe or point colour << 8; w the prop's line colour << 8.
	internal static List<(string kind, uint[] id)> drawn()
	{
		var all = new List<(string, uint[])>();
		// Only commands whose material carries the per-instance buffer are instanced draws. The ?.
		// also skips commands that have no material.
		foreach (GPUCommand c in GPU.commands.Where(c => c.material?.GetBuffer("_PerInstanceData") != null))
		{
			GraphicsBuffer b = c.material.GetBuffer("_PerInstanceData");
			// count × stride is in bytes, so dividing by 4 gives the number of uints to read back.
			uint[] data = new uint[b.count * b.stride / 4];
			b.GetData(data);
			// The kind comes from the material name's suffix first. Otherwise an _ObjectType of 4
			// means a player, and a pass name containing OnTop means an on-top prop.
			string kind = c.material.name.EndsWith("Lines") ? "pipe" : c.material.name.EndsWith("Spheres") ? "point"
				: c.material.GetFloat("_ObjectType") == 4 ? "player" : c.pass.Contains("OnTop") ? "top" : "prop";
			// Instance i (counting from 1) ends at i·stride/4, and its id is the four uints before
			// that end. With a 32-byte stride, each instance is 8 uints and instance 1's id is
			// data[4..8].
			for (int i = 1; i <= c.count; i++) all.Add((kind, data[(i * b.stride / 4 - 4)..(i * b.stride / 4)]));
		}
		return all;
	}

	/// <summary>
	/// Matches both halves of the handle, so a stale generation does not match. When nothing
	/// matches, the default tuple's id is null, which the tests use as "not drawn".
	/// </summary>
	internal static uint[] find(string kind, SlabRef r) => drawn().FirstOrDefault(d => d.kind == kind && d.id[0] == r.v && d.id[1] == r._playerIndexAndGeneration).id;

	/// <summary>
	/// Sorted so it can be compared element by element with ids(props), which sorts the same way.
	/// </summary>
	internal static uint[] ids(string kind) => drawn().Where(d => d.kind == kind).Select(d => d.id[0]).Order().ToArray();

	internal static uint[] ids(params PropHandle[] props) => props.Select(p => (uint)p.real.v).Order().ToArray();

	/// <summary>
	/// Packs the prototype colour as 0xRRGGBB, the layout the drawn colours have after &gt;&gt; 8.
	/// A colour of (1, 0, 0) gives 0xFF0000.
	/// </summary>
	static uint rgb(FluidPrototypeId id) { Vector3 c = FluidPrototypes.instance[id].color; Color32 k = new Color(c.x, c.y, c.z, 1); return (uint)(k.r << 16 | k.g << 8 | k.b); }

	internal static void near(Vector3 expected, Vector3 actual, float within = 0.05f) => Assert.True(Vector3.Distance(expected, actual) < within, $"{actual} is not {expected}");

	// Puts a thing (type 1 pipe, 2 prop, 3 point, 4 player) under the crosshair; the mode sees it a frame later.
	internal static void see(uint type, SlabRef r, float depth = 20)
	{
		lookAt(type, (uint)r.v, r._playerIndexAndGeneration, depth);
		UnityHost.Frame();
		UnityHost.Frame();
	}

	[Fact]
	public void Alpha2EntersPipeVisionOnlyWithTheResearchAndAlpha1RestoresTheView()
	{
		// With the research off, one second after Alpha2 the mode is still off.
		enter(1, false);
		Assert.False(pipeVision.enabled);
		// The HUD is given a known skin and the escape menu's is cleared, so the test can see the
		// mode swap both to HornetGreen and then restore them.
		UiSkins.SetSkin(UiSurface.Hud, new UiSkin("Plain", ""));
		UiSkins.ResetSkin(UiSurface.EscapeMenu);
		Vector3 start = player.transform.position;
		world.data.researchData.setUnlocked(ResearchId.PipeVision, true);
		Input.Press(KeyCode.Alpha2);
		// Entering is a transition. At 0.1 s the eyes are part-closed and the mode not yet on; by
		// 0.25 s it is on and the eyes are open.
		frames(0.1f);
		Assert.InRange(PiperMain.p.game.screenEffects.eyeCloseIntensity, 0.3f, 0.7f);
		Assert.False(pipeVision.enabled);
		frames(0.15f);
		Assert.True(pipeVision.enabled);
		Assert.Equal(0, PiperMain.p.game.screenEffects.eyeCloseIntensity);
		Assert.Equal("HornetGreen", UiSkins.Chosen(UiSurface.Hud).name);
		Assert.Equal("HornetGreen", UiSkins.Chosen(UiSurface.EscapeMenu).name);
		Assert.Equal("Hub | Teleport | Aim at a teleport pad or cryopod", text(hud));
		Assert.InRange(pass.revealDepth, 0.1f, 10);
		frames(12);
		Assert.Equal(PipeVisionRenderPass.NoReveal, pass.revealDepth);
		near(start + new Vector3(0, 6.3f, -5), player.transform.position); // 8 m up, 5 m behind, less the eye height
		Assert.Equal(122.6f, player.viewAngles.y, 0.1f); // looking down at 3 m over the head
		Assert.True(player.noclip);
		// Alpha1 undoes the mode within one frame: position, view angles, noclip, the HUD skin and
		// its classes. The escape menu returns to having no skin.
		Input.Press(KeyCode.Alpha1);
		UnityHost.Frame();
		Assert.False(pipeVision.enabled);
		near(start, player.transform.position);
		Assert.Equal(new Vector2(0, 90), player.viewAngles);
		Assert.False(player.noclip);
		Assert.Equal("Plain", UiSkins.Chosen(UiSurface.Hud).name);
		Assert.True(hud.ClassListContains("skin-plain") && !hud.ClassListContains("skin-hornetgreen"));
		Assert.Null(UiSkins.Chosen(UiSurface.EscapeMenu));
		Assert.Equal(DisplayStyle.None, hud.Q("pipe-view").style.display.value);
	}

	[Fact]
	public void EachFrameDrawsEveryPipePropPointAndOnlinePlayer()
	{
		enter();
		Assert.Equal(4, drawn().Count(d => d.kind == "pipe")); // cauldron-sphere-splitter-consolidator, and the server's data line
		Assert.Equal(ids(pad, emptyPad, cryopod, cauldron, splitter, consolidator, server), ids("prop"));
		Assert.Equal(16, drawn().Count(d => d.kind == "point")); // the drawn props' points but the Cauldron's Flux input
		Assert.Equal(new uint[] { 0, 1 }, ids("player"));
		// Taking that peer offline leaves only player 0 drawn on the next frame.
		PiperMain.p.game.networkManager.setOnline(new NetUid(2), false);
		UnityHost.Frame();
		Assert.Equal(new uint[] { 0 }, ids("player"));
	}

	[Fact]
	public void PropsShowTheirStateAndPointsTheirFluid()
	{
		enter();
		uint[] full = find("prop", cauldron.real), split = find("prop", splitter.real), empty = find("prop", emptyPad.real);
		Assert.Equal((0x6E4E00u, 0xFFC828u), (full[2] >> 8, full[3] >> 8)); // output full: amber-brown fill, amber line
		Assert.Equal((0u, 0x00FFFFu), (split[2] >> 8, split[3] >> 8));
		Assert.True(empty[2] >> 8 > 0x4C0000 && (empty[2] >> 8 & 0xFFFF) == 0, "unsatisfied: red fill");
		// A non-zero stored output moves the Cauldron from the full state to the ready state,
		// which drops its fill colour.
		world.tryGet(cauldron)->storedOutput = 5;
		UnityHost.Frame();
		uint[] ready = find("prop", cauldron.real);
		Assert.Equal((0u, 0xFFC828u), (ready[2] >> 8 & 0xFFFF, ready[3] >> 8)); // output ready: amber line
		Assert.Equal(0x00FF00u, find("point", point(splitter, 0, 0).real)[2] >> 8); // big pipe: green
		Assert.Equal(rgb(FluidPrototypeId.Spark), find("point", point(pad, 0, 0).real)[2] >> 8);
		// The Flux input is drawn only once the upgrade bit is set and its node is satisfied.
		SlabRef flux = point(cauldron, 1, 0).real;
		Assert.Null(find("point", flux));
		world.tryGet(cauldron)->upgradeMask = 1;
		node(cauldron, 1)->satisfied = true;
		UnityHost.Frame();
		Assert.Equal(rgb(FluidPrototypeId.Flux), find("point", flux)[2] >> 8);
	}

	[Fact]
	public void SpectatorPropsNeedALiveConnectionAndHiddenInnerPipesAreNotDrawn()
	{
		enter();
		// A prop owned by the spectator index is not drawn until it has a connection.
		PropHandle spectator = world.createProp(PropPrototypeId.Consolidator, new Vector3(5, 0, 20), Vector3.zero, Constants.SPECTATOR_PLAYER_INDEX);
		// Hiding the sphere's point as an inner intermediate removes one of the four pipes.
		world.tryGet(point(sphere, 0, 0))->connectionType = ConnectionPointType.HiddenIntermediateInner;
		UnityHost.Frame();
		Assert.Null(find("prop", spectator.real));
		Assert.Equal(3, drawn().Count(d => d.kind == "pipe"));
		// Connecting the spectator prop makes it drawn, and brings the pipe count back to four.
		world.connect(point(splitter, 0, 2), point(spectator, 0, 0));
		UnityHost.Frame();
		Assert.NotNull(find("prop", spectator.real));
		Assert.Equal(4, drawn().Count(d => d.kind == "pipe"));
	}

	[Fact]
	public void TheReadbackNamesTheLookedAtThingWithinTheRevealDepth()
	{
		// Only 0.25 s in, the reveal is still shallow, so the Cauldron at 20 m lies beyond it and
		// is not named until the reveal ends.
		enter(0.25f);
		see(2, cauldron.real);
		Assert.Equal(PropHandle.Null, pass.lookingAtProp);
		frames(12);
		Assert.Equal(cauldron, pass.lookingAtProp);
		Transform eye = player.characterCamera.transform;
		near(eye.position + eye.forward * 20, pass.lookingAtWorldPos, 0.2f); // the crosshair's pixel: half a pixel off centre
		ConnectionPointHandle output = point(cauldron, 0, 2);
		// Each readback names one kind of thing and clears the others. A point clears the prop, a
		// pipe clears the point, and a player clears the pipe.
		see(3, output.real);
		Assert.Equal((output, PropHandle.Null), (pass.lookingAtConnectionPoint, pass.lookingAtProp));
		see(1, output.real);
		// Type 1 on the output's handle names the pipe that joins the output to the sphere's
		// point.
		Assert.Equal(new ConnectionPair(world, point(sphere, 0, 0), output), pass.lookingAtPipe);
		Assert.Equal(ConnectionPointHandle.Null, pass.lookingAtConnectionPoint);
		see(4, new SlabRef { v = 1 });
		Assert.Equal((1, ConnectionPair.Null), (pass.lookingAtPlayerIndex, pass.lookingAtPipe));
	}

	[Fact]
	public void TheReadbackIgnoresStaleHandlesAndUnpipedPoints()
	{
		enter();
		// A pipe readback on a point that has no pipe gives no pair.
		see(1, point(pad, 0, 0).real);
		Assert.Equal(ConnectionPair.Null, pass.lookingAtPipe);
		world.destroyProp(cauldron);
		// The destroyed Cauldron's handle is stale, so the readback names no prop.
		see(2, cauldron.real);
		Assert.Equal(PropHandle.Null, pass.lookingAtProp);
	}

	[Fact]
	public void TheHudShowsTheTooltipOfTheLookedAtThingBuiltOncePerChange()
	{
		enter();
		VisualElement tooltips = hud.Q("tooltips");
		see(2, cauldron.real);
		Assert.StartsWith("Cauldron | ", text(tooltips));
		ConnectionPointHandle output = point(cauldron, 0, 2);
		see(1, output.real);
		Assert.Equal("Pipe | Matter | 3.5m", text(tooltips));
		// The tooltip element is kept across the fluid change. Only its text is rebuilt while the
		// looked-at thing stays the same.
		VisualElement shown = tooltips[0];
		world.tryGet(output)->currentItemType = FluidPrototypeId.Sludge;
		UnityHost.Frame();
		Assert.Same(shown, tooltips[0]);
		Assert.Equal("Pipe | Sludge | 3.5m", text(tooltips));
		see(3, output.real);
		Assert.Equal("Cauldron | Matter", text(tooltips));
		see(4, new SlabRef { v = 1 });
		Assert.Equal("PLAYER: Wren", text(tooltips));
		// Type 0 means nothing is looked at, so every tooltip is removed.
		see(0, default);
		Assert.Equal(0, tooltips.childCount);
	}
}
