/*
 * Shows a score as a row of up to twelve colored squares plus a numeric label. The three exported
 * properties store their value and redraw only once the node is ready; _Ready then resolves the
 * child nodes and applies all three. Target score decides how many squares are visible, current
 * score decides their colors, and height sets the size of both the row and the label.
 */
using Gnostica.Game;
using Godot;

namespace Gnostica.Client.Screens.Tabletop;

public partial class ScoreIndicator : HBoxContainer {
    /// <summary>
    /// Each member's numeric value is used directly as the pixel height and font size in SetHeight.
    /// </summary>
    public enum IndicatorHeight {
        Small = 16,
        Large = 32,
    }

    private GameLength _targetScore;
    private uint _currentScore;

    [Export]
    public IndicatorHeight Height {
        get => _height;
        set {
            _height = value;
            if (IsNodeReady()) SetHeight();
        }
    }

    [Export]
    public GameLength TargetScore {
        get => _targetScore;
        set {
            _targetScore = value;
            if (IsNodeReady()) SetTargetScore();
        }
    }

    [Export]
    public uint CurrentScore {
        get => _currentScore;
        set {
            _currentScore = value;
            if (IsNodeReady()) SetCurrentScore();
        }
    }

    public override void _Ready() {
        _numericScore = GetNode<Label>("%NumericScore");

        // Squares are unique-named child nodes called "0" to "11", matching the twelve array
        // slots.
        for (var i = 0; i <= 11; i++) {
            _scoreSquares[i] = GetNode<ColorRect>($"%{i}");
        }
            
        SetTargetScore();
        SetCurrentScore();
        SetHeight();
    }
    
    private void SetTargetScore() {
        var target = (int) _targetScore;
        
        for (var i = 0; i <= 11; i++) {
            // Shows squares 0 through target + 1, so a target of 5 shows squares 0 to 6.
            _scoreSquares[i].Visible = i <= target + 1;
        }
    }

    private void SetCurrentScore() {
        var target = (int) _targetScore;

        // Square 0 is never recolored here. With target 5 and score 7, squares 1 to 4 are gray, 5
        // to 7 are lime green, and 8 to 11 are web gray.
        for (var i = 1; i <= 11; i++) {
            if (i > _currentScore) {
                _scoreSquares[i].Color = Colors.WebGray;
            } else {
                _scoreSquares[i].Color = i < target ? Colors.Gray : Colors.LimeGreen;
            }
        }
        
        _numericScore.Text = _currentScore.ToString();
    }
    
    private void SetHeight() {
        var h = (int)_height;
        CustomMinimumSize = new Vector2(0f, h);
        // The label is kept twice as wide as the row height, so Large gives a 64-pixel-wide label.
        _numericScore.CustomMinimumSize = new Vector2(2f * h, 0f);
        _numericScore.AddThemeFontSizeOverride("font_size", (int)_height);
    }
    
    private Label _numericScore;
    private ColorRect[] _scoreSquares = new ColorRect[12];

    private IndicatorHeight _height;
}
