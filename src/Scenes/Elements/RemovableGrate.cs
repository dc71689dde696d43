using Godot;
using IxveRo.Exceptions;
using IxveRo.Extensions;

namespace IxveRo.Scenes.Elements;

public partial class RemovableGrate : UnfreezableRigidBody
{
    /// <summary>
    /// Fetched in _Ready and detached after the first interaction, so the grate can be released
    /// only once.
    /// </summary>
    private Interactable? _interaction;
    private AudioStreamPlayer2D? _clang;

    public override void _Ready()
    {
        base._Ready();
        
        _interaction = this.GetNodeNotNull<Interactable>("Interaction");
        _interaction.InteractedWith += OnInteractionInteraction;

        _clang = this.GetNodeNotNull<AudioStreamPlayer2D>("Clang");

        // Enabled collision detection
        ContactMonitor = true;
        // BodyEntered fires only while ContactMonitor is on, and one reported contact is enough
        // because every contact just plays the same sound.
        MaxContactsReported = 1;
        BodyEntered += OnBodyEntered;
    }

    private void OnInteractionInteraction()
    {
        // Null here means the handler ran before _Ready assigned the node.
        if (_interaction is null)
        {
            throw new NodeNotReadyException();
        }

        // Unsubscribing and freeing the prompt keeps a second interaction from calling Unfreeze
        // again.
        _interaction.InteractedWith -= OnInteractionInteraction;
        _interaction.QueueFree();

        Unfreeze();
    }

    private void OnBodyEntered(Node body)
    {
        if (_clang is null)
        {
            throw new NodeNotReadyException();
        }

        // This plays on each new body contact, not only on the first one.
        _clang.Play();
    }
}
