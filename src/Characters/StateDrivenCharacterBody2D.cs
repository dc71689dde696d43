/*
 * Builds a finite state machine from the states and starting key that the subclass supplies, then
 * forwards Godot's ready, process, physics and unhandled-input callbacks to it. The machine is
 * started in _Ready, after the subclass's own _Ready work when the subclass calls base last.
 */
using Godot;
using IxveRo.Characters.StateMachine;
using System;
using System.Collections.Generic;

namespace IxveRo.Characters;

public abstract partial class StateDrivenCharacterBody2D : CharacterBody2D
{
    protected readonly FiniteStateMachine _stateMachine;

    protected abstract Dictionary<string, State> StartingStateMachine();
    protected abstract string StartingState();

    protected StateDrivenCharacterBody2D()
    {
        // These overrides run during construction, before the subclass constructor body and before
        // _Ready. They must not depend on either.
        var stateList = StartingStateMachine();
        var start = StartingState();

        // A starting key that is not in the dictionary aborts construction.
        if (!stateList.ContainsKey(start))
        {
            throw new ArgumentException("Must be one of the state keys.", "startingState");
        }

        _stateMachine = new FiniteStateMachine(stateList, stateList[start]);
    }

    public override void _Ready()
    {
        _stateMachine.Start();
        base._Ready();
    }

    public override void _Process(double delta)
    {
        base._Process(delta);
        _stateMachine.Update(delta);
    }

    public override void _PhysicsProcess(double delta)
    {
        base._PhysicsProcess(delta);
        _stateMachine.PhysicsUpdate(delta);
    }

    public override void _UnhandledInput(InputEvent @event)
    {
        base._UnhandledInput(@event);
        _stateMachine.HandleInput(@event);
    }
}
