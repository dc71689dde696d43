/*
 * Drives the example level's player through its movement states, one fresh Game per scenario. Each
 * test holds named input actions for a set number of frames through Step or StepUntil, then checks
 * velocity, position, facing, animation-tree parameters or the sequence of announced state names.
 * Some tests loop over (wait, expected) pairs so that a timing window is checked from both sides.
 * Positions and expected numbers are coordinates in the example level, so the tests depend on its
 * layout.
 */
using System.Linq;
using Godot;
using IxveRo.Scenes.Elements;
using Xunit;

namespace IxveRo.Tests;

public class PlayerTests
{
    /// <summary>
    /// Start positions shared by several tests. The Game constructor applies each one before the
    /// level enters the tree.
    /// </summary>
    private static readonly Vector2 BesideLedge = new(140, 140), BesideCrumble = new(332, 140), AtLadderFoot = new(490, 140);

    [Fact]
    public void OnTheGroundItAcceleratesToRunSpeedFacesTheWayItMovesAndIdles()
    {
        // Construction already steps three frames with nothing held and subscribes to Transitioned
        // only afterwards, so States records only transitions made during the test.
        var game = new Game();
        game.Step(5, "move_right");
        // Five frames of held right give 150. The exact 300 after ten more frames shows the speed
        // has reached a cap and is not still rising.
        Assert.Equal(150, game.Player.Velocity.X, 0.01);
        game.Step(10, "move_right");
        Assert.Equal(300, game.Player.Velocity.X);
        Assert.Equal(1, game.Facing);
        Assert.Equal("running", game.Parameter("ground_state/transition_request").As<string>());
        game.Step(20, "move_left");
        Assert.Equal(-300, game.Player.Velocity.X);
        Assert.Equal(-1, game.Facing);
        // With nothing held the player stops, but facing, which is the X scale of
        // FlippableElements, keeps the last direction.
        game.Step(20);
        Assert.Equal(0, game.Player.Velocity.X);
        Assert.Equal(-1, game.Facing);
        Assert.Equal("idle", game.Parameter("ground_state/transition_request").As<string>());
        // Running, turning and stopping on the ground announce no state transition.
        Assert.Empty(game.States);
    }

    [Fact]
    public void AJumpIsFullOrCutShortFallsNoFasterThanTerminalVelocityAndLands()
    {
        var full = new Game();
        // Y grows downward, so the minimum Y over the track is the top of the jump.
        float fullTop = full.Step(60, "jump").Min(p => p.Y);
        var cut = new Game();
        // Jump is held for 4 frames, then released for 40; both tracks are joined before taking
        // the top.
        float cutTop = cut.Step(4, "jump").Concat(cut.Step(40)).Min(p => p.Y);
        Assert.InRange(fullTop, 60, 75);
        // The cut jump must peak at least 20 units lower than the full one.
        Assert.True(cutTop > fullTop + 20, $"cut short at {cutTop}, full at {fullTop}");
        Assert.Equal(new[] { "jumpingfromground", "falling", "grounded" }, full.States);

        // Starting 540 units above the ground line at 140 gives enough fall for the speed to reach
        // its cap within 90 frames.
        var high = new Game(new Vector2(250, -400));
        float fastest = 0;
        for (int i = 0; i < 90; i++)
        {
            high.Step(1);
            fastest = System.Math.Max(fastest, high.Player.Velocity.Y);
        }
        Assert.Equal(400, fastest);
        Assert.Equal("grounded", high.State);
        Assert.Equal(140, high.Player.Position.Y);
    }

    [Fact]
    public void AJumpJustAfterWalkingOffAnEdgeStillJumpsButNotLater()
    {
        // A jump 2 frames after the fall begins still counts as a ground jump; one 8 frames after
        // does not.
        foreach (var (wait, jumps) in new[] { (2, true), (8, false) })
        {
            var game = new Game(new Vector2(200, 60));
            game.StepUntil("falling", 30, "move_right");
            game.Step(wait);
            game.Step(1, "jump");
            Assert.Equal(jumps, game.State == "jumpingfromground");
        }
    }

    [Fact]
    public void ItSlidesDownAWallAndJumpsOffItAlsoJustAfterLeavingIt()
    {
        var game = new Game();
        game.StepUntil("wallslide", 40, "move_left", "jump");
        var slide = game.Step(20, "move_left");
        // The drop over 20 frames must be at least 1 and at most 80 × 20 / 60 ≈ 26.7.
        Assert.InRange(slide[^1].Y - slide[0].Y, 1, 80 * 20 / 60f);
        Assert.InRange(game.Player.Velocity.Y, 0, 80);
        Assert.Equal("wallslide", game.State);
        game.Step(1, "move_left", "jump");
        Assert.Equal("jumpingfromwall", game.State);
        // Left was held against the wall, so the jump pushes right at 375 with a small upward
        // component.
        Assert.Equal(new Vector2(375, -50), game.Player.Velocity);

        // After wallslide is reached, inputs are released for 3 or 12 frames before jump is
        // pressed. Only the shorter wait still gives a wall jump.
        foreach (var (wait, wallJumps) in new[] { (3, true), (12, false) })
        {
            var grace = new Game();
            grace.StepUntil("wallslide", 40, "move_left", "jump");
            grace.Step(wait);
            grace.Step(1, "jump");
            Assert.Equal(wallJumps, grace.State == "jumpingfromwall");
        }
    }

