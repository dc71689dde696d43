// Stand-in for the Godot 4 engine API, written for this project; not Godot's code.
// The plainest physics: axis-aligned rectangles only, rotation ignored.
using System;
using System.Collections.Generic;
using System.Linq;
using Godot.Collections;

namespace Godot;

/// <summary>An axis-aligned rectangle by its left, top, right and bottom edges.</summary>
internal readonly record struct Box(float L, float T, float R, float B)
{
    public const float Eps = 0.01f;
    public static Box Around(Vector2 a, Vector2 b) => new(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Max(a.X, b.X), Math.Max(a.Y, b.Y));
    public bool Overlaps(Box o) => Math.Min(R, o.R) - Math.Max(L, o.L) > Eps && Math.Min(B, o.B) - Math.Max(T, o.T) > Eps;
    public Box Offset(float dx, float dy) => new(L + dx, T + dy, R + dx, B + dy);
    public Vector2 Center => new((L + R) / 2, (T + B) / 2);
    public Box Intersection(Box o) => new(Math.Max(L, o.L), Math.Max(T, o.T), Math.Min(R, o.R), Math.Min(B, o.B));

    /// <summary>Where, from 0 to 1, the segment first enters the box (0 when it starts inside); null when it misses.</summary>
    public float? Enter(Vector2 from, Vector2 to)
    {
        float t0 = 0, t1 = 1;
        foreach (var (p, d, lo, hi) in new[] { (from.X, to.X - from.X, L, R), (from.Y, to.Y - from.Y, T, B) })
        {
            if (d == 0)
            {
                if (p < lo || p > hi) return null;
                continue;
            }
            float a = (lo - p) / d, b = (hi - p) / d;
            t0 = Math.Max(t0, Math.Min(a, b));
            t1 = Math.Min(t1, Math.Max(a, b));
        }
        return t0 < t1 ? t0 : null;
    }
}

/// <summary>A rectangle that blocks: a tile square or a body's rectangle shape.</summary>
internal readonly record struct Solid(Box Box, uint Layer, bool OneWay, GodotObject Collider);

internal static class PhysicsServer
{
    public static Box ShapeBox(CollisionShape2D shape, RectangleShape2D rect) =>
        Box.Around(shape.GlobalPosition - rect.Size / 2, shape.GlobalPosition + rect.Size / 2);

    public static IEnumerable<Box> ShapeBoxes(Node owner) =>
        owner.GetChildren().OfType<CollisionShape2D>().Where(s => !s.Disabled && s.Shape is RectangleShape2D)
            .Select(s => ShapeBox(s, (RectangleShape2D)s.Shape!));

    public static List<Solid> Solids(SceneTree? tree, uint mask)
    {
        var solids = new List<Solid>();
        foreach (var node in tree?.Live() ?? Enumerable.Empty<Node>())
        {
            if (node is PhysicsBody2D body && (body.CollisionLayer & mask) != 0)
                solids.AddRange(ShapeBoxes(body).Select(b => new Solid(b, body.CollisionLayer, false, body)));
            if (node is not TileMap { TileSet: { } tileSet } map) continue;
            var half = (Vector2)tileSet.TileSize / 2;
            for (int p = 0; p < tileSet.GetPhysicsLayersCount(); p++)
            {
                if ((tileSet.GetPhysicsLayerCollisionLayer(p) & mask) == 0) continue;
                for (int layer = 0; layer < map.GetLayersCount(); layer++)
                foreach (var cell in map.GetUsedCells(layer))
                {
                    var data = map.GetCellTileData(layer, cell);
                    var center = map.MapToLocal(cell);
                    if (data?.GetCollisionPolygonsCount(p) > 0)
                        solids.Add(new Solid(Box.Around(map.ToGlobal(center - half), map.ToGlobal(center + half)),
                            tileSet.GetPhysicsLayerCollisionLayer(p), data.IsCollisionPolygonOneWay(p, 0), map));
                }
            }
        }
        return solids;
    }

