/*
 * Drives the level's switches, doors, lift, grate, crumbling wall, box spawner, obscurer and fox
 * through a Game built from the example level, pressing switches through their Interaction child
 * and advancing time with Game.Step. Several tests attach handlers that count signals before
 * acting, then compare positions or flags after a given number of steps. The rest build nodes by
 * hand, set private fields through Set and expect adding them to a new SceneTree to throw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using IxveRo.Assets.TileMaps;
using IxveRo.Characters;
using IxveRo.Exceptions;
using IxveRo.Scenes.Elements;
using IxveRo.Scenes.SetPieces;
using Xunit;

namespace IxveRo.Tests;

public class ElementTests
{
    /// <summary>
    /// Presses through the Interaction child rather than by setting On, so whatever the switch does
    /// on interaction, such as refusing while locked, is exercised.
    /// </summary>
    private static void Press(Switch sw) => sw.GetNode<Interactable>("Interaction").BeInteractedWith();

    [Fact]
    public void ASwitchTogglesAOneWaySwitchStaysOnAndALockableOneOnlyClicksWhileLocked()
    {
        var game = new Game();
        var (toggle, oneWay, lockable) = (game.Get<Switch>("DoorSwitch"), game.Get<Switch>("LightSwitch0"), game.Get<LockableOneWaySwitch>("LockSwitch"));
        var clicks = 0;
        lockable.InteractedWith += () => clicks++;
        Press(toggle);
        Assert.True(toggle.On);
        Press(toggle);
        Assert.False(toggle.On);
        Press(oneWay);
        Press(oneWay);
        Assert.True(oneWay.On);
        // While locked, the switch stays off yet still raises InteractedWith and plays its Sound,
        // so one click is counted; after unlocking, the same press turns it on and counts a
        // second.
        Press(lockable);
        Assert.False(lockable.On);
        Assert.Equal(1, clicks);
        Assert.True(lockable.GetNode<AudioStreamPlayer2D>("Sound").Playing);
        lockable.Locked = false;
        Press(lockable);
        Assert.True(lockable.On);
        Assert.Equal(2, clicks);
    }

    [Fact]
    public void ASwitchableDoorOpensAndClosesWithItsSwitchAndALockedDoorIgnoresOpen()
    {
        var game = new Game();
        var door = game.Get<SwitchableDoor>("SwitchableDoor");
        // The first pass opens the door and the second closes it: an open door disables its
        // ClosedDoor collision and shows DoorSprite frame 1, a closed one frame 0.
        foreach (var open in new[] { true, false })
        {
            Press(game.Get<Switch>("DoorSwitch"));
            Assert.Equal(open, door.Open);
            Assert.Equal(open, door.GetNode<CollisionShape2D>("ClosedDoor").Disabled);
            Assert.Equal(open ? 1 : 0, door.GetNode<Sprite2D>("DoorSprite").Frame);
        }
        var locked = game.Get<MultiswitchLockDoor>("LockDoor");
        // LockDoor starts locked, so setting Open leaves it closed.
        locked.Open = true;
        Assert.False(locked.Open);
    }

    [Fact]
    public void AMultiswitchLockDoorStaysLockedUntilEveryLightIsOnOpensByItsSwitchAndShuts()
    {
        var game = new Game();
        var door = game.Get<MultiswitchLockDoor>("LockDoor");
        var lockSwitch = game.Get<LockableOneWaySwitch>("LockSwitch");
        lockSwitch.Locked = false;
        // With the lock switch usable but no lights on, pressing it must not open the door.
        Press(lockSwitch);
        Assert.False(door.Open);
        Press(game.Get<Switch>("LightSwitch1"));
        Assert.True(door.Locked);
        // LightSwitch1 lights one of two lights; lighting light 0 as well unlocks the door and
        // putting it out locks it again, so both lights are needed.
        Assert.Equal(1u, door.LightsOn);
        door.SetLight(0, true);
        Assert.False(door.Locked);
        door.SetLight(0, false);
        Assert.True(door.Locked);
        Press(game.Get<Switch>("LightSwitch0"));
        // The lock switch is already on, so it is set off and on again; that switch-on, with both
        // lights lit, is what opens the door.
        lockSwitch.On = false;
        lockSwitch.On = true;
        Assert.True(door.Open);
        // An open door hides its Lights node; ShutDoor closes it and shows them again.
        Assert.False(door.GetNode<Node2D>("Lights").Visible);
        door.ShutDoor();
        Assert.False(door.Open);
        Assert.True(door.GetNode<Node2D>("Lights").Visible);
        // The door has lights 0 and 1 only, so index 2 is out of range.
        Assert.Throws<ArgumentOutOfRangeException>(() => door.SetLight(2, true));
    }

    [Fact]
    public void ALiftTravelsOnItsSwitchAndBackAnswersItsCallsAndSetsTheSwitchesOnArrival()
    {
        var game = new Game();
        var platform = game.Get<Node2D>("Lift/Platform");
        var (go, start, end) = (game.Get<Switch>("LiftSwitch"), game.Get<Switch>("LiftStartCall"), game.Get<Switch>("LiftEndCall"));
        // The platform travels from y 40 to 8: after 31 steps it is at 24, halfway through the 32
        // pixels, and 61 steps in all complete the trip.
        Press(go);
        game.Step(31);
        Assert.Equal(new Vector2(0, 24), platform.Position);
        game.Step(30);
        Assert.Equal(new Vector2(0, 8), platform.Position);
        // On arrival the lift's own switch is off and only the call switch at the end it reached
        // is on; the trip back swaps the two call switches.
        Assert.Equal((false, false, true), (go.On, start.On, end.On));
        Press(go);
        game.Step(61);
        Assert.Equal(new Vector2(0, 40), platform.Position);
        Assert.Equal((false, true, false), (go.On, start.On, end.On));
        // Calling the lift to the end where it already stands, even twice, leaves it in place;
        // calling it to the other end moves it there in the same 61 steps.
        Press(start);
        Press(start);
        game.Step(61);
        Assert.Equal(new Vector2(0, 40), platform.Position);
        Press(end);
        game.Step(61);
        Assert.Equal(new Vector2(0, 8), platform.Position);
        Press(start);
        game.Step(61);
        Assert.Equal(new Vector2(0, 40), platform.Position);
    }

    [Fact]
    public void ALiftRefusesMissingRequiredFields()
    {
        // Each of the first three cases leaves out one field and expects
        // NodeRequiredFieldNotSetException; the last sets all three, but the player's library has
        // no travel animation, so it expects InvalidOperationException.
        foreach (var (field, exception) in new[] { ("_linkedSwitch", typeof(NodeRequiredFieldNotSetException)), ("_animationPlayer", typeof(NodeRequiredFieldNotSetException)),
                     ("_travelAnimationName", typeof(NodeRequiredFieldNotSetException)), ("animation", typeof(InvalidOperationException)) })
        {
            var lift = new SwitchableLift();
            var player = new AnimationPlayer();
            // An empty default library, so the travel name set below matches no animation.
            player.AddAnimationLibrary("", new AnimationLibrary());
            if (field != "_linkedSwitch") lift.Set("_linkedSwitch", new Switch());
            if (field != "_animationPlayer") lift.Set("_animationPlayer", player);
            if (field != "_travelAnimationName") lift.Set("_travelAnimationName", "travel");
            Assert.Throws(exception, () => new SceneTree().Root.AddChild(lift));
        }
    }

    [Fact]
    public void AGrateUnfreezesOnceOnInteractionLosesItsInteractionAndClangsOnContact()
    {
        var game = new Game();
        var grate = game.Get<RemovableGrate>("RemovableGrate");
        var interaction = grate.GetNode<Interactable>("Interaction");
        int unfrozen = 0, clangs = 0;
        grate.Unfrozen += () => unfrozen++;
        grate.GetNode<AudioStreamPlayer2D>("Clang").Finished += () => clangs++;
        // The second interaction must not unfreeze the grate again; one step later the Interaction
        // child is gone, and the Clang sound first finishes after the grate makes contact, within
        // 60 more steps.
        interaction.BeInteractedWith();
        interaction.BeInteractedWith();
        Assert.Equal(1, unfrozen);
        Assert.False(grate.Freeze);
        game.Step(1);
        Assert.Null(grate.GetNode<Interactable>("Interaction"));
        Assert.Equal(0, clangs);
        game.Step(60);
        Assert.Equal(1, clangs);
    }

    [Fact]
    public void ACrumbleWallCrumblesOnceOnlyOnItsTriggerCell()
    {
        var game = new Game();
        var map = game.Get<JamTileMap>("TileMap");
        var wall = game.Get<CrumbleWall>("CrumbleWall");
        var pieces = wall.GetChildren().OfType<UnfreezableRigidBody>().ToList();
        int crumbled = 0;
        wall.Crumbled += () => crumbled++;
        // Erasing an ordinary layer-0 cell must not crumble the wall, and its pieces stay frozen.
        map.EraseCell(0, new Vector2I(5, 10));
        Assert.Equal(0, crumbled);
        Assert.All(pieces, p => Assert.True(p.Freeze));
        map.BeLedgeHung(Example.Level.CrumbleCell);
        // After the first hang has erased the crumble cell, the tile is put back and hung on
        // again; the wall must not crumble a second time.
        map.SetCell(0, Example.Level.CrumbleCell, 0, Example.Level.Crumble);
        map.BeLedgeHung(Example.Level.CrumbleCell);
        Assert.Equal(1, crumbled);
        Assert.All(pieces, p => Assert.False(p.Freeze));
        game.Step(60);
        // After 60 steps every unfrozen piece is expected to have come to rest at y 144.
        Assert.All(pieces, p => Assert.Equal(144, p.Position.Y));
    }

    [Fact]
    public void BoxesSpawnInTurnWithTheirTexturesMoveAndAreDespawned()
    {
        var spawned = new List<(MovingBox Box, ulong Frame)>();
        Game? game = null;
        // The handler runs for each box the spawner adds; a box added while the Game constructor
        // is still running sees game as null and is recorded at frame 0.
        game = new Game(before: level => level.GetNode<Node>("BoxSpawner").ChildEnteredTree += box => spawned.Add(((MovingBox)box, game?.Tree.Frame ?? 0)));
        game.Step(197);
        // Within 197 steps four boxes appear, at frames 0, 60, 150 and 180, with texture widths
        // 16, 24, 16 and 16; by then the first has left the tree and the fourth stands at (724,
        // 48).
        Assert.Equal(new ulong[] { 0, 60, 150, 180 }, spawned.Select(s => s.Frame));
        Assert.Equal(new[] { 16f, 24, 16, 16 }, spawned.Select(s => ((Sprite2D)s.Box.GetChildren()[0]).Texture!.GetSize().X));
        Assert.False(spawned[0].Box.IsInsideTree());
        Assert.Equal(new Vector2(724, 48), spawned[3].Box.GlobalPosition);

        var bad = new BoxSpawner();
        // A hand-built spawner with one spawn point, one texture and its NextBox timer child;
        // adding it to a tree is expected to throw IndexOutOfRangeException.
        bad.Set("_spawns", Variant.From(new Godot.Collections.Array<Vector2> { new(1, 1) }));
        bad.Set("_textures", Variant.From(new Godot.Collections.Array<Texture2D> { new PlaceholderTexture2D() }));
        Example.Level.Add(bad, new Timer(), "NextBox");
        Assert.Throws<IndexOutOfRangeException>(() => new SceneTree().Root.AddChild(bad));
    }

    [Fact]
    public void AnObscurerFadesOutAndInAndAReversalTakesTheTimeAlreadySpent()
    {
        var game = new Game();
        var obscurer = game.Get<Obscurer>("Obscurer");
        // A full fade out takes 15 steps and a full fade in 16; reversing after 6 steps of fading
        // out, the fade in is partway after 3 steps and complete after 7, matching the time
        // already spent rather than a full fade.
        obscurer.FadeOut();
        game.Step(15);
        Assert.Equal(0, obscurer.Modulate.A);
        obscurer.FadeIn();
        game.Step(16);
        Assert.Equal(1, obscurer.Modulate.A);

        obscurer.FadeOut();
        game.Step(6);
        obscurer.FadeIn();
        game.Step(3);
        Assert.InRange(obscurer.Modulate.A, 0.1, 0.9);
        game.Step(4);
        Assert.Equal(1, obscurer.Modulate.A);
    }

    [Fact]
    public void TheFoxSwishesAndSmokesOnItsTimersAndSchedulesThemAgainWhenTheyEnd()
    {
        var game = new Game();
        var fox = game.Get<PursuerFox>("PursuerFox");
        var tree = fox.GetNode<AnimationTree>("AnimationTree");
        var started = new List<string>();
        var timerRunAtEnd = new List<bool>();
        tree.AnimationStarted += name => started.Add(name);
        // Records, as each animation finishes, whether its timer is already running again:
        // TailSwish for idle_tail, Cigarette for any other.
        tree.AnimationFinished += name => timerRunAtEnd.Add(!fox.GetNode<Timer>(name == "idle_tail" ? "TailSwish" : "Cigarette").IsStopped());
        game.Step(300);
        Assert.Contains("idle_cigarette", started);
        // In 300 steps the cigarette animation must start at least once and the tail swish at
        // least three times, and every finish must find its timer restarted.
        Assert.True(started.Count(n => n == "idle_tail") >= 3);
        Assert.NotEmpty(timerRunAtEnd);
        Assert.All(timerRunAtEnd, Assert.True);

        // FlipFacing(true) flips the Body sprite and PoseTransition writes the pose to the
        // AnimationTree's transition request; a fox that is not in a tree refuses with
        // NodeNotReadyException.
        fox.FlipFacing(true);
        Assert.True(fox.GetNode<Sprite2D>("Body").FlipH);
        fox.PoseTransition("sitting");
        Assert.Equal("sitting", tree.Get("parameters/Transition/transition_request").As<string>());
        Assert.Throws<NodeNotReadyException>(() => new PursuerFox().PoseTransition("sitting"));
    }
}
