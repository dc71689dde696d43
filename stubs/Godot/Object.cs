// Stand-in for the Godot 4 engine API, written for this project; not Godot's code.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Godot.Bridge;
using Godot.NativeInterop;

namespace Godot;

/// <summary>
/// The base of every engine object: signals (the generated script callbacks, then the Connect
/// callables, then the ToSignal awaiters), and Set and Get by name.
/// </summary>
public class GodotObject
{
    public class SignalName { }
    public class PropertyName { }
    public class MethodName { }

    private readonly Dictionary<StringName, Delegate?> _engineEvents = new();
    private readonly Dictionary<StringName, List<Callable>> _connections = new();
    private readonly Dictionary<StringName, List<SignalAwaiter>> _awaiters = new();

    /// <summary>Adds a handler of a signal that the engine class declares as a C# event.</summary>
    private protected void On(StringName signal, Delegate? handler) =>
        _engineEvents[signal] = Delegate.Combine(_engineEvents.GetValueOrDefault(signal), handler);

    private protected void Off(StringName signal, Delegate? handler) =>
        _engineEvents[signal] = Delegate.Remove(_engineEvents.GetValueOrDefault(signal), handler);

    /// <summary>
    /// Always returns Error.Ok, even for a signal the object does not declare, for which Godot
    /// reports an error.
    /// </summary>
    public Error EmitSignal(StringName signal, params Variant[] args)
    {
        RaiseGodotClassSignalCallbacks(new godot_string_name(signal), new NativeVariantPtrArgs(args));
        foreach (var callable in _connections.GetValueOrDefault(signal)?.ToList() ?? new())
            callable.Call(args);
        if (_awaiters.Remove(signal, out var awaiters))
            foreach (var awaiter in awaiters)
                awaiter.Resume(args);
        return Error.Ok;
    }

    /// <summary>
    /// flags are ignored, and the same callable connected twice is called twice per emission, where
    /// Godot refuses the second connection with an error.
    /// </summary>
    public Error Connect(StringName signal, Callable callable, uint flags = 0)
    {
        if (!_connections.TryGetValue(signal, out var list)) _connections[signal] = list = new();
        list.Add(callable);
        return Error.Ok;
    }

    public SignalAwaiter ToSignal(GodotObject source, StringName signal)
    {
        var awaiter = new SignalAwaiter();
        if (!source._awaiters.TryGetValue(signal, out var list)) source._awaiters[signal] = list = new();
        list.Add(awaiter);
        return awaiter;
    }

    public void Set(StringName property, Variant value)
    {
        if (!SetGodotClassPropertyValue(new godot_string_name(property), new godot_variant(value.Obj)))
            SetEngineProperty(property, value);
    }

    public Variant Get(StringName property) =>
        GetGodotClassPropertyValue(new godot_string_name(property), out var value)
            ? new Variant(value.Obj)
            : GetEngineProperty(property);

    /// <summary>An engine property by its snake_case name reaches the stand-in's own property.</summary>
    internal virtual void SetEngineProperty(string name, Variant value)
    {
        var property = EngineProperty(name);
        property.SetValue(this, Variant.ConvertTo(value.Obj, property.PropertyType));
    }

    internal virtual Variant GetEngineProperty(string name) => new(EngineProperty(name).GetValue(this));

    /// <summary>
    /// Only a snake_case name that maps to a PascalCase C# property is found; any other name throws
    /// ArgumentException here, where Godot's Set ignores it and Get returns null.
    /// </summary>
    private System.Reflection.PropertyInfo EngineProperty(string name) =>
        GetType().GetProperty(string.Concat(name.Split('_').Select(w => w.Length == 0 ? w : char.ToUpper(w[0]) + w[1..])))
        ?? throw new ArgumentException($"No property '{name}' on {GetType().Name}.");

    protected internal virtual void RaiseGodotClassSignalCallbacks(in godot_string_name signal, NativeVariantPtrArgs args) =>
        _engineEvents.GetValueOrDefault(signal.Name)?.DynamicInvoke(args.Objects);

