/*
 * Holds the base _locked flag true while any light sprite under the "Lights" node is on frame 0.
 * _Ready collects those sprites and counts the unlit ones, and SetLight then turns single lights
 * on or off and adjusts that count, so _Ready must run first. The LightsOff setter recomputes
 * _locked after each change. OnSwitchSwitchedOn opens the door and hides the lights, and ShutDoor
 * reverses both; each plays the open sound.
 */
using System;
using System.Collections.Generic;
using Godot;
using IxveRo.Exceptions;
using IxveRo.Extensions;

namespace IxveRo.Scenes.Elements;

/// <summary>
/// A lock-and-key like system where a certain number of switches need to be activated to open a door.
/// </summary>
public partial class MultiswitchLockDoor : Door
{
    private readonly List<AnimatedSprite2D> _lights = new();
    private Node2D _lightContainer;
    private uint _lightsOff;
    /// <summary>
    /// Every change goes through this setter so _locked stays true exactly while at least one light
    /// is off, e.g. 3 lights with 1 off stays locked.
    /// </summary>
    private uint LightsOff { // Used because Godot doesn't support certain specialized access modifiers.
        get => _lightsOff;
        set
        {
            _lightsOff = value;
            _locked = _lightsOff != 0;
        }
    }
    private AudioStreamPlayer2D _lightUpSfx;
    private AudioStreamPlayer2D _openSfx;

    public uint LightsOn { // Used because Godot doesn't support certain specialized access modifiers.
        // Derived rather than stored: 4 lights with 1 off reports 3; assignments are ignored.
        get => (uint)_lights.Count - LightsOff;
        set {}
    }

    public override void _Ready()
    {
        base._Ready();

        foreach (var child in this.GetNodeNotNull<Node2D>("Lights").GetChildren())
            if (child is AnimatedSprite2D animatedSprite2D)
            {
                _lights.Add(animatedSprite2D);

                if (animatedSprite2D.Frame == 0) // Count lights that's off.
                    LightsOff++;
            }

        _lightUpSfx = this.GetNodeNotNull<AudioStreamPlayer2D>("LightUp");
        _openSfx = this.GetNodeNotNull<AudioStreamPlayer2D>("Open");

        _lightUpSfx.ProcessMode = ProcessModeEnum.Pausable;
        _openSfx.ProcessMode = ProcessModeEnum.Pausable;

        _lightContainer = this.GetNodeNotNull<Node2D>("Lights");
    }

    public void SetLight(int lightIndex, bool on)
    {
        // A null sound player means _Ready has not run yet.
        if (_lightUpSfx == null)
            throw new NodeNotReadyException();

        if (lightIndex < 0 || lightIndex >= _lights.Count)
            throw new ArgumentOutOfRangeException(nameof(lightIndex), lightIndex, "Specified index out of range.");

        var frame = on ? 1 : 0;

        // Acting only on a real change keeps the off count correct on repeated calls, e.g.
        // lighting an already lit light leaves the count and sound alone.
        if (_lights[lightIndex].Frame != frame)
        {
            _lights[lightIndex].Frame = frame;

            if (on)
            {
                LightsOff--;
                _lightUpSfx.Play();
            }
            else
                LightsOff++;
        }
    }

    private void OnSwitchSwitchedOn()
    {
        if (_lightContainer == null || _openSfx == null)
            throw new NodeNotReadyException();

        Open = true;
        _openSfx.Play();
        _lightContainer.Visible = false;
    }

    public void ShutDoor()
    {
        if (_lightContainer == null || _openSfx == null)
            throw new NodeNotReadyException();

        Open = false;
        _openSfx.Play();
        _lightContainer.Visible = true;
    }
}
