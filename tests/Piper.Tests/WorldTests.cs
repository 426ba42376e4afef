/*
 * Checks the world model directly after load(): handle staleness and slot reuse, how pipes are
 * listed as directed pairs, pass-through points, prop logic predicates, access-server timing,
 * upgrade costs, spawn-point actions and time formatting. Each test works on the scene that
 * Scene.load builds, so handles such as cauldron and sphere refer to that layout.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;
using static PropLogic;
using static PropPrototypeId;
using static Scene;
using Item = InventoryItemPrototypeId;

public unsafe class WorldTests
{
	[Fact]
	public void ADestroyedPropsHandlesGoStaleAndStayStaleWhenTheSlotIsReused()
	{
		load();
		ConnectionPointHandle output = point(cauldron, 0, 2), input = point(sphere, 0, 0);
		PropHandle old = sphere;
		// Live handles compare unequal to null, and the Null handles compare equal to it.
		Assert.False(old == null || input == null || PropHandle.Null != null || ConnectionPointHandle.Null != null);
		world.destroyProp(old);
		// After destroy, handles to the prop and to its points read as null, and the cauldron's
		// output no longer points at it.
		Assert.True(old == null && input == null && old.p == null && output.p->connectedTo == null);
		PropHandle reused = world.createProp(IntermediatePipeSphere, Vector3.zero, Vector3.zero);
		// The new prop takes the same slot value v, yet the old handles stay null and unequal to
		// the new ones.
		Assert.True(old.real.v == reused.real.v && old == null && reused != null && old != reused && point(reused, 0, 0) != input && input == null);
	}

	[Fact]
	public void DirectedConnectionsGiveEachPipeOnceOutputFirstTheSamePairFromEitherEnd()
	{
		load();
		ConnectionPointHandle output = point(cauldron, 0, 2), input = point(sphere, 0, 0);
		ConnectionPair pair = new ConnectionPair(world, input, output);
		// The loaded scene has four pipes, each listed once.
		Assert.Equal(4, world.directedConnections.Distinct().Count());
		Assert.Contains(pair, world.directedConnections);
		// Built from input and output, the pair still puts the output in a, and equals the pair
		// built the other way round.
		Assert.True(pair.a.Equals(output) && pair == new ConnectionPair(world, output, input));
		world.destroyProp(sphere);
		// Destroying the sphere drops both of its pipes, leaving 2.
		Assert.Equal(2, world.directedConnections.Count());
	}

	[Fact]
	public void APipeGoesOnThroughTheOtherPassThroughPointOfASphere()
	{
		load();
		// Of the four point types, only the last two are pass-through.
		Assert.Equal(new[] { false, false, true, true }, Enum.GetValues<ConnectionPointType>().Select(NodeLogic.isPassThrough));
		ConnectionPoint* a = point(sphere, 0, 0).p, b = point(sphere, 0, 1).p;
		// Each pass-through point of the sphere maps to the other.
		Assert.True(NodeLogic.passThroughOtherSide(world, a) == b && NodeLogic.passThroughOtherSide(world, b) == a);
	}

	[Fact]
	public void OutputIsCollectableWhenHeldFullAtCapacityAndAResearchNodeNeedsEachFluidNode()
	{
		load();
		Prop* c = world.tryGet(cauldron), p = world.tryGet(pad);
		(bool, bool) output(Prop* prop) => (hasCollectableOutput(prop, out bool full), full);
		// The cauldron as loaded is collectable and full; with 9 stored it is collectable but not
		// full; with 0 it is neither, and the pad with 3 is neither.
		Assert.Equal((true, true), output(c));
		c->storedOutput = 9;
		Assert.Equal((true, false), output(c));
		c->storedOutput = 0;
		p->storedOutput = 3;
		Assert.Equal(((false, false), (false, false)), (output(c), output(p)));

		Prop* node = world.tryGet(world.createProp(ResearchNode, Vector3.zero, Vector3.zero));
		node->getNode(0).p->satisfied = true;
		// A research node is satisfied only once nodes 0 and 1 are both satisfied, and a cryopod
		// never is.
		Assert.False(researchNodeSatisfied(node));
		node->getNode(1).p->satisfied = true;
		Assert.True(researchNodeSatisfied(node));
		Assert.False(researchNodeSatisfied(world.tryGet(cryopod)));
	}

	[Fact]
	public void TheServerCountsDataOnSatisfiedConnectedNodesAndItsTimeUsesTheCappedEffort()
	{
		load();
		Prop* s = world.tryGet(server);
		float seconds() => GetSecondsUntilNextAccessLevel(world, s);
		Assert.Equal((20, 0.25f, 22.5f), (calculateDecrypterEffort(world, s), GetAccessServerCompletion(world, s), seconds()));
		// Connecting node 3 alone does not raise the effort; it rises from 20 to 100 only once
		// nodes 2 and 3 are satisfied, and the time falls from 22.5 to 15 seconds.
		world.connect(point(server, 3, 0), point(emptyPad, 0, 0));
		Assert.Equal(20, calculateDecrypterEffort(world, s));
		node(server, 3)->satisfied = node(server, 2)->satisfied = true;
		Assert.Equal((100, 15f), (calculateDecrypterEffort(world, s), seconds()));
		s->data.accessServer.sector = SectorId.Foundry;
		s->data.accessServer.progress = 2000;
		// Progress of 2000 in Foundry gives full completion and no time left.
		Assert.Equal((1f, 0f), (GetAccessServerCompletion(world, s), seconds()));
		world.data.sectorAccessLevels[1] = 5;
		world.destroyProp(emptyPad);
		// With sectorAccessLevels[1] at 5 and the pad gone, the time is infinite; at 7 it is back
		// to complete and 0.
		Assert.Equal(float.PositiveInfinity, seconds());
		world.data.sectorAccessLevels[1] = 7;
		Assert.Equal((1f, 0f), (GetAccessServerCompletion(world, s), seconds()));
	}

	[Fact]
	public void CostsListTheCraftCostThenEachMaskedUpgradeInOrder()
	{
		load();
		Assert.Equal(new[] { (Item.Scrap, 20), (Item.HeatCoil, 1), (Item.Alloy, 5) }, copyCosts(Cauldron, 3));
		// Mask 3 lists the craft cost, then both upgrades in order; mask 2 skips the first
		// upgrade. The access server with mask 255 has no costs.
		Assert.Equal(new[] { (Item.Scrap, 20), (Item.Alloy, 5) }, copyCosts(Cauldron, 2));
		Assert.Empty(copyCosts(AccessServer, 255));
	}

	[Fact]
	public void ASpawnPointIsSetForTheLocalPlayerOnlyToALiveProp()
	{
		load();
		SetSpawnPointData to(PropHandle prop) => new() { prop = new PropNetworkIdentifier(world.tryGet(prop)) };
		PlayerData me = world.data.players.get(0), wren = world.data.players.get(1);
		InputActionManager actions = PiperMain.p.game.inputActionManager;
		// Applied while the local player is player 0; after playerId is switched, later actions
		// apply to wren.
		actions.add(to(cryopod));
		PiperMain.p.game.playerId = wren.id;
		SetSpawnPointData toPad = to(pad);
		actions.add(toPad);
		Assert.Equal((cryopod, pad), (me.spawnPoint, wren.spawnPoint));
		world.destroyProp(pad);
		// Once the pad is gone, the cryopod action still applies, but the stale pad action leaves
		// wren at the cryopod.
		actions.add(to(cryopod));
		actions.add(toPad);
		Assert.Equal(cryopod, wren.spawnPoint);
	}

	[Fact]
	public void TimesRoundUpToSecondsWithHoursOnlyWhenNeededAndNoTimeAsDashes()
	{
		// 22.5 rounds up to 0:23 and 59.2 to 1:00; hours appear only from 3600 seconds on, as in
		// 1:01:15 for 3675; infinity and NaN give dashes.
		Assert.Equal(new[] { "0:23", "1:00", "59:59", "1:01:15", "--:--", "--:--" },
			new[] { 22.5, 59.2, 3599, 3675, double.PositiveInfinity, double.NaN }.Select(Utils.formatSecondsAsTime));
	}
}
