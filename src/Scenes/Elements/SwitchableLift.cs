/*
 * Moves a lift between two ends by playing one travel animation forward or backward on a Godot
 * AnimationPlayer, driven by Switch signals. The linked switch sends the lift to whichever end it
 * is not at. The optional call switches only act when the lift is at the opposite end. When the
 * travel animation finishes, the end flag flips and the switch states are updated. _Ready must run
 * first to validate fields and subscribe the handlers.
 */
using System;
using Godot;
using IxveRo.Exceptions;

namespace IxveRo.Scenes.Elements;

public partial class SwitchableLift : Node2D
{
    /// <summary>
    /// Which end the lift rests at: false means the animation's start, true its end. It flips on
    /// every finished travel.
    /// </summary>
    [Export] private bool _atFarEnd;
    [Export] private Switch _linkedSwitch;
    [Export] private Switch _startCallSwitch;
    [Export] private Switch _endCallSwitch;
    [Export] private AnimationPlayer _animationPlayer;
    [Export] private StringName _travelAnimationName = "";

    public override void _Ready()
    {
        base._Ready();

        // The linked switch, player and animation are required; the two call switches are optional
        // and subscribed only if set.
        if (_linkedSwitch is null) throw new NodeRequiredFieldNotSetException(nameof(_linkedSwitch));
        if (_animationPlayer is null) throw new NodeRequiredFieldNotSetException(nameof(_animationPlayer));
        if (_travelAnimationName.IsEmpty)
            throw new NodeRequiredFieldNotSetException(nameof(_travelAnimationName));
        if (!_animationPlayer.HasAnimation(_travelAnimationName))
            throw new InvalidOperationException($"Animation {_travelAnimationName} not in specified AnimationPlayer.");

        _linkedSwitch.SwitchedOn += OnLinkedSwitchSwitchedOn;
        _animationPlayer.AnimationFinished += OnAnimationPlayerAnimationFinished;

        if (_startCallSwitch is not null) _startCallSwitch.SwitchedOn += OnStartCallSwitchSwitchedOn;
        if (_endCallSwitch is not null) _endCallSwitch.SwitchedOn += OnEndCallSwitchSwitchedOn;
    }

    private void OnLinkedSwitchSwitchedOn()
    {
        if (_animationPlayer is null) throw new NodeNotReadyException();

        // From the far end, speed -1 with fromEnd true runs the animation backward to the start. A
        // blend of 0 avoids blending with the previous pose.
        _animationPlayer.Play(_travelAnimationName, customBlend: 0, customSpeed: _atFarEnd ? -1 : 1, fromEnd: _atFarEnd);
    }

    private void OnStartCallSwitchSwitchedOn()
    {
        if (_animationPlayer is null || _startCallSwitch is null) throw new NodeNotReadyException();

        if (_atFarEnd)
            _animationPlayer.Play(_travelAnimationName, customBlend: 0, customSpeed: -1, fromEnd: true);
    }

    private void OnEndCallSwitchSwitchedOn()
    {
        if (_animationPlayer is null || _endCallSwitch is null) throw new NodeNotReadyException();

        if (!_atFarEnd)
            _animationPlayer.Play(_travelAnimationName, customBlend: 0, customSpeed: 1, fromEnd: false);
    }

    private void OnAnimationPlayerAnimationFinished(StringName animationName)
    {
        if (_linkedSwitch is null) throw new NodeNotReadyException();

        // Finishes of other animations on the same player are ignored.
        if (animationName == _travelAnimationName)
        {
            _linkedSwitch.On = false;
            // After the flip, the call switch at the reached end is set on and the other off.
            _atFarEnd = !_atFarEnd;

            if (_atFarEnd)
            {
                if (_endCallSwitch is not null) _endCallSwitch.On = true;
                if (_startCallSwitch is not null) _startCallSwitch.On = false;
            }
            else
            {
                if (_startCallSwitch is not null) _startCallSwitch.On = true;
                if (_endCallSwitch is not null) _endCallSwitch.On = false;
            }
        }
    }
}
