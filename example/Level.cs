/*
 * Builds the whole level as a node tree under one ViewportControl root and returns it. The root is
 * not yet in any tree; the caller adds it. The level holds a two-layer tile map, the player with
 * its shapes, detectors and animations, and each set piece placed by pixel x. The set pieces are
 * wired together through exported fields set by name, through Connect to named methods, and
 * through C# events. The Add, Rect, Area and Ray helpers name, place and parent each node. Names
 * matter because other code finds nodes by path, such as "Lift/AnimationPlayer" or a tree's
 * "../AnimationPlayer".
 */
using System;
using Godot;
using IxveRo.Assets.TileMaps;
using IxveRo.Characters;
using IxveRo.Scenes;
using IxveRo.Scenes.Elements;
using IxveRo.Scenes.SetPieces;

namespace IxveRo.Example;

/// <summary>
/// Does the engine's part that the scenes would: builds one level in code, with the nodes, names,
/// exported values and signal connections of the scenes, through Godot's own API.
/// </summary>
public static class Level
{
    /// <summary>
    /// Pixel size of a cell. For example, cell (22, 5) covers pixels 352..367 across and 80..95
    /// down, and floor row 10 has its top at y 160.
    /// </summary>
    public const int Tile = 16;
    /// <summary>Collision layer bits: terrain, the player, ladders, interactables, debris, boxes.</summary>
    public const uint Terrain = 1, PlayerLayer = 2, Ladders = 4, Interactables = 8, Debris = 16, Boxes = 32;
    /// <summary>Atlas tiles of the level's tile set.</summary>
    public static readonly Vector2I Ground = new(0, 0), Platform = new(1, 0), Crumble = new(2, 0),
        LadderLeft = new(3, 0), LadderRight = new(4, 0);
    /// <summary>
    /// The map cell that gets the Crumble tile, which is also the cell that CrumbleWall is told to
    /// watch; both uses must stay in step.
    /// </summary>
    public static readonly Vector2I CrumbleCell = new(22, 5);

