/*
 * Makes a two-state switch that flips each time its Interactable child reports an interaction.
 * Each interaction restarts the sound, emits InteractedWith, and then toggles On. The On setter
 * emits SwitchedOn or SwitchedOff and shows sprite frame 1 for on or 0 for off, but does nothing
 * when given the current value.
 */
using Godot;
using IxveRo.Exceptions;
using IxveRo.Extensions;

namespace IxveRo.Scenes.Elements;

public partial class Switch : Node2D
{
    [Signal]
    public delegate void InteractedWithEventHandler();
    
    [Signal]
    public delegate void SwitchedOnEventHandler();
    
    [Signal]
    public delegate void SwitchedOffEventHandler();
    
    [Export]
    public bool On 
    {
        get => _on;
        set
        {
            if (_on != value)
            {
                _on = value;

                if (_on) EmitSignal(SignalName.SwitchedOn);
                else EmitSignal(SignalName.SwitchedOff);

                // The sprite is still null if Godot applies the exported value before _Ready, so
                // _Ready sets the starting frame itself.
                if (_switchSprite != null) _switchSprite.Frame = _on ? 1 : 0;
            }
        }
    }

    private Interactable _interaction;
    private Sprite2D _switchSprite;
    private bool _spriteReady;
    private bool _on;
    
    protected AudioStreamPlayer2D _sound;

    public override void _Ready()
    {
        base._Ready();

        _sound = this.GetNodeNotNull<AudioStreamPlayer2D>("Sound");
        _switchSprite = this.GetNodeNotNull<Sprite2D>("SwitchSprite");
        _interaction = this.GetNodeNotNull<Interactable>("Interaction");
        
        _interaction.InteractedWith += OnInteractionInteractedWith;
        
        _switchSprite.Frame = On ? 1 : 0;
    }

    protected virtual void OnInteractionInteractedWith()
    {
        if (_sound == null)
        {
            // An interaction that arrives before _Ready has fetched the Sound node lands here.
            throw new NodeNotReadyException();
        }
        
        // Stopping first makes a repeated interaction restart the sound from its beginning.
        _sound.Stop();
        _sound.Play();
            
        EmitSignal(SignalName.InteractedWith);

        // InteractedWith is emitted before the toggle's SwitchedOn or SwitchedOff signal.
        On = !On;
    }
}
