/*
 * Spawns a repeating sequence of moving boxes as children, paced by a child Timer named NextBox.
 * Each exported spawn entry packs a texture index into X and a delay in seconds into Y. _Ready
 * copies the Godot arrays into plain arrays, checks the indices and spawns the first entry. Each
 * spawn sets the timer's wait time and restarts it. Each timeout then advances the shared
 * enumerator, rewinding it after the last entry so the sequence cycles.
 */
using System;
using Godot;
using IxveRo.Exceptions;
using IxveRo.Extensions;

namespace IxveRo.Scenes.SetPieces;

/// <summary>
/// Spawns boxes and sets them to move.
/// </summary>
public partial class BoxSpawner : Node2D
{
    private Timer _nextBox;
    private Texture2D[] _textureArray;
    private Vector2[] _spawnArray;


    [Export] private Vector2 _boxLinearVelocity = Vector2.Zero;
    [Export] private float _boxAngle;
    [Export] private Godot.Collections.Array<Vector2> _spawns = new();
    [Export] private Godot.Collections.Array<Texture2D> _textures = new();

    private System.Collections.Generic.IEnumerator<Vector2> _spawnEnumerator;


    public override void _Ready()
    {
        base._Ready();

        _spawnArray = new Vector2[_spawns.Count];
        _spawns.CopyTo(_spawnArray, 0);
        _spawnEnumerator = ((System.Collections.Generic.IEnumerable<Vector2>)_spawnArray).GetEnumerator();

        _textureArray = new Texture2D[_textures.Count];
        _textures.CopyTo(_textureArray, 0);

        _nextBox = this.GetNodeNotNull<Timer>("NextBox");
        _nextBox.Timeout += OnNextBoxTimeout;

        foreach (var pair in _spawnArray)
        {
            // Only the upper bound is checked: with three textures, an X of 3 throws while an X of
            // 2 passes.
            if (pair.X > _textureArray.Length - 1)
            {
                throw new IndexOutOfRangeException(
                    $"Texture offset {pair.X} in spawn element {pair} out of range.");
            }
        }

        // A new enumerator sits before the first element, so this MoveNext selects entry 0; with
        // no spawns, nothing is spawned and the timer never starts.
        if (_spawnEnumerator.MoveNext())
            SpawnAndWait(_textureArray[(int)_spawnEnumerator.Current.X], _spawnEnumerator.Current.Y);
    }

    private void OnNextBoxTimeout()
    {
        if (_spawnEnumerator is {} && _spawnArray is {Length: >0} && _textureArray is {Length: > 0} )
        {
            if (_spawnEnumerator.MoveNext())
            {
                SpawnAndWait(_textureArray[(int)_spawnEnumerator.Current.X], _spawnEnumerator.Current.Y);
            }
            else
            {
                if (_spawnArray is {Length: >0})
                {
                    _spawnEnumerator = ((System.Collections.Generic.IEnumerable<Vector2>)_spawnArray).GetEnumerator();
                    // Recursing after the rewind spawns entry 0 at once instead of waiting another
                    // timeout; it cannot recurse again because the array is known to be non-empty.
                    OnNextBoxTimeout();
                }
            }
        }
    }

    private void SpawnAndWait(Texture2D texture, double waitTimeSeconds)
    {
        if(_nextBox is null) throw new NodeNotReadyException();
        AddChild(new MovingBox(_boxLinearVelocity, texture, _boxAngle, collisionLayer: 32, collisionMask: 2));
        _nextBox.WaitTime = waitTimeSeconds;
        _nextBox.Start();
    }
}