    public static ViewportControl Build()
    {
        var root = new ViewportControl { Name = "Level" };
        // A new TileMap comes with layer 0; AddLayer(-1) appends, so the ladders go on layer 1,
        // where BuildTileSet gives them their own physics layer.
        var map = Add(root, new JamTileMap { TileSet = BuildTileSet() }, "TileMap");
        map.SetLayerName(0, "Foreground");
        map.AddLayer(-1);
        map.SetLayerName(1, "Ladders");
        // Fill takes layer, x0, x1, y0, y1 with both ends inclusive: here 80 cells across row 10,
        // so the floor is 1280 pixels wide with its top at y 160.
        Fill(map, 0, 0, 79, 10, 10, Ground);             // floor
        Fill(map, 0, 0, 0, 0, 9, Ground);                // tall wall on the left, to slide down
        Fill(map, 0, 79, 79, 0, 9, Ground);              // wall on the right
        Fill(map, 0, 10, 12, 5, 9, Ground);              // block with a ledge to grab and mantel onto
        Fill(map, 0, 22, 22, 6, 9, Ground);              // pillar under the crumbling ledge
        map.SetCell(0, CrumbleCell, 0, Crumble);
        // Row 6 over x 28..35 is level with the top of the ladder cells below (x 30..31, rows
        // 6..9, layer 1), so the ladder ends at the platform.
        Fill(map, 0, 28, 35, 6, 6, Platform);            // drop-through platform at the ladder's top
        Fill(map, 1, 30, 30, 6, 9, LadderLeft);
        Fill(map, 1, 31, 31, 6, 9, LadderRight);
        Fill(map, 0, 40, 43, 7, 7, Ground);              // low ceiling to slide under

        var player = BuildPlayer(root);
        // The upright shape is 40 tall and centred on the player, so at y 140 its bottom is 140 +
        // 20 = 160, exactly on the floor's top.
        player.Position = new Vector2(40, 140);

        var crumbleWall = Add(root, new CrumbleWall(), "CrumbleWall", new Vector2(392, 0));
        // The string names the script's exported field and must match it exactly, as with every
        // Set call here.
        crumbleWall.Set("_triggerOnTileCoordinate", CrumbleCell);
        Add(crumbleWall, new AudioStreamPlayer2D(), "CrumbleSound");
        for (int i = 0; i < 2; i++)
        {
            // Pieces sit at x 0 and 16 under the wall; their release velocities work out to (-20,
            // 0) and (20, 0), so they part left and right. Being on the Debris layer keeps them
            // off Terrain.
            var piece = Add(crumbleWall, new UnfreezableRigidBody { CollisionLayer = Debris }, "Piece" + i, new Vector2(16 * i, 16));
            piece.Set("_unfreezeLinearVelocity", new Vector2(40 * i - 20, 0));
            Rect(piece, "Shape", new Vector2(16, 32));
        }
        // Crumbling is driven by the tile map: erasing a cell raises CellErased, which reaches the
        // wall's OnJamTileMapCellErased by name.
        map.Connect(JamTileMap.SignalName.CellErased, new Callable(crumbleWall, "OnJamTileMapCellErased"));

        var doorSwitch = BuildSwitch(root, new Switch(), "DoorSwitch", 776);
        var door = BuildDoor(root, new SwitchableDoor(), "SwitchableDoor", 840);
        door.Set("_linkedSwitch", doorSwitch);

        var lightSwitches = new[] { BuildSwitch(root, new OneWaySwitch(), "LightSwitch0", 904), BuildSwitch(root, new OneWaySwitch(), "LightSwitch1", 936) };
        var lockSwitch = BuildSwitch(root, new LockableOneWaySwitch { Locked = true }, "LockSwitch", 968);
        var lockDoor = BuildDoor(root, new MultiswitchLockDoor(), "LockDoor", 1016);
        var lights = Add(lockDoor, new Node2D(), "Lights");
        for (int i = 0; i < lightSwitches.Length; i++)
        {
            // A copy per pass: the lambda would otherwise capture the one shared i, which is 2
            // once the loop ends and is out of range for the lights.
            int light = i;
            Add(lights, new AnimatedSprite2D(), "Light" + i, new Vector2(-4 + 8 * i, -56));
            lightSwitches[i].SwitchedOn += () =>
            {
                lockDoor.SetLight(light, true);
                // After each light is lit, the lock switch takes over the door's Locked state, so
                // it stays locked (it starts Locked = true) for as long as the door reports
                // locked.
                lockSwitch.Locked = lockDoor.Locked;
            };
        }
        Add(lockDoor, new AudioStreamPlayer2D(), "LightUp");
        Add(lockDoor, new AudioStreamPlayer2D(), "Open");
        lockSwitch.Connect(Switch.SignalName.SwitchedOn, new Callable(lockDoor, "OnSwitchSwitchedOn"));

        var lift = Add(root, new SwitchableLift(), "Lift", new Vector2(1080, 0));
        var liftPlatform = Add(lift, new AnimatableBody2D(), "Platform", new Vector2(0, 40));
        Rect(liftPlatform, "Shape", new Vector2(32, 8));
        var liftPlayer = Add(lift, new AnimationPlayer(), "AnimationPlayer");
        // The empty library name is the default library, so the animation is played as plain
        // "travel". It lasts 1 s, does not loop, and moves the platform from y 40 through 24 to 8.
        liftPlayer.AddAnimationLibrary("", Library(("travel", Track(1, false, "Platform:position",
            (0, new Vector2(0, 40)), (0.5, new Vector2(0, 24)), (1, new Vector2(0, 8))))));
        lift.Set("_linkedSwitch", BuildSwitch(root, new Switch(), "LiftSwitch", 1080));
        // Of the three switches only the start call begins On; they stand at x 1048, 1080 and
        // 1112, around the lift at 1080.
        lift.Set("_startCallSwitch", BuildSwitch(root, new Switch { On = true }, "LiftStartCall", 1048));
        lift.Set("_endCallSwitch", BuildSwitch(root, new Switch(), "LiftEndCall", 1112));
        lift.Set("_animationPlayer", liftPlayer);
        lift.Set("_travelAnimationName", "travel");

        var grate = Add(root, new RemovableGrate { CollisionMask = Terrain }, "RemovableGrate", new Vector2(1160, 136));
        grate.Set("_unfreezeLinearVelocity", new Vector2(60, -120));
        Rect(grate, "Shape", new Vector2(16, 48));
        // On the Interactables layer with mask 0, it detects nothing itself but is found by the
        // player's Interaction area, which masks Interactables.
        Area(Add(grate, new Interactable { CollisionLayer = Interactables }, "Interaction"), new Vector2(24, 48), 0);
        Add(grate, new AudioStreamPlayer2D(), "Clang");

        var spawner = Add(root, new BoxSpawner(), "BoxSpawner", new Vector2(704, 48));
        spawner.Set("_boxLinearVelocity", new Vector2(60, 0));
        spawner.Set("_spawns", Variant.From(new Godot.Collections.Array<Vector2> { new(0, 1), new(1, 1.5f), new(0, 0.5f) }));
        spawner.Set("_textures", Variant.From(new Godot.Collections.Array<Texture2D>
            { new PlaceholderTexture2D { Size = new(16, 16) }, new PlaceholderTexture2D { Size = new(24, 24) } }));
        Add(spawner, new Timer { OneShot = true }, "NextBox");
        Area(Add(root, new Despawner(), "Despawner", new Vector2(904, 40)), new Vector2(16, 64), Boxes);

        var obscurer = Add(root, new Obscurer(), "Obscurer", new Vector2(672, 104));
        obscurer.Set("_opacityTweenSeconds", 0.25);
        Add(obscurer, new Sprite2D { Texture = new PlaceholderTexture2D { Size = new(64, 48) } }, "Cover");
        // Masks only PlayerLayer; the handlers still compare against the player, so other bodies
        // on that layer would not fade the cover.
        var trigger = Area(Add(root, new Area2D(), "ObscurerTrigger", new Vector2(672, 144)), new Vector2(64, 32), PlayerLayer);
        trigger.BodyEntered += body => { if (body == player) obscurer.FadeOut(); };
        trigger.BodyExited += body => { if (body == player) obscurer.FadeIn(); };

        var fox = Add(root, new PursuerFox(), "PursuerFox", new Vector2(1232, 144));
        Add(fox, new Sprite2D(), "Body");
        Add(fox, new Timer { OneShot = true }, "TailSwish");
        Add(fox, new Timer { OneShot = true }, "Cigarette");
        Add(fox, new AnimationPlayer(), "AnimationPlayer").AddAnimationLibrary("", Library(
            ("idle_tail", Track(0.5, false, "Body:frame", (0, 1), (0.5, 0))),
            ("idle_cigarette", Track(1, false, "Body:frame", (0, 2), (1, 0)))));
        // AnimPlayer is relative to the tree, so "../AnimationPlayer" is its sibling. The fox's
        // tree starts Active, unlike the player's.
        var foxTree = Add(fox, new AnimationTree { AnimPlayer = "../AnimationPlayer", Active = true }, "AnimationTree");
        // The value 1 is OneShotRequest.Fire (None is 0), which is what the player's entries spell
        // out by casting.
        foxTree.AddTableEntry("parameters/idle_tail_swish/request", 1, "idle_tail");
        foxTree.AddTableEntry("parameters/idle_cigarette_shot/request", 1, "idle_cigarette");
        return root;
    }

