/*
 * A door that follows a linked switch, opening on SwitchedOn and closing on SwitchedOff.
 */
using Godot;

namespace IxveRo.Scenes.Elements;

public partial class SwitchableDoor : Door
{
    [Export]
    private Switch _linkedSwitch;

    public override void _Ready()
    {
        base._Ready();
        
        // Only later changes to the switch move the door, because its starting state is not copied
        // here.
        if (_linkedSwitch != null)
        {
            _linkedSwitch.SwitchedOn += OnSwitchSwitchedOn;
            _linkedSwitch.SwitchedOff += OnSwitchSwitchedOff;
        }
    }

    private void OnSwitchSwitchedOn()
    {
        Open = true;
    }

    private void OnSwitchSwitchedOff()
    {
        Open = false;
    }
}
