/*
 * Checks the options panel opened from the welcome screen: its volume, track and screen-effect
 * settings, the about text, and the scrolling pregame background. Each test gets its own SceneTree
 * and a fresh temporary user directory set as ProjectSettings.UserDirectory, so saved options
 * never carry over between tests. A setting is shown to be saved by constructing a new
 * AudioOptions, MusicOptions or VideoOptions and reading back what was stored. EventBus events are
 * static, so each test removes its own handler in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Gnostica.Client;
using Gnostica.Client.Components.Pregame;
using Gnostica.Client.Screens.Options;
using Godot;
using Xunit;

namespace Gnostica.Tests;

/// <summary>The options panel's tabs, the options they save, and the pregame background.</summary>
[Collection("Engine")]
public sealed class OptionsTests : IDisposable
{
    private readonly SceneTree _tree = new();
    private readonly string _userDirectory = Directory.CreateTempSubdirectory("gnostica-options-").FullName;

    public OptionsTests() => ProjectSettings.UserDirectory = _userDirectory;

    public void Dispose() => Directory.Delete(_userDirectory, recursive: true);

    private static float BusDb(string bus) => AudioServer.GetBusVolumeDb(AudioServer.GetBusIndex(bus));

    /// <summary>The options panel as the welcome screen's Options button opens it.</summary>
    private OptionsPanel Open()
    {
        // A Game node goes into the tree before the welcome screen is added.
        _tree.Root.AddChild(new Gnostica.Game.Game());
        var welcome = ResourceLoader.Load<PackedScene>("res://scenes/screens/welcome/welcome.tscn").Instantiate<Gnostica.Client.Screens.Welcome.Welcome>();
        _tree.Root.AddChild(welcome);
        welcome.GetNode<Button>("%Options").EmitSignal(BaseButton.SignalName.Pressed);
        // Pressing Options adds the panel as a direct child named OptionsPanel.
        return welcome.GetNode<OptionsPanel>("OptionsPanel");
    }

    [Fact]
    public void VolumeSlidersSetTheBusesAndAreSavedWhenThePanelCloses()
    {
        var panel = Open();
        panel.GetNode<Slider>("%MasterVolume").Value = 0.5;
        panel.GetNode<Slider>("%MusicVolume").Value = 0.25;
        panel.GetNode<Slider>("%SfxVolume").Value = 0.75;
        // Sliders hold linear values and the buses decibels: 0.5 becomes about -6.02 dB, compared
        // to three decimal places.
        Assert.Equal(Mathf.LinearToDb(0.5f), BusDb("Master"), 3);
        Assert.Equal(Mathf.LinearToDb(0.25f), BusDb("Music"), 3);
        Assert.Equal(Mathf.LinearToDb(0.75f), BusDb("SFX"), 3);

        panel.GetNode<Button>("%Close").EmitSignal(BaseButton.SignalName.Pressed);
        // One step lets the close finish, after which the panel is no longer a valid instance.
        _tree.Step();
        Assert.False(GodotObject.IsInstanceValid(panel));
        // Resetting the Music bus to 0 dB lets the last check prove that a new AudioOptions
        // applies the saved 0.25 again, about -12.04 dB.
        AudioServer.SetBusVolumeDb(AudioServer.GetBusIndex("Music"), 0);
        var next = new AudioOptions();

        Assert.Equal((0.5f, 0.25f, 0.75f), (next.MasterVolume, next.MusicVolume, next.SfxVolume));
        Assert.Equal(Mathf.LinearToDb(0.25f), BusDb("Music"), 3);
    }

    [Fact]
    public void TrackSwitchedOffInTheAudioTabIsSavedAtOnceAndAnnounced()
    {
        var track = MusicLibrary.Tracks.First(t => t.Playlist == MusicPlaylistGroup.Ingame);
        var changes = 0;
        EventHandler onChanged = (_, _) => changes++;
        EventBus.MusicOptionsChanged += onChanged;
        try
        {
            var box = Open().GetNode<VBoxContainer>("%IngameTrackList").GetChildren().OfType<CheckBox>().Single(b => b.Text == track.Title);
            Assert.True(box.ButtonPressed);

            box.ButtonPressed = false;

            // Exactly one announcement, raised by the toggle itself without closing the panel.
            Assert.Equal(1, changes);
            Assert.False(new MusicOptions().IsTrackEnabled(track.Id));
            // Only the switched-off track is affected; the first track in the library stays
            // enabled.
            Assert.True(new MusicOptions().IsTrackEnabled(MusicLibrary.Tracks[0].Id));
        }
        finally
        {
            EventBus.MusicOptionsChanged -= onChanged;
        }
    }

    [Fact]
    public void VideoTabChoiceIsSavedBroadcastAndBroadcastAgainAtStart()
    {
        var effects = new List<ScreenEffectType>();
        EventHandler<ScreenEffectEventArgs> onChanged = (_, e) => effects.Add(e.ScreenEffect);
        EventBus.ScreenEffectChanged += onChanged;
        try
        {
            var choice = Open().GetNode<OptionButton>("%ScreenEffect");
            // Clears anything raised while the panel was opening, so only the choice is counted.
            effects.Clear();
            choice.EmitSignal(OptionButton.SignalName.ItemSelected, choice.GetItemIndex((int)ScreenEffectType.Fog));
            Assert.Equal([ScreenEffectType.Fog], effects);

            effects.Clear();
            // Constructing VideoOptions on its own raises the saved effect once more.
            _ = new VideoOptions();
            Assert.Equal([ScreenEffectType.Fog], effects);
        }
        finally
        {
            EventBus.ScreenEffectChanged -= onChanged;
        }
    }

    [Fact]
    public void AboutTabShowsAboutTextAndOpensItsLink()
    {
        var about = Open().GetNode<AboutText>("%AboutText");

        Assert.Equal(File.ReadAllText(Path.Combine(ProjectSettings.ProjectDirectory, "scenes/screens/options/about.txt")), about.Text);
        // The first url tag's target is the link the about text opens.
        var link = Regex.Match(about.Text, @"\[url=([^\]]+)\]").Groups[1].Value;
        Assert.NotEmpty(link);
        about.EmitSignal(RichTextLabel.SignalName.MetaClicked, link);
        // OS.LastShellOpened holds the last target handed to the shell.
        Assert.Equal(link, OS.LastShellOpened);
    }

    [Fact]
    public void PregameBackgroundScrollsAndFollowsTheWindowSize()
    {
        var screen = new Node2D();
        _tree.Root.AddChild(screen);
        var root = new BackgroundScrollRoot();
        screen.AddChild(root);
        var layer = root.GetNode<BackgroundScrollLayer>("%BackgroundScrollLayer");

        _tree.Root.Size = new Vector2I(1000, 600);

        Assert.Equal(new Vector2(1000, 600), root.GetNode<ColorRect>("%Background").Size);
        var columns = layer.GetChildren().OfType<TextureRect>().ToList();
        // Columns 270 wide and spaced 275 apart repeat until they pass the 1000-pixel width: the
        // last starts at 825 and ends at 1095.
        Assert.Equal([0f, 275f, 550f, 825f], columns.Select(c => c.Position.X));
        Assert.All(columns, c => Assert.Equal(new Vector2(270, 1140), c.Size));

        // The scrolling runs on the only tween being processed.
        var scroll = Assert.Single(_tree.GetProcessedTweens());
        scroll.CustomStep(12);
        // After 12 seconds, columns 0 and 2 sit at -540 and columns 1 and 3 at 0.
        Assert.Equal([-540f, 0f, -540f, 0f], columns.Select(c => c.Position.Y));
    }
}