    /// <summary>Bodies fall and move, areas compare overlaps, and rays are cast.</summary>
    public static void Step(SceneTree tree, double delta)
    {
        var nodes = tree.Live().ToList();
        foreach (var body in nodes.OfType<RigidBody2D>()) body.Step(delta);
        foreach (var area in nodes.OfType<Area2D>()) area.Update();
        foreach (var ray in nodes.OfType<RayCast2D>()) ray.Update();
    }
}

public class CollisionObject2D : Node2D
{
    public uint CollisionLayer { get; set; } = 1;
    public uint CollisionMask { get; set; } = 1;
}

public class KinematicCollision2D : RefCounted { }

public class PhysicsBody2D : CollisionObject2D
{
    /// <summary>
    /// testOnly, safeMargin and recoveryAsCollision are ignored, so the body moves even when
    /// testOnly is true, unlike Godot; the collision returned carries no data about the hit.
    /// </summary>
    public KinematicCollision2D? MoveAndCollide(Vector2 motion, bool testOnly = false, float safeMargin = 0.08f,
        bool recoveryAsCollision = false) =>
        MoveBy(motion).Colliders.Count > 0 ? new KinematicCollision2D() : null;

    /// <summary>
    /// Moves along X, then along Y, with the first enabled rectangle shape, and stops flush
    /// against a solid on the mask; a solid it already overlaps does not block it, and a one-way
    /// one only blocks a body coming down onto its top.
    /// </summary>
    internal (bool X, bool Y, List<GodotObject> Colliders) MoveBy(Vector2 motion)
    {
        var colliders = new List<GodotObject>();
        var boxes = PhysicsServer.ShapeBoxes(this).Take(1).ToList();
        if (boxes.Count == 0)
        {
            GlobalPosition += motion;
            return (false, false, colliders);
        }
        var box = boxes[0];
        var solids = PhysicsServer.Solids(GetTree(), CollisionMask).Where(s => s.Collider != this && !s.Box.Overlaps(box)).ToList();
        float dx = motion.X, dy = motion.Y;
        bool hitX = false, hitY = false;
        foreach (var s in solids.Where(s => !s.OneWay && s.Box.T < box.B - Box.Eps && s.Box.B > box.T + Box.Eps))
        {
            if (dx > 0 && s.Box.L >= box.R - Box.Eps && s.Box.L < box.R + dx) (dx, hitX) = (s.Box.L - box.R, true);
            else if (dx < 0 && s.Box.R <= box.L + Box.Eps && s.Box.R > box.L + dx) (dx, hitX) = (s.Box.R - box.L, true);
            else continue;
            colliders.Add(s.Collider);
        }
        box = box.Offset(dx, 0);
        foreach (var s in solids.Where(s => s.Box.L < box.R - Box.Eps && s.Box.R > box.L + Box.Eps))
        {
            if (dy > 0 && s.Box.T >= box.B - Box.Eps && s.Box.T < box.B + dy) (dy, hitY) = (s.Box.T - box.B, true);
            else if (dy < 0 && !s.OneWay && s.Box.B <= box.T + Box.Eps && s.Box.B > box.T + dy) (dy, hitY) = (s.Box.B - box.T, true);
            else continue;
            colliders.Add(s.Collider);
        }
        GlobalPosition += new Vector2(dx, dy);
        return (hitX, hitY, colliders);
    }
}

public class StaticBody2D : PhysicsBody2D { }

public class AnimatableBody2D : StaticBody2D
{
    public new class SignalName : Node2D.SignalName { }
    public new class PropertyName : Node2D.PropertyName { }
    public new class MethodName : Node2D.MethodName { }
}

public class CharacterBody2D : PhysicsBody2D
{
    public new class SignalName : Node2D.SignalName { }
    public new class PropertyName : Node2D.PropertyName { }
    public new class MethodName : Node2D.MethodName { }

    public Vector2 Velocity { get; set; }
    public float FloorMaxAngle { get; set; }
    private bool _onFloor, _onWall, _onCeiling;

    public bool IsOnFloor() => _onFloor;
    public bool IsOnWall() => _onWall;
    public bool IsOnCeiling() => _onCeiling;

