/*
 * An area that announces being interacted with by emitting its InteractedWith signal.
 */
using Godot;

namespace IxveRo.Scenes.Elements;

public partial class Interactable : Area2D
{

	[Signal]
	public delegate void InteractedWithEventHandler();

	public virtual void BeInteractedWith()
	{
		EmitSignal(SignalName.InteractedWith);
	}
}
