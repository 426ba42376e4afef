// Point ranges (in points, not floats) of ScannerPointsBatch.points: what to upload and what to draw.
public struct ScannerDrawRanges
{
    public int dirtyStart, dirtyCount;
    public int oldStart, oldCount;
    public int newStart, newCount;
    public int liveStart, liveCount;
}