    /// <summary>Moves by Velocity for one frame; a blocked part of Velocity becomes zero.</summary>
    public bool MoveAndSlide()
    {
        var motion = Velocity * (float)SceneTree.FrameSeconds;
        var (hitX, hitY, _) = MoveBy(motion);
        _onWall = hitX;
        _onFloor = hitY && motion.Y > 0;
        _onCeiling = hitY && motion.Y < 0;
        Velocity = new Vector2(hitX ? 0 : Velocity.X, hitY ? 0 : Velocity.Y);
        return hitX || hitY;
    }
}

public class RigidBody2D : PhysicsBody2D
{
    public new class SignalName : Node2D.SignalName
    {
        public static readonly StringName BodyEntered = "body_entered";
    }

    public new class PropertyName : Node2D.PropertyName { }
    public new class MethodName : Node2D.MethodName { }

    public event Action<Node> BodyEntered { add => On(SignalName.BodyEntered, value); remove => Off(SignalName.BodyEntered, value); }

    public bool Freeze { get; set; }
    public Vector2 LinearVelocity { get; set; }
    public float AngularVelocity { get; set; }
    public bool ContactMonitor { get; set; }
    public int MaxContactsReported { get; set; }
    private List<GodotObject> _contacts = new();

    /// <summary>Unfrozen, it falls with the default gravity and reports each solid it starts to touch.</summary>
    internal void Step(double delta)
    {
        if (Freeze) return;
        float gravity = (float)ProjectSettings.GetSetting("physics/2d/default_gravity");
        LinearVelocity += new Vector2(0, gravity * (float)delta);
        var (hitX, hitY, colliders) = MoveBy(LinearVelocity * (float)delta);
        LinearVelocity = new Vector2(hitX || hitY ? 0 : LinearVelocity.X, hitY ? 0 : LinearVelocity.Y);
        var previous = _contacts;
        _contacts = colliders.Distinct().ToList();
        // Only ContactMonitor is checked; MaxContactsReported is ignored, while Godot also needs
        // it above zero before it reports contacts.
        if (ContactMonitor)
            foreach (var collider in _contacts.Except(previous).ToList())
                EmitSignal(SignalName.BodyEntered, collider);
    }
}

public class Area2D : CollisionObject2D
{
    public new class SignalName : Node2D.SignalName
    {
        public static readonly StringName BodyEntered = "body_entered";
        public static readonly StringName BodyExited = "body_exited";
    }

    public new class PropertyName : Node2D.PropertyName { }
    public new class MethodName : Node2D.MethodName { }

    public event Action<Node2D> BodyEntered { add => On(SignalName.BodyEntered, value); remove => Off(SignalName.BodyEntered, value); }
    public event Action<Node2D> BodyExited { add => On(SignalName.BodyExited, value); remove => Off(SignalName.BodyExited, value); }

    private List<Node2D> _bodies = new();
    private List<Area2D> _areas = new();

    public Array<Area2D> GetOverlappingAreas() => new(_areas);
    public Array<Node2D> GetOverlappingBodies() => new(_bodies);
    public bool HasOverlappingBodies() => _bodies.Count > 0;

    /// <summary>Compares its shapes with the other areas and the solids on its mask.</summary>
    internal void Update()
    {
        if (CollisionMask == 0) return;
        var boxes = PhysicsServer.ShapeBoxes(this).ToList();
        var previous = _bodies;
        _bodies = PhysicsServer.Solids(GetTree(), CollisionMask).Where(s => boxes.Any(s.Box.Overlaps))
            .Select(s => (Node2D)s.Collider).Distinct().ToList();
        _areas = GetTree()!.Live().OfType<Area2D>().Where(a => a != this && (a.CollisionLayer & CollisionMask) != 0
            && PhysicsServer.ShapeBoxes(a).Any(b => boxes.Any(b.Overlaps))).ToList();
        foreach (var body in _bodies.Except(previous).ToList()) EmitSignal(SignalName.BodyEntered, body);
        foreach (var body in previous.Except(_bodies).ToList()) EmitSignal(SignalName.BodyExited, body);
    }
}

