using Godot;

namespace IxveRo.Scenes.Elements;

/// <summary>
/// Frees objects which enter it.
/// </summary>
public partial class Despawner : Area2D
{
    public override void _Ready()
    {
        base._Ready();

        BodyEntered += OnBodyEntered;
    }

    private void OnBodyEntered(Node2D body)
    {
        // Any body is removed, with no filtering. QueueFree defers deletion to the end of the
        // frame, so freeing from inside the signal is allowed.
        body.QueueFree();
    }
}
