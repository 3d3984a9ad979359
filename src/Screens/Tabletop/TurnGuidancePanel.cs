/*
 * Shows a titled, indented tree of turn guidance entries, with icons for current, completed and
 * skipped steps and a skip button on skippable ones. SetPlayerAction computes and stores the
 * guidance result, then rebuilds the tree and title once the node is ready; if it is called
 * earlier, _Ready renders the stored result instead. Each rebuild frees the previous rows and
 * hides the panel when there is no result. Pressing any skip button raises SkipButtonClicked,
 * whose subscribers are dropped when the panel leaves the tree.
 */
using Godot;

using Gnostica.Game;

using System;

namespace Gnostica.Client.Screens.Tabletop;

public partial class TurnGuidancePanel : CenterContainer
{
  /// <summary>
  /// Indent per nesting level, so an entry at depth 2 gets a 10-space prefix.
  /// </summary>
  private const int SpacesPerDepth = 5;

  private Label _title = null!;

  private VBoxContainer _guidanceTree = null!;

  /// <summary>
  /// Stays null until SetPlayerAction runs; while null, the panel is hidden and the title keeps its
  /// scene text.
  /// </summary>
  private TurnGuidanceResult? _result;

  private Texture2D _completedIcon
    = ResourceLoader.Load<Texture2D>(
      "res://assets/guidance_icons/completed.svg",
      cacheMode: ResourceLoader.CacheMode.Reuse);

  private Texture2D _skipIcon
    = ResourceLoader.Load<Texture2D>(
      "res://assets/guidance_icons/skip.svg",
      cacheMode: ResourceLoader.CacheMode.Reuse);

  private Texture2D _currentIcon
    = ResourceLoader.Load<Texture2D>(
      "res://assets/guidance_icons/current.svg",
      cacheMode: ResourceLoader.CacheMode.Reuse);

  public event EventHandler? SkipButtonClicked;

  public override void _Ready()
  {
    _title = GetNode<Label>("%Title");
    _guidanceTree = GetNode<VBoxContainer>("%GuidanceTree");

    SetTitleText();
    SetGuidance();
  }

  public void SetPlayerAction(PlayerAction action)
  {
    _result = TurnGuidance.Compute(action);
    // Before _Ready, _title and _guidanceTree are still unset, so rendering here would fail and is
    // left to _Ready.
    if (IsNodeReady())
    {
      SetGuidance();
      SetTitleText();
    }
  }

  private void SetTitleText()
  {
    if (_result is not null)
    {
      _title.Text = _result.Title;
    }
  }

  private void SetGuidance()
  {
    foreach (var node in _guidanceTree.GetChildren())
    {
      // QueueFree deletes at the end of the frame, so the old rows remain children briefly while
      // the new ones are added.
      node.QueueFree();
    }

    if (_result is null)
    {
      Visible = false;
      return;
    }

    foreach (var entry in _result.Entries)
    {
      RenderEntryRecursively(entry, 0);
    }

    Visible = true;
  }

  private void RenderEntryRecursively(
    TurnGuidanceEntry entry,
    int depth)
  {
    // Indentation is done with leading spaces in the label text rather than with container
    // margins.
    var prefix = new String(' ', depth * SpacesPerDepth);
    CreateTreeEntry(prefix, entry);
    foreach (var subEntry in entry.SubEntries)
    {
      RenderEntryRecursively(subEntry, depth + 1);
    }
  }

  private void CreateTreeEntry(
    string prefix,
    TurnGuidanceEntry entry)
  {
    var container = new HBoxContainer();

    var label = new Label()
    {
      Text = prefix + entry.Description,
      SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
    };
    if (entry.IsCurrent)
    {
      label.SelfModulate = Colors.Gold;
    }
    container.AddChild(label);

    if (entry.IsSkippable)
    {
      var button = new Button
      {
        SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
        SizeFlagsHorizontal = Control.SizeFlags.ShrinkEnd,
        Icon = _skipIcon,
        SelfModulate = Colors.Red
      };
      // Every skip button raises the same argument-free event, so subscribers cannot tell which
      // entry was pressed.
      button.Pressed += OnSkipButtonPressed;
      container.AddChild(button);
    }

    if (entry.IsCurrent)
    {
      var currentIcon = new TextureRect
      {
        Texture = _currentIcon,
        SelfModulate = Colors.Gold,
        SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
        SizeFlagsHorizontal = Control.SizeFlags.ShrinkEnd,
      };
      container.AddChild(currentIcon);
    }

    if (entry.IsCompleted)
    {
      var completedIcon = new TextureRect
      {
        Texture = _completedIcon,
        SelfModulate = Colors.Green,
        SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
        SizeFlagsHorizontal = Control.SizeFlags.ShrinkEnd,
      };
      container.AddChild(completedIcon);
    }

    if (entry.WasSkipped)
    {
      var skippedIcon = new TextureRect
      {
        Texture = _skipIcon,
        SelfModulate = Colors.LightGreen,
        SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
        SizeFlagsHorizontal = Control.SizeFlags.ShrinkEnd,
      };
      container.AddChild(skippedIcon);
    }

    _guidanceTree.AddChild(container);
  }

  private void OnSkipButtonPressed()
  {
    SkipButtonClicked?.Invoke(this, EventArgs.Empty);
  }

  public override void _ExitTree()
  {
    // Dropping all subscribers on exit means a panel that is re-added to the tree starts with no
    // handlers.
    SkipButtonClicked = null;
  }
}
