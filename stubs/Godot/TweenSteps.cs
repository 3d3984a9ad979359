// Stand-in for the Godot engine (not the engine): the tree's running tweens and stepping a tween by hand, for the tests to watch tweens.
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

    /// <summary>The loops still to play: -1 for a tween that loops forever, 0 once it has finished.</summary>
    public int GetLoopsLeft() => _loops == 0 ? -1 : _dead ? 0 : _loops - _loopsDone;

    /// <summary>Moves the tween on by delta seconds, as frames do. True while the tween goes on.</summary>
    public bool CustomStep(double delta) => Advance(delta);
}
