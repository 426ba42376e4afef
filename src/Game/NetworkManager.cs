// Stand-in: the game's server is not rebuilt. This keeps only what the client code asks:
// whether it runs as a client of a multiplayer game, whether that link is ready, and which
// players it has been told are connected.
using System.Collections.Generic;

public class NetworkManager
{
	public bool isClient;
	public bool isReady;
	readonly HashSet<NetUid> online = new HashSet<NetUid>();

	public void setOnline(NetUid id, bool connected)
	{
		if (connected) online.Add(id);
		else online.Remove(id);
	}

	public bool isPlayerOnline(NetUid id)
	{
		return online.Contains(id);
	}
}
