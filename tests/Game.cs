using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using IxveRo.Characters;
using IxveRo.Characters.StateMachine;
using IxveRo.Scenes;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IxveRo.Tests;

/// <summary>The example's level in a tree of its own, stepped on held actions.</summary>
public sealed class Game
{
    private static readonly string[] Moves = { "move_left", "move_right", "move_up", "move_down", "jump", "interact" };
    public readonly SceneTree Tree = new();
    public readonly ViewportControl Level = Example.Level.Build();
    public readonly AbstractPlayer Player;
    /// <summary>The states the player's machine announced, in order.</summary>
    public readonly List<string> States = new();

    public Game(Vector2? playerAt = null, Action<Node>? before = null)
    {
        foreach (var move in Moves) Input.ActionRelease(move);
        Player = Get<AbstractPlayer>("AbstractPlayer");
        if (playerAt is { } at) Player.Position = at;
        before?.Invoke(Level);
        Tree.Root.AddChild(Level);
        Step(3);
        Player.Get("_stateMachine").As<FiniteStateMachine>().Transitioned += States.Add;
    }

    public T Get<T>(string path) where T : class => Level.GetNode<T>(path);
    public string? State => States.LastOrDefault();
    public float Facing => Get<Node2D>("AbstractPlayer/FlippableElements").Scale.X;
    public Variant Parameter(string name) => Get<AnimationTree>("AbstractPlayer/AnimationTree").Get("parameters/" + name);

    /// <summary>Holds the actions for that many frames, the others released; the player's position after each.</summary>
    public List<Vector2> Step(int frames, params string[] held)
    {
        foreach (var move in Moves.SkipLast(1))
            if (held.Contains(move)) Input.ActionPress(move);
            else Input.ActionRelease(move);
        var track = new List<Vector2>();
        for (int i = 0; i < frames; i++)
        {
            Tree.Step();
            track.Add(Player.Position);
        }
        return track;
    }

    /// <summary>Steps until the player announces the state, at most a given number of frames; the frames it took.</summary>
    public int StepUntil(string state, int most, params string[] held)
    {
        int count = States.Count;
        for (int i = 1; i <= most; i++)
        {
            Step(1, held);
            if (States.Skip(count).Contains(state)) return i;
        }
        throw new Xunit.Sdk.XunitException($"no {state} within {most} frames; states: {string.Join(", ", States)}");
    }

    public static void Near(Vector2 expected, Vector2 actual)
    {
        Assert.Equal(expected.X, actual.X, 0.01);
        Assert.Equal(expected.Y, actual.Y, 0.01);
    }

    public void Interact()
    {
        Input.ParseInputEvent(new InputEventAction { Action = "interact", Pressed = true });
        Tree.Step();
        Input.ActionRelease("interact");
    }
}
