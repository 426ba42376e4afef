/*
 * Typed reference to a Prop slot; p resolves it through the current world. Handle equality
 * compares only the SlabRef, while comparing with null also checks the slot is live.
 */
using System;

// "h == null": Null, or its Prop is gone.
public unsafe struct PropHandle : IEquatable<PropHandle>
{
    public SlabRef real;

    public static readonly PropHandle Null = default;

    public Prop* p => PiperMain.p.game.world.tryGet(this);

    public static bool operator ==(PropHandle a, PropHandle? b) => b.HasValue ? a.real == b.Value.real : a.real == default || a.p == null;
    public static bool operator !=(PropHandle a, PropHandle? b) => !(a == b);

    public bool Equals(PropHandle other) => real == other.real;
    public override bool Equals(object obj) => obj is PropHandle other && Equals(other);
    public override int GetHashCode() => real.GetHashCode();
}