    private static AbstractPlayer BuildPlayer(Node root)
    {
        // Collides only with Terrain; ladders are found by the ladder rays, not by body contact.
        var player = Add(root, new AbstractPlayer { CollisionLayer = PlayerLayer, CollisionMask = Terrain }, "AbstractPlayer");
        Add(player, new Camera2D(), "PlayerCamera");
        Add(player, new Timer { OneShot = true, WaitTime = 0.4 }, "SlideDuration");
        Add(player, new Timer { OneShot = true, WaitTime = 0.1 }, "LedgeForgiveness");
        Add(player, new Timer { OneShot = true, WaitTime = 0.15 }, "WallJumpForgiveness");
        Rect(player, "UprightCollisionShape", new Vector2(20, 40));
        // Only the upright shape starts enabled. Each shape's bottom is at y 20, matching the
        // upright 40-tall shape: slide spans 12 ± 8 and crouch 10 ± 10, so switching shapes keeps
        // the feet in place.
        Rect(player, "SlideCollisionShape", new Vector2(30, 16), new Vector2(0, 12)).Disabled = true;
        Rect(player, "CrouchingCollisionShape", new Vector2(20, 20), new Vector2(0, 10)).Disabled = true;
        var flippable = Add(player, new Node2D(), "FlippableElements");
        Add(flippable, new Sprite2D(), "PlayerSprite");
        foreach (var name in new[] { "WallSlide", "FloorSlide", "WallAttach", "LedgeGrab", "WallJump" })
            Add(flippable, new GpuParticles2D(), name + "Particles");
        // At 13 pixels the ray reaches 3 pixels past the upright shape's half width of 10.
        Ray(flippable, "WallDetector", new Vector2(0, 0), new Vector2(13, 0), Terrain);
        Ray(flippable, "WallApproachDetector", new Vector2(0, 0), new Vector2(30, 0), Terrain);
        Ray(flippable, "LedgeGrabDetector", new Vector2(0, -16), new Vector2(13, 0), Terrain);
        Ray(flippable, "TopLedgeDetector", new Vector2(0, -24), new Vector2(13, 0), Terrain);
        Area(Add(flippable, new Area2D(), "SlideWallDetectorArea", new Vector2(17, 12)), new Vector2(6, 6), Terrain);
        Area(Add(flippable, new Area2D(), "Interaction", new Vector2(8, 0)), new Vector2(24, 40), Interactables);
        Add(flippable, new Marker2D(), "LedgeGrabPoint", new Vector2(10, -18));
        Add(flippable, new Marker2D(), "MantelDestination", new Vector2(22, -39));
        Ray(player, "FloorDetector", new Vector2(0, 0), new Vector2(0, 24), Terrain);
        Ray(player, "LadderDetector", new Vector2(0, 0), new Vector2(0, 10), Ladders);
        Ray(player, "LadderAboveDetector", new Vector2(0, 0), new Vector2(0, -22), Ladders);
        // Starts at y 21, just below the feet at 20, and reaches 8 further, to y 29.
        Ray(player, "LadderBelowDetector", new Vector2(0, 21), new Vector2(0, 8), Ladders);
        Add(player, new Marker2D(), "LadderMountFromAbovePoint", new Vector2(0, -20));

        // The collision shapes switch by animation, and the script awaits its one-shots' ends.
        var animationPlayer = Add(player, new AnimationPlayer(), "AnimationPlayer");
        var library = new AnimationLibrary();
        // Each tuple gives the disabled flag of the upright, slide and crouch shapes, so exactly
        // one shape is enabled per animation; a short loop re-applies the key at time 0.
        foreach (var (name, upright, slide, crouching) in new[] { ("upright", false, true, true), ("sliding", true, false, true), ("crouching", true, true, false) })
        {
            var animation = Track(0.1, true, "UprightCollisionShape:disabled", (0, upright));
            Key(animation, "SlideCollisionShape:disabled", (0, slide));
            Key(animation, "CrouchingCollisionShape:disabled", (0, crouching));
            library.AddAnimation("collision_" + name, animation);
        }
        // Sprite frame goes from 1 to 0 at the animation's end, so each one-shot's length is how
        // long its frame shows.
        foreach (var (name, length) in new[] { ("ground_slide_out", 0.2), ("mantel", 0.3), ("ladder_mount", 0.2) })
            library.AddAnimation(name, Track(length, false, "FlippableElements/PlayerSprite:frame", (0, 1), (length, 0)));
        animationPlayer.AddAnimationLibrary("", library);
        // Active is left false here, unlike the fox's tree.
        var animationTree = Add(player, new AnimationTree { AnimPlayer = "../AnimationPlayer" }, "AnimationTree");
        foreach (var state in new[] { "upright", "sliding", "crouching" })
            animationTree.AddTableEntry("parameters/collision/transition_request", state, "collision_" + state);
        animationTree.AddTableEntry("parameters/sliding_transition/transition_request", "out", "ground_slide_out");
        // The tree's table matches a parameter only when value and type both equal, so the request
        // is stored as an int, the type it is set with.
        animationTree.AddTableEntry("parameters/mantel_shot/request", (int)AnimationNodeOneShot.OneShotRequest.Fire, "mantel");
        animationTree.AddTableEntry("parameters/ladder_mount_shot/request", (int)AnimationNodeOneShot.OneShotRequest.Fire, "ladder_mount");
        return player;
    }