    protected internal virtual bool HasGodotClassSignal(in godot_string_name signal) => false;
    protected internal virtual bool HasGodotClassMethod(in godot_string_name method) => false;

    protected internal virtual bool InvokeGodotClassMethod(in godot_string_name method, NativeVariantPtrArgs args, out godot_variant ret)
    {
        ret = default;
        return false;
    }

    protected internal virtual bool SetGodotClassPropertyValue(in godot_string_name name, in godot_variant value) => false;

    protected internal virtual bool GetGodotClassPropertyValue(in godot_string_name name, out godot_variant value)
    {
        value = default;
        return false;
    }

    protected internal virtual void SaveGodotObjectData(GodotSerializationInfo info) { }
    protected internal virtual void RestoreGodotObjectData(GodotSerializationInfo info) { }
}

/// <summary>What ToSignal returns: resumed, with the signal's arguments, when the signal is next emitted.</summary>
public class SignalAwaiter : INotifyCompletion
{
    private Action? _continuation;
    private Variant[] _result = Array.Empty<Variant>();
    public bool IsCompleted { get; private set; }
    public SignalAwaiter GetAwaiter() => this;
    public Variant[] GetResult() => _result;
    public void OnCompleted(Action continuation) => _continuation = continuation;

    internal void Resume(Variant[] args)
    {
        _result = args;
        IsCompleted = true;
        _continuation?.Invoke();
    }
}

public class RefCounted : GodotObject
{
    public new class SignalName : GodotObject.SignalName { }
    public new class PropertyName : GodotObject.PropertyName { }
    public new class MethodName : GodotObject.MethodName { }
}

public class Resource : RefCounted { }

public class Node : GodotObject
{
    public new class SignalName : GodotObject.SignalName
    {
        public static readonly StringName ChildEnteredTree = "child_entered_tree";
        public static readonly StringName ChildExitingTree = "child_exiting_tree";
    }

    public new class PropertyName : GodotObject.PropertyName { }
    public new class MethodName : GodotObject.MethodName { }

    public event Action<Node> ChildEnteredTree { add => On(SignalName.ChildEnteredTree, value); remove => Off(SignalName.ChildEnteredTree, value); }
    public event Action<Node> ChildExitingTree { add => On(SignalName.ChildExitingTree, value); remove => Off(SignalName.ChildExitingTree, value); }

    public enum ProcessModeEnum { Inherit, Pausable, WhenPaused, Always, Disabled }

    private readonly List<Node> _children = new();
    private Node? _parent;
    private SceneTree? _tree;
    private bool _ready;
    internal bool PhysicsProcessing = true;
    internal bool UnhandledInputProcessing = true;

    public StringName Name { get; set; } = "";
    public ProcessModeEnum ProcessMode { get; set; }

    public virtual void _Ready() { }
    public virtual void _Process(double delta) { }
    public virtual void _PhysicsProcess(double delta) { }
    public virtual void _UnhandledInput(InputEvent @event) { }

    /// <summary>
    /// forceReadableName is ignored, and a node that already has a parent is not checked, where
    /// Godot reports an error and leaves the node where it is.
    /// </summary>
    public void AddChild(Node node, bool forceReadableName = false)
    {
        node._parent = this;
        _children.Add(node);
        if (_tree != null)
        {
            node.EnterTree(_tree);
            EmitSignal(SignalName.ChildEnteredTree, node);
        }
    }

    public void RemoveChild(Node node)
    {
        if (_tree != null) EmitSignal(SignalName.ChildExitingTree, node);
        _children.Remove(node);
        node._parent = null;
        node.ExitTree();
    }

    internal void EnterTree(SceneTree tree)
    {
        _tree = tree;
        foreach (var child in _children.ToList()) child.EnterTree(tree);
        if (!_ready)
        {
            _ready = true;
            _Ready();
        }
    }

    private void ExitTree()
    {
        _tree = null;
        foreach (var child in _children) child.ExitTree();
    }

