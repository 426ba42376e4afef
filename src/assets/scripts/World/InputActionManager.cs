// Applies the local player's actions to the world.
public class InputActionManager
{
    /// <summary>
    /// The spawn point changes only if the prop still exists.
    /// </summary>
    public unsafe void add(SetSpawnPointData action)
    {
        PlayerData player = localPlayer();
        if (player != null && PiperMain.p.game.world.tryGet(action.prop.handle) != null) player.spawnPoint = action.prop.handle;
    }

    /// <summary>
    /// Sets the local player's position and rotation straight from the action.
    /// </summary>
    public void add(RespawnData action)
    {
        PlayerData player = localPlayer();
        if (player != null)
        {
            player.position = action.respawnPosition;
            player.rotation = action.respawnRotation;
        }
    }

    /// <summary>
    /// Null when the game's playerId is Empty or fills no slot.
    /// </summary>
    static PlayerData localPlayer()
    {
        Game game = PiperMain.p.game;
        int i = game.world.data.players.indexOf(game.playerId);
        return i < 0 ? null : game.world.data.players.get(i);
    }
}
