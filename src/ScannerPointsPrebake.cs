using System;
using System.Collections.Generic;
using UnityEngine;
using System.IO;
using System.Runtime.InteropServices;

// Baking: raycast the whole map once, bin hit points into a 1m grid.
// Sweeping: iterate cells, two-level culling, write compacted points into a buffer.
//
// A 'chunk' is a spatial grouping of cells (8x8x8 metres) used to cull or keep cells together.
// Cells are stored flat in a contiguous array, sorted by chunk.
// A cell tells you how many points it has and where they live in the shared native memory pool.

public class ScannerPointsPrebake : IDisposable
{
    public const int TARGET_POINTS_PER_CELL = 20;
    public const float FULL_DETAIL_DISTANCE = 10f; // Closer than this cells are always kept
    public const float MAX_DISTANCE = 100f; // Beyond this cells are always discarded

    private const float RAY_LENGTH = 100f;
    private const int MAX_TOTAL_POINTS = 50000000;
    private const double FRAME_BUDGET_MS = 20;
    private const double FILL_BUDGET_MS = 0.5;
    private const int CHUNK_SHIFT = 3; // Chunks are 8x8x8 cells. If we include a full chunk, include all it's cells

    // Bake state
    public bool baking { get; private set; } = false;
    private readonly Dictionary<Vector3Int, Cell> cells = new Dictionary<Vector3Int, Cell>();
    private readonly RaycastHit[] hits = new RaycastHit[64];
    private Bounds bounds;
    private long totalPoints;
    private long rayCount;
    private int maxCellCount;
    private System.Diagnostics.Stopwatch stopwatch;

    // Baked data
    private unsafe FlatCell* flatCells;
    private int flatCellCount;
    private unsafe Chunk* chunks;
    private int chunkCount;
    private unsafe float* pool; // int equals cell.poolOffset. cell.count*3 contiguous

    // Resumable state for stepFill's double-buffered sweep.
    private unsafe int* curChunkStart;
    private unsafe int* prevChunkStart;
    private int sweepHalf;
    private int prevHalf;
    private int sweepChunk;
    private int sweepWritten;
    private long sweepWanted;
    private int prevSweepWritten;
    private long prevSweepWanted;

    public bool hasData => chunkCount > 0;

    // Call once to start a bake, then call bakeStep once per frame until baking is false.
    public void startBake()
    {
        cells.Clear();
        freeBaked();
        totalPoints = 0;
        rayCount = 0;
        maxCellCount = 0;

        // Only need to cast rays at terrain colliders. Just ignore everything else.
        bool hasBounds = false;
        foreach (Collider c in UnityEngine.Object.FindObjectsByType<Collider>(FindObjectsSortMode.None))
        {
            // Keeps only colliders whose layer bit is in mask 64, the same mask the raycast uses.
            if (((1 << c.gameObject.layer) & 64) == 0) continue;
            // The first collider seeds the bounds. Encapsulating into a default Bounds would
            // stretch it to the origin.
            if (!hasBounds) bounds = c.bounds;
            else bounds.Encapsulate(c.bounds);
            hasBounds = true;
        }

        // baking stays false and freeBaked has already run, so hasData is false.
        if (!hasBounds)
        {
            Debug.LogWarning("ScannerPointsPrebake: no terrain colliders found");
            return;
        }

        stopwatch = System.Diagnostics.Stopwatch.StartNew();
        baking = true;
        Debug.Log($"ScannerPointsPrebake: baking, bounds {bounds}");
    }

    // Cast rays in bulk until the frame budget runs out. Picks a new random position for each step, spherical random direction.
    // Will be random and statistically uniform on average, provided the ray length is less than the bounds height of the
    // terrain. However simple converge to use max distance and tune bounds for now to achieve the target points quantity in our available cells.
    public void bakeStep()
    {
        if (!baking) return;
        double endTime = stopwatch.Elapsed.TotalMilliseconds + FRAME_BUDGET_MS;
        while (stopwatch.Elapsed.TotalMilliseconds < endTime)
        {
            // If the terrain has backfaces, we need to set this to be able to cast from underneath it.
            bool prevQueriesHitBackfaces = Physics.queriesHitBackfaces;
            Physics.queriesHitBackfaces = true;
            for (int i = 0; i < 256; ++i) castOneRay();
            // Restored after every batch so other physics queries in the frame keep their own
            // setting.
            Physics.queriesHitBackfaces = prevQueriesHitBackfaces;

            // Early exit once the fullest cell hits the target. maxCellCount is accurate - cells are never removed.
            if (maxCellCount >= TARGET_POINTS_PER_CELL || totalPoints >= MAX_TOTAL_POINTS)
            {
                baking = false;

                buildFlatCells(); // Copy cells into flat, sorted, native storage
                Debug.Log($"ScannerPointsPrebake: done in {stopwatch.Elapsed.TotalSeconds:F1}s, {rayCount} rays, {totalPoints} points, {cells.Count} cells, max {maxCellCount}");
                return;
            }
        }
        Debug.Log($"Max: {maxCellCount}");
    }

