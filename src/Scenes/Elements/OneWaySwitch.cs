using IxveRo.Exceptions;

namespace IxveRo.Scenes.Elements;

/// <summary>
/// A <see cref="Switch"/> that can be turned on, but not off.
/// </summary>
public partial class OneWaySwitch : Switch
{
    protected override void OnInteractionInteractedWith()
    {
        if (_sound == null)
            throw new NodeNotReadyException();

        _sound.Stop();
        _sound.Play();

        EmitSignal(SignalName.InteractedWith);

        // Once on, the switch stays on; further interactions only replay the sound and signal.
        if (!On)
            On = true;
    }
}
