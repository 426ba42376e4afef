/*
 * Drives the game through a scripted session and prints what can be seen after each step.
 * Scene.load builds the world, and UnityHost.Frame and Scene.frames advance it at 60 frames a
 * second. Input calls set keys and clicks before the frames that read them. The run wakes the
 * player, walks and jumps, then opens Pipe-Vision on the cauldron and prints the decoded
 * per-instance data of that frame's draws. It then bakes scanner points, teleports to a pad, reads
 * the access server screen, and falls off the world to check the respawn.
 */
using System;
using System.Linq;
using UnityEngine;

// Starts Piper the way Unity would: loads the scene, then runs frames with scripted input and prints
// what the player sees.
public static unsafe class Program
{
	public static void Main()
	{
		Scene.load();
		// The first frame runs PiperMain.Start, which finds the player created in load and calls
		// its Setup.
		UnityHost.Frame();
		show("Start");
		Input.Press(KeyCode.E);
		Scene.frames(1.5f);
		show("Woken up");

		Input.Hold(KeyCode.W);
		Scene.frames(1);
		Input.Hold(KeyCode.W, false);
		Input.Press(KeyCode.Space);
		UnityHost.Frame();
		Console.WriteLine($"Walked to {Scene.player.transform.position}, jumped: grounded {Scene.player.isGrounded}");
		Scene.frames(1.5f);
		Console.WriteLine($"Landed at {Scene.player.transform.position}, grounded {Scene.player.isGrounded}");

		// InteractionModeSelector switches on Alpha2 only when the required research of mode 1 is
		// unlocked, so PipeVision is unlocked before the key press.
		Scene.world.data.researchData.setUnlocked(ResearchId.PipeVision, true);
		Scene.lookAt(Scene.cauldron);
		Input.Press(KeyCode.Alpha2);
		Scene.frames(3);
		show("Pipe-Vision, looking at the Cauldron");
		Input.Click(0);
		Scene.frames(0.1f);
		show("Clicked the Cauldron");

		Console.WriteLine("Drawn this frame (the selection bright, the rest dimmed):");
		foreach (GPUCommand command in GPU.commands.Where(c => c.material?.GetBuffer("_PerInstanceData") != null))
		{
			GraphicsBuffer instances = command.material.GetBuffer("_PerInstanceData");
			// The stride is in bytes, so stride / 4 is the number of uints per instance; for
			// example, 3 instances of 32 bytes give 24 uints.
			uint[] data = new uint[instances.count * instances.stride / 4];
			instances.GetData(data);
			Console.Write("  " + command + ":");
			for (int i = 0; i < command.count; i++)
			{
				// The last four uints of instance i are its Vec4u id. With a stride of 32 bytes (8
				// uints), instance 1 skips 2 * 8 - 4 = 12 uints and takes uints 12 to 15.
				uint[] extra = data.Skip((i + 1) * instances.stride / 4 - 4).Take(4).ToArray();
				// Colours are packed as r << 24 | g << 16 | b << 8, so >> 8 leaves RGB for the
				// six-digit hex. Wireframe passes print the player or the slab prototype from x
				// instead.
				Console.Write(!command.pass.Contains("wireframe") ? $" #{extra[2] >> 8:X6}"
					: command.pass.Contains("OnTop") ? $" player {extra[0]} #{extra[3] >> 8:X6}"
					: $" {Scene.world.props.slabs.get((int)extra[0])->prototypeId} fill #{extra[2] >> 8:X6} line #{extra[3] >> 8:X6},");
			}
			Console.WriteLine();
		}

		Input.Press(KeyCode.F9);
		Scene.frames(1);
		Console.WriteLine($"Scanner points baked: {Scene.pipeVision.renderPass.prebake.hasData}; " + string.Join(", ", GPU.commands.Where(c => c.pass.StartsWith("ScannerPoints") && c.count > 0)));

		// Clears the recorded commands so later prints list only what the following frames draw.
		GPU.commands.Clear();
		Scene.lookAt(Scene.pad, 30);
		Scene.frames(0.1f);
		show("Looking at the teleport pad");
		Input.Hold(KeyCode.LeftShift);
		Input.Click(0);
		Scene.frames(1);
		Input.Hold(KeyCode.LeftShift, false);
		show("Teleported to the pad");
		Input.Press(KeyCode.E);
		Scene.frames(1.5f);
		Console.WriteLine($"Awake at {Scene.player.transform.position}, Pipe-Vision {Scene.pipeVision.enabled}");

		Console.WriteLine("Access server screen: " + Scene.text(Scene.accessServerScreen));

		// A y of -250 is far below the floor box built in Scene.load, so the player falls.
		Scene.player.teleport(new Vector3(0, -250, 0));
		Scene.frames(1);
		show("Fell off the world");
		Input.Press(KeyCode.E);
		Scene.frames(1.5f);
		Console.WriteLine($"Respawned at {Scene.player.transform.position}; spawn data {Scene.world.data.players.get(0).position}");
	}

	static void show(string moment) => Console.WriteLine($"{moment}: HUD [{Scene.text(Scene.hud)}]");
}