    private void castOneRay()
    {
        Vector3 rayPos = new Vector3(
            UnityEngine.Random.Range(bounds.min.x, bounds.max.x),
            UnityEngine.Random.Range(bounds.min.y, bounds.max.y),
            UnityEngine.Random.Range(bounds.min.z, bounds.max.z));
        Ray ray = new Ray(rayPos, UnityEngine.Random.onUnitSphere);

        // At most hits.Length (64) hits per ray are recorded; any beyond that are dropped.
        int hitCount = Physics.RaycastNonAlloc(ray, hits, RAY_LENGTH, 64);
        rayCount++;
        for (int i = 0; i < hitCount; ++i)
        {
            // Bin the hit point and the floor flag together
            Vector3 p = hits[i].point;
            // Flooring sends -0.2 to cell -1, not 0.
            Vector3Int cellIdx = new Vector3Int(
                Mathf.FloorToInt(p.x),
                Mathf.FloorToInt(p.y),
                Mathf.FloorToInt(p.z));

            if (!cells.TryGetValue(cellIdx, out Cell cell))
            {
                cell = new Cell();
                cells[cellIdx] = cell;
            }
            cell.add(new Vector3(
                ScannerPointsBatch.packFloor(p.x, ScannerPointsBatch.isFloorNormal(hits[i].normal)), p.y, p.z));

            totalPoints++;
            maxCellCount = Math.Max(maxCellCount, cell.count);
        }
    }

    private unsafe void buildFlatCells()
    {
        // Sort cells by chunk coordinate. Gives the sweep coherent memory access.
        var sorted = new KeyValuePair<Vector3Int, Cell>[cells.Count];
        int i = 0;
        foreach (var kvp in cells) sorted[i++] = kvp;
        // The arithmetic shift floors negative coordinates, so cells -8..-1 share chunk -1. Cells
        // within one chunk keep no particular order.
        Array.Sort(sorted, (a, b) =>
        {
            int c;
            c = (a.Key.x >> CHUNK_SHIFT).CompareTo(b.Key.x >> CHUNK_SHIFT); if (c != 0) return c;
            c = (a.Key.y >> CHUNK_SHIFT).CompareTo(b.Key.y >> CHUNK_SHIFT); if (c != 0) return c;
            return (a.Key.z >> CHUNK_SHIFT).CompareTo(b.Key.z >> CHUNK_SHIFT);
        });

        freeBaked();
        flatCellCount = sorted.Length;
        flatCells = (FlatCell*)NativeFuncs.malloc(flatCellCount * sizeof(FlatCell));
        // totalPoints counts every add, so this equals the sum of cell counts times 12 bytes.
        pool = (float*)NativeFuncs.malloc(totalPoints * 3 * 4);

        var chunkList = new List<Chunk>();
        Vector3Int currentChunk = default;
        // Counts floats. The bake stops within one batch of 256 rays times 64 hits past
        // MAX_TOTAL_POINTS, so this stays inside int.
        int poolOffset = 0;

        for (int j = 0; j < sorted.Length; ++j)
        {
            Vector3Int cellIndex = sorted[j].Key;
            Cell cell = sorted[j].Value;

            // Open a new chunk record whenever the chunk coordinate changes.
            Vector3Int chunkIndex = new Vector3Int(cellIndex.x >> CHUNK_SHIFT, cellIndex.y >> CHUNK_SHIFT, cellIndex.z >> CHUNK_SHIFT);
            // j == 0 is needed because currentChunk starts at (0,0,0), which may equal the first
            // real chunk.
            if (j == 0 || chunkIndex != currentChunk)
            {
                currentChunk = chunkIndex;
                int chunkSize = 1 << CHUNK_SHIFT;
                Vector3 chunkMin = new Vector3(chunkIndex.x * chunkSize, chunkIndex.y * chunkSize, chunkIndex.z * chunkSize);
                chunkList.Add(new Chunk
                {
                    min = chunkMin,
                    max = chunkMin + new Vector3(chunkSize, chunkSize, chunkSize),
                    firstCell = j,
                    cellCount = 0
                });
            }
            // Chunk is a struct and the list indexer returns a copy, so the change must be written
            // back.
            Chunk c = chunkList[chunkList.Count - 1];
            c.cellCount++;
            chunkList[chunkList.Count - 1] = c;

            flatCells[j] = new FlatCell
            {
                centre = new Vector3(cellIndex.x + 0.5f, cellIndex.y + 0.5f, cellIndex.z + 0.5f),
                count = cell.count,
                poolOffset = poolOffset
            };
            for (int k = 0; k < cell.count; ++k)
            {
                Vector3 p = cell.points[k];
                pool[poolOffset++] = p.x;
                pool[poolOffset++] = p.y;
                pool[poolOffset++] = p.z;
            }
        }

        chunkCount = chunkList.Count;
        chunks = (Chunk*)NativeFuncs.malloc(chunkCount * sizeof(Chunk));
        for (int j = 0; j < chunkCount; ++j) chunks[j] = chunkList[j];

        long bytes = (chunkCount + 1) * 4L;
        curChunkStart = (int*)NativeFuncs.malloc(bytes);
        prevChunkStart = (int*)NativeFuncs.malloc(bytes);
        NativeFuncs.memset((IntPtr)curChunkStart, 0, (UIntPtr)bytes);
        NativeFuncs.memset((IntPtr)prevChunkStart, 0, (UIntPtr)bytes);
    }

