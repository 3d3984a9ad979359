// Stand-in for the Godot engine (not the engine): the main loop that steps frames, written from the calls in src/.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Godot;

public partial class SceneTree
{
    /// <summary>The fixed time a frame stands for.</summary>
    public const double FrameDelta = 1.0 / 60;

    private const int MaxDeferredRounds = 1000;

    private static readonly object _currentLock = new();
    private static readonly ConcurrentQueue<Action> _orphans = new();
    private static SceneTree? _current;

    private readonly ConcurrentQueue<Action> _deferred = new();
    private readonly List<Tween> _tweens = new();
    private readonly List<Node> _freeQueue = new();
    private MainLoopContext? _context;

    /// <summary>The tree that runs the main loop: the newest one installed (there is one at a time).</summary>
    internal static SceneTree? Current => _current;

    /// <summary>Raised for each node that leaves the tree.</summary>
    public event Action<Node>? NodeRemoved;

    /// <summary>The errors caught while stepping (the engine logs them and goes on).</summary>
    public List<Exception> Errors { get; } = new();

    public new class SignalName : GodotObject.SignalName
    {
        public static readonly StringName ProcessFrame = "process_frame";
    }

    /// <summary>
    /// Makes this the tree of the main loop: calls deferred while there was none move to it, and
    /// the calling thread's synchronization context becomes the main loop's.
    /// </summary>
    private void Install()
    {
        _context ??= new MainLoopContext(this);
        lock (_currentLock)
        {
            _current = this;
            while (_orphans.TryDequeue(out var action)) _deferred.Enqueue(action);
        }
        SynchronizationContext.SetSynchronizationContext(_context);
    }

    /// <summary>Queues an action for the main loop; from any thread.</summary>
    internal static void EnqueueOnMainLoop(Action action)
    {
        lock (_currentLock)
        {
            if (_current != null) _current._deferred.Enqueue(action);
            else _orphans.Enqueue(action);
        }
    }

    /// <summary>Logs an error caught on the main loop and keeps it in Errors.</summary>
    internal static void Report(Exception exception)
    {
        Console.Error.WriteLine($"ERROR: {exception}");
        var tree = _current;
        if (tree == null) return;
        lock (tree.Errors) tree.Errors.Add(exception);
    }

    /// <summary>
    /// Runs one frame: process_frame, deferred calls, _Process, _PhysicsProcess, tweens, the calls
    /// those queued (signal awaiters), then frees the nodes queued by QueueFree. Moved areas are
    /// seen by physics queries from its start and its end.
    /// </summary>
    public void Step()
    {
        if (_current != this || SynchronizationContext.Current != _context) Install();
        Area2D.FlushTransforms();
        Run(() => EmitSignal(SignalName.ProcessFrame));
        RunDeferred();
        foreach (var node in NodesInTree())
        {
            if (node.Tree == this && node.IsNodeReady() && node.CanProcess() && Node.Overrides(node.GetType(), nameof(Node._Process)))
                Run(() => node._Process(FrameDelta));
        }
        foreach (var node in NodesInTree())
        {
            if (node.Tree == this && node.IsNodeReady() && node.CanProcess() && node.IsPhysicsProcessing())
                Run(() => node._PhysicsProcess(FrameDelta));
        }
        foreach (var tween in _tweens.ToList())
        {
            if (!tween.Advance(FrameDelta)) _tweens.Remove(tween);
        }
        RunDeferred();
        FreeQueued();
        Area2D.FlushTransforms();
    }

    /// <summary>
    /// Steps frames until the condition holds or maxFrames have run; sleeps about 1 ms in a frame
    /// that left nothing queued, since work also arrives from network threads.
    /// </summary>
    public bool StepUntil(Func<bool> condition, int maxFrames = 600)
    {
        for (var frame = 0; frame < maxFrames; frame++)
        {
            if (condition()) return true;
            Step();
            if (_deferred.IsEmpty) Thread.Sleep(1);
        }
        return condition();
    }

    /// <summary>The nodes in the group, in tree order.</summary>
    public Collections.Array<Node> GetNodesInGroup(StringName group) =>
        new(NodesInTree().Where(n => n.IsInGroup(group)));

    public Node? GetFirstNodeInGroup(StringName group) => NodesInTree().FirstOrDefault(n => n.IsInGroup(group));

    /// <summary>Called by a node as it leaves the tree.</summary>
    internal void OnNodeExited(Node node) => NodeRemoved?.Invoke(node);

    internal void AddTween(Tween tween) => _tweens.Add(tween);

    internal void QueueFree(Node node) => _freeQueue.Add(node);

    /// <summary>Every node from Root down, parents before children.</summary>
    private List<Node> NodesInTree() => Root.InTreeOrder().ToList();

    /// <summary>Runs the queued calls, and those they queue, until none are left (at most 1000 rounds).</summary>
    private void RunDeferred()
    {
        for (var round = 0; round < MaxDeferredRounds && !_deferred.IsEmpty; round++)
        {
            for (var count = _deferred.Count; count > 0 && _deferred.TryDequeue(out var action); count--) Run(action);
        }
    }

    private void FreeQueued()
    {
        for (var round = 0; round < MaxDeferredRounds && _freeQueue.Count > 0; round++)
        {
            var nodes = _freeQueue.ToList();
            _freeQueue.Clear();
            foreach (var node in nodes) Run(node.Free);
        }
    }

    private static void Run(Action action)
    {
        try { action(); }
        catch (Exception exception) { Report(exception); }
    }

    /// <summary>Makes await continuations in client code resume on the main loop.</summary>
    private sealed class MainLoopContext(SceneTree tree) : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object? state) => tree._deferred.Enqueue(() => d(state));

        public override void Send(SendOrPostCallback d, object? state) => d(state);

        public override SynchronizationContext CreateCopy() => this;
    }
}
