using System.Linq;

// The player slots; a slot whose id is NetUid.Empty is free.
public class PlayerList
{
    readonly PlayerData[] slots = Enumerable.Range(0, Constants.MAX_PLAYERS).Select(_ => new PlayerData()).ToArray();

    public PlayerData get(int i) => slots[i];

    // -1 when no slot holds that player
    public int indexOf(NetUid id) => id.Equals(NetUid.Empty) ? -1 : System.Array.FindIndex(slots, s => s.id.Equals(id));
}
