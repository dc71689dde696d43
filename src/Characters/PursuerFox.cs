/*
 * Gives a character an idle state and plays random idle flourishes (a tail swish and a cigarette)
 * through its AnimationTree. _Ready fetches the child nodes, hooks two timers and the tree's
 * finished signal, and starts both countdowns. When a timer times out, a one-shot animation is
 * requested. When that animation finishes, the matching timer is restarted with a new random wait.
 * States reach the fox through FlipFacing and PoseTransition, and these throw
 * NodeNotReadyException until _Ready has fetched the nodes.
 */
using Godot;
using IxveRo.Characters.StateMachine;
using IxveRo.Exceptions;
using IxveRo.Extensions;
using System;
using System.Collections.Generic;

namespace IxveRo.Characters;

public partial class PursuerFox : StateDrivenCharacterBody2D
{
    /// <summary>
    /// X is the shortest wait in seconds and Y is the longest; SetNextTimer picks a value between
    /// them.
    /// </summary>
    [Export]
    private Vector2 _tailSwishIntervalSeconds = new(0, 1);

    [Export]
    private Vector2 _cigaretteIntervalSeconds = new(2, 4);

    private AnimationTree _animationTree = null!;
    private Timer _tailSwish = null!;
    private Timer _cigarette = null!;
    private Sprite2D _body = null!;

    private readonly Random _random = new();
    private readonly StringName _tailSwishAnimationName = new("idle_tail");
    private readonly StringName _cigaretteAnimationName = new("idle_cigarette");

    /// <summary>
    /// The base constructor calls this, so the idle state receives this fox before _Ready has run.
    /// </summary>
    protected override Dictionary<string, State> StartingStateMachine() =>
        new()
        {
            { "idle", new FoxIdleState(this) }
        };

    protected override string StartingState() => "idle";

    public override void _Ready()
    {
        _animationTree = this.GetNodeNotNull<AnimationTree>("AnimationTree");
        _tailSwish = this.GetNodeNotNull<Timer>("TailSwish");
        _cigarette = this.GetNodeNotNull<Timer>("Cigarette");
        _body = this.GetNodeNotNull<Sprite2D>("Body");

        _tailSwish.Timeout += OnTailSwishTimeout;
        _cigarette.Timeout += OnCigaretteTimeout;

        // Each timer is restarted from here, so the next wait is counted from when the animation
        // ends.
        _animationTree.AnimationFinished += OnAnimationTreeAnimationFinished;

        // These start the first countdowns; until one fires, the fox plays no flourish.
        SetNextTailSwish();
        SetNextCigarette();

        // The state machine starts only after the nodes above are set, so states can already call
        // FlipFacing or PoseTransition.
        base._Ready();
    }

    public void FlipFacing(bool flip)
    {
        if (_body is null)
        {
            throw new NodeNotReadyException();
        }

        _body.FlipH = flip;
    }

    public void PoseTransition(string key)
    {
        if (_animationTree is null)
        {
            throw new NodeNotReadyException();
        }

        // The key must name an input of the tree's Transition node.
        _animationTree.Set("parameters/Transition/transition_request", key);
    }

    private void OnAnimationTreeAnimationFinished(StringName animationName)
    {
        // Any other finished animation is ignored and restarts no timer.
        if (animationName == _tailSwishAnimationName)
        {
            SetNextTailSwish();
        }
        else if (animationName == _cigaretteAnimationName)
        {
            SetNextCigarette();
        }
    }

    private void OnTailSwishTimeout()
    {
        if (_animationTree is null)
        {
            throw new NodeNotReadyException();
        }

        // The request is passed as an int because Set takes a Variant.
        _animationTree.Set("parameters/idle_tail_swish/request", (int) AnimationNodeOneShot.OneShotRequest.Fire);
    }

    private void OnCigaretteTimeout()
    {
        if (_animationTree is null)
        {
            throw new NodeNotReadyException();
        }

        _animationTree.Set("parameters/idle_cigarette_shot/request", (int) AnimationNodeOneShot.OneShotRequest.Fire);
    }

    private void SetNextTailSwish()
    {
        if (_tailSwish is null)
        {
            throw new NodeNotReadyException();
        }

        SetNextTimer(_tailSwish, _tailSwishIntervalSeconds, _random);
    }

    private void SetNextCigarette()
    {
        if (_cigarette is null)
        {
            throw new NodeNotReadyException();
        }

        SetNextTimer(_cigarette, _cigaretteIntervalSeconds, _random);
    }

    private static void SetNextTimer(Timer timer, Vector2 intervalSeconds, Random random)
    {
        double interval = intervalSeconds.Y - intervalSeconds.X;
        // For (2, 4) and NextDouble 0.25, the wait is 2 + 2 × 0.25 = 2.5 seconds.
        timer.WaitTime = intervalSeconds.X + interval * random.NextDouble();
        timer.Start();
    }

    protected partial class FoxIdleState : FoxState
    {
        public FoxIdleState(PursuerFox fox) : base(fox)
        {
        }
    }

    protected abstract partial class FoxState : State
    {
        /// <summary>
        /// This lets states call back into the fox that owns them.
        /// </summary>
        protected PursuerFox _fox;

        protected FoxState(PursuerFox fox)
        {
            _fox = fox;
        }
    }
}
