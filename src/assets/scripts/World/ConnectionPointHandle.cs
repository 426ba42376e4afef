/*
 * Typed reference to a ConnectionPoint slot in the current game's world.
 */
using System;

// "h == null": Null, or its ConnectionPoint is gone.
public unsafe struct ConnectionPointHandle : IEquatable<ConnectionPointHandle>
{
    public SlabRef real;

    public static readonly ConnectionPointHandle Null = default;

    /// <summary>
    /// Resolves through PiperMain's world on every read; null when stale.
    /// </summary>
    public ConnectionPoint* p => PiperMain.p.game.world.tryGet(this);

    /// <summary>
    /// Comparing with null checks Null or a freed or reused slot; comparing two handles compares
    /// only the SlabRef, so two stale handles to one slot stay equal.
    /// </summary>
    public static bool operator ==(ConnectionPointHandle a, ConnectionPointHandle? b) => b.HasValue ? a.real == b.Value.real : a.real == default || a.p == null;
    public static bool operator !=(ConnectionPointHandle a, ConnectionPointHandle? b) => !(a == b);

    public bool Equals(ConnectionPointHandle other) => real == other.real;
    public override bool Equals(object obj) => obj is ConnectionPointHandle other && Equals(other);
    public override int GetHashCode() => real.GetHashCode();
}
