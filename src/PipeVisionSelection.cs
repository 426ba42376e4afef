/*
 * Collects the props and pipe segments that belong to one network, starting from a prop, a pipe or
 * a set of prototype types. Walking from a prop follows its connection points of one direction, in
 * or out, prop by prop. The follow step chases each link through pass-through points and records
 * every segment and owning prop in the shared props and pipes sets. Each compute call clears both
 * sets first. The dim helpers turn a colour into a darkened grey.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class PipeVisionSelection {
	public readonly HashSet<PropHandle> props = new HashSet<PropHandle>();
	public readonly HashSet<ConnectionPair> pipes = new HashSet<ConnectionPair>();

	const float dimBrightness = 0.2f;

	public static Color32 dim(Color32 color) {
		// Luma-weighted grey scaled to 20%; pure white (255, 255, 255) becomes 51.
		byte gray = (byte)((color.r * 0.2126f + color.g * 0.7152f + color.b * 0.0722f) * dimBrightness);
		return new Color32(gray, gray, gray, color.a);
    }

	public static Vector3 dim(Vector3 color) {
		float gray = (color.x * 0.2126f + color.y * 0.7152f + color.z * 0.0722f) * dimBrightness;
		return new Vector3(gray, gray, gray);
	}

	/// <summary>
	/// Selects every allocated prop of the given types and leaves pipes empty.
	/// </summary>
	public unsafe void computeFromPropTypes(World world, params PropPrototypeId[] prototypeIds) {
		props.Clear();
		pipes.Clear();
		for(int i = 0; i < world.props.slabs.size; i++) {
			Prop* prop = world.props.slabs.get(i);
			if(!prop->slabHeader.allocated) continue;
			if(Array.IndexOf(prototypeIds, prop->prototypeId) < 0) continue;
			props.Add(prop->getHandleToSelf());
		}
	}

	public unsafe void computeFromProp(World world, PropHandle selected) {
		props.Clear();
		pipes.Clear();
		if(world.tryGet(selected) == null) return;
		props.Add(selected);
		// Walks both upstream and downstream from the selected prop.
		walk(world, selected, ConnectionPointType.Input);
		walk(world, selected, ConnectionPointType.Output);
	}

	public unsafe void computeFromPipe(World world, ConnectionPair selected) {
		props.Clear();
		pipes.Clear();
		if(world.tryGet(selected.a) == null || world.tryGet(selected.b) == null) return;
		foreach(ConnectionPointHandle handle in new ConnectionPointHandle[] { selected.a, selected.b }) {
			ConnectionPoint* point = follow(world, handle);
			if(point == null) continue;
			PropHandle propHandle = world.get(point->owner)->owner;
			// Reaching an input means the pipe flows into that prop, so the walk continues from
			// its outputs, moving away from the pipe on each end.
			walk(world, propHandle, point->connectionType == ConnectionPointType.Input ? ConnectionPointType.Output : ConnectionPointType.Input);
		}
	}

	/// <summary>
	/// Iterative depth-first walk in one flow direction. The visited set stops revisiting props, so
	/// loops end.
	/// </summary>
	unsafe void walk(World world, PropHandle start, ConnectionPointType direction) {
		props.Add(start);
		HashSet<PropHandle> visited = new HashSet<PropHandle> { start };
		Stack<PropHandle> pending = new Stack<PropHandle>();
		pending.Push(start);
		while(pending.Count > 0) {
			Prop* prop = world.tryGet(pending.Pop());
			if(prop == null) continue;
			for(int i = 0; i < prop->nodeCount; i++) {
				Node* node = prop->getNode(i).p;
				for(int j = 0; j < node->connectionPointCount; j++) {
					ConnectionPointHandle handle = node->getConnectionPoint(j);
					ConnectionPoint* point = world.tryGet(handle);
					if(point == null || point->connectionType != direction) continue;
					ConnectionPoint* connected = follow(world, handle);
					if(connected == null) continue;
					PropHandle propHandle = world.get(connected->owner)->owner;
					if(!visited.Add(propHandle)) continue;
					pending.Push(propHandle);
				}
			}
		}
	}

	/// <summary>
	/// Steps across pass-through points until it reaches a non-pass-through point and returns it.
	/// It returns null if any point or link is missing, keeping the segments already recorded.
	/// </summary>
	unsafe ConnectionPoint* follow(World world, ConnectionPointHandle start) {
		ConnectionPointHandle at = start;
		while(true) {
			ConnectionPoint* point = world.tryGet(at);
			if(point == null) return null;
			ConnectionPoint* connected = world.tryGet(point->connectedTo);
			if(connected == null) return null;
			pipes.Add(new ConnectionPair(world, at, point->connectedTo));
			props.Add(world.get(connected->owner)->owner);
			if(!NodeLogic.isPassThrough(connected->connectionType)) return connected;
			at = NodeLogic.passThroughOtherSide(world, connected)->getHandleToSelf();
		}
	}
}
