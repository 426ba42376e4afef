/*
 * Typed reference to a Node slot; p resolves it through the current world. Handle equality
 * compares only the SlabRef, while comparing with null also checks the slot is live.
 */
using System;

// "h == null": Null, or its Node is gone.
public unsafe struct NodeHandle : IEquatable<NodeHandle>
{
    public SlabRef real;

    public static readonly NodeHandle Null = default;

    public Node* p => PiperMain.p.game.world.tryGet(this);

    public static bool operator ==(NodeHandle a, NodeHandle? b) => b.HasValue ? a.real == b.Value.real : a.real == default || a.p == null;
    public static bool operator !=(NodeHandle a, NodeHandle? b) => !(a == b);

    public bool Equals(NodeHandle other) => real == other.real;
    public override bool Equals(object obj) => obj is NodeHandle other && Equals(other);
    public override int GetHashCode() => real.GetHashCode();
}
