// Stand-in for the Godot 4 engine API, written for this project; not Godot's code.
using System;

namespace Godot;

public class CanvasItem : Node
{
    public bool Visible { get; set; } = true;
    public Color Modulate { get; set; } = Colors.White;
    /// <summary>
    /// Each call makes a new World2D for this node's tree, where Godot returns the one World2D that
    /// belongs to the node's viewport.
    /// </summary>
    public World2D GetWorld2D() => new(GetTree());
}

/// <summary>A node with a position, rotation and scale; its global transform goes through every Node2D parent.</summary>
public class Node2D : CanvasItem
{
    public new class SignalName : Node.SignalName { }
    public new class PropertyName : Node.PropertyName { }
    public new class MethodName : Node.MethodName { }

    public Vector2 Position { get; set; }
    public float Rotation { get; set; }
    public Vector2 Scale { get; set; } = Vector2.One;

    public Transform2D Transform => new(Rotation, Scale, Position);

    public Transform2D GlobalTransform =>
        GetParent() is Node2D parent ? parent.GlobalTransform * Transform : Transform;

    public Vector2 GlobalPosition
    {
        get => GlobalTransform.Origin;
        set => Position = GetParent() is Node2D parent ? parent.GlobalTransform.AffineInverse() * value : value;
    }

    public void Rotate(float radians) => Rotation += radians;
    public Vector2 ToLocal(Vector2 globalPoint) => GlobalTransform.AffineInverse() * globalPoint;
    public Vector2 ToGlobal(Vector2 localPoint) => GlobalTransform * localPoint;

    /// <summary>The transform from this node up to the given ancestor, that ancestor's own left out.</summary>
    public Transform2D GetRelativeTransformToParent(Node parent) =>
        GetParent() is Node2D p && p != parent ? p.GetRelativeTransformToParent(parent) * Transform : Transform;
}

public class Marker2D : Node2D { }

public class Camera2D : Node2D
{
    public int LimitLeft { get; set; } = -10000000;
    public int LimitTop { get; set; } = -10000000;
    public int LimitRight { get; set; } = 10000000;
    public int LimitBottom { get; set; } = 10000000;
}

public abstract class Texture2D : Resource
{
    public abstract Vector2 GetSize();
}

/// <summary>A blank texture of a given size.</summary>
public class PlaceholderTexture2D : Texture2D
{
    public Vector2 Size { get; set; }
    public override Vector2 GetSize() => Size;
}

public class Sprite2D : Node2D
{
    public Texture2D? Texture { get; set; }
    public int Frame { get; set; }
    public bool FlipH { get; set; }
}

public class AnimatedSprite2D : Node2D
{
    public int Frame { get; set; }
}

public class GpuParticles2D : Node2D
{
    public bool Emitting { get; set; }
    public void Restart() => Emitting = true;
}

/// <summary>A player with no sound: it plays for one frame, then finishes.</summary>
public class AudioStreamPlayer2D : Node2D
{
    public new class SignalName : Node2D.SignalName
    {
        public static readonly StringName Finished = "finished";
    }

    public event Action Finished { add => On(SignalName.Finished, value); remove => Off(SignalName.Finished, value); }

    public bool Playing { get; private set; }
    /// <summary>
    /// fromPosition is ignored, unlike Godot, which starts playback at that position in the stream.
    /// </summary>
    public void Play(float fromPosition = 0) => Playing = true;
    public void Stop() => Playing = false;

    internal override void InternalProcess(double delta)
    {
        if (!Playing) return;
        Playing = false;
        EmitSignal(SignalName.Finished);
    }
}

public class Shape2D : Resource { }

public class RectangleShape2D : Shape2D
{
    public Vector2 Size { get; set; } = new(20, 20);
}

public class SegmentShape2D : Shape2D
{
    public Vector2 A { get; set; }
    public Vector2 B { get; set; }
}

public class CollisionShape2D : Node2D
{
    public Shape2D? Shape { get; set; }
    public bool Disabled { get; set; }
}
