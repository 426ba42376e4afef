/*
 * Failed checks throw a plain Exception carrying the message.
 */
using System;
using System.Collections.Generic;

// Assertions that stay on in release builds.
public static class SUtil
{
    public static void ReleaseAssert(bool condition, string message)
    {
        if (!condition) throw new Exception("Assertion failed: " + message);
    }

    /// <summary>
    /// Uses EqualityComparer&lt;T&gt;.Default, so two nulls are equal; the message shows both
    /// values.
    /// </summary>
    public static void ReleaseAssertEqual<T>(T actual, T expected, string message = "")
    {
        if (!EqualityComparer<T>.Default.Equals(actual, expected)) throw new Exception($"Assertion failed: {actual} != {expected} {message}");
    }
}