    public Godot.Collections.Array<Node> GetChildren() => new(_children);
    public Node? GetParent() => _parent;
    public SceneTree? GetTree() => _tree;
    public bool IsInsideTree() => _tree != null;
    /// <summary>
    /// Outside a tree this does nothing, where Godot still frees the node.
    /// </summary>
    public void QueueFree() => _tree?.QueueFree(this);
    public void SetPhysicsProcess(bool enable) => PhysicsProcessing = enable;
    public void SetProcessUnhandledInput(bool enable) => UnhandledInputProcessing = enable;

    /// <summary>The node at a relative path such as "A/B" or "../C"; null when there is none.</summary>
    public T GetNode<T>(NodePath path) where T : class
    {
        Node? node = this;
        foreach (var part in path.ToString().Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            node = part == ".." ? node._parent : node._children.FirstOrDefault(c => c.Name == part);
            if (node == null) return null!;
        }
        return (T)(object)node;
    }

    /// <summary>This node and its descendants, in tree order.</summary>
    internal IEnumerable<Node> SelfAndDescendants() =>
        _children.ToList().SelectMany(c => c.SelfAndDescendants()).Prepend(this);

    /// <summary>Runs each frame's engine-side work of the node: timers, animations and the like.</summary>
    internal virtual void InternalProcess(double delta) { }

    public override string ToString() => Name.IsEmpty ? GetType().Name : Name;
}

/// <summary>The tree that a host steps a frame at a time, 60 a second.</summary>
public class SceneTree : GodotObject
{
    public new class SignalName : GodotObject.SignalName
    {
        public static readonly StringName PhysicsFrame = "physics_frame";
        public static readonly StringName ProcessFrame = "process_frame";
    }

    public const double FrameSeconds = 1.0 / 60;
    internal static SceneTree? Main;
    private readonly List<Node> _freeQueue = new();
    private readonly List<Tween> _tweens = new();

    public Window Root { get; }
    public ulong Frame { get; private set; }

    public SceneTree()
    {
        Root = new Window { Name = "root" };
        Root.EnterTree(this);
        Main = this;
    }

    public Tween CreateTween()
    {
        var tween = new Tween();
        _tweens.Add(tween);
        return tween;
    }

    internal void QueueFree(Node node)
    {
        if (!_freeQueue.Contains(node)) _freeQueue.Add(node);
    }

    /// <summary>Steps one frame: physics, then process, then frees the queued nodes.</summary>
    public void Step()
    {
        Frame++;
        Input.Frame++;
        EmitSignal(SignalName.PhysicsFrame);
        PhysicsServer.Step(this, FrameSeconds);
        foreach (var node in Live().Where(n => n.PhysicsProcessing)) node._PhysicsProcess(FrameSeconds);
        EmitSignal(SignalName.ProcessFrame);
        foreach (var node in Live()) node.InternalProcess(FrameSeconds);
        foreach (var tween in _tweens.ToList())
            if (!tween.Step(FrameSeconds)) _tweens.Remove(tween);
        foreach (var node in Live()) node._Process(FrameSeconds);
        // Queued nodes are only detached from their parents here, not deleted as Godot deletes
        // them.
        foreach (var node in _freeQueue.ToList())
            node.GetParent()?.RemoveChild(node);
        _freeQueue.Clear();
    }

    /// <summary>The nodes in the tree now, in tree order, each skipped once it has left the tree.</summary>
    internal IEnumerable<Node> Live() => Root.SelfAndDescendants().ToList().Where(n => n.GetTree() == this);

    /// <summary>
    /// Every node that accepts unhandled input gets the event, in reverse tree order; nothing here
    /// stops it once it is handled, as Godot does.
    /// </summary>
    internal void HandleInput(InputEvent @event)
    {
        foreach (var node in Live().Reverse().Where(n => n.UnhandledInputProcessing).ToList())
            node._UnhandledInput(@event);
    }
}

public class Viewport : Node { }

public class Window : Viewport { }
