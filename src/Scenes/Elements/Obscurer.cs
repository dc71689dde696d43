using Godot;

namespace IxveRo.Scenes.Elements;

/// <summary>
/// A <see cref="Node2D"/> that fades given node(s) in/out.
/// </summary>
public partial class Obscurer : Node2D
{
    [Export] private double _opacityTweenSeconds = 2.0;
    private bool _fadeOut;
    private Tween? _currentTween;

    public void FadeOut()
    {
        if (!_fadeOut)
            TweenOpacityTo(true);
    }

    public void FadeIn()
    {
        if (_fadeOut)
            TweenOpacityTo(false);
    }

    private void TweenOpacityTo(bool transparent)
    {
        double baseValue;

        // Restarting mid-fade uses the time already spent as the new duration, e.g. reversing 0.5
        // s into a 2 s fade takes 0.5 s back; after a finished fade the full time is used.
        if (_currentTween != null && _currentTween.IsRunning())
        {
            baseValue = _currentTween.GetTotalElapsedTime();
            _currentTween.Kill();
        }
        else
            baseValue = _opacityTweenSeconds;

        _currentTween = GetTree().CreateTween();

        _currentTween.TweenProperty(this, "modulate", transparent ? Colors.Transparent : Colors.White, baseValue);
        // Set before the tween ends so repeated FadeOut or FadeIn calls do nothing.
        _fadeOut = transparent;
    }
}