    private static TileSet BuildTileSet()
    {
        var tileSet = new TileSet { TileSize = new Vector2I(Tile, Tile) };
        int layer = 0;
        // Custom data layers are indexed in the order added: 0 ladder (int), 1 dropthrough (bool),
        // 2 crumbleonhang (bool); layer++ moves on after the type is set.
        foreach (var (name, type) in new[] { ("ladder", Variant.Type.Int), ("dropthrough", Variant.Type.Bool), ("crumbleonhang", Variant.Type.Bool) })
        {
            tileSet.AddCustomDataLayer();
            tileSet.SetCustomDataLayerName(layer, name);
            tileSet.SetCustomDataLayerType(layer++, type);
        }
        // Physics layer 0 collides as Terrain and 1 as Ladders; Make picks one per tile.
        tileSet.AddPhysicsLayer();
        tileSet.SetPhysicsLayerCollisionLayer(0, Terrain);
        tileSet.AddPhysicsLayer();
        tileSet.SetPhysicsLayerCollisionLayer(1, Ladders);
        var source = new TileSetAtlasSource();
        tileSet.AddSource(source);
        void Make(Vector2I atlas, int physicsLayer, bool oneWay, string? data, Variant value)
        {
            source.CreateTile(atlas);
            // Alternative 0 is the base tile just created.
            var tile = source.GetTileData(atlas, 0)!;
            // The polygon just added is index 0 on that physics layer, which is the index the
            // one-way flag uses.
            tile.AddCollisionPolygon(physicsLayer);
            tile.SetCollisionPolygonOneWay(physicsLayer, 0, oneWay);
            // A null name means no custom data, as for Ground.
            if (data != null) tile.SetCustomData(data, value);
        }
        Make(Ground, 0, false, null, default);
        Make(Platform, 0, true, "dropthrough", true);
        Make(Crumble, 0, false, "crumbleonhang", true);
        // The ladder value tells the two columns apart: 1 for the left one, 2 for the right one.
        Make(LadderLeft, 1, false, "ladder", 1);
        Make(LadderRight, 1, false, "ladder", 2);
        return tileSet;
    }

