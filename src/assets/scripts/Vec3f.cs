/*
 * Plain float triple that converts implicitly to a Unity Vector3.
 */
using UnityEngine;

public struct Vec3f
{
    public float x, y, z;

    public Vec3f(float x, float y, float z)
    {
        this.x = x;
        this.y = y;
        this.z = z;
    }

    public static implicit operator Vector3(Vec3f v) => new Vector3(v.x, v.y, v.z);
}
