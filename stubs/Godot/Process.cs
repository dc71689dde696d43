// Stand-in for the Godot 4 engine API, written for this project; not Godot's code.
using System;
using System.Collections.Generic;

namespace Godot;

/// <summary>Action states; "just" pressed or released is true during the first frame after the change.</summary>
public static class Input
{
    internal static ulong Frame;
    private static readonly Dictionary<StringName, (bool Pressed, ulong Frame)> _actions = new();

    /// <summary>
    /// strength is ignored, so an action is only pressed or released, unlike Godot, which records
    /// the given strength.
    /// </summary>
    public static void ActionPress(StringName action, float strength = 1) => SetAction(action, true);
    public static void ActionRelease(StringName action) => SetAction(action, false);

    private static void SetAction(StringName action, bool pressed)
    {
        if (IsActionPressed(action) != pressed) _actions[action] = (pressed, Frame + 1);
    }

    public static bool IsActionPressed(StringName action) => _actions.GetValueOrDefault(action).Pressed;

    public static bool IsActionJustPressed(StringName action) =>
        _actions.TryGetValue(action, out var a) && a.Pressed && a.Frame == Frame;

    public static bool IsActionJustReleased(StringName action) =>
        _actions.TryGetValue(action, out var a) && !a.Pressed && a.Frame == Frame;

    /// <summary>
    /// Gives only -1, 0 or 1 from the pressed states, where Godot subtracts the two actions'
    /// strengths.
    /// </summary>
    public static float GetAxis(StringName negativeAction, StringName positiveAction) =>
        (IsActionPressed(positiveAction) ? 1 : 0) - (IsActionPressed(negativeAction) ? 1 : 0);

    /// <summary>Sets the event's action, then hands the event to the unhandled input of the tree's nodes.</summary>
    public static void ParseInputEvent(InputEvent @event)
    {
        if (@event is InputEventAction action) SetAction(action.Action, action.Pressed);
        SceneTree.Main?.HandleInput(@event);
    }
}

public class InputEvent : Resource
{
    public virtual bool IsActionPressed(StringName action, bool allowEcho = false, bool exactMatch = false) => false;
}

public class InputEventAction : InputEvent
{
    public StringName Action { get; set; } = "";
    public bool Pressed { get; set; }

    public override bool IsActionPressed(StringName action, bool allowEcho = false, bool exactMatch = false) =>
        Pressed && Action == action;
}

public class Timer : Node
{
    public new class SignalName : Node.SignalName
    {
        public static readonly StringName Timeout = "timeout";
    }

    public event Action Timeout { add => On(SignalName.Timeout, value); remove => Off(SignalName.Timeout, value); }

    public double WaitTime { get; set; } = 1;
    public bool OneShot { get; set; }
    public bool Autostart { get; set; }
    public double TimeLeft { get; private set; }
    private bool _running;

    public override void _Ready()
    {
        if (Autostart) Start();
    }

    public void Start(double timeSec = -1)
    {
        if (timeSec > 0) WaitTime = timeSec;
        TimeLeft = WaitTime;
        _running = true;
    }

    public void Stop()
    {
        _running = false;
        TimeLeft = 0;
    }

    public bool IsStopped() => !_running;

    internal override void InternalProcess(double delta)
    {
        if (!_running) return;
        TimeLeft -= delta;
        if (TimeLeft > 1e-9) return;
        if (OneShot) Stop();
        else TimeLeft += WaitTime;
        EmitSignal(SignalName.Timeout);
    }
}

/// <summary>Property tweeners run one after another; a tween of no length finishes on the next frame.</summary>
public class Tween : RefCounted
{
    public new class SignalName : RefCounted.SignalName
    {
        public static readonly StringName Finished = "finished";
    }

    private readonly Queue<PropertyTweener> _tweeners = new();
    private double _elapsed;
    private bool _killed;

    public PropertyTweener TweenProperty(GodotObject @object, NodePath property, Variant finalVal, double duration)
    {
        var tweener = new PropertyTweener(@object, property.ToString(), finalVal, duration);
        _tweeners.Enqueue(tweener);
        return tweener;
    }

    public void Kill() => _killed = true;
    public double GetTotalElapsedTime() => _elapsed;
    public bool IsRunning() => !_killed && _tweeners.Count > 0;

    /// <summary>Advances the tween; false once it has finished or been killed.</summary>
    internal bool Step(double delta)
    {
        if (_killed) return false;
        _elapsed += delta;
        while (_tweeners.Count > 0 && _tweeners.Peek().Step(delta)) _tweeners.Dequeue();
        if (_tweeners.Count > 0) return true;
        EmitSignal(SignalName.Finished);
        return false;
    }
}

public class PropertyTweener : RefCounted
{
    private readonly GodotObject _object;
    private readonly string _property;
    private readonly Variant _final;
    private readonly double _duration;
    private Variant? _initial;
    private double _elapsed;

    internal PropertyTweener(GodotObject @object, string property, Variant final, double duration)
    {
        _object = @object;
        _property = property;
        _final = final;
        _duration = duration;
    }

    /// <summary>Sets the property on its way from the value it had at the start; true when done.</summary>
    internal bool Step(double delta)
    {
        _initial ??= _object.Get(_property);
        _elapsed += delta;
        float t = _duration <= 0 ? 1 : (float)Math.Min(1, _elapsed / _duration);
        // Only Vector2 and Color are interpolated here; any other value, floats included, is set
        // to the final value at once, whereas Godot interpolates numbers as well.
        _object.Set(_property, (_initial.Value.Obj, _final.Obj) switch
        {
            (Vector2 a, Vector2 b) => a + (b - a) * t,
            (Color a, Color b) => new Color(a.R + (b.R - a.R) * t, a.G + (b.G - a.G) * t, a.B + (b.B - a.B) * t,
                a.A + (b.A - a.A) * t),
            _ => _final,
        });
        return t >= 1;
    }
}
