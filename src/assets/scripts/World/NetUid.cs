// A player's network id; Empty marks a free player slot.
public readonly record struct NetUid(ulong value)
{
    public static readonly NetUid Empty = default;
}
