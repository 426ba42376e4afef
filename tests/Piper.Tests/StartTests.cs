using UnityEngine;
using Xunit;

public class StartTests
{
	[Fact]
	public void TheSceneStartsFromPiperMain()
	{
		Scene.load();
		UnityHost.Frame();
		Assert.Same(Scene.player, PiperMain.p.game.playerObject);
		Assert.Equal("Press E to wake up", Scene.text(Scene.hud));
	}
}
