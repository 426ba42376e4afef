/*
 * Checks the scanner point prebake. It covers baking terrain colliders into cells, the saved byte
 * layout, and loading those bytes back. It also covers the sweep that steps points into a
 * fixed-capacity buffer, and the GPU dispatches the pipe-vision pass issues. cells parses a saved
 * file directly: a 20-byte header, records of 32 bytes counted by the int at 8, then cells of 20
 * bytes counted by the int at 4, then a float pool. strip bakes a 1 m wide strip; loaded reloads
 * it and maps points to cells; sweep calls stepFill until nothing new arrives.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

public class ScannerPointsTests
{
	static ScannerPointsPrebake prebake => Scene.pipeVision.renderPass.prebake;

	static void pipeVision()
	{
		Scene.load();
		UnityHost.Frame();
		Input.Press(KeyCode.E);
		Scene.frames(1.5f);
		Scene.world.data.researchData.setUnlocked(ResearchId.PipeVision, true);
		Input.Press(KeyCode.Alpha2);
		do UnityHost.Frame(); while (!Scene.pipeVision.enabled);
	}

	static List<int> dispatches() => GPU.commands.Where(c => c.pass == "ScannerPoints scatter" && c.kind == "DispatchCompute").Select(c => c.count).ToList();

	static string log(Action action)
	{
		// Console output is captured and restored in finally, so a throwing action does not leave
		// it redirected.
		TextWriter console = Console.Out, w = new StringWriter();
		Console.SetOut(w);
		try { action(); } finally { Console.SetOut(console); }
		return w.ToString();
	}

	static byte[] save(ScannerPointsPrebake p)
	{
		string file = Path.GetTempFileName();
		p.saveToFile(file);
		try { return File.ReadAllBytes(file); } finally { File.Delete(file); }
	}

	// The cells of a saved bake (the shipped file's layout).
	static List<(Vector3 centre, Vector3[] points)> cells(byte[] b)
	{
		int i(int at) => BitConverter.ToInt32(b, at);
		// When the int at 8 is 2 and n is 3, the cells start at 20 + 64 = 84 and the pool at 84 +
		// 60 = 144.
		int n = i(4), at = 20 + i(8) * 32, pool = at + n * 20;
		Vector3 v(int at) => new Vector3(BitConverter.ToSingle(b, at), BitConverter.ToSingle(b, at + 4), BitConverter.ToSingle(b, at + 8));
		// A cell's point count is at +12 and its pool start at +16. Point k is read from float
		// (start + 3k), so the start counts floats, not points.
		return Enumerable.Range(0, n).Select(k => at + k * 20).Select(c => (v(c), Enumerable.Range(0, i(c + 12)).Select(k => v(pool + (i(c + 16) + 3 * k) * 4)).ToArray())).ToList();
	}

	/// <summary>
	/// The flag is the lowest bit of x's float bits. The bake test shows it set for points on the
	/// floor's top.
	/// </summary>
	static bool floor(Vector3 p) => (BitConverter.SingleToInt32Bits(p.x) & 1) == 1;

	// A terrain strip 1 m wide from z 0 to 120, baked and saved.
	static byte[] strip()
	{
		// Reset leaves the strip as the only collider.
		UnityHost.Reset();
		GameObject o = new GameObject("Terrain");
		o.layer = 6;
		o.transform.position = new Vector3(0, -0.5f, 60);
		// The box is centred at y −0.5 with height 1, so its top is at y 0 and it spans z 0 to
		// 120.
		o.AddComponent<BoxCollider>().size = new Vector3(1, 1, 120);
		ScannerPointsPrebake p = new();
		p.startBake();
		while (p.baking) p.bakeStep();
		return save(p);
	}

	// The strip's bake loaded; cellOf maps each point to its cell's centre.
	static ScannerPointsPrebake loaded(out Dictionary<Vector3, Vector3> cellOf)
	{
		byte[] b = strip();
		cellOf = new();
		foreach (var c in cells(b)) foreach (Vector3 p in c.points) cellOf[p] = c.centre;
		ScannerPointsPrebake prebake = new();
		prebake.loadFromBytes(b);
		return prebake;
	}

	// Steps a sweep from view to its end; the finished sweep's points.
	static unsafe Vector3[] sweep(ScannerPointsPrebake p, float[] buffer, int capacity, out ScannerDrawRanges r, out int wanted, Vector3 view = default)
	{
		// The buffer is pinned for the whole loop. Each stepFill call writes newCount points, and
		// a call that adds none marks the sweep as finished.
		fixed (float* dest = buffer)
			do r = p.stepFill(view, dest, capacity, out wanted); while (r.newCount > 0);
		// Once finished, the old range holds the completed sweep as xyz triples.
		return buffer.Chunk(3).Skip(r.oldStart).Take(r.oldCount).Select(v => new Vector3(v[0], v[1], v[2])).ToArray();
	}

	[Fact]
	public void F9BakesTheTerrainIntoCellsAndEachFrameScattersTheSweepThenResolves()
	{
		pipeVision();
		Input.Press(KeyCode.F8); // live points off
		Input.Press(KeyCode.F9);
		UnityHost.Frame();
		while (prebake.baking) UnityHost.Frame();
		byte[] b = save(prebake);
		var baked = cells(b);
		// A cell holds at most 20 points. Every point lies in its cell's 1 m cube, with a small
		// tolerance.
		Assert.Equal(20, baked.Max(c => c.points.Length));
		Assert.DoesNotContain(baked, c => c.points.Any(p => !new Bounds(c.centre, Vector3.one * 1.0002f).Contains(p)));
		// off the roof and sides: the floor's top (flagged) and bottom
		var open = baked.SelectMany(c => c.points).Where(p => Mathf.Abs(p.x) < 17 && Mathf.Abs(p.z) < 40).ToList();
		Assert.Contains(open, floor);
		// Away from the roof and sides, a point is flagged exactly when it lies above the floor's
		// middle plane.
		Assert.DoesNotContain(open, p => p.y > -0.5f != floor(p));
		Scene.frames(1.5f);
		List<int> groups = dispatches();
		// The first dispatch covers a 320×180 grid in groups of 64: 57600 / 64 = 900.
		Assert.Equal(320 * 180 / 64, groups[0]);
		// old + new: one sweep from the camera
		ScannerPointsPrebake copy = new();
		copy.loadFromBytes(b);
		int swept = sweep(copy, new float[1800000], 300000, out _, out _, Scene.pipeVision.transform.position).Length;
		// The old and new dispatches each round up by at most 63, so their groups × 64 lies within
		// 127 above the swept count.
		Assert.InRange(groups.Skip(1).Sum() * 64, swept, swept + 127);
		Assert.Contains(GPU.commands, c => c.pass == "ScannerPoints resolve" && c.kind == "DrawProcedural");
	}

	[Fact]
	public void TheSweepKeepsAllWithin10mFewerFartherNoneFrom100mAndScalesToCapacityInTheOtherHalf()
	{
		Vector3[] swept = sweep(loaded(out var cellOf), new float[1800000], 300000, out _, out int wanted);
		int count(IEnumerable<Vector3> points, float from, float to) => points.Count(p => cellOf[p].magnitude > from && cellOf[p].magnitude <= to);
		// A full-capacity sweep takes all it wants: every point within 10 m, and none from 100 m
		// on.
		Assert.Equal((wanted, count(cellOf.Keys, 0, 10), 0), (swept.Length, count(swept, 0, 10), count(swept, 99.9f, 200)));
		// Between 50 and 100 m it keeps some points, but at most a quarter of them.
		Assert.InRange(count(swept, 50, 100), 1, count(cellOf.Keys, 50, 100) / 4);

		ScannerPointsPrebake prebake = loaded(out _);
		float[] buffer = new float[3000];
		// The 3000 floats hold 1000 points, two halves of 500. The first sweep fills the lower
		// half and still wants more than 1000.
		Vector3[] first = sweep(prebake, buffer, 500, out ScannerDrawRanges r, out wanted);
		float[] kept = buffer[..1500];
		Assert.Equal((0, 500, 500, 0, true), (r.oldStart, r.oldCount, r.newStart, r.newCount, wanted > 1000));
		// The next sweep writes into the other half and leaves the first 1500 floats untouched. It
		// also reaches more distinct cells than the first.
		Vector3[] second = sweep(prebake, buffer, 500, out r, out _);
		Assert.Equal((500, 0, 0), (r.oldStart, r.newStart, r.newCount));
		Assert.InRange(second.Length, 1, 500);
		Assert.Equal(kept, buffer[..1500]);
		Assert.True(second.Select(p => cellOf[p]).Distinct().Count() > first.Select(p => cellOf[p]).Distinct().Count());
	}

	[Fact]
	public void F8TogglesTheLivePointsCastEachFrameIntoARingAfterTheSweepHalves()
	{
		pipeVision();
		Assert.InRange(dispatches()[1], 1, 4);
		// With live points off, only the scatter dispatch remains.
		Input.Press(KeyCode.F8);
		UnityHost.Frame();
		Assert.Single(dispatches());
		Input.Press(KeyCode.F8);
		Scene.frames(4);
		Assert.Equal(new[] { 900, 313 }, dispatches());

		using ScannerPointsBatch batch = new();
		for (int i = 0; i < ScannerPointsBatch.LiveCapacity + 2; i++) batch.addLivePoint(new Vector3(i, 0, 0), i % 2 == 0);
		ScannerDrawRanges r = batch.withLiveRange(default);
		// The live range sits after 600000 points and holds 20000. With two more than that added,
		// the ring overwrites slots 0 and 1 with points 20000 and 20001. Each point keeps its own
		// floor flag.
		Assert.Equal((600000, 20000), (r.liveStart, r.liveCount));
		batch.uploadDirty(r);
		Vector3[] data = new Vector3[620000];
		batch.pointsBuffer.GetData(data);
		Assert.Equal(new[] { (20000, true), (20001, false), (2, true), (3, false) }, data.Skip(600000).Take(4).Select(p => ((int)p.x, floor(p))));
	}

	[Fact]
	public void TheRenderPassLoadsResourcesScannerPointsAndItSavesBackTheSame()
	{
		byte[] b = strip();
		// With no file under Resources, the pass logs the missing file and the prebake holds no
		// data.
		Assert.Contains("ScannerPoints.bytes missing", log(pipeVision));
		Assert.False(prebake.hasData);
		string file = Path.Combine(AppContext.BaseDirectory, "Resources", "ScannerPoints.bytes");
		// Resources.Load reads from this folder, so the pass loads the strip's bytes. Saving them
		// again reproduces the file byte for byte.
		File.WriteAllBytes(file, b);
		try { pipeVision(); } finally { File.Delete(file); }
		Assert.Equal(b, save(prebake));
	}

	[Fact]
	public void WithoutTerrainNothingIsBakedAndAFileWithAnotherMagicIsRefused()
	{
		byte[] b = strip();
		// Bumping the first byte changes the magic, so loading it throws.
		b[0]++;
		UnityHost.Reset();
		ScannerPointsPrebake p = new();
		Assert.Contains("no terrain colliders", log(p.startBake));
		Assert.ThrowsAny<Exception>(() => p.loadFromBytes(b));
		// Neither the refused bake nor the refused load leaves baking or data behind.
		Assert.False(p.baking || p.hasData);
	}
}