    private static T BuildSwitch<T>(Node root, T sw, string name, float x) where T : Switch
    {
        // Switches stand at y 152 and doors at 160, the floor's top; each part's children carry
        // the names the scripts look up.
        Add(root, sw, name, new Vector2(x, 152));
        Add(sw, new AudioStreamPlayer2D(), "Sound");
        Add(sw, new Sprite2D(), "SwitchSprite");
        Area(Add(sw, new Interactable { CollisionLayer = Interactables }, "Interaction"), new Vector2(16, 16), 0);
        return sw;
    }

    private static T BuildDoor<T>(Node root, T door, string name, float x) where T : Door
    {
        Add(root, door, name, new Vector2(x, 160));
        Add(door, new Sprite2D(), "DoorSprite");
        // Centred 24 above the door's origin, the 48-tall shape spans -48..0, so it rests on the
        // floor.
        Rect(door, "ClosedDoor", new Vector2(16, 48), new Vector2(0, -24));
        return door;
    }

    public static T Add<T>(Node parent, T node, string name, Vector2 position = default) where T : Node
    {
        node.Name = name;
        // Only Node2D nodes take the position; other nodes ignore it. The name is set before
        // AddChild, so the node joins its parent under that name.
        if (node is Node2D node2D) node2D.Position = position;
        parent.AddChild(node);
        return node;
    }

    private static CollisionShape2D Rect(Node parent, string name, Vector2 size, Vector2 position = default) =>
        Add(parent, new CollisionShape2D { Shape = new RectangleShape2D { Size = size } }, name, position);

    private static T Area<T>(T area, Vector2 size, uint mask) where T : Area2D
    {
        area.CollisionMask = mask;
        Rect(area, "Shape", size);
        return area;
    }

    /// <summary>
    /// The ray starts at position and its target is relative to that start.
    /// </summary>
    private static void Ray(Node parent, string name, Vector2 position, Vector2 target, uint mask) =>
        Add(parent, new RayCast2D { TargetPosition = target, CollisionMask = mask }, name, position);

    private static AnimationLibrary Library(params (string Name, Animation Animation)[] animations)
    {
        var library = new AnimationLibrary();
        foreach (var (name, animation) in animations) library.AddAnimation(name, animation);
        return library;
    }

    /// <summary>
    /// Makes a one-track value animation. Loop picks Linear or None.
    /// </summary>
    private static Animation Track(double length, bool loop, string path, params (double Time, Variant Value)[] keys)
    {
        var animation = new Animation { Length = length, LoopMode = loop ? Animation.LoopModeEnum.Linear : Animation.LoopModeEnum.None };
        Key(animation, path, keys);
        return animation;
    }

    /// <summary>
    /// Adds a further value track to an existing animation; the collision animations use it for
    /// their second and third shapes.
    /// </summary>
    private static void Key(Animation animation, string path, params (double Time, Variant Value)[] keys)
    {
        int track = animation.AddTrack(Animation.TrackType.Value);
        animation.TrackSetPath(track, path);
        foreach (var (time, value) in keys) animation.TrackInsertKey(track, time, value);
    }

    private static void Fill(TileMap map, int layer, int x0, int x1, int y0, int y1, Vector2I atlas)
    {
        // Both ranges are inclusive, so a fill covers (x1 - x0 + 1) × (y1 - y0 + 1) cells, and x0
        // > x1 fills nothing.
        for (int x = x0; x <= x1; x++)
        for (int y = y0; y <= y1; y++)
            map.SetCell(layer, new Vector2I(x, y), 0, atlas);
    }
}
