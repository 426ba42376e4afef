// A prop's local box, drawn when it has no wireframe mesh.
public struct PropBounds
{
    public float xMin, xMax, yMin, yMax, zMin, zMax;

    public PropBounds(float xMin, float xMax, float yMin, float yMax, float zMin, float zMax)
    {
        this.xMin = xMin;
        this.xMax = xMax;
        this.yMin = yMin;
        this.yMax = yMax;
        this.zMin = zMin;
        this.zMax = zMax;
    }
}
