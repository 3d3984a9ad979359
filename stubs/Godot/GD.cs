// Stand-in for the Godot engine (not the engine): the global functions, written from the calls in src/.
using System;

namespace Godot;

public static partial class GD
{
    private static readonly Random Random = new();

    public static T Load<T>(string path) where T : Resource, new() => ResourceLoader.Load<T>(path);

    public static float Randf() => Random.NextSingle();

    public static uint Randi() => (uint)Random.NextInt64(uint.MaxValue + 1L);

    public static void Print(params object[] what) => Console.WriteLine(string.Concat(what));

    public static void PrintErr(params object[] what) => Console.Error.WriteLine(string.Concat(what));
}
