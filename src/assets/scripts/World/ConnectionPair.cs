/*
 * Ordering the ends in the constructor makes (a, b) and (b, a) give equal values with equal
 * hashes. Null, like a default pair, has both ends Null.
 */
using System;

// A pipe, its ends in the world's pipe order: equal from either end.
public struct ConnectionPair : IEquatable<ConnectionPair>
{
    public ConnectionPointHandle a;
    public ConnectionPointHandle b;

    public static readonly ConnectionPair Null = default;

    public ConnectionPair(World world, ConnectionPointHandle a, ConnectionPointHandle b)
    {
        // inPipeOrder reads the live points, so the order can differ once a point is freed.
        bool keep = world.inPipeOrder(a, b);
        this.a = keep ? a : b;
        this.b = keep ? b : a;
    }

    public static bool operator ==(ConnectionPair x, ConnectionPair y) => x.Equals(y);
    public static bool operator !=(ConnectionPair x, ConnectionPair y) => !x.Equals(y);

    public bool Equals(ConnectionPair other) => a.Equals(other.a) && b.Equals(other.b);
    public override bool Equals(object obj) => obj is ConnectionPair other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(a, b);
}