/// <summary>A ray from the node to its global transform applied to TargetPosition; the first solid point along it is the hit.</summary>
public class RayCast2D : Node2D
{
    public bool Enabled { get; set; } = true;
    public Vector2 TargetPosition { get; set; } = new(0, 50);
    public uint CollisionMask { get; set; } = 1;
    public bool ExcludeParent { get; set; } = true;
    private GodotObject? _collider;
    private Vector2 _point;

    public bool IsColliding() => _collider != null;
    public GodotObject? GetCollider() => _collider;
    public Vector2 GetCollisionPoint() => _point;

    /// <summary>
    /// A solid the ray starts inside is hit at once, at the start point, whereas Godot's RayCast2D,
    /// with hit_from_inside off by default, ignores it.
    /// </summary>
    internal void Update()
    {
        _collider = null;
        if (!Enabled) return;
        Vector2 from = GlobalPosition, to = GlobalTransform * TargetPosition;
        float best = float.MaxValue;
        foreach (var s in PhysicsServer.Solids(GetTree(), CollisionMask))
        {
            if (ExcludeParent && s.Collider == GetParent() || s.Box.Enter(from, to) is not { } t || t >= best) continue;
            (best, _collider, _point) = (t, s.Collider, from + (to - from) * t);
        }
    }
}

public class PhysicsShapeQueryParameters2D : RefCounted
{
    public uint CollisionMask { get; set; } = uint.MaxValue;
    public Shape2D? Shape { get; set; }
    public Transform2D Transform { get; set; } = Transform2D.Identity;
}

public class World2D : Resource
{
    public PhysicsDirectSpaceState2D DirectSpaceState { get; }
    internal World2D(SceneTree? tree) { DirectSpaceState = new PhysicsDirectSpaceState2D(tree); }
}

/// <summary>Shape queries: a rectangle centred on the Transform's origin, or a segment from A to B.</summary>
public class PhysicsDirectSpaceState2D : GodotObject
{
    private readonly SceneTree? _tree;
    internal PhysicsDirectSpaceState2D(SceneTree? tree) { _tree = tree; }

    /// <summary>Each solid that the query shape overlaps, with the centre of their overlap.</summary>
    private IEnumerable<(Solid Solid, Vector2 Point)> Overlaps(PhysicsShapeQueryParameters2D parameters, int maxResults)
    {
        var solids = PhysicsServer.Solids(_tree, parameters.CollisionMask);
        var t = parameters.Transform;
        // Any other shape, such as a circle, throws NotSupportedException here, where Godot
        // queries it.
        var found = parameters.Shape switch
        {
            RectangleShape2D r when Box.Around(t.Origin - r.Size / 2, t.Origin + r.Size / 2) is var q =>
                solids.Where(s => s.Box.Overlaps(q)).Select(s => (s, s.Box.Intersection(q).Center)),
            SegmentShape2D g when (t * g.A, t * g.B) is var (a, b) =>
                solids.Where(s => s.Box.Enter(a, b) != null && s.Box.Enter(b, a) != null)
                    .Select(s => (s, (a + (b - a) * s.Box.Enter(a, b)!.Value + b + (a - b) * s.Box.Enter(b, a)!.Value) / 2)),
            _ => throw new NotSupportedException("Only rectangle and segment query shapes."),
        };
        return found.Take(maxResults);
    }

    /// <summary>
    /// Each result holds only the collider, where Godot's dictionaries also give collider_id, rid
    /// and shape.
    /// </summary>
    public Array<Dictionary> IntersectShape(PhysicsShapeQueryParameters2D parameters, int maxResults = 32) =>
        new(Overlaps(parameters, maxResults).Select(o => new Dictionary { ["collider"] = o.Solid.Collider }));

    /// <summary>
    /// Each overlap gives the centre of the overlap twice, where Godot gives a point on the query
    /// shape and a point on the other shape.
    /// </summary>
    public Array<Vector2> CollideShape(PhysicsShapeQueryParameters2D parameters, int maxResults = 32) =>
        new(Overlaps(parameters, maxResults).SelectMany(o => new[] { o.Point, o.Point }));
}
