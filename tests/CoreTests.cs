/*
 * Exercises the level's tile-map queries, the state machine and node lookup, mostly against a Game
 * built from the example level whose nodes are read by path through Game.Get. Each test that needs
 * the level builds its own Game, so cells set or erased in one test do not reach another. Ladders
 * are written on layer 1, while solid and crumbling tiles are read from layer 0.
 */
using System;
using System.Collections.Generic;
using Godot;
using IxveRo.Assets.TileMaps;
using IxveRo.Characters.StateMachine;
using IxveRo.Exceptions;
using IxveRo.Extensions;
using Xunit;

namespace IxveRo.Tests;

public class CoreTests
{
    [Fact]
    public void TheViewportControlSetsTheCameraLimitsFromTheTileMapsUsedRectangle()
    {
        // The before callback puts a ground tile on layer 1 at cell (-2, -1), left of and above
        // the rest of the map; at 16 pixels a cell that gives the expected left and top limits of
        // -32 and -16, while right 1280 and bottom 176 still come from the level's own extent.
        var game = new Game(before: level => level.GetNode<TileMap>("TileMap").SetCell(1, new Vector2I(-2, -1), 0, Example.Level.Ground));
        var camera = game.Get<Camera2D>("AbstractPlayer/PlayerCamera");
        Assert.Equal((-32, -16, 1280, 176), (camera.LimitLeft, camera.LimitTop, camera.LimitRight, camera.LimitBottom));
    }

    [Fact]
    public void LadderHalvesPairOnlyLeftWithRight()
    {
        var game = new Game();
        var map = game.Get<JamTileMap>("TileMap");
        // Row 2 gets a left half at 50 with no right half beside it, right halves at 53 and 54,
        // and ground at 56; 54's left neighbour is a right half, so none of these forms a pair,
        // unlike the level's own ladder at columns 30 and 31 of row 7.
        foreach (var (x, atlas) in new[] { (50, Example.Level.LadderLeft), (53, Example.Level.LadderRight), (54, Example.Level.LadderRight), (56, Example.Level.Ground) })
            map.SetCell(1, new Vector2I(x, 2), 0, atlas);
        Assert.True(map.IsValidLadder(new Vector2I(30, 7)));
        Assert.True(map.IsValidLadder(new Vector2I(31, 7)));
        // With 16-pixel cells, (500, 120) falls in cell (31, 7), so the point overload must agree
        // with the cell overload.
        Assert.True(map.IsValidLadder(new Vector2(500, 120)));
        Assert.False(map.IsValidLadder(new Vector2I(50, 2)));
        Assert.False(map.IsValidLadder(new Vector2I(54, 2)));
        Assert.False(map.IsValidLadder(new Vector2I(56, 2)));
        Assert.False(map.IsValidLadder(new Vector2I(5, 5)));
    }

    [Fact]
    public void TheLadderTopMiddleIsBetweenTheHalvesAndANonLadderTileIsRefused()
    {
        var map = new Game().Get<JamTileMap>("TileMap");
        // Both halves give the same point: x 496 is the edge between columns 30 and 31 (31 × 16)
        // and y 112 is the top of row 7 (7 × 16); the point (483, 100) lies in cell (30, 6), one
        // row up, so its y is 96.
        Assert.Equal(new Vector2(496, 112), map.GetLadderGlobalTopMiddle(new Vector2I(30, 7)));
        Assert.Equal(new Vector2(496, 112), map.GetLadderGlobalTopMiddle(new Vector2I(31, 7)));
        Assert.Equal(new Vector2(496, 96), map.GetLadderGlobalTopMiddle(new Vector2(483, 100)));
        Assert.Throws<ArgumentException>(() => map.GetLadderGlobalTopMiddle(new Vector2I(5, 5)));
        // (80, 80) lies in cell (5, 5), the same non-ladder cell as above; the point overload
        // throws its own ArgumentException with the cell overload's exception inside.
        var wrapped = Assert.Throws<ArgumentException>(() => map.GetLadderGlobalTopMiddle(new Vector2(80, 80)));
        Assert.IsType<ArgumentException>(wrapped.InnerException);
    }

    [Fact]
    public void DropThroughAndCrumbleOnHangTilesAreToldApartFromOthersAndEmptyCells()
    {
        var map = new Game().Get<JamTileMap>("TileMap");
        // (460, 100) is cell (28, 6), the drop-through tile checked just above by its coordinates;
        // (5, 10) holds a tile of another kind and (5, 5) is empty.
        Assert.True(map.IsDropthrough(new Vector2I(28, 6)));
        Assert.True(map.IsDropthrough(new Vector2(460, 100)));
        Assert.False(map.IsDropthrough(new Vector2I(5, 10)));
        Assert.False(map.IsDropthrough(new Vector2I(5, 5)));
        Assert.True(map.IsCrumbleOnHang(Example.Level.CrumbleCell));
        Assert.False(map.IsCrumbleOnHang(new Vector2I(28, 6)));
        Assert.False(map.IsCrumbleOnHang(new Vector2I(5, 5)));
    }

