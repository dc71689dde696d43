// Stand-in for the Godot 4 engine API, written for this project; not Godot's code.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot;

/// <summary>An animation of value tracks: each key sets a "Node:property" as playback passes it.</summary>
public class Animation : Resource
{
    public enum TrackType { Value }
    public enum LoopModeEnum { None, Linear }

    public double Length { get; set; } = 1;
    public LoopModeEnum LoopMode { get; set; }
    private readonly List<(NodePath Path, List<(double Time, Variant Value)> Keys)> _tracks = new();

    public int AddTrack(TrackType type, int atPosition = -1)
    {
        _tracks.Add((new NodePath(""), new()));
        return _tracks.Count - 1;
    }

    public void TrackSetPath(int trackIdx, NodePath path) => _tracks[trackIdx] = (path, _tracks[trackIdx].Keys);

    public int TrackInsertKey(int trackIdx, double time, Variant key, float transition = 1)
    {
        _tracks[trackIdx].Keys.Add((time, key));
        return _tracks[trackIdx].Keys.Count - 1;
    }

    /// <summary>Sets, under the root, each key whose time lies in the span from one time to another.</summary>
    internal void Apply(Node root, double from, double to, bool includeFrom)
    {
        double low = Math.Min(from, to), high = Math.Max(from, to);
        foreach (var (path, keys) in _tracks)
        {
            var parts = path.ToString().Split(':');
            foreach (var key in keys.Where(k => k.Time > low && k.Time < high || k.Time == to || includeFrom && k.Time == from))
                root.GetNode<Node>(parts[0]).Set(parts[1], key.Value);
        }
    }
}

public class AnimationLibrary : Resource
{
    internal readonly Dictionary<StringName, Animation> Animations = new();
    public Error AddAnimation(StringName name, Animation animation)
    {
        Animations[name] = animation;
        return Error.Ok;
    }
}

/// <summary>One animation playing forwards or backwards from a root node.</summary>
internal sealed class Playback
{
    public readonly StringName Name;
    private readonly Animation _animation;
    private readonly Node _root;
    private readonly float _speed;
    private double _position;

    public Playback(StringName name, Animation animation, Node root, float speed, bool fromEnd)
    {
        (Name, _animation, _root, _speed) = (name, animation, root, speed);
        _position = fromEnd ? animation.Length : 0;
        animation.Apply(root, _position, _position, true);
    }

    /// <summary>Moves the playback on; true when a non-looping animation reaches its end.</summary>
    public bool Advance(double delta)
    {
        double from = _position, length = _animation.Length;
        _position += delta * _speed;
        if (_animation.LoopMode == Animation.LoopModeEnum.Linear && length > 0 && (_position > length || _position < 0))
        {
            _animation.Apply(_root, from, _speed > 0 ? length : 0, false);
            from = _speed > 0 ? 0 : length;
            _position = (_position % length + length) % length;
            _animation.Apply(_root, from, _position, true);
            return false;
        }
        _position = Math.Clamp(_position, 0, length);
        _animation.Apply(_root, from, _position, false);
        return _animation.LoopMode == Animation.LoopModeEnum.None && (_speed > 0 ? _position >= length : _position <= 0);
    }
}

public class AnimationMixer : Node
{
    public new class SignalName : Node.SignalName
    {
        public static readonly StringName AnimationStarted = "animation_started";
        public static readonly StringName AnimationFinished = "animation_finished";
    }

    public event Action<StringName> AnimationStarted { add => On(SignalName.AnimationStarted, value); remove => Off(SignalName.AnimationStarted, value); }
    public event Action<StringName> AnimationFinished { add => On(SignalName.AnimationFinished, value); remove => Off(SignalName.AnimationFinished, value); }

    private readonly Dictionary<StringName, AnimationLibrary> _libraries = new();

    public Error AddAnimationLibrary(StringName name, AnimationLibrary library)
    {
        _libraries[name] = library;
        return Error.Ok;
    }

    public bool HasAnimation(StringName name) => GetAnimation(name) != null;

    public Animation? GetAnimation(StringName name)
    {
        var parts = name.ToString().Split('/', 2);
        var (library, animation) = parts.Length == 2 ? (parts[0], parts[1]) : ("", parts[0]);
        return _libraries.GetValueOrDefault(library)?.Animations.GetValueOrDefault(animation);
    }
}

public class AnimationPlayer : AnimationMixer
{
    private Playback? _playback;

    public void Play(StringName name = null!, double customBlend = -1, float customSpeed = 1, bool fromEnd = false)
    {
        var animation = GetAnimation(name) ?? throw new ArgumentException($"No animation '{name}'.");
        _playback = new Playback(name, animation, GetParent()!, customSpeed, fromEnd);
        EmitSignal(SignalName.AnimationStarted, name);
    }

    internal override void InternalProcess(double delta)
    {
        if (_playback is not { } playback || !playback.Advance(delta)) return;
        _playback = null;
        EmitSignal(SignalName.AnimationFinished, playback.Name);
    }
}

/// <summary>
/// The scenes' blend trees are not written: the host gives this tree a plain table of which
/// parameter set to which value plays which animation of its AnimationPlayer. Setting a parameter
/// to the value it holds starts nothing; a one-shot "request" is consumed when it fires. Like the
/// engine's, the tree takes up what was set when it next processes.
/// </summary>
public class AnimationTree : AnimationMixer
{
    public bool Active { get; set; }
    public NodePath AnimPlayer { get; set; } = new("");

    private readonly Dictionary<string, Variant> _parameters = new();
    private readonly List<(string Parameter, Variant Value, StringName Animation)> _table = new();
    private readonly Dictionary<string, Playback> _playing = new();
    private readonly Dictionary<string, StringName> _starting = new();

    /// <summary>Stand-in only: setting the parameter to the value plays the animation.</summary>
    public void AddTableEntry(string parameter, Variant value, StringName animation) =>
        _table.Add((parameter, value, animation));

    internal override void SetEngineProperty(string name, Variant value)
    {
        if (!name.StartsWith("parameters/"))
        {
            base.SetEngineProperty(name, value);
            return;
        }
        if (_parameters.TryGetValue(name, out var old) && Equals(old.Obj, value.Obj)) return;
        if (!name.EndsWith("/request")) _parameters[name] = value;
        if (!Active) return;
        foreach (var entry in _table.Where(e => e.Parameter == name && Equals(e.Value.Obj, value.Obj)))
            _starting[name] = entry.Animation;
    }

    internal override Variant GetEngineProperty(string name) =>
        name.StartsWith("parameters/") ? _parameters.GetValueOrDefault(name) : base.GetEngineProperty(name);

    /// <summary>Plays on, then starts what the parameters set since the last frame ask for.</summary>
    internal override void InternalProcess(double delta)
    {
        foreach (var (parameter, playback) in _playing.ToList())
        {
            if (_starting.ContainsKey(parameter) || !playback.Advance(delta)) continue;
            _playing.Remove(parameter);
            EmitSignal(SignalName.AnimationFinished, playback.Name);
        }
        foreach (var (parameter, name) in _starting.ToList())
        {
            _starting.Remove(parameter);
            var animation = GetNode<AnimationPlayer>(AnimPlayer).GetAnimation(name)!;
            _playing[parameter] = new Playback(name, animation, GetParent()!, 1, false);
            EmitSignal(SignalName.AnimationStarted, name);
        }
    }
}

public class AnimationNodeOneShot : Resource
{
    public enum OneShotRequest { None, Fire, Abort, FadeOut }
}
