/*
 * Sets up the game when its object wakes. It publishes itself as PiperMain.p and creates the three
 * prototype tables. It then creates the Game with its World, the local player in slot 0 of the
 * player data, and the services. Start, which Unity runs after Awake, links the first
 * FirstPersonController as the player object and sets it up, so one must exist by the first frame.
 */
using UnityEngine;

// The start of the game: the prototype tables, the Game and its services, then the player.
public class PiperMain : MonoBehaviour
{
	public static PiperMain p;
	public Game game;
	public Settings settings = new Settings();
	public SessionActivity sessionActivity = new SessionActivity();

	void Awake()
	{
		p = this;
		FluidPrototypes.instance = new FluidPrototypes();
		PropPrototypes.instance = new PropPrototypes();
		InventoryItemPrototypes.instance = new InventoryItemPrototypes();

		game = new Game();
		game.playerId = new NetUid(1);
		game.world = new World();
		PlayerData local = game.world.data.players.get(0);
		local.id = game.playerId;
		local.name = "Player";
		game.networkManager = new NetworkManager();
		game.networkManager.setOnline(game.playerId, true);
		game.inputActionManager = new InputActionManager();
		game.hud = gameObject.AddComponent<GameHud>();
		game.screenEffects = gameObject.AddComponent<ScreenEffects>();
		gameObject.AddComponent<TeleportEffectsDirector>();
		game.soundEffectManager = gameObject.AddComponent<SoundEffectManager>();
	}

	void Start()
	{
		game.playerObject = FindFirstObjectByType<FirstPersonController>();
		game.playerObject.Setup();
	}
}
