/*
 * Holds a fixed set of named states and forwards input, frame and physics callbacks to the current
 * one. The constructor requires a non-empty dictionary that contains the initial state, then
 * registers itself with every state in it. Start enters the initial state once and emits Started.
 * TransitionTo exits the current state, enters the named one and emits Transitioned.
 */
using Godot;
using System;
using System.Collections.Generic;


namespace IxveRo.Characters.StateMachine
{
    public partial class FiniteStateMachine : RefCounted
    {
        /// <summary>
        /// Makes Start enter the initial state only once; transitions and the forwarded callbacks
        /// do not check it, so Start should run before them.
        /// </summary>
        private bool _started;
        private State _currentState;
        private readonly Dictionary<string, State> _states;

        [Signal]
        public delegate void StartedEventHandler();

        [Signal]
        public delegate void TransitionedEventHandler(string toStateName);

        public FiniteStateMachine(Dictionary<string, State> states, State initialState)
        {
            if (states.Count == 0)
            {
                throw new ArgumentException("Dictionary of states cannot be empty.", nameof(states));
            }

            // The caller's dictionary is kept by reference, so later changes to it affect name
            // lookups in TransitionTo.
            _states = states;

            // The initial state must be one of the dictionary's values; its key is not needed.
            if (!_states.ContainsValue(initialState))
            {
                throw new ArgumentException("Initial state must be in dictionary of states.", nameof(initialState));
            }

            _currentState = initialState;

            foreach (State state in states.Values)
            {
                state.RegisterStateMachine(this);
            }
        }

        public virtual void Start()
        {
            if (!_started)
            {
                _currentState.EnterState();
                _started = true;
                EmitSignal(SignalName.Started);
            }
        }

        public virtual void TransitionTo(string stateName)
        {
            if (!_states.ContainsKey(stateName))
            {
                throw new KeyNotFoundException($"State with name '{stateName} not in state machine.");
            }

            State newState = _states[stateName];

            // Exit runs before the switch and enter after it. Naming the current state exits and
            // re-enters it.
            _currentState.ExitState();
            _currentState = newState;
            _currentState.EnterState();
            EmitSignal(SignalName.Transitioned, stateName);
        }

        public virtual void HandleInput(InputEvent @event)
        {
            _currentState.HandleInput(@event);
        }

        public virtual void Update(double delta)
        {
            _currentState.Update(delta);
        }

        public virtual void PhysicsUpdate(double delta)
        {
            _currentState.PhysicsUpdate(delta);
        }
    }
}