    [Fact]
    public void ItGrabsALedgeAndMantelsDropsOrJumpsOff()
    {
        var game = new Game(BesideLedge);
        game.StepUntil("ledgehang", 40, "move_right", "jump");
        // Holding right while hanging must not move the player from the hang position.
        game.Step(5, "move_right");
        Assert.Equal(new Vector2(150, 98), game.Player.Position);
        game.Step(1, "move_up");
        game.StepUntil("grounded", 40);
        game.Step(10);
        // Near allows a 0.01 tolerance, since the mantled position is checked approximately.
        Game.Near(new Vector2(172, 60), game.Player.Position);

        var drop = new Game(BesideLedge);
        drop.StepUntil("ledgehang", 40, "move_right", "jump");
        // A single frame of down lets go into falling.
        drop.Step(1, "move_down");
        Assert.Equal("falling", drop.State);

        var jump = new Game(BesideLedge);
        jump.StepUntil("ledgehang", 40, "move_right", "jump");
        // This empty frame releases the jump that was held while reaching the hang, so the next
        // frame presents jump pressed again.
        jump.Step(1);
        jump.Step(1, "jump");
        Assert.Equal("jumpingfromground", jump.State);
        // The jump off the ledge goes left, away from the ledge, and up at equal speed.
        Assert.Equal(new Vector2(-375, -375), jump.Player.Velocity);
    }

    [Fact]
    public void AMantelWithoutRoomDoesNothing()
    {
        // The before hook sets one extra Ground tile before the level enters the tree. With it,
        // the player stays hanging at the hang position through 30 frames after move_up.
        var game = new Game(BesideLedge, level => level.GetNode<TileMap>("TileMap").SetCell(0, new Vector2I(11, 3), 0, Example.Level.Ground));
        game.StepUntil("ledgehang", 40, "move_right", "jump");
        game.Step(1, "move_up");
        game.Step(30);
        Assert.Equal("ledgehang", game.State);
        Assert.Equal(new Vector2(150, 98), game.Player.Position);
    }

    [Fact]
    public void ACrumbleOnHangLedgeGivesWayUnderTheHand()
    {
        var game = new Game(BesideCrumble);
        var map = game.Get<TileMap>("TileMap");
        game.StepUntil("ledgehang", 40, "move_right", "jump");
        // The crumble tile is already gone by the time ledgehang is announced.
        Assert.Null(map.GetCellTileData(0, Example.Level.CrumbleCell));
        Assert.Equal(new[] { "falling", "ledgehang" }, game.States.TakeLast(2));
        // Within 10 frames the player is below Y 100, falling after the tile gave way.
        Assert.True(game.Step(10).Last().Y > 100);
    }

    [Fact]
    public void ItCrouchesTurnsDropsThroughAPlatformAndJumpsFromSolidFloor()
    {
        var game = new Game();
        game.Step(5, "move_down");
        Assert.Equal("crouching", game.State);
        Assert.Equal("crouching", game.Parameter("collision/transition_request").As<string>());
        var start = game.Player.Position;
        // While crouching, holding left turns the player without moving it.
        game.Step(3, "move_down", "move_left");
        Assert.Equal(-1, game.Facing);
        Assert.Equal(start, game.Player.Position);
        game.Step(1, "move_down", "jump");
        Assert.Equal("jumpingfromground", game.State);

        // At this start, down plus jump enters falling instead of a jump; the player then lands on
        // the ground line at 140.
        var platform = new Game(new Vector2(550, 76));
        platform.Step(5, "move_down");
        platform.Step(1, "move_down", "jump");
        Assert.Equal("falling", platform.State);
        platform.Step(40);
        Assert.Equal(new Vector2(550, 140), platform.Player.Position);

        // Twenty idle frames let the player settle here first. Down plus jump then gives a normal
        // jump.
        var lift = new Game(new Vector2(1080, 10));
        lift.Step(20);
        lift.Step(5, "move_down");
        lift.Step(1, "move_down", "jump");
        Assert.Equal("jumpingfromground", lift.State);
    }

