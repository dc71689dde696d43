/*
 * A physics door whose open state, unless locked, switches its collision shape and sprite frame
 * together. _Ready fetches both child nodes and then reapplies the stored state, because an Open
 * value set before then skips the still-null nodes.
 */
using Godot;
using IxveRo.Extensions;

namespace IxveRo.Scenes.Elements;

public partial class Door : AnimatableBody2D
{
	protected bool _open = false;
	protected bool _locked = false;
    
    public bool Locked { get { return _locked;} }
    
    [Export] 
    public bool Open
    {
        get { return _open;}
        set
        {
            // Assigning the current value, or any value while locked, does nothing.
            if (_open != value && !Locked)
            {
                _open = value;
                SetDoorComponentState(_open);
            }
        }
    }

    private Sprite2D _doorSprite;
    protected CollisionShape2D _closedDoor;

    public override void _Ready()
    {
        _doorSprite = this.GetNodeNotNull<Sprite2D>("DoorSprite");
        _closedDoor = this.GetNodeNotNull<CollisionShape2D>("ClosedDoor");
        base._Ready();
        SetDoorComponentState(Open);
    }

    protected virtual void SetDoorComponentState(bool open)
    {
        if (_closedDoor != null)
        {
            _closedDoor.Disabled = open;
        }
        if (_doorSprite != null)
        {
            _doorSprite.Frame = (open ? 1 : 0);
        }
    }
}
