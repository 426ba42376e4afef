/*
 * Builds the scene the game expects and a small world in it. load creates PiperMain first, because
 * its Awake sets PiperMain.p and the World that the world property and every createProp call read.
 * It then adds the terrain boxes, the player with its camera and interaction modes, the props with
 * their pipe connections, an access server screen and a second online player. node and point turn
 * prop handles into node and connection point pointers for those connections. lookAt installs a
 * GPU.beforeReadback hook that writes a chosen object id and depth into the centre pixel, and text
 * collects the visible labels of a UI tree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

// Plays Unity's part: the scene Unity would load for Piper, and a small world in it.
public static unsafe class Scene
{
	public static FirstPersonController player;
	public static PipeVision pipeVision;
	public static VisualElement accessServerScreen;
	public static PropHandle pad, emptyPad, cryopod, cauldron, sphere, splitter, consolidator, server;

	public static World world => PiperMain.p.game.world;
	public static VisualElement hud => PiperMain.p.game.hud.root;

	public static void load()
	{
		UnityHost.Reset();
		new GameObject("PiperMain").AddComponent<PiperMain>();
		new GameObject("RespawnTransform").AddComponent<RespawnTransform>();
		box(new Vector3(0, -0.5f, 0), new Vector3(100, 1, 100));
		box(new Vector3(-20, 2.3f, 0), new Vector3(4, 1, 4)); // a low roof to crouch under

		GameObject playerObject = new GameObject("Player");
		// With the default height of 2, a centre of 1 puts the bottom of the capsule at the
		// object's origin.
		playerObject.AddComponent<CharacterController>().center = new Vector3(0, 1, 0);
		GameObject cameraObject = new GameObject("Camera");
		cameraObject.transform.SetParent(playerObject.transform);
		cameraObject.transform.localPosition = new Vector3(0, 1.7f, 0);
		cameraObject.AddComponent<Camera>().SetPixelSize(320, 180);
		// The camera object is inactive while PipeVision is added, so Unity delays PipeVision's
		// Awake until the object is reactivated below, after its mesh and disabled flag are in
		// place.
		cameraObject.SetActive(false);
		pipeVision = cameraObject.AddComponent<PipeVision>();
		pipeVision.playerMarkerMesh = new Mesh { vertices = new[] { new Vector3(-0.4f, 0, -0.4f), new Vector3(0.4f, 1.9f, 0.4f) } };
		pipeVision.enabled = false;
		cameraObject.SetActive(true);
		player = playerObject.AddComponent<FirstPersonController>();
		playerObject.AddComponent<LocationChangeTracker>();
		playerObject.AddComponent<InteractionModeSelector>();
		playerObject.AddComponent<InteractionMode>();
		playerObject.AddComponent<PipeVisionInteractionMode>();

		pad = world.createProp(PropPrototypeId.TeleportPad, new Vector3(0, 0, 40), Vector3.zero);
		// Marks the pad's first node satisfied; emptyPad stays unsatisfied, which gives one pad of
		// each kind.
		node(pad, 0)->satisfied = true;
		emptyPad = world.createProp(PropPrototypeId.TeleportPad, new Vector3(-10, 0, 40), Vector3.zero);
		cryopod = world.createProp(PropPrototypeId.Cryopod, new Vector3(10, 0, 40), new Vector3(0, 90, 0));
		cauldron = world.createProp(PropPrototypeId.Cauldron, new Vector3(0, 0, 15), Vector3.zero);
		world.tryGet(cauldron)->storedOutput = 10;
		sphere = world.createProp(PropPrototypeId.IntermediatePipeSphere, new Vector3(0, 1, 20), Vector3.zero);
		splitter = world.createProp(PropPrototypeId.BigPipeSplitter, new Vector3(0, 0, 25), Vector3.zero);
		node(splitter, 0)->satisfied = true;
		consolidator = world.createProp(PropPrototypeId.Consolidator, new Vector3(5, 0, 30), Vector3.zero);
		// Chains the cauldron through the sphere and the splitter into node 1 of the consolidator;
		// point(prop, i, j) is connection point j of node i.
		world.connect(point(cauldron, 0, 2), point(sphere, 0, 0));
		world.connect(point(sphere, 0, 1), point(splitter, 0, 0));
		world.connect(point(splitter, 0, 1), point(consolidator, 1, 0));

		server = world.createProp(PropPrototypeId.AccessServer, new Vector3(0, 0, -10), Vector3.zero);
		world.tryGet(server)->data.accessServer.sector = SectorId.Hub;
		world.tryGet(server)->data.accessServer.progress = 150;
		PropHandle dataLine = world.createProp(PropPrototypeId.IntermediatePipeSphere, new Vector3(0, 1, -14), Vector3.zero);
		world.connect(point(server, 1, 0), point(dataLine, 0, 0));
		node(server, 1)->satisfied = true;
		GameObject screen = new GameObject("AccessServerScreen");
		screen.AddComponent<ScreenOwner>().propHandle = server;
		accessServerScreen = screen.AddComponent<UIDocument>().rootVisualElement;
		screen.AddComponent<AccessServerScreen>();

		// Slot 1 of the player data holds a second player, while PiperMain filled slot 0 with the
		// local one.
		PlayerData other = world.data.players.get(1);
		other.id = new NetUid(2);
		other.name = "Wren";
		other.position = new Vector3(3, 0, 10);
		PiperMain.p.game.networkManager.setOnline(other.id, true);
	}

	static void box(Vector3 position, Vector3 size)
	{
		GameObject floor = new GameObject("Terrain");
		floor.layer = 6;
		floor.transform.position = position;
		floor.AddComponent<BoxCollider>().size = size;
	}

	/// <summary>
	/// Dereferences tryGet's result with no null check, so the handle must name a live prop.
	/// </summary>
	public static Node* node(PropHandle prop, int i) => world.get(world.tryGet(prop)->getNode(i));
	public static ConnectionPointHandle point(PropHandle prop, int i, int j) => node(prop, i)->getConnectionPoint(j);

	public static void frames(float seconds)
	{
		// Steps at 1/60 s per frame: 1 second is about 60 frames, and float accumulation can add
		// one more.
		for (float t = 0; t < seconds; t += 1f / 60f) UnityHost.Frame();
	}

	// Plays the GPU: the id (type 1 pipe, 2 prop, 3 connection point, 4 player) and depth under the crosshair.
	static Action<RenderTexture> gpu;

	public static void lookAt(uint type, uint x, uint y, float depth)
	{
		// Removes the previous hook first, so only the latest target is written.
		GPU.beforeReadback -= gpu;
		GPU.beforeReadback += gpu = texture =>
		{
			// This is the byte offset of the centre pixel at 16 bytes a pixel (four 32-bit
			// values). At 320 by 180 it is (90 * 320 + 160) * 16 = 463360.
			int i = (texture.height / 2 * texture.width + texture.width / 2) * 16;
			BitConverter.TryWriteBytes(texture.pixels.AsSpan(i), x);
			BitConverter.TryWriteBytes(texture.pixels.AsSpan(i + 4), y);
			// The fourth value packs the type in the low 8 bits and depth * 16384 above them;
			// depth 20 gives 327680 << 8 | type.
			BitConverter.TryWriteBytes(texture.pixels.AsSpan(i + 12), type | (uint)(depth * 16384) << 8);
		};
	}

	/// <summary>
	/// Uses type 2 with the handle's two fields as x and y, the same order InstanceBatch.id uses.
	/// </summary>
	public static void lookAt(PropHandle prop, float depth = 20) => lookAt(2, (uint)prop.real.v, prop.real._playerIndexAndGeneration, depth);

	// The texts a person sees in a UI tree: labels whose element and parents are displayed.
	public static string text(VisualElement element)
	{
		// A hidden element hides its whole subtree.
		if (element.style.display == DisplayStyle.None) return "";
		IEnumerable<string> own = element is Label label && !string.IsNullOrEmpty(label.text) ? new[] { label.text } : new string[0];
		// The element's own label comes first, then its children in order; empty results are
		// dropped so no empty separators appear.
		return string.Join(" | ", own.Concat(element.Children().Select(text)).Where(s => s != ""));
	}
}