    [Fact]
    public void BeingLedgeHungErasesOnlyACrumbleOnHangTileAndSaysSo()
    {
        var map = new Game().Get<JamTileMap>("TileMap");
        var erased = new List<Vector2I>();
        map.CellErased += erased.Add;
        // (10, 5) holds a tile that does not crumble and (5, 5) is empty, so neither call may
        // erase a cell or raise CellErased; only the crumble cell leaves layer 0, and it is
        // reported exactly once.
        map.BeLedgeHung(new Vector2I(10, 5));
        map.BeLedgeHung(new Vector2I(5, 5));
        Assert.NotNull(map.GetCellTileData(0, new Vector2I(10, 5)));
        Assert.Empty(erased);
        map.BeLedgeHung(Example.Level.CrumbleCell);
        Assert.Null(map.GetCellTileData(0, Example.Level.CrumbleCell));
        Assert.Equal(new[] { Example.Level.CrumbleCell }, erased);
    }

    [Theory]
    [InlineData("Foreground", "Other", "ladder,dropthrough,crumbleonhang")]
    [InlineData("Other", "Ladders", "ladder,dropthrough,crumbleonhang")]
    [InlineData("Foreground", "Ladders", "dropthrough,crumbleonhang")]
    [InlineData("Foreground", "Ladders", "ladder,crumbleonhang")]
    [InlineData("Foreground", "Ladders", "ladder,dropthrough")]
    public void ATileMapWithoutALayerOrCustomDataLayerIsRefused(string first, string second, string dataLayers)
    {
        // Each case breaks one requirement: layer 0 named Foreground, layer 1 named Ladders, and
        // custom data layers named ladder, dropthrough and crumbleonhang; the broken one makes
        // adding the map to a tree throw.
        var map = new JamTileMap { TileSet = new TileSet() };
        map.SetLayerName(0, first);
        map.AddLayer(-1);
        map.SetLayerName(1, second);
        foreach (var name in dataLayers.Split(','))
        {
            map.TileSet.AddCustomDataLayer();
            // A new custom data layer has an empty name and the earlier ones are already named, so
            // looking up "" finds the one just added, at index 0, 1 and then 2.
            map.TileSet.SetCustomDataLayerName(map.TileSet.GetCustomDataLayerByName(""), name);
        }
        Assert.Throws<NodeStructureException>(() => new SceneTree().Root.AddChild(map));
        // A map that never entered a tree is expected to refuse queries with
        // NodeNotReadyException.
        Assert.Throws<NodeNotReadyException>(() => new JamTileMap().IsDropthrough(Vector2I.Zero));
    }

    private class Probe : State
    {
        /// <summary>
        /// Counts each hook call so the test can tell a repeated Start or transition from a single
        /// one.
        /// </summary>
        public int Entered, Exited, Initiated;
        public override void EnterState() => Entered++;
        public override void ExitState() => Exited++;
        protected override void Initiate() => Initiated++;
    }

    [Fact]
    public void AStateMachineStartsOnceAndTransitionsByName()
    {
        var (a, b) = (new Probe(), new Probe());
        var machine = new FiniteStateMachine(new Dictionary<string, State> { ["a"] = a, ["b"] = b }, a);
        var transitions = new List<string>();
        machine.Transitioned += transitions.Add;
        machine.Start();
        // The second Start must change nothing: each state is initiated once, and only the
        // starting state a is entered.
        machine.Start();
        Assert.Equal((1, 1, 1), (a.Entered, a.Initiated, b.Initiated));
        machine.TransitionTo("b");
        Assert.Equal((1, 1), (a.Exited, b.Entered));
        Assert.Equal(new[] { "b" }, transitions);
        // An unknown name throws KeyNotFoundException; the constructor throws ArgumentException
        // for an empty table and for a starting state that is not among the table's values.
        Assert.Throws<KeyNotFoundException>(() => machine.TransitionTo("c"));
        Assert.Throws<ArgumentException>(() => new FiniteStateMachine(new Dictionary<string, State>(), a));
        Assert.Throws<ArgumentException>(() => new FiniteStateMachine(new Dictionary<string, State> { ["b"] = b }, a));
    }

    [Fact]
    public void GetNodeNotNullFindsAChildOrThrows()
    {
        var level = new Game().Level;
        Assert.Same(level.GetNode<Node>("TileMap"), level.GetNodeNotNull<TileMap>("TileMap"));
        // The message must contain the whole path that was asked for, not just its last part.
        var missing = Assert.Throws<NodeChildNotFoundException>(() => level.GetNodeNotNull<Node>("AbstractPlayer/Nope"));
        Assert.Contains("AbstractPlayer/Nope", missing.Message);
    }
}