    private const int FILE_MAGIC = 0x31425053;

    public unsafe void saveToFile(string path)
    {
        long pointFloats = totalPoints * 3;
        using (var stream = new FileStream(path, FileMode.Create, FileAccess.Write))
        {
            // Header: magic, cell count, chunk count, then the pool length in floats as a long, 20
            // bytes in all. Blocks follow in the order chunks, cells, pool, in machine byte order.
            byte[] header = new byte[20];
            BitConverter.TryWriteBytes(header.AsSpan(0, 4), FILE_MAGIC);
            BitConverter.TryWriteBytes(header.AsSpan(4, 4), flatCellCount);
            BitConverter.TryWriteBytes(header.AsSpan(8, 4), chunkCount);
            BitConverter.TryWriteBytes(header.AsSpan(12, 8), pointFloats);
            stream.Write(header, 0, header.Length);
            writeBlock(stream, chunks, chunkCount * (long)sizeof(Chunk));
            writeBlock(stream, flatCells, flatCellCount * (long)sizeof(FlatCell));
            writeBlock(stream, pool, pointFloats * 4L);
        }
    }

    private static unsafe void writeBlock(Stream stream, void* data, long bytes)
    {
        // Raw memory goes through a 1 MiB managed buffer because Stream.Write takes an array.
        const int CHUNK_SIZE = 1 << 20;
        byte[] buf = new byte[CHUNK_SIZE];
        byte* src = (byte*)data;
        while (bytes > 0)
        {
            int n = (int)Math.Min(bytes, CHUNK_SIZE);
            fixed (byte* dst = buf) Buffer.MemoryCopy(src, dst, n, n);
            stream.Write(buf, 0, n);
            src += n;
            bytes -= n;
        }
    }

    // We need to load via this mechanism for WebGL support (no file path access without async unity file access.
    public unsafe void loadFromBytes(byte[] data)
    {
        fixed (byte* b = data)
        {
            byte* src = b;
            SUtil.ReleaseAssertEqual(*(int*)src, FILE_MAGIC);
            int flatCellCountLocal = *(int*)(src + 4);
            int chunkCountLocal = *(int*)(src + 8);
            long pointFloats = *(long*)(src + 12);
            src += 20;

            freeBaked();
            cells.Clear();
            flatCellCount = flatCellCountLocal;
            chunkCount = chunkCountLocal;
            // The file stores floats, so this recovers the point count.
            totalPoints = pointFloats / 3;

            long chunkBytes = chunkCount * (long)sizeof(Chunk);
            long cellBytes = flatCellCount * (long)sizeof(FlatCell);
            long poolBytes = pointFloats * 4L;
            chunks = (Chunk*)NativeFuncs.malloc(chunkBytes);
            flatCells = (FlatCell*)NativeFuncs.malloc(cellBytes);
            pool = (float*)NativeFuncs.malloc(poolBytes);
            // Blocks are read back in the order saveToFile wrote them.
            Buffer.MemoryCopy(src, chunks, chunkBytes, chunkBytes);
            Buffer.MemoryCopy(src + chunkBytes, flatCells, cellBytes, cellBytes);
            Buffer.MemoryCopy(src + chunkBytes + cellBytes, pool, poolBytes, poolBytes);

            long bytes = (chunkCount + 1) * 4L;
            curChunkStart = (int*)NativeFuncs.malloc(bytes);
            prevChunkStart = (int*)NativeFuncs.malloc(bytes);
            NativeFuncs.memset((IntPtr)curChunkStart, 0, (UIntPtr)bytes);
            NativeFuncs.memset((IntPtr)prevChunkStart, 0, (UIntPtr)bytes);
        }
    }