    [Fact]
    public void ItSlidesWhenRunningAndEndsGroundedOrInAJump()
    {
        var game = new Game(new Vector2(380, 140));
        game.Step(10, "move_right");
        game.Step(1, "move_right", "move_down");
        Assert.Equal("sliding", game.State);
        // The slide keeps the run speed of 300 on its first frame.
        Assert.Equal(300, game.Player.Velocity.X);
        Assert.InRange(game.StepUntil("grounded", 60), 30, 45);

        var jump = new Game(new Vector2(380, 140));
        jump.Step(10, "move_right");
        jump.Step(1, "move_right", "move_down");
        jump.Step(5);
        jump.Step(1, "jump");
        jump.StepUntil("jumpingfromground", 20);

        // A slide started at x 80 moving left ends grounded within 20 frames; holding down
        // afterwards gives crouching.
        var wall = new Game(new Vector2(80, 140));
        wall.Step(10, "move_left");
        wall.Step(1, "move_left", "move_down");
        Assert.Equal("sliding", wall.State);
        wall.StepUntil("grounded", 20);
        wall.Step(20, "move_down");
        Assert.Equal("crouching", wall.State);
        Assert.Equal("crouching", wall.Parameter("collision/transition_request").As<string>());
    }

    [Fact]
    public void UnderALowCeilingItSlidesOnUntilStandingUpFits()
    {
        var game = new Game(new Vector2(560, 140));
        game.Step(5, "move_right");
        game.Step(1, "move_right", "move_down");
        // The slide lasts over 40 frames and ends past x 714.
        Assert.True(game.StepUntil("grounded", 90) > 40);
        Assert.True(game.Player.Position.X > 704 + 10);
    }

    [Fact]
    public void ItClimbsALadderUpAndDownAndJumpsOffIt()
    {
        var game = new Game(AtLadderFoot);
        game.Step(1, "move_up");
        Assert.Equal("ladderclimb", game.State);
        game.StepUntil("grounded", 60, "move_up");
        game.Step(20);
        // The climb ends at x 496, not the starting 490, so the climb moves the player onto x 496.
        Assert.Equal(new Vector2(496, 76), game.Player.Position);

        game.Step(1, "move_down");
        Assert.Equal("ladderclimb", game.State);
        game.StepUntil("grounded", 60, "move_down");
        Assert.Equal(496, game.Player.Position.X);
        // Climbing down ends back on the ground line, within one unit of 140.
        Assert.InRange(game.Player.Position.Y, 139, 140);

        game.Step(10);
        game.Step(10, "move_up");
        Assert.True(game.Player.Position.Y < 130);
        game.Step(1, "jump");
        Assert.Equal("jumpingfromladder", game.State);

        // Starting just below the top, a single frame of up is enough; StepUntil then reaches
        // grounded with nothing held.
        var top = new Game(new Vector2(496, 88));
        top.Step(1, "move_up");
        Assert.Equal("ladderclimb", top.State);
        top.StepUntil("grounded", 60);
        top.Step(20);
        Assert.Equal(new Vector2(496, 76), top.Player.Position);
    }

    [Fact]
    public void InteractReachesEveryInteractableInTheInteractionArea()
    {
        var reached = new int[3];
        var game = new Game(before: level =>
        {
            // Three 8×8 areas on the Interactables layer are added before the level enters the
            // tree. Each counts its calls in reached by index.
            foreach (var (x, i) in new[] { (50f, 0), (56f, 1), (200f, 2) })
            {
                var area = Example.Level.Add(level, new Interactable { CollisionLayer = Example.Level.Interactables }, "I" + i, new Vector2(x, 140));
                Example.Level.Add(area, new CollisionShape2D { Shape = new RectangleShape2D { Size = new(8, 8) } }, "Shape");
                area.InteractedWith += () => reached[i]++;
            }
        });
        game.Interact();
        // Only the two areas at x 50 and 56 are reached, each exactly once; the one at 200 is not.
        Assert.Equal(new[] { 1, 1, 0 }, reached);
    }

    [Fact]
    public void CutsceneModeStopsThePlayersPhysicsAndInputUntilItEnds()
    {
        var game = new Game(new Vector2(770, 140));
        var doorSwitch = game.Get<Switch>("DoorSwitch");
        // In cutscene mode, Interact leaves DoorSwitch off and held moves leave the position
        // unchanged. Both work again once the mode is turned off.
        game.Player.SetCutsceneMode(true);
        game.Interact();
        game.Step(10, "move_left");
        Assert.False(doorSwitch.On);
        Assert.Equal(new Vector2(770, 140), game.Player.Position);
        game.Player.SetCutsceneMode(false);
        game.Interact();
        Assert.True(doorSwitch.On);
        game.Step(10, "move_left");
        Assert.True(game.Player.Position.X < 770);
    }
}
