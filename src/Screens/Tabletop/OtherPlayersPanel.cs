using Godot;

namespace Gnostica.Client.Screens.Tabletop;

/// <summary>
/// The strip of opponents' panels. It shows at half size and grows to full size while the pointer
/// rests over it; it can be held open (setup) or locked open (while an opponent's stash can be
/// dragged from), and it shrinks out of the way while a piece is dragged.
/// </summary>
public partial class OtherPlayersPanel : PanelContainer
{
    private static readonly Vector2 ShrunkScale = new(0.5f, 0.5f);
    private const double ResizeSeconds = 0.15;

    private bool _isGrown = true;
    private bool _isLockedOpen;
    private bool _reopenAfterDrag;
    private Tween? _resizeTween;

    /// <summary>When set, hovering grows the panel and leaving it shrinks the panel.</summary>
    public bool EnableHoverGrowShrink { get; set; } = true;

    public override void _Input(InputEvent @event)
    {
        // Motion with a button held is a drag, which must not pull the panel over the board.
        if (!EnableHoverGrowShrink || _isLockedOpen || @event is not InputEventMouseMotion { ButtonMask: 0 } motion)
            return;

        var isHovered = GetGlobalRect().HasPoint(motion.Position);
        if (isHovered != _isGrown)
            ResizeTo(isHovered);
    }

    public void GrowPanel() => ResizeTo(true);

    public void ShrinkPanel() => ResizeTo(false);

    /// <summary>Holds the panel open, whatever the pointer does, until UnlockOpen.</summary>
    public void LockOpen()
    {
        _isLockedOpen = true;
        GrowPanel();
    }

    /// <summary>Releases LockOpen; the panel then follows the pointer again.</summary>
    public void UnlockOpen()
    {
        if (!_isLockedOpen)
            return;
        _isLockedOpen = false;
        if (EnableHoverGrowShrink)
            ShrinkPanel();
    }

    /// <summary>Shrinks the panel for a drag, remembering whether it was open.</summary>
    public void CloseWhileDragging()
    {
        _reopenAfterDrag = _isGrown;
        ShrinkPanel();
    }

    /// <summary>Reopens the panel if it was open when the cancelled drag began.</summary>
    public void RestoreAfterCancelledDrag()
    {
        if (_reopenAfterDrag)
            GrowPanel();
        _reopenAfterDrag = false;
    }

    private void ResizeTo(bool grown)
    {
        _isGrown = grown;
        _resizeTween?.Kill();
        _resizeTween = CreateTween().SetTrans(Tween.TransitionType.Cubic);
        _resizeTween.TweenProperty(this, PropertyNodePaths.Scale, grown ? Vector2.One : ShrunkScale, ResizeSeconds);
    }
}
