using System;
using System.Runtime.InteropServices;
using UnityEngine;

// Scanner points as xyz floats: two sweep halves of SweepCapacity points, then a ring of live points.
// The floor flag rides in the lowest mantissa bit of x (see packFloor).
public unsafe class ScannerPointsBatch : IDisposable
{
    public const int SweepCapacity = 300000;
    public const int LiveCapacity = 20000;
    const int LiveStart = 2 * SweepCapacity;
    const float FloorMinNormalY = 0.7f; // up to ~45 degrees of slope counts as floor

    public float* points;
    public GraphicsBuffer pointsBuffer;

    readonly Vector3[] store = new Vector3[LiveStart + LiveCapacity];
    GCHandle pin;
    int liveNext, liveFilled, liveUnsent;

    public ScannerPointsBatch()
    {
        pin = GCHandle.Alloc(store, GCHandleType.Pinned);
        points = (float*)pin.AddrOfPinnedObject();
        pointsBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, store.Length, 12);
    }

    public static bool isFloorNormal(Vector3 normal) => normal.y >= FloorMinNormalY;

    public static float packFloor(float x, bool floor)
    {
        int bits = *(int*)&x;
        bits = floor ? bits | 1 : bits & ~1;
        return *(float*)&bits;
    }

    public void addLivePoint(Vector3 p, bool floor)
    {
        store[LiveStart + liveNext] = new Vector3(packFloor(p.x, floor), p.y, p.z);
        liveNext = (liveNext + 1) % LiveCapacity;
        liveFilled = Math.Min(liveFilled + 1, LiveCapacity);
        liveUnsent = Math.Min(liveUnsent + 1, LiveCapacity);
    }

    public ScannerDrawRanges withLiveRange(ScannerDrawRanges ranges)
    {
        ranges.liveStart = LiveStart;
        ranges.liveCount = liveFilled;
        return ranges;
    }

    public void uploadDirty(ScannerDrawRanges ranges)
    {
        if (ranges.dirtyCount > 0)
            pointsBuffer.SetData(store, ranges.dirtyStart, ranges.dirtyStart, ranges.dirtyCount);
        if (ranges.liveCount == 0 || liveUnsent == 0)
            return;
        // the ring slots written since the last upload, in at most two runs
        int first = (liveNext - liveUnsent + LiveCapacity) % LiveCapacity;
        int run = Math.Min(liveUnsent, LiveCapacity - first);
        pointsBuffer.SetData(store, LiveStart + first, LiveStart + first, run);
        if (run < liveUnsent)
            pointsBuffer.SetData(store, LiveStart, LiveStart, liveUnsent - run);
        liveUnsent = 0;
    }

    public void Dispose()
    {
        pointsBuffer?.Dispose();
        pointsBuffer = null;
        if (pin.IsAllocated)
            pin.Free();
        points = null;
    }
}
