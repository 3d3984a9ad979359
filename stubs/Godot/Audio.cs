// Stand-in for the Godot engine (not the engine): the audio buses' volumes, written from the calls in src/. Nothing is heard.
using System;
using System.Collections.Generic;

namespace Godot;

/// <summary>
/// The audio buses. The bus layout is not written, so a bus is made on its first lookup, the way a
/// missing node is made where the scene would have held it; "Master" is bus 0.
/// </summary>
public static partial class AudioServer
{
    private static readonly List<string> _buses = ["Master"];
    private static readonly Dictionary<int, float> _volumesDb = new();

    public static int GetBusIndex(StringName busName)
    {
        lock (_buses)
        {
            if (!_buses.Contains(busName)) _buses.Add(busName);
            return _buses.IndexOf(busName);
        }
    }

    public static void SetBusVolumeDb(int busIdx, float volumeDb)
    {
        lock (_buses) _volumesDb[busIdx] = volumeDb;
    }

    /// <summary>The bus's volume in decibels (0 until set); for the host and the tests to read.</summary>
    public static float GetBusVolumeDb(int busIdx)
    {
        lock (_buses) return _volumesDb.GetValueOrDefault(busIdx);
    }
}

public static partial class Mathf
{
    /// <summary>A linear volume (1 = full) in decibels; 0 gives negative infinity.</summary>
    public static float LinearToDb(float linear) => 20f * MathF.Log10(linear);
}
