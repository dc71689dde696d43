using Godot;
using IxveRo.Exceptions;

namespace IxveRo.Scenes.Elements;

/// <summary>
/// A <see cref="OneWaySwitch"/> with an optional lock.
/// </summary>
public partial class LockableOneWaySwitch : OneWaySwitch
{
    [Export] public bool Locked { get; set; }

    /// <summary>
    /// While locked, this never sets On; it only replays the sound and emits InteractedWith.
    /// Unlocked, it acts as the base class.
    /// </summary>
    protected override void OnInteractionInteractedWith()
    {
        if (!Locked)
        {
            base.OnInteractionInteractedWith();
            return;
        }

        if (_sound == null)
            throw new NodeNotReadyException();

        _sound.Stop();
        _sound.Play();

        EmitSignal(SignalName.InteractedWith);
    }
}