    /// <summary>
    /// Also resets the sweep, so new data starts a fresh sweep in half 0.
    /// </summary>
    private unsafe void freeBaked()
    {
        if (flatCells != null) NativeFuncs.free((IntPtr)flatCells);
        if (chunks != null) NativeFuncs.free((IntPtr)chunks);
        if (pool != null) NativeFuncs.free((IntPtr)pool);
        if (curChunkStart != null) NativeFuncs.free((IntPtr)curChunkStart);
        if (prevChunkStart != null) NativeFuncs.free((IntPtr)prevChunkStart);
        flatCells = null;
        chunks = null;
        pool = null;
        curChunkStart = null;
        prevChunkStart = null;
        flatCellCount = 0;
        chunkCount = 0;
        sweepHalf = 0;
        prevHalf = 0;
        sweepChunk = 0;
        sweepWritten = 0;
        sweepWanted = 0;
        prevSweepWritten = 0;
        prevSweepWanted = 0;
    }

    public void Dispose() => freeBaked();

    /// <summary>
    /// Fills one half of a double-buffered destination a little at a time. destBase holds two
    /// halves of capacity points each, 3 floats per point. A sweep over all chunks can span many
    /// calls and resumes at sweepChunk. The returned ranges show the caller what to upload and what
    /// to draw.
    /// </summary>
    public unsafe ScannerDrawRanges stepFill(Vector3 viewPos, float* destBase, int capacity, out int wantedCount)
    {
        if (chunkCount == 0) { wantedCount = 0; return default; }

        float* dest = destBase + (long)sweepHalf * capacity * 3;
        int writtenBefore = sweepWritten;
        long endTick = System.Diagnostics.Stopwatch.GetTimestamp()
                     + (long)(FILL_BUDGET_MS * System.Diagnostics.Stopwatch.Frequency / 1000.0);
        // Scales by last sweep's demand, so a full sweep roughly fits capacity. For example,
        // 200000 wanted with capacity 100000 gives 0.5. The first sweep uses 1.0.
        double scale = prevSweepWanted > capacity ? (double)capacity / prevSweepWanted : 1.0;
        float vx = viewPos.x, vy = viewPos.y, vz = viewPos.z;

        while (sweepChunk < chunkCount)
        {
            // Records where this chunk's points begin in the current half. Culled chunks get an
            // entry too, so the starts never decrease. The next sweep reads these through
            // prevChunkStart.
            curChunkStart[sweepChunk] = sweepWritten;
            Chunk* chunk = &chunks[sweepChunk++];

            // Distance per axis from the view to the chunk box, zero when inside it. The chunk is
            // culled whole when its nearest point is MAX_DISTANCE or more away.
            float cx = Math.Max(Math.Max(chunk->min.x - vx, vx - chunk->max.x), 0f);
            float cy = Math.Max(Math.Max(chunk->min.y - vy, vy - chunk->max.y), 0f);
            float cz = Math.Max(Math.Max(chunk->min.z - vz, vz - chunk->max.z), 0f);
            if (cx * cx + cy * cy + cz * cz < MAX_DISTANCE * MAX_DISTANCE)
            {
                // Copy in runs - a run is just consecutive cells.
                int runDest = 0, runSrc = 0, runLen = 0;
                int cellEnd = chunk->firstCell + chunk->cellCount;
                for (int ci = chunk->firstCell; ci < cellEnd; ++ci)
                {
                    FlatCell* cell = &flatCells[ci];
                    float dx = cell->centre.x - vx, dy = cell->centre.y - vy, dz = cell->centre.z - vz;
                    float distSq = dx * dx + dy * dy + dz * dz;
                    // Fractional part of ci times the golden ratio conjugate gives a fixed
                    // per-cell value in [0,1). Adding it before truncating dithers the rounding.
                    // For example, 2.4 becomes 3 when rank is at least 0.6, and 2 otherwise.
                    double rank = ci * 0.6180339887498949 % 1.0;
                    int wanted;
                    if (distSq <= FULL_DETAIL_DISTANCE * FULL_DETAIL_DISTANCE)
                    {
                        wanted = cell->count;
                    }
                    else if (distSq < MAX_DISTANCE * MAX_DISTANCE)
                    {
                        float dist = Mathf.Sqrt(distSq);
                        // f falls linearly from 1 at 10m to 0 at 100m and is then cubed. At 55m f
                        // is 0.5, so 20 * 0.125 = 2.5 plus rank gives 2 or 3.
                        float f = 1.0f - ((dist - FULL_DETAIL_DISTANCE) / (MAX_DISTANCE - FULL_DETAIL_DISTANCE));
                        wanted = Math.Min(cell->count, (int)((TARGET_POINTS_PER_CELL * f * f * f) + rank));
                    }
                    else
                    {
                        continue;
                    }
                    sweepWanted += wanted;

                    // Only a prefix of each cell's points is taken, capped by remaining capacity.
                    // Once the half is full, write is zero, but later cells still add to
                    // sweepWanted.
                    int write = Math.Min(Math.Min((int)(wanted * scale + rank), cell->count), capacity - sweepWritten);
                    if (write > 0)
                    {
                        // A run can only grow while every earlier cell in it wrote all its points.
                        // A partial cell leaves a gap in the pool, so the next cell fails this
                        // test and starts a new run.
                        if (runLen > 0 && cell->poolOffset == runSrc + runLen * 3)
                        {
                            runLen += write; // extends the same run
                        }
                        else
                        {
                            if (runLen > 0)
                                NativeFuncs.memcpy((IntPtr)(dest + runDest * 3), (IntPtr)(pool + runSrc), runLen * 3L * 4);
                            runDest = sweepWritten;
                            runSrc = cell->poolOffset;
                            runLen = write;
                        }
                        sweepWritten += write;
                    }
                }
                if (runLen > 0)
                    NativeFuncs.memcpy((IntPtr)(dest + runDest * 3), (IntPtr)(pool + runSrc), runLen * 3L * 4);

                // The budget is only checked after a kept chunk is finished, so a call always
                // stops on a chunk boundary. Culled chunks are skipped without checking the time.
                if (System.Diagnostics.Stopwatch.GetTimestamp() >= endTick) break;
            }
        }

        ScannerDrawRanges r = default;
        // Dirty range covers only the points written by this call, as an absolute index across
        // both halves.
        r.dirtyStart = sweepHalf * capacity + writtenBefore;
        r.dirtyCount = sweepWritten - writtenBefore;

        if (sweepChunk >= chunkCount)
        {
            // Sentinel entry at index chunkCount; this is why the arrays hold chunkCount + 1 ints.
            curChunkStart[chunkCount] = sweepWritten;
            int* tmp = curChunkStart; curChunkStart = prevChunkStart; prevChunkStart = tmp;
            // We have finished filling the 'cur' buffer. It's now finished and ready to be swapped.
            prevSweepWritten = sweepWritten;
            prevSweepWanted = sweepWanted;
            prevHalf = sweepHalf;
            sweepHalf = 1 - sweepHalf;
            sweepChunk = 0; sweepWritten = 0; sweepWanted = 0;
        }

        // Clamped because the sum over all cells is a long.
        wantedCount = (int)Math.Min(prevSweepWanted, int.MaxValue);
        // Chunks not yet reswept still have their points in the previous half, starting at
        // prevChunkStart[sweepChunk]. New and old ranges together cover every chunk once. Right
        // after a swap sweepChunk is 0, so the old range is the whole previous sweep.
        if (prevSweepWritten > 0)
        {
            int oldStart = prevChunkStart[sweepChunk];
            r.oldStart = prevHalf * capacity + oldStart;
            r.oldCount = prevSweepWritten - oldStart;
        }
        r.newStart = sweepHalf * capacity;
        r.newCount = sweepWritten;
        return r;
    }

    // Bake-time grouping of floor-packed points - see ScannerPointsBatch.
    private class Cell
    {
        public Vector3[] points = new Vector3[16];
        public int count;
        public void add(Vector3 p)
        {
            // Starts at 16 points and doubles when full.
            if (count == points.Length) Array.Resize(ref points, points.Length * 2);
            points[count++] = p;
        }
    }

    // Unmanaged storage for fast fill.
    [StructLayout(LayoutKind.Sequential)]
    private struct FlatCell
    {
        public Vector3 centre;
        public int count;
        public int poolOffset; // Floats, not points. Multiply by 4 to get the byte offset in the pool.
    }

    // Spatial acceleration structure.
    [StructLayout(LayoutKind.Sequential)]
    private struct Chunk
    {
        public Vector3 min;
        public Vector3 max;
        public int firstCell;
        public int cellCount;
    }
}
