/// <summary>
/// Shared state and services of one game, reached through PiperMain.p.game; the two queries forward
/// the network manager's flags.
/// </summary>
public class Game
{
	public World world;
	public FirstPersonController playerObject;
	public NetUid playerId;
	public bool mainMenuMode;
	public GameHud hud;
	public ScreenEffects screenEffects;
	public NetworkManager networkManager;
	public InputActionManager inputActionManager;
	public SoundEffectManager soundEffectManager;

	public bool IsClientInMP()
	{
		return networkManager.isClient;
	}

	public bool isNetworkReady()
	{
		return networkManager.isReady;
	}
}
