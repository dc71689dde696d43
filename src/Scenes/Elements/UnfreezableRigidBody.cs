using Godot;

using IxveRo.Extensions;

namespace IxveRo.Scenes.Elements
{
    /// <summary>
    /// A rigid body that is automatically frozen upon _Ready(),
    /// with a method to unfreeze it.
    /// </summary>
    public partial class UnfreezableRigidBody : RigidBody2D
    {
        #region Signals
        [Signal]
        public delegate void UnfrozenEventHandler();
        #endregion

        #region Exports, Components, and Dependencies
        [Export] private Vector2 _unfreezeLinearVelocity = Vector2.Zero;
        [Export] private float _unfreezeAngularVelocityDegrees = 0f;

        [Export] private uint _collisionLayerAfterUnfreeze;
        #endregion

        public override void _Ready()
        {
            base._Ready();
            Freeze = true;
        }

        /// <summary>
        /// Unfreezes this RigidBody2D.
        /// </summary>
        public void Unfreeze()
        {
            // The new layer is set before unfreezing so the piece never simulates a physics step
            // on its old layer.
            CollisionLayer = _collisionLayerAfterUnfreeze;
            Freeze = false;
            // Velocities are set after unfreezing; a frozen body would not move with them.
            LinearVelocity = _unfreezeLinearVelocity;
            // The export is in degrees for editing, but Godot takes radians, so 90 becomes about
            // 1.571.
            AngularVelocity = Mathf.DegToRad(_unfreezeAngularVelocityDegrees);
            EmitSignal(SignalName.Unfrozen);
        }
    }
}
