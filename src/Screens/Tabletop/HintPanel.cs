/*
 * Shows hint messages one at a time. Every Set method builds its text, with an optional player
 * colour, and passes it to Enqueue. Enqueue queues a Hint carrying its own TaskCompletionSource
 * and calls ShowNext only when nothing is showing. ShowNext takes the next hint and builds a tween
 * that fades it in, holds it and fades it out. The tween's Finished handler completes that hint's
 * task and chains to the next, so hints play strictly in order, while CancelAllHints ends the
 * chain and completes every pending task.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Gnostica.Game;
using Godot;

namespace Gnostica.Client.Screens.Tabletop;

/// <summary>
/// Shows short messages one at a time: each fades in, stays a moment and fades out, and the next
/// queued one follows. Each Set method's task completes once its hint has been shown or cancelled.
/// </summary>
public partial class HintPanel : PanelContainer
{
    /// <summary>
    /// Each hint occupies the panel for fade-in plus hold plus fade-out: 0.25 + 2.5 + 0.25 = 3
    /// seconds before the next begins.
    /// </summary>
    private const double FadeSeconds = 0.25;
    private const double HoldSeconds = 2.5;

    /// <summary>
    /// Shown is always completed with TrySetResult, so completing a hint that is already done is
    /// harmless.
    /// </summary>
    private sealed record Hint(string Text, Color Color, TaskCompletionSource Shown);

    private readonly Queue<Hint> _queued = new();
    /// <summary>
    /// Null means idle. Enqueue tests it to decide whether to start showing, and OnHintShown clears
    /// it before moving on.
    /// </summary>
    private Hint? _current;
    private Tween? _tween;
    private Label _text = null!;

    public override void _Ready()
    {
        // Looked up by its unique % name here, because every hint writes its text and colour to
        // this label.
        _text = GetNode<Label>("%HintText");
        // Starts hidden; ShowNext shows the panel only while a hint is on screen.
        Hide();
    }

    public Task SetHintPlaceInitialMinion()
        => Enqueue("Your turn: place a small minion on any empty space.");

    public Task SetHintAuctionBid()
        => Enqueue("Bid for first player: drag a card from your hand to the auction.");

    public Task SetHintAuctionDraw()
        => Enqueue("Take a card from the auction pile.");

    public Task SetHintMoveRejection(MoveRejectionReason reason, string explanation)
    {
        var text = reason switch
        {
            MoveRejectionReason.NotCurrentTurn => "It is not your turn.",
            MoveRejectionReason.InvalidMove => "That move is not allowed.",
            MoveRejectionReason.WrongLifecycle => "The game is not in progress.",
            MoveRejectionReason.AttemptedImpersonation => "That move was sent for another player.",
            MoveRejectionReason.PlayerEliminated => "You have been eliminated.",
            _ => "Your move was rejected.",
        };
        // An explanation, when present, goes on its own line under the fixed reason text.
        return Enqueue(string.IsNullOrEmpty(explanation) ? text : $"{text}\n{explanation}");
    }

    public Task SetAnnounceFinalTurnHint(Player p)
        => Enqueue($"{p.Name} announced their final turn!", p.Color.GetGodotColor());

    public Task SetHintPlayerEliminated(Player p, bool isSelf)
        => Enqueue(isSelf ? "You have been eliminated." : $"{p.Name} has been eliminated.", p.Color.GetGodotColor());

    public Task SetHintOtherPlayerTurn(Player p)
        => Enqueue($"It is {p.Name}'s turn.", p.Color.GetGodotColor());

    /// <summary>Drops the hint on show and every queued one; their tasks complete at once.</summary>
    public void CancelAllHints()
    {
        // Stops the running fade so it no longer changes the panel's alpha.
        _tween?.Kill();
        _current?.Shown.TrySetResult();
        _current = null;
        // Queued hints are completed rather than discarded, so anything awaiting them resumes.
        while (_queued.TryDequeue(out var hint))
            hint.Shown.TrySetResult();
        Hide();
    }

    private Task Enqueue(string text, Color? color = null)
    {
        // White is the tint for hints that carry no player colour.
        var hint = new Hint(text, color ?? Colors.White, new TaskCompletionSource());
        _queued.Enqueue(hint);
        // Only an idle panel starts at once; otherwise the hint waits until the current tween
        // finishes and OnHintShown reaches it.
        if (_current == null)
            ShowNext();
        return hint.Shown.Task;
    }

    private void ShowNext()
    {
        // An empty queue ends the chain: the panel hides and _current stays null, so the next
        // Enqueue starts showing again.
        if (!_queued.TryDequeue(out _current))
        {
            Hide();
            return;
        }
        _text.Text = _current.Text;
        _text.SelfModulate = _current.Color;
        // Alpha is set to zero before Show, so the panel does not appear at full opacity before
        // the fade-in.
        Modulate = Colors.Transparent;
        Show();
        _tween = CreateTween();
        // Tween steps run one after another: fade in, hold, then fade out.
        _tween.TweenProperty(this, "modulate:a", 1f, FadeSeconds);
        _tween.TweenInterval(HoldSeconds);
        _tween.TweenProperty(this, "modulate:a", 0f, FadeSeconds);
        // A new tween is created for each hint, so this handler is attached once per hint.
        _tween.Finished += OnHintShown;
    }

    private void OnHintShown()
    {
        // Completes this hint's task before the next starts, so awaiting callers resume in the
        // order the hints were shown.
        _current?.Shown.TrySetResult();
        _current = null;
        ShowNext();
    }
}
