// Stand-in for the Godot engine (not the engine): the tree's running tweens and stepping a tween by hand, so the tests and the host can watch a tween that loops forever (the main loop's frames never play one).
using System.Linq;

namespace Godot;

public partial class SceneTree
{
    /// <summary>The tweens not yet killed or finished, in the order they were made.</summary>
    public Collections.Array<Tween> GetProcessedTweens() => new(_tweens.Where(tween => tween.IsRunning()));
}

public partial class Tween
{
    public bool IsRunning() => !_dead && IsInstanceValid(_boundNode);

    /// <summary>
    /// Plays the tween by hand: a finite tween finishes as on a frame; one that loops forever plays
    /// one loop, each tweener to its final value, whatever the delta. True while the tween goes on.
    /// </summary>
    public bool CustomStep(double delta)
    {
        if (_loops != 0) return Advance();
        if (!IsRunning()) return false;
        foreach (var tweener in _tweeners) tweener.Apply();
        return true;
    }
}
