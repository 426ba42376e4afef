using System;
using UnityEngine;

public static class Utils
{
    // "no position"
    public static readonly Vector3 INVALID_VECTOR3 = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);

    // C's fmod: the remainder keeps the sign of a.
    public static double fmod(double a, double b) => a % b;

    // 75 -> "1:15", 3675 -> "1:01:15"; rounds up; "--:--" when there is no finite time.
    public static string formatSecondsAsTime(double seconds)
    {
        if (!double.IsFinite(seconds) || seconds < 0) return "--:--";
        long total = (long)Math.Ceiling(seconds);
        long h = total / 3600, m = total / 60 % 60, s = total % 60;
        return h > 0 ? $"{h}:{m:00}:{s:00}" : $"{m}:{s:00}";
    }
}
