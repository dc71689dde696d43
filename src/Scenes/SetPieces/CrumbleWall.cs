/*
 * When the tile cell at the exported coordinate is erased, this wall crumbles once: it plays its
 * sound, unfreezes each direct child UnfreezableRigidBody so it takes its launch velocity and new
 * collision layer, then emits Crumbled. _Ready must run first to fetch the sound player.
 */
using Godot;

using IxveRo.Extensions;
using IxveRo.Exceptions;
using IxveRo.Scenes.Elements;

namespace IxveRo.Scenes.SetPieces
{
    /// <summary>
    /// A wall made of pieces that break off when a given tile is removed.
    /// </summary>
    public partial class CrumbleWall : Node2D
    {
        #region Signals
        [Signal]
        public delegate void CrumbledEventHandler();
        #endregion

        #region Misc instance variables
        private bool _crumbled = false;
        private AudioStreamPlayer2D _crumbleSound;
        #endregion

        #region Exports, Components, and Dependencies
        [Export] private Vector2I _triggerOnTileCoordinate;
        #endregion

        public override void _Ready()
        {
            _crumbleSound = this.GetNodeNotNull<AudioStreamPlayer2D>("CrumbleSound");
        }

        private void Crumble()
        {
            if (_crumbleSound == null)
                throw new NodeNotReadyException();

            if (!_crumbled)
            {
                // Setting the flag first makes every later trigger a no-op.
                _crumbled = true;
                _crumbleSound.Play();
                // GetChildren returns direct children only, so bodies nested deeper stay frozen.
                foreach (var child in GetChildren())
                {
                    if (child is UnfreezableRigidBody unfreezableRigidBody)
                    {
                        unfreezableRigidBody.Unfreeze();
                    }
                }
                EmitSignal(SignalName.Crumbled);
            }
        }

        private void OnJamTileMapCellErased(Vector2I coords)
        {
            GD.Print($"triggered on coords {coords}");
            // Exact match only: erasing (3, 2) crumbles the wall only when the trigger coordinate
            // is (3, 2).
            if (coords == _triggerOnTileCoordinate)
            {
                Crumble();
            }
        }
    }
}
