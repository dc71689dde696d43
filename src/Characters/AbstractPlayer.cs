/*
 * Drives a platformer character through a table of named states, each a nested class that reads
 * this body's sensors, timers and input, sets Velocity, moves the body and picks the next state by
 * its string key. _Ready resolves every child node into the private fields before base._Ready
 * runs, and the nested states reach those fields through their _player reference. States that
 * derive from GravityAffectedState get gravity each physics frame, and those from
 * HorizontallyControllableState also get left/right steering. The ladder and ledge states derive
 * straight from PlayerState, so they get neither. Animation is steered only by transition and
 * parameter requests on the AnimationTree.
 */
using Godot;
using Godot.Collections;
using IxveRo.Assets.TileMaps;
using IxveRo.Characters.StateMachine;
using IxveRo.Exceptions;
using IxveRo.Extensions;
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;

namespace IxveRo.Characters;

public partial class AbstractPlayer : StateDrivenCharacterBody2D
{
    /// <summary>
    /// The facing that the FlippableElements container is mirrored to: the Facing setter maps Left
    /// to an X scale of -1 and Right to +1.
    /// </summary>
    protected enum HorizontalFacing
    {
        Left,

        Right
    }

    /// <summary>
    /// Picks which of the two transition names, "jump" or "fall", AnimationTreeJumpOrFall sends to
    /// the tree.
    /// </summary>
    protected enum JumpOrFallState
    {
        Jump,

        Fall
    }

    /// <summary>
    /// Starts as Right, so assigning Right before any flip writes nothing and the container keeps
    /// the scale it has in the scene.
    /// </summary>
    private HorizontalFacing _currentFacing = HorizontalFacing.Right;

    /// <summary>
    /// Setting a new value mirrors the whole FlippableElements subtree, which holds the wall and
    /// ledge rays, grab markers and particles, so those sensors always point the way the player
    /// faces. Setting the current value does nothing.
    /// </summary>
    protected HorizontalFacing Facing
    {
        get => _currentFacing;
        set
        {
            if (value != _currentFacing)
            {
                // The node check sits inside the change test, so assigning the current facing
                // before _Ready does not throw.
                if (_flippableElements == null)
                {
                    throw new NodeNotReadyException();
                }

                // Only the X component is replaced, and it is forced to exactly ±1, while the
                // container's Y scale is carried over unchanged.
                _flippableElements.Scale = new Vector2(value switch
                {
                    HorizontalFacing.Left => -1,
                    HorizontalFacing.Right => 1,
                    _ => throw new InvalidEnumArgumentException(nameof(value), (int) value, typeof(HorizontalFacing))
                }, _flippableElements.Scale.Y);
                // The backing field is updated only after the scale write succeeds, so a throw
                // leaves the stored facing unchanged.
                _currentFacing = value;
            }
        }
    }

    // UI Elements.
    private Sprite2D? _playerSprite;

    // Collision shapes.
    private CollisionShape2D? _uprightCollisionShape;
    /// <summary>
    /// The states never enable or disable these shapes directly. They request "upright", "sliding"
    /// or "crouching" on the tree's collision parameter, and they read the shapes' geometry for
    /// physics queries.
    /// </summary>
    private CollisionShape2D? _slideCollisionShape;
    private CollisionShape2D? _crouchingCollisionShape;

    // Animation elements.
    private AnimationTree? _animationTree;
    private AnimationPlayer? _animationPlayer;

    // Movement and animation state.
    private float _runAcceleration;
    private float _slideFinishSeconds;

    // Sensors.
    private RayCast2D? _wallDetector;
    /// <summary>
    /// Feeds CloseToWallRaycast, which drives the wall_approach animation parameter.
    /// </summary>
    private RayCast2D? _wallApproachDetector;
    private Area2D? _slideWallDetectorArea;
    /// <summary>
    /// Its overlapping areas are scanned when "interact" is pressed, in PlayerState.HandleInput.
    /// </summary>
    private Area2D? _interaction;
    private RayCast2D? _ledgeGrabDetector;
    private RayCast2D? _topLedgeDetector;
    private RayCast2D? _floorDetector;
    private RayCast2D? _ladderDetector;
    private RayCast2D? _ladderAboveDetector;
    private RayCast2D? _ladderBelowDetector;
    /// <summary>
    /// Its local position is subtracted from the ladder top when mounting from above, so this
    /// marker lands on the ladder's top middle.
    /// </summary>
    private Marker2D? _ladderMountFromAbovePoint;
    /// <summary>
    /// Its offset from the player is subtracted from a tile corner, so this marker lands on the
    /// grabbed ledge corner.
    /// </summary>
    private Marker2D? _ledgeGrabPoint;
    /// <summary>
    /// After a mantel the player is placed at this marker's global position.
    /// </summary>
    private Marker2D? _mantelDestination;

    // Timers.
    private Timer? _slideDuration;
    /// <summary>
    /// Started when the player walks off the floor; while it runs, a jump pressed in the falling
    /// state counts as a ground jump.
    /// </summary>
    private Timer? _ledgeForgiveness;
    /// <summary>
    /// Started when a wall slide ends; while it runs, a jump pressed in the falling state becomes a
    /// wall jump.
    /// </summary>
    private Timer? _wallJumpForgiveness;

    // Particles.
    private GpuParticles2D? _wallSlideParticles;
    private GpuParticles2D? _floorSlideParticles;
    private GpuParticles2D? _wallAttachParticles;
    private GpuParticles2D? _ledgeGrabParticles;
    private GpuParticles2D? _wallJumpParticles;

    // Flippable container.
    private Node2D? _flippableElements;

    /// <summary>
    /// Seconds of snap tween per tile width of horizontal distance, so a player 1.5 tiles from the
    /// ladder's centre line tweens for 0.15 s.
    /// </summary>
    private const float _ladderMountTweenSeconds = 0.1f;

    #region Customizable fields
    [Export]
    private float _runAccelerationFactor = 6;

    [Export]
    private float _runSpeed = 300;

    /// <summary>
    /// Read from the project's default 2D gravity when the object is built, and overridable in the
    /// inspector.
    /// </summary>
    [Export]
    private float _gravity = (float) ProjectSettings.GetSetting("physics/2d/default_gravity");

    /// <summary>
    /// Negative because +Y points down in Godot 2D, so this is an upward launch speed in px/s.
    /// </summary>
    [Export]
    private float _jumpVelocity = -375;

    [Export]
    private float _jumpFromLadderVelocity = -100;

    /// <summary>
    /// Multiplied by the X of the wall normal (±1), so a wall jump pushes away from the wall at
    /// this speed.
    /// </summary>
    [Export]
    private float _jumpFromWallVelocityX = 375;

    /// <summary>
    /// A small upward Y speed given at the start of a wall jump.
    /// </summary>
    [Export]
    private float _jumpFromWallVelocityY = -50;

    /// <summary>
    /// Cap on downward speed in GravityAffectedState; wall sliding caps at this times
    /// _wallSlideGravityFactor, e.g. 400 × 0.2 = 80.
    /// </summary>
    [Export]
    private float _terminalVelocity = 400;

    /// <summary>
    /// Scales both gravity and the terminal-speed cap while the player is in PlayerWallSlideState.
    /// </summary>
    [Export]
    private float _wallSlideGravityFactor = 0.2f;

    [Export]
    private float _tripleJumpMinimumVelocity = 10;

    [Export]
    private float _slideVelocity = 300;

    [Export]
    private float _ladderUpVelocity = 100;

    /// <summary>
    /// Positive because it moves down the screen, while _ladderUpVelocity is negated when applied.
    /// </summary>
    [Export]
    private float _ladderDownVelocity = 200;

    /// <summary>
    /// Applied to Y once, when jump is released while still rising: -300 becomes -180.
    /// </summary>
    [Export]
    private float _jumpReleasedMomentumMultiplier = 0.6f;
    #endregion

    /// <summary>
    /// Slopes up to 70° count as floor for IsOnFloor after MoveAndSlide.
    /// </summary>
    public AbstractPlayer()
    {
        FloorMaxAngle = Mathf.DegToRad(70);
    }

    #region Abstract method implementations
    /// <inheritdoc />
    protected override System.Collections.Generic.Dictionary<string, State> StartingStateMachine()
    {
        // These keys are the strings that every TransitionTo call in this class uses, so renaming
        // one means updating each caller. Each state holds this player. "jumpingfromwall" sets no
        // velocity itself; callers set it before transitioning.
        return new()
        {
            {"grounded", new PlayerGroundedState(this)},
            {"jumpingfromground", new PlayerJumpingFromGroundState(this)},
            {"jumpingfromladder", new PlayerJumpingFromLadderState(this)},
            {"jumpingfromwall", new PlayerJumpingFromWallState(this)},
            {"wallslide", new PlayerWallSlideState(this)},
            {"falling", new PlayerFallingState(this)},
            {"sliding", new PlayerSlidingState(this)},
            {"ledgehang", new PlayerLedgeHangState(this)},
            {"crouching", new PlayerCrouchingState(this)},
            {"ladderclimb", new PlayerLadderClimbState(this)},
        };
    }

    /// <inheritdoc />
    protected override string StartingState()
    {
        // Must match one of the keys returned by StartingStateMachine.
        return "grounded";
    }
    #endregion

    /// <inheritdoc />
    public override void _Ready()
    {
        // CalculateRunAcceleration.
        _runAcceleration = _runSpeed * _runAccelerationFactor;

        // Assign internal node references.
        _animationTree = this.GetNodeNotNull<AnimationTree>("AnimationTree");
        // The tree is switched on here because all animation in this class goes through its
        // transition and parameter requests.
        _animationTree.Active = true;
        _animationPlayer = this.GetNodeNotNull<AnimationPlayer>("AnimationPlayer");
        // Every node is resolved before base._Ready runs at the end, so the states built and
        // started there can use these fields. _runAcceleration is computed first for the same
        // reason.
        _slideDuration = this.GetNodeNotNull<Timer>("SlideDuration");
        _ledgeForgiveness = this.GetNodeNotNull<Timer>("LedgeForgiveness");
        _wallJumpForgiveness = this.GetNodeNotNull<Timer>("WallJumpForgiveness");
        _flippableElements = this.GetNodeNotNull<Node2D>("FlippableElements");
        _playerSprite = this.GetNodeNotNull<Sprite2D>("FlippableElements/PlayerSprite");
        _wallSlideParticles = this.GetNodeNotNull<GpuParticles2D>("FlippableElements/WallSlideParticles");
        _floorSlideParticles = this.GetNodeNotNull<GpuParticles2D>("FlippableElements/FloorSlideParticles");
        _wallAttachParticles = this.GetNodeNotNull<GpuParticles2D>("FlippableElements/WallAttachParticles");
        _ledgeGrabParticles = this.GetNodeNotNull<GpuParticles2D>("FlippableElements/LedgeGrabParticles");
        _wallJumpParticles = this.GetNodeNotNull<GpuParticles2D>("FlippableElements/WallJumpParticles");
        _wallDetector = this.GetNodeNotNull<RayCast2D>("FlippableElements/WallDetector");
        _wallApproachDetector = this.GetNodeNotNull<RayCast2D>("FlippableElements/WallApproachDetector");
        _slideWallDetectorArea = this.GetNodeNotNull<Area2D>("FlippableElements/SlideWallDetectorArea");
        _interaction = this.GetNodeNotNull<Area2D>("FlippableElements/Interaction");
        _ledgeGrabDetector = this.GetNodeNotNull<RayCast2D>("FlippableElements/LedgeGrabDetector");
        _topLedgeDetector = this.GetNodeNotNull<RayCast2D>("FlippableElements/TopLedgeDetector");
        // The floor and ladder rays, the ladder mount point and the collision shapes sit outside
        // FlippableElements, so they do not mirror when facing changes.
        _floorDetector = this.GetNodeNotNull<RayCast2D>("FloorDetector");
        _ladderDetector = this.GetNodeNotNull<RayCast2D>("LadderDetector");
        _ladderAboveDetector = this.GetNodeNotNull<RayCast2D>("LadderAboveDetector");
        _ladderBelowDetector = this.GetNodeNotNull<RayCast2D>("LadderBelowDetector");
        _ladderMountFromAbovePoint = this.GetNodeNotNull<Marker2D>("LadderMountFromAbovePoint");
        _ledgeGrabPoint = this.GetNodeNotNull<Marker2D>("FlippableElements/LedgeGrabPoint");
        _mantelDestination = this.GetNodeNotNull<Marker2D>("FlippableElements/MantelDestination");
        _uprightCollisionShape = this.GetNodeNotNull<CollisionShape2D>("UprightCollisionShape");
        _slideCollisionShape = this.GetNodeNotNull<CollisionShape2D>("SlideCollisionShape");
        _crouchingCollisionShape = this.GetNodeNotNull<CollisionShape2D>("CrouchingCollisionShape");

        // Initialize base class and state machine.
        base._Ready();
    }

    #region Helper methods

    /// <summary>Turns the player to face the opposite direction.</summary>
    protected void FlipFacing()
    {
        // Goes through the Facing setter, so it mirrors the container and throws
        // NodeNotReadyException if called before _Ready.
        if (Facing == HorizontalFacing.Left)
        {
            Facing = HorizontalFacing.Right;
            return;
        }

        Facing = HorizontalFacing.Left;
    }

    /// <summary>Disables physics and unhandled input while a cutscene runs.</summary>
    /// <param name="enabled">Whether cutscene mode is on.</param>
    public void SetCutsceneMode(bool enabled)
    {
        // Both flags are the inverse of the argument: true stops this node's physics and
        // unhandled-input callbacks, and false restores them.
        SetPhysicsProcess(!enabled);
        SetProcessUnhandledInput(!enabled);
    }

    public void TransitionTo(string stateName)
    {
        // Gives outside code access to the same state machine the nested states drive with their
        // string keys.
        _stateMachine.TransitionTo(stateName);
    }

    public void GroundedPoseTransition(string key)
    {
        if (_animationTree == null) throw new NodeNotReadyException();

        // Writes the same ground_state parameter that PlayerGroundedState sets to "idle" or
        // "running".
        _animationTree.Set("parameters/ground_state/transition_request", key);
    }

    /// <summary>Checks whether floor raycast colliding.</summary>
    public bool IsOnFloorRaycast()
    {
        // Unlike IsOnFloor, this reads the floor ray directly, so it does not depend on the last
        // MoveAndSlide result.
        if (_floorDetector == null) throw new NotReadyException();

        return _floorDetector.IsColliding();
    }

    /// <summary>Checks whether near wall detected.</summary>
    public bool CloseToWallRaycast()
    {
        if (_wallApproachDetector == null) throw new NotReadyException();

        return _wallApproachDetector.IsColliding();
    }

    /// <summary>Checks whether touching wall.</summary>
    public bool IsOnWallRaycast()
    {
        if (_wallDetector == null) throw new NotReadyException();

        return _wallDetector.IsColliding();
    }

    /// <summary>Checks whether wall-only by raycasts.</summary>
    public bool IsOnWallOnlyRaycast()
    {
        // True only when the floor ray is clear and the wall ray hits, i.e. airborne against a
        // wall.
        return !IsOnFloorRaycast() && IsOnWallRaycast();
    }

    public Vector2 RaycastWallNormal()
    {
        // The returned normal comes from facing rather than the hit data: facing right means the
        // wall is on the right, so the normal is Left. With no wall hit it is Vector2.Zero, which
        // makes any wall-jump X speed 0.
        if (_wallDetector == null || _playerSprite == null) throw new NotReadyException();

        return _wallDetector.IsColliding()
            ? Facing switch
            {
                HorizontalFacing.Left => Vector2.Right,
                HorizontalFacing.Right => Vector2.Left,
                _ => throw new InvalidEnumArgumentException()
            }
            : Vector2.Zero;
    }

    protected bool DraggingDownAgainstWall()
    {
        if (_playerSprite == null || _topLedgeDetector == null) throw new NotReadyException();

        // All four must hold: moving down, the upper ledge ray still touching the wall, airborne
        // against a wall, and the direction toward the wall held.
        return Velocity.Y > 0
               && _topLedgeDetector.IsColliding()
               && IsOnWallOnlyRaycast()
               && InputPressedTowardsFacing();
    }

    protected void AnimationTreeJumpOrFall(JumpOrFallState state)
    {
        if (_animationTree == null) throw new NotReadyException();

        string nodeState = state switch
        {
            JumpOrFallState.Jump => "jump",
            JumpOrFallState.Fall => "fall",
            _ => throw new ArgumentOutOfRangeException(nameof(state))
        };
        // Both the ground and wall variants of the jump/fall switch get the same value, so they
        // stay in step.
        _animationTree.Set("parameters/jump_or_fall/transition_request", nodeState);
        _animationTree.Set("parameters/jump_or_fall_wall/transition_request", nodeState);
    }

    protected bool LedgeGrabEligible()
    {
        // A ledge is an upper ray that misses while the lower grab ray hits, meaning the wall ends
        // between them. The player must also be airborne against the wall and moving down.
        return _topLedgeDetector == null || _ledgeGrabDetector == null
            ? throw new NotReadyException()
            : !_topLedgeDetector.IsColliding()
              && _ledgeGrabDetector.IsColliding()
              && IsOnWallOnlyRaycast()
              && Velocity.Y > 0;
    }

    /// <summary>Checks whether input pressed towards facing.</summary>
    protected bool InputPressedTowardsFacing()
    {
        string facingInput = Facing switch
        {
            HorizontalFacing.Left => "move_left",
            HorizontalFacing.Right => "move_right",
            _ => throw new InvalidEnumArgumentException()
        };
        // True while the move action matching the current facing is held, e.g. "move_right" when
        // facing Right.
        return Input.IsActionPressed(facingInput);
    }

    private static void CreateMarkerSprite(Vector2 globalPosition, Node parent, Vector2 size)
    {
        // Builds a sprite with a blank placeholder texture of the given size, parents it under the
        // given node, then places it at the given global position.
        PlaceholderTexture2D placeTex = new() { Size = size };
        Sprite2D sprite = new() { Texture = placeTex };
        parent.AddChild(sprite);
        sprite.GlobalPosition = globalPosition;
    }
    #endregion

    public partial class PlayerCrouchingState : GravityAffectedState
    {
        public PlayerCrouchingState(AbstractPlayer player) : base(player)
        {
        }

        /// <inheritdoc />
        public override void EnterState()
        {
            base.EnterState();

            if (_player._animationTree == null) throw new NodeNotReadyException();

            // Requests the crouching collision setup and pose, and marks the player as grounded in
            // the tree.
            _player._animationTree.Set("parameters/collision/transition_request", "crouching");
            _player._animationTree.Set("parameters/ground_state/transition_request", "crouching");
            _player._animationTree.Set("parameters/ground_or_air/transition_request", "ground");
        }

        /// <inheritdoc />
        public override void PhysicsUpdate(double delta)
        {
            base.PhysicsUpdate(delta);

            // Crouching has no steering, so holding the direction opposite the facing is the only
            // way to turn around here.
            string oppositeFacingInput = _player.Facing switch
            {
                HorizontalFacing.Left => "move_right",
                HorizontalFacing.Right => "move_left",
                _ => throw new InvalidEnumArgumentException()
            };
            if (Input.IsActionPressed(oppositeFacingInput))
            {
                _player.FlipFacing();
            }

            // Releasing down stands the player up. The rest of this frame's checks still run after
            // the request.
            if (Input.IsActionJustReleased("move_down"))
            {
                _player._stateMachine.TransitionTo("grounded");
            }

            if (Input.IsActionJustPressed("jump"))
            {
                // A jump while crouched on drop-through tiles nudges the body 1 px down before
                // falling, so it starts below the platform's top instead of landing on it again.
                // Otherwise it is a normal jump.
                if (CanDropthrough())
                {
                    _player.GlobalPosition += Vector2.Down;
                    _player._stateMachine.TransitionTo("falling");
                }
                else
                {
                    _player._stateMachine.TransitionTo("jumpingfromground");
                }
            }

            // Horizontal speed decays toward 0 at the run acceleration: at 1800 px/s² and 60 fps
            // it drops 30 px/s per frame, so 300 stops in 10 frames.
            _player.Velocity = new Vector2(
                (float) Mathf.MoveToward(_player.Velocity.X, 0, _player._runAcceleration * delta),
                _player.Velocity.Y);

            _player.MoveAndSlide();
        }

        /// <summary>
        /// True only when everything under the crouch box is drop-through tile. A segment 1 px
        /// below the box's bottom edge is queried against the player's collision mask. Any
        /// non-JamTileMap collider, or no collider, gives false. Otherwise CollideShape returns
        /// contact pairs whose even entries lie on the segment, and every one of those must pass
        /// the first collider's IsDropthrough. The Count check matters because All on an empty list
        /// is true. A non-rectangle crouch shape throws.
        /// </summary>
        private bool CanDropthrough()
        {
            if (_player._crouchingCollisionShape == null || _player._floorDetector == null)
                throw new NodeNotReadyException();

            if (_player._crouchingCollisionShape.Shape is RectangleShape2D rectShape)
            {
                Vector2 rectCenter = _player._crouchingCollisionShape.GlobalPosition;
                // +Y is down, so the segment runs along the bottom edge.
                Vector2 rectBottomRight = rectCenter + rectShape.Size / 2;
                // The segment is built in global coordinates, and the query transform is left at
                // identity, so these points are used as they are.
                Vector2 rectBottomLeft = rectCenter + new Vector2(-rectShape.Size.X / 2, rectShape.Size.Y / 2);

                PhysicsShapeQueryParameters2D queryParams = new()
                {
                    Shape = new SegmentShape2D { A = rectBottomLeft + Vector2.Down, B = rectBottomRight + Vector2.Down },
                    CollisionMask = _player.CollisionMask
                };
                PhysicsDirectSpaceState2D spaceState = _player.GetWorld2D().DirectSpaceState;
                // At most 32 overlapping colliders are reported.
                Godot.Collections.Array<Dictionary> collisions = spaceState.IntersectShape(queryParams, 32);
                if (collisions.Count == 0)
                    return false;

                if (collisions.All(collision => collision["collider"].As<GodotObject>() is JamTileMap))
                {
                    JamTileMap jamTileMap = collisions[0]["collider"].As<JamTileMap>();
                    Godot.Collections.Array<Vector2> collideContacts = spaceState.CollideShape(queryParams, 32);
                    return collideContacts.Where((_, i) => i % 2 == 0).All(jamTileMap.IsDropthrough)
                           && collideContacts.Count > 0;
                }
            }
            else
            {
                throw new InvalidOperationException("Collision shape is not expected RectangleShape2D.");
            }

            return false;
        }
    }

    public partial class PlayerFallingState : HorizontallyControllableState
    {
        public PlayerFallingState(AbstractPlayer player) : base(player)
        {
        }

        /// <inheritdoc />
        public override void EnterState()
        {
            base.EnterState();

            if (_player._animationTree == null) throw new NotReadyException();

            // Marks the player as airborne with the upright collision setup and switches the
            // jump/fall animation to "fall".
            _player._animationTree.Set("parameters/ground_or_air/transition_request", "air");
            _player._animationTree.Set("parameters/collision/transition_request", "upright");
            _player.AnimationTreeJumpOrFall(JumpOrFallState.Fall);
        }

        /// <inheritdoc />
        public override void PhysicsUpdate(double delta)
        {
            base.PhysicsUpdate(delta);

            if (_stateMachine == null || _player._playerSprite == null || _player._ladderDetector == null)
                throw new NotReadyException();

            // A jump in mid-air is honoured only inside a forgiveness window: the ledge timer
            // gives a ground jump, which takes precedence; otherwise the wall timer gives a wall
            // jump.
            if (Input.IsActionJustPressed("jump"))
            {
                if (_player._ledgeForgiveness == null || _player._wallJumpForgiveness == null)
                    throw new NodeNotReadyException();

                if (!_player._ledgeForgiveness.IsStopped())
                {
                    _stateMachine.TransitionTo("jumpingfromground");
                    
                    return;
                }

                if (!_player._wallJumpForgiveness.IsStopped())
                {
                    if (_player._wallJumpParticles == null) throw new NodeNotReadyException();

                    // Uses the wall normal while still touching the wall. Otherwise it pushes
                    // toward the current facing: facing Right gives X = +375 with the default
                    // settings.
                    Vector2 normalToJumpOffOf = _player.IsOnWallRaycast()
                        ? _player.RaycastWallNormal()
                        : _player.Facing switch
                        {
                            HorizontalFacing.Left => Vector2.Left,
                            HorizontalFacing.Right => Vector2.Right,
                            _ => throw new InvalidEnumArgumentException()
                        };
                    _player.Velocity = new Vector2(
                        normalToJumpOffOf.X * _player._jumpFromWallVelocityX,
                        _player._jumpFromWallVelocityY);
                    // Emit dust.
                    _player._wallJumpParticles.Restart();
                    _player._wallJumpParticles.Emitting = true;
                        
                    _stateMachine.TransitionTo("jumpingfromwall");

                    return;
                }
            }

            // The move happens before the checks, so IsOnFloor and the rays reflect where the body
            // ended up this frame.
            _player.MoveAndSlide();

            // Transition back to grounded.
            if (_player.IsOnFloor())
            {
                _stateMachine.TransitionTo("grounded");
                return;
            }

            // Transition to wall states.
            if (_player.LedgeGrabEligible() && _player.InputPressedTowardsFacing())
            {
                _stateMachine.TransitionTo("ledgehang");
                return;
            }

            if (_player.DraggingDownAgainstWall())
            {
                _stateMachine.TransitionTo("wallslide");
                return;
            }

            // Transition to ladder climbing state.
            if (Input.IsActionPressed("move_up") && _player._ladderDetector.IsColliding())
            {
                _stateMachine.TransitionTo("ladderclimb");
            }
        }
    }

    public abstract partial class GravityAffectedState : PlayerState
    {
        /// <inheritdoc />
        protected GravityAffectedState(AbstractPlayer player) : base(player)
        {
        }

        /// <inheritdoc />
        public override void PhysicsUpdate(double delta)
        {
            base.PhysicsUpdate(delta);

            // Gravity is added and only the downward speed is capped: with gravity 980 at 60 fps Y
            // gains about 16.3 per frame, and 390 becomes 400 instead of 406.3. Upward speeds are
            // never clamped.
            float newVelocity = (float) Math.Min(_player._terminalVelocity,
                _player.Velocity.Y + _player._gravity * delta);
            _player.Velocity = new Vector2(_player.Velocity.X, newVelocity);

            // These parameters are skipped quietly when the tree is missing, where most other
            // methods throw instead.
            if (_player._animationTree != null)
            {
                _player._animationTree.Set("parameters/wall_approach/transition_request",
                    _player.CloseToWallRaycast() ? "yes" : "no");
                _player._animationTree.Set("parameters/wall_touch/transition_request",
                    _player.IsOnWallRaycast() ? "yes" : "no");
            }
        }
    }

    public partial class PlayerGroundedState : HorizontallyControllableState
    {
        /// <summary>
        /// False until the first EnterState, and set true there on every entry. It is not cleared
        /// anywhere in this state, so only calls before the first entry are skipped.
        /// </summary>
        private bool _updatePhysics;

        public PlayerGroundedState(AbstractPlayer player) : base(player)
        {
        }

        /// <inheritdoc />
        public override void EnterState()
        {
            if (_player._animationTree == null) throw new NotReadyException();

            _player._animationTree.Set("parameters/ground_or_air/transition_request", "ground");
            _player._animationTree.Set("parameters/collision/transition_request", "upright");

            // The idle/running pose is refreshed on entry so it is right on the first frame,
            // before any PhysicsUpdate.
            ProcessGroundedStates();
            _updatePhysics = true;
        }

        /// <inheritdoc />
        public override void PhysicsUpdate(double delta)
        {
            base.PhysicsUpdate(delta);

            if (!_updatePhysics)
            {
                return;
            }

            ProcessGroundedStates();

            // Physics.
            if (_player.IsOnFloor())
            {
                if (Input.IsActionJustPressed("jump"))
                {
                    _player._stateMachine.TransitionTo("jumpingfromground");
                    return;
                }

                // Down picks one of three states: a valid ladder under the feet gives climbing; a
                // fresh press while moving with a direction held gives a slide; anything else
                // gives crouching.
                if (Input.IsActionPressed("move_down"))
                {
                    if (_player._ladderBelowDetector == null || _player._animationTree == null ||
                        _player._ladderAboveDetector == null || _player._ladderMountFromAbovePoint == null)
                        throw new NodeNotReadyException();

                    if (_player._ladderBelowDetector.IsColliding()
                        && _player._ladderBelowDetector.GetCollider() is JamTileMap tileMap
                        && tileMap.IsValidLadder(_player._ladderBelowDetector.GetCollisionPoint()))
                    {
                        _player._stateMachine.TransitionTo("ladderclimb");
                    }
                    else if (Input.IsActionJustPressed("move_down")
                             && Math.Abs(_player.Velocity.X) > 0
                             && (Input.IsActionPressed("move_left") || Input.IsActionPressed("move_right")))
                    {
                        _player._stateMachine.TransitionTo("sliding");
                    }
                    else
                    {
                        _player._stateMachine.TransitionTo("crouching");
                    }

                    return;
                }

                if (Input.IsActionPressed("move_up"))
                {
                    if (_player._ladderDetector == null) throw new NodeNotReadyException();

                    // Climbing up needs a JamTileMap under the ladder ray whose hit point
                    // IsValidLadder accepts; otherwise the player keeps walking.
                    if (_player._ladderDetector.GetCollider() is JamTileMap ladderTileMap
                        && ladderTileMap.IsValidLadder(_player._ladderDetector.GetCollisionPoint()))
                    {
                        _player._stateMachine.TransitionTo("ladderclimb");
                        return;
                    }
                }
            }
            else
            {
                if (_player._ledgeForgiveness == null) throw new NodeNotReadyException();
                // Start(-1) uses the timer's configured wait time. This opens the late-jump window
                // before the player switches to falling.
                _player._ledgeForgiveness.Start(-1);
                _player._stateMachine.TransitionTo("falling");
                return;
            }

            // Perform movements.
            _player.MoveAndSlide();
        }

        /// <summary>Update animations based on the player's state.</summary>
        private void ProcessGroundedStates()
        {
            // The pose follows the input axis rather than velocity, so the player shows "running"
            // while still speeding up or turning.
            if (_player._playerSprite == null || _player._animationTree == null) throw new NotReadyException();

            if (new Vector2(Input.GetAxis("move_left", "move_right"), 0) == Vector2.Zero)
            {
                _player._animationTree.Set("parameters/ground_state/transition_request", "idle");
            }
            else
            {
                _player._animationTree.Set("parameters/ground_state/transition_request", "running");

                // Scale run speed.
                float runTimeScale = (float) Math.Clamp(Math.Abs(_player.Velocity.X / _player._runSpeed), 0.4, 1);
                _player._animationTree.Set("parameters/run_time/scale", runTimeScale);
            }
        }
    }

    public partial class HorizontallyControllableState : GravityAffectedState
    {
        public HorizontallyControllableState(AbstractPlayer player) : base(player)
        {
        }

        /// <inheritdoc />
        public override void PhysicsUpdate(double delta)
        {
            base.PhysicsUpdate(delta);

            if (_player._playerSprite == null) throw new NotReadyException();

            // Physics.
            float direction = Input.GetAxis("move_left", "move_right") * _player._runSpeed;
            // X moves toward the input target (axis × run speed) by at most acceleration × delta
            // per frame: reversing from +300 to -300 at 30 px/s per frame takes 20 frames.
            Vector2 velocity = new((float) Mathf.MoveToward(_player.Velocity.X, direction,
                _player._runAcceleration * delta), _player.Velocity.Y);
            _player.Velocity = velocity;

            // Facing changes only while X is clearly non-zero, so stopping keeps the last facing.
            if (!Mathf.IsZeroApprox(_player.Velocity.X))
            {
                if (velocity.X < 0)
                {
                    _player.Facing = HorizontalFacing.Left;
                }
                else if (velocity.X > 0)
                {
                    _player.Facing = HorizontalFacing.Right;
                }
            }
        }
    }
    
    public partial class PlayerJumpingFromGroundState : PlayerJumpingState
    {
        public PlayerJumpingFromGroundState(AbstractPlayer player) : base(player)
        {
        }

        /// <inheritdoc />
        public override void EnterState()
        {
            // Velocity is set before base.EnterState because PlayerJumpingState.EnterState moves
            // the body at once, and that first move must already carry the jump speed. X is kept.
            _player.Velocity = new Vector2(_player.Velocity.X, _player._jumpVelocity);
            base.EnterState();
        }
    }

    public partial class PlayerJumpingFromLadderState : PlayerJumpingState
    {
        public PlayerJumpingFromLadderState(AbstractPlayer player) : base(player)
        {
        }

        /// <inheritdoc />
        public override void EnterState()
        {
            // Same order as the ground jump, but with the weaker ladder launch (-100 by default).
            _player.Velocity = new Vector2(_player.Velocity.X, _player._jumpFromLadderVelocity);
            base.EnterState();
        }
    }

    public partial class PlayerJumpingFromWallState : PlayerJumpingState
    {
        /// <summary>
        /// Adds no entry logic: callers set the wall-jump velocity before transitioning here, and
        /// the base entry moves the body with it.
        /// </summary>
        public PlayerJumpingFromWallState(AbstractPlayer player) : base(player)
        {
        }
    }

    public partial class PlayerJumpingState : HorizontallyControllableState
    {
        public PlayerJumpingState(AbstractPlayer player) : base(player)
        {
        }

        /// <inheritdoc />
        public override void EnterState()
        {
            base.EnterState();

            if (_player._animationTree == null) throw new NotReadyException();

            _player._animationTree.Set("parameters/ground_or_air/transition_request", "air");
            _player._animationTree.Set("parameters/collision/transition_request", "upright");
            _player.AnimationTreeJumpOrFall(JumpOrFallState.Jump);
            // Moves the body once on entry, so the new velocity takes effect in the same frame the
            // jump starts.
            _player.MoveAndSlide();
        }

        /// <inheritdoc />
        public override void PhysicsUpdate(double delta)
        {
            base.PhysicsUpdate(delta);

            if (_stateMachine == null || _player._animationTree == null || _player._playerSprite == null ||
                _player._ladderDetector == null)
                throw new NotReadyException();

            // Send to falling.
            if (_player.Velocity.Y > 0)
            {
                // Once Y turns downward, the player switches to falling. There is no return, so
                // the rest of this frame's update still runs.
                _player.AnimationTreeJumpOrFall(JumpOrFallState.Fall);
                _player._stateMachine.TransitionTo("falling");
            }

            // Cut jump short.
            if (Input.IsActionJustReleased("jump") && _player.Velocity.Y < 0)
            {
                // Only the Y component is scaled, and only on the release frame while still
                // rising, so a short tap gives a lower jump.
                _player.Velocity *= new Vector2(1, _player._jumpReleasedMomentumMultiplier);
            }

            // Perform movements.
            _player.MoveAndSlide();

            // State transition.
            if (_player.IsOnFloor()) // Transition back to grounded.
            {
                // The same priority order as falling: landing, ledge, wall slide, ladder.
                _stateMachine.TransitionTo("grounded");
                return;
            }

            // Transition to wall states.
            if (_player.LedgeGrabEligible() && _player.InputPressedTowardsFacing())
            {
                _stateMachine.TransitionTo("ledgehang");
                return;
            }

            if (_player.DraggingDownAgainstWall())
            {
                _stateMachine.TransitionTo("wallslide");
                return;
            }

            // Transition to ladder climbing state.
            if (Input.IsActionPressed("move_up") && _player._ladderDetector.IsColliding())
            {
                _stateMachine.TransitionTo("ladderclimb");
            }
        }
    }

    public partial class PlayerLadderClimbState : PlayerState
    {
        /// <summary>
        /// Kept false while the async mount or dismount is running, so PhysicsUpdate does nothing
        /// until EnterState finishes, and a dismount is not started twice.
        /// </summary>
        private bool _updatePhysics = false;
        /// <summary>
        /// The map the player mounted, kept for the dismount checks and cleared on exit.
        /// </summary>
        private JamTileMap? _mostRecentTileMap;
        /// <summary>
        /// The latest point the ladder is known to reach, refreshed from the above-ray each frame
        /// it hits; the dismount target is computed from it.
        /// </summary>
        private Vector2 _mostRecentLadderContact;

        /// <summary>
        /// Below means standing with the ladder ray hitting, Middle means airborne with it hitting,
        /// and Above means only the below-ray hits.
        /// </summary>
        private enum LadderMountedFrom
        {
            Above,
            Below,
            Middle,
        }

        public PlayerLadderClimbState(AbstractPlayer player) : base(player)
        {
        }

        /// <inheritdoc/>
        public override async void EnterState()
        {
            base.EnterState();

            if (_player._ladderDetector == null || _player._animationTree == null ||
                    _player._ladderBelowDetector == null || _player._ladderMountFromAbovePoint == null)
                throw new NodeNotReadyException();

            // Physics stays off during the awaits below.
            _updatePhysics = false;

            JamTileMap mountingTileMap;
            LadderMountedFrom mountingFrom;
            // The body's own ladder ray takes precedence, and the below-ray is used only when that
            // misses. With neither hitting a JamTileMap the method throws.
            if (_player._ladderDetector.GetCollider() is JamTileMap tileMap)
            {
                mountingTileMap = tileMap;

                if (_player.IsOnFloor())
                {
                    mountingFrom = LadderMountedFrom.Below;
                }
                else
                {
                    mountingFrom = LadderMountedFrom.Middle;
                }
            }
            else if (_player._ladderBelowDetector.GetCollider() is JamTileMap belowTileMap)
            {
                mountingTileMap = belowTileMap;
                mountingFrom = LadderMountedFrom.Above;
            }
            else
            {
                throw new InvalidOperationException(
                    "Cannot enter a ladder climb state while detector not colliding with a JamTileMap.");
            }
            _mostRecentTileMap = mountingTileMap;

            // Tween to ladder X position over time proportional to tile size.
            var ladderCollisionPoint = mountingFrom switch
            {
                LadderMountedFrom.Below => _player._ladderDetector.GetCollisionPoint(),
                LadderMountedFrom.Above => _player._ladderBelowDetector.GetCollisionPoint(),
                LadderMountedFrom.Middle => _player._ladderDetector.GetCollisionPoint(),
                _ => throw new InvalidEnumArgumentException()
            };
            // The contact starts at the mount point until the above-ray reports a higher one.
            _mostRecentLadderContact = ladderCollisionPoint;
            float ladderX = mountingTileMap.GetLadderGlobalTopMiddle(ladderCollisionPoint).X;
            // The player is centred on the ladder column first; the climb animation requests
            // follow only after the tween ends.
            await TweenToLadderX(ladderX, mountingTileMap.TileSet.TileSize.X);

            _player._animationTree.Set("parameters/ground_or_air/transition_request", "ladderclimb");
            _player._animationTree.Set("parameters/collision/transition_request", "upright");

            // Mounting from above plays the forward mount one-shot. Once it starts, the body is
            // placed so the mount marker sits on the ladder's top middle, and control waits for
            // the animation to finish.
            if (mountingFrom == LadderMountedFrom.Above)
            {
                Vector2 ladderTop = mountingTileMap.GetLadderGlobalTopMiddle(_player._ladderBelowDetector.GetCollisionPoint());
                _player._animationTree.Set("parameters/ground_or_air/transition_request", "ladderclimb");
                _player._animationTree.Set("parameters/collision/transition_request", "upright");
                _player._animationTree.Set("parameters/ladder_mount_direction/transition_request", "forward");
                _player._animationTree.Set("parameters/ladder_mount_shot/request", (int) AnimationNodeOneShot.OneShotRequest.Fire);
                await ToSignal(_player._animationTree, AnimationTree.SignalName.AnimationStarted);
                _player.GlobalPosition = ladderTop - _player._ladderMountFromAbovePoint.Position;
                await ToSignal(_player._animationTree, AnimationTree.SignalName.AnimationFinished);
            }

            // Set initial climb tree state.
            SetClimbTreeParameters(Input.GetAxis("move_down", "move_up"));

            // Climbing physics begins only after every mount step has finished.
            _updatePhysics = true;
        }

        /// <summary>
        /// Tweens only X and keeps the current Y. The duration scales with the distance in tiles: 8
        /// px off on 16 px tiles is 0.5 tiles, which gives 0.05 s. Zero distance gives a
        /// zero-length tween.
        /// </summary>
        private async Task TweenToLadderX(float ladderX, float xTileSize)
        {
            Vector2 ladderCenterPoint = new(ladderX, _player.GlobalPosition.Y);
            double xTileDistance = Math.Abs(_player.GlobalPosition.X - ladderX) / xTileSize;
            double tweenDuration = _ladderMountTweenSeconds * xTileDistance;
            Tween tween = _player.GetTree().CreateTween();
            tween.TweenProperty(_player, "global_position", ladderCenterPoint, tweenDuration);
            await ToSignal(tween, Tween.SignalName.Finished);
        }

        /// <inheritdoc/>
        public override void ExitState()
        {
            base.ExitState();
            // Clearing the map makes a dismount outside this state throw instead of using a stale
            // map.
            _mostRecentTileMap = null;
        }

        /// <inheritdoc/>
        public override async void PhysicsUpdate(double delta)
        {
            // No gravity is applied here, because this state derives straight from PlayerState.
            base.PhysicsUpdate(delta);

            if (!_updatePhysics)
            {
                return;
            }

            if (_player._ladderAboveDetector == null) throw new NodeNotReadyException();

            if (_player._ladderAboveDetector.IsColliding())
            {
                _mostRecentLadderContact = _player._ladderAboveDetector.GetCollisionPoint();
            }

            float upDownInput = Input.GetAxis("move_down", "move_up");
            SetClimbTreeParameters(upDownInput);
            // Speed depends only on the sign of the input, not its size: any down input gives
            // +200, any up input gives -100, and NaN falls to 0.
            _player.Velocity = new Vector2(0, upDownInput switch
            {
                < 0 => _player._ladderDownVelocity,
                0 => 0,
                > 0 => -_player._ladderUpVelocity,
                _ => 0
            });

            // Reaching the floor while holding down ends the climb.
            if (_player.IsOnFloorRaycast() && Input.IsActionPressed("move_down"))
            {
                _player._stateMachine.TransitionTo("grounded");
                return;
            }
            else if (!_player._ladderAboveDetector.IsColliding())
            {
                // When the above-ray loses the ladder the player is at the top, and the dismount
                // starts.
                if (_player._animationTree == null) throw new NodeNotReadyException();
                if (_mostRecentTileMap == null) throw new InvalidOperationException();

                // Stop execution again.
                _updatePhysics = false;

                // The dismount point is the ladder's top middle raised by half the upright box's
                // height plus 1 px: a 32 px tall box sits 17 px above the top. If the last contact
                // is no longer a valid ladder, or the shape is not a rectangle, the method throws.
                if (_mostRecentTileMap.IsValidLadder(_mostRecentLadderContact)
                    && _player._uprightCollisionShape?.Shape is RectangleShape2D rectShape)
                {
                    Vector2 dismountPoint = _mostRecentTileMap.GetLadderGlobalTopMiddle(_mostRecentLadderContact)
                                            - new Vector2(0, rectShape.Size.Y / 2)
                                            + Vector2.Up;
                    // Plays the backward mount one-shot and waits for it, switches to grounded,
                    // then waits one physics frame before moving the body onto the ladder top.
                    _player._animationTree.Set("parameters/ladder_mount_direction/transition_request", "backward");
                    _player._animationTree.Set("parameters/ladder_mount_shot/request", (int) AnimationNodeOneShot.OneShotRequest.Fire);
                    await ToSignal(_player._animationTree, AnimationTree.SignalName.AnimationFinished);
                    _player._stateMachine.TransitionTo("grounded");
                    await ToSignal(_player.GetTree(), SceneTree.SignalName.PhysicsFrame);
                    _player.GlobalPosition = dismountPoint;
                    return;
                }
                else
                {
                    throw new InvalidOperationException(
                        "Player collision shape is not a RectangleShape2D.");
                }
            }
            else
            {
                // Moves by velocity × delta (e.g. -100 / 60 ≈ -1.67 px) and stops at the first
                // contact without sliding.
                _player.MoveAndCollide((float) delta * _player.Velocity, false);
            }

            // Jumping is checked only on frames that climbed normally; the dismount and floor
            // branches return earlier.
            if (Input.IsActionJustPressed("jump"))
            {
                _player._stateMachine.TransitionTo("jumpingfromladder");
            }
        }

        private void SetClimbTreeParameters(float upDown)
        {
            if (_player._animationTree == null) throw new NodeNotReadyException();

            // The blend position follows the raw axis, from -1 down to 1 up.
            _player._animationTree.Set("parameters/ladder_climb_blend/blend_position", upDown);
            // The speed scale is written only for zero or upward input: 0 gives a scale of 0, and
            // pressing down leaves the last scale in place.
            if (upDown >= 0)
            {
                _player._animationTree.Set("parameters/ladder_climb_blend/0/ladder_climb_speed/scale", upDown);
            }
        }
    }

    public partial class PlayerLedgeHangState : PlayerState
    {
        /// <summary>
        /// The map the grab ray hit on entry, used to compute the mantel target.
        /// </summary>
        private TileMap? _grabbedTileMap;
        /// <summary>
        /// The JamTileMap whose CellErased event is subscribed, so the handler can be removed in
        /// ExitState. It is compared on entry so the same map is not subscribed twice.
        /// </summary>
        private JamTileMap? _grabbedJamTileMap;
        /// <summary>
        /// Map coordinates of the wall tile being held, set on entry and compared against erased
        /// cells.
        /// </summary>
        private Vector2I _grabbedTileCoords;
        /// <summary>
        /// Set while a mantel animation is playing, so PhysicsUpdate ignores input until the
        /// teleport.
        /// </summary>
        private bool _manteling = false;

        public PlayerLedgeHangState(AbstractPlayer player) : base(player)
        {
        }

        /// <inheritdoc />
        public override void EnterState()
        {
            base.EnterState();

            if (_player._ledgeGrabDetector == null || _player._playerSprite == null ||
                _player._animationTree == null || _player._ledgeGrabParticles == null)
                throw new NotReadyException();

            _player._animationTree.Set("parameters/ground_or_air/transition_request", "ledgehang");
            // Velocity is zeroed, and this state applies no gravity, so the player hangs still.
            _player.Velocity = Vector2.Zero;
            _player._ledgeGrabParticles.Restart();
            _player._ledgeGrabParticles.Emitting = true;
            _manteling = false;

            if (_player._ledgeGrabDetector.GetCollider() is TileMap tileMap)
            {
                _grabbedTileMap = tileMap;
                // The tile coordinates are found first, because the snap position below is
                // computed from them.
                _grabbedTileCoords = GrabbedTileCoords(_grabbedTileMap);

                // Lock to ledge position and set detector on TileMap.
                _player.GlobalPosition = LedgeGrabbedGlobalPosition(_grabbedTileMap, _grabbedTileCoords);
                if (tileMap is JamTileMap jamTileMap)
                {
                    if (_grabbedJamTileMap != jamTileMap)
                    {
                        _grabbedJamTileMap = jamTileMap;
                        _grabbedJamTileMap.CellErased += OnJamTileMapCellErased;
                    }

                    // The map is told which cell is being hung from.
                    jamTileMap.BeLedgeHung(_grabbedTileCoords);
                }
            }
            else
            {
                throw new InvalidOperationException("Ledge hang state colliding with something other than a TileMap.");
            }
        }

        /// <inheritdoc />
        public override void ExitState()
        {
            base.ExitState();

            if (_grabbedJamTileMap != null)
            {
                // Unsubscribed on every exit and the field nulled, so the next entry subscribes
                // fresh.
                _grabbedJamTileMap.CellErased -= OnJamTileMapCellErased;
            }
            _grabbedJamTileMap = null;
        }

        private void OnJamTileMapCellErased(Vector2I tileCoordinates)
        {
            // Only the held cell's erasure drops the player; other edits to the map are ignored.
            if (tileCoordinates == _grabbedTileCoords)
            {
                GD.Print($"Detected grabbed tile {_grabbedTileCoords} erased: Transitioning to falling.");
                _player._stateMachine.TransitionTo("falling");
            }
        }

        /// <summary>
        /// The grab ray's hit is rounded and then stepped 1 px down and 1 px toward the facing, so
        /// the point lies inside the wall tile rather than on its edge. For example, facing Right,
        /// (100.4, 63.6) rounds to (100, 64) and steps to (101, 65), which is then converted to map
        /// coordinates.
        /// </summary>
        private Vector2I GrabbedTileCoords(TileMap tileMap)
        {
            if (_player._ledgeGrabDetector == null || _player._playerSprite == null) throw new NotReadyException();

            Vector2 collisionPoint = _player._ledgeGrabDetector.GetCollisionPoint();
            Vector2 roundedCollisionPoint = collisionPoint.Round();
            Vector2I grabbedTileRelative = Vector2I.Down
                                           + _player.Facing switch
                                           {
                                               HorizontalFacing.Left => Vector2I.Left,
                                               HorizontalFacing.Right => Vector2I.Right,
                                               _ => throw new InvalidEnumArgumentException()
                                           };
            Vector2 grabbedTileVector = roundedCollisionPoint + grabbedTileRelative;
            return tileMap.LocalToMap(tileMap.ToLocal(grabbedTileVector));
        }

        private Vector2 LedgeGrabbedGlobalPosition(TileMap tileMap, Vector2I tileCoords)
        {
            if (_player._ledgeGrabPoint == null) throw new NotReadyException();

            // The side is chosen by comparing the player to the tile centre: a player left of the
            // centre grabs the top-left corner, otherwise the top-right.
            Vector2 globalTileCenter = tileMap.ToGlobal(tileMap.MapToLocal(tileCoords));
            Vector2I grabBoxDirection = _player.GlobalPosition.X < globalTileCenter.X
                ? Vector2I.Left + Vector2I.Up
                : Vector2I.Right + Vector2I.Up;
            Vector2 globalTileCorner
                = GlobalTileCornerPosition(tileMap, tileCoords, grabBoxDirection);
            // The marker's offset relative to the player includes the current mirroring.
            // Subtracting it places the body so the marker lands exactly on the corner.
            Vector2 ledgeGrabPointRelative = _player._ledgeGrabPoint.GetRelativeTransformToParent(_player).Origin;
            return globalTileCorner - ledgeGrabPointRelative;
        }

        private static Vector2 GlobalTileCornerPosition(TileMap tileMap, Vector2I tileCoords, Vector2I direction)
        {
            // Throws unless both components are exactly 1 or -1, i.e. a diagonal corner direction.
            if (direction.X == 0 || direction.Y == 0 || direction.X > 1 || direction.X < -1 || direction.Y > 1 ||
                direction.Y < -1)
            {
                throw new ArgumentOutOfRangeException(nameof(direction), direction,
                    "Both direction components must both be 1 or -1.");
            }

            Vector2 localTileCenter = tileMap.MapToLocal(tileCoords);
            Vector2I tileSize = tileMap.TileSet.TileSize;
            // Half the tile size uses integer division before the multiply: 16 × 16 tiles give (8,
            // 8), so with direction (-1, -1) the corner is 8 px left of and 8 px above the centre.
            Vector2 localTileCorner = localTileCenter + tileSize / 2 * direction;

            return tileMap.ToGlobal(localTileCorner);
        }

        /// <inheritdoc />
        public override void PhysicsUpdate(double delta)
        {
            base.PhysicsUpdate(delta);

            if (_manteling) return;

            // Detect input.
            if (Input.IsActionJustPressed("move_down"))
            {
                // Pressing down lets go of the ledge.
                _player._stateMachine.TransitionTo("falling");
                return;
            }
            else if (Input.IsActionJustPressed("move_up"))
            {
                if (_grabbedTileMap == null) throw new InvalidOperationException("Grabbed TileMap has become null since state entry.");

                if (_player._playerSprite == null || _player._uprightCollisionShape == null)
                    throw new NotReadyException();
                if (_player._uprightCollisionShape.Shape is RectangleShape2D rectShape)
                {
                    // The mantel target is only used to test for room: the upright box is placed
                    // there, 1 px higher, and the climb starts only if that box overlaps nothing.
                    // Otherwise the press does nothing.
                    Vector2 mantelDestination = MantelDestination(_grabbedTileMap, _grabbedTileCoords, _player.Facing, rectShape) + Vector2.Up;
                    if (ShapeWillNotCollideWithTerrain(rectShape, mantelDestination))
                    {
                        Mantel();
                    }
                }
                else
                {
                    throw new InvalidOperationException(
                        "Player's upright collision shape is not a RectangleShape2D.");
                }
            }

            // Jumping off the ledge sets X away from the wall (facing Right gives -375). The next
            // state, jumpingfromground, then overwrites Y with _jumpVelocity on entry, keeping
            // this X.
            if (Input.IsActionJustPressed("jump"))
            {
                if (_player._playerSprite == null || _player._wallJumpParticles == null)
                    throw new NotReadyException();

                Vector2 normalToJumpOffOf = _player.RaycastWallNormal();
                _player.Velocity = new Vector2(
                    normalToJumpOffOf.X * _player._jumpFromWallVelocityX,
                    _player._jumpFromWallVelocityY);
                // Emit dust.
                _player._wallJumpParticles.Restart();
                _player._wallJumpParticles.Emitting = true;
                    
                _player._stateMachine.TransitionTo("jumpingfromground");
            }
        }

        /// <summary>
        /// _manteling blocks input while the one-shot plays. After it ends the state switches to
        /// grounded, waits one physics frame, then moves the body to the mantel marker's global
        /// position.
        /// </summary>
        private async void Mantel()
        {
            if (_player._animationTree == null || _player._mantelDestination == null) throw new NotReadyException();
            _player._animationTree.Set("parameters/mantel_shot/request", (int) AnimationNodeOneShot.OneShotRequest.Fire);
            _manteling = true;
            await ToSignal(_player._animationTree, AnimationTree.SignalName.AnimationFinished);
            _player._stateMachine.TransitionTo("grounded");
            await ToSignal(_player.GetTree(), SceneTree.SignalName.PhysicsFrame);
            _player.GlobalPosition = _player._mantelDestination.GlobalPosition;
        }

        private bool ShapeWillNotCollideWithTerrain(Shape2D shape, Vector2 globalPosition)
        {
            PhysicsShapeQueryParameters2D queryParams = new()
            {
                CollisionMask = _player.CollisionMask,
                Shape = shape,
                Transform = new Transform2D(0, globalPosition)
            };
            // True when the shape, placed unrotated at the given position, overlaps nothing in the
            // player's collision mask (up to 32 hits are checked).
            return _player.GetWorld2D().DirectSpaceState.IntersectShape(queryParams, 32).Count == 0;
        }

        /// <summary>
        /// Finds where the upright box would stand on top of the held tile. It starts at the tile's
        /// near top corner (the top-left when facing Right) and offsets by half the box size up and
        /// forward. On a tile whose near corner is (0, 0), a 10 × 30 box facing Right gives (5,
        /// -15).
        /// </summary>
        private static Vector2 MantelDestination(TileMap tileMap, Vector2I tileCoords,
            HorizontalFacing facing, RectangleShape2D collisionShape)
        {
            Vector2 globalTileCorner = GlobalTileCornerPosition(tileMap, tileCoords, facing switch
            {
                HorizontalFacing.Left => Vector2I.Right + Vector2I.Up,
                HorizontalFacing.Right => Vector2I.Left + Vector2I.Up,
                _ => throw new InvalidEnumArgumentException()
            });
            Vector2I destinationDirection = facing switch
            {
                HorizontalFacing.Left => Vector2I.Left + Vector2I.Up,
                HorizontalFacing.Right => Vector2I.Right + Vector2I.Up,
                _ => throw new InvalidEnumArgumentException()
            };
            return globalTileCorner + collisionShape.Size / 2 * destinationDirection;
        }
    }

    public partial class PlayerSlidingState : GravityAffectedState
    {
        /// <summary>
        /// Set once the slide-out has been requested, which stops further exit checks while the out
        /// animation plays.
        /// </summary>
        private bool _awaitingTransitionOut;
        /// <summary>
        /// Keeps the Timeout handler connected only once across all slides, because it is never
        /// disconnected.
        /// </summary>
        private bool _slideDurationTimeoutSignalConnected;
        /// <summary>
        /// Records that jump caused the exit, so the slide ends in a jump even if jump is no longer
        /// held.
        /// </summary>
        private bool _jumpInterrupt;
        /// <summary>
        /// Set when the slide timer ran out while there was no room to stand, so the slide ends as
        /// soon as there is room.
        /// </summary>
        private bool _slideShallFinishWhenAble;
        /// <summary>
        /// Allows the stalled-speed restore only once per slide.
        /// </summary>
        private bool _velocityRestored;

        /// <summary>
        /// The only finished animation that ends this state.
        /// </summary>
        private readonly StringName _SLIDE_OUT_ANIMATION_NAME = new("ground_slide_out");

        public PlayerSlidingState(AbstractPlayer player) : base(player)
        {
        }

        /// <inheritdoc />
        public override void EnterState()
        {
            base.EnterState();

            if (_player._animationTree == null || _player._slideDuration == null || _player._playerSprite == null ||
                _player._floorSlideParticles == null)
                throw new NotReadyException();

            _player._animationTree.Set("parameters/sliding_transition/transition_request", "in");
            _player._animationTree.Set("parameters/ground_state/transition_request", "sliding");
            _player._animationTree.Set("parameters/collision/transition_request", "sliding");
            // Subscribed on each entry and removed in ExitState, so it fires only while sliding.
            _player._animationTree.AnimationFinished += OnAnimationFinished;

            _player._floorSlideParticles.Restart();
            _player._floorSlideParticles.Emitting = true;

            // These flags are reset on every entry because the state object is reused between
            // slides.
            _jumpInterrupt = false;
            _awaitingTransitionOut = false;
            _slideShallFinishWhenAble = false;
            _velocityRestored = false;

            if (!_slideDurationTimeoutSignalConnected)
            {
                if (_player._slideDuration == null) throw new NotReadyException();

                _player._slideDuration.Timeout += OnSlideDurationTimeout;
                _slideDurationTimeoutSignalConnected = true;
            }

            // Start(-1) runs the timer for its configured wait time.
            _player._slideDuration.Start(-1);
            
            // Sets the fixed slide speed in the facing direction, keeps Y, and moves at once.
            _player.Velocity = SlideVelocity();
            _player.MoveAndSlide();
        }

        private Vector2 SlideVelocity()
        {
            if (_player._playerSprite == null) throw new NotReadyException();

            // The slide speed's sign follows facing: Left gives -300, Right gives +300.
            float slideVelocityX =
                _player.Facing switch
                {
                    HorizontalFacing.Left => -_player._slideVelocity,
                    HorizontalFacing.Right => _player._slideVelocity,
                    _ => throw new InvalidEnumArgumentException()
                };
            return new Vector2(slideVelocityX, _player.Velocity.Y);
        }

        /// <inheritdoc />
        public override void ExitState()
        {
            base.ExitState();

            if (_player._animationTree == null || _player._floorSlideParticles == null) throw new NotReadyException();

            _player._animationTree.AnimationFinished -= OnAnimationFinished;
            _player._floorSlideParticles.Emitting = false;
            // The timer is stopped so a pending timeout cannot fire after the slide ends, because
            // its handler stays connected.
            _player._slideDuration?.Stop();
        }

        /// <inheritdoc />
        public override void PhysicsUpdate(double delta)
        {
            base.PhysicsUpdate(delta);

            // Exit checks run only until the slide-out has been requested; after that, only
            // movement continues.
            if (!_awaitingTransitionOut)
            {
                if (_player._animationTree == null || _player._slideWallDetectorArea == null)
                    throw new NotReadyException();

                // Fix velocity from the wonky floor, looks a little suspect, but still.
                if (Math.Abs(_player.Velocity.X) <= 0 && !_velocityRestored)
                {
                    // This state applies no friction, so X changes only through collisions; if it
                    // stalls at 0, the slide speed is set again once.
                    _player.Velocity = SlideVelocity();
                    _velocityRestored = true;
                }

                // A jump ends the slide only when the upright box has room at its current
                // position.
                if (Input.IsActionJustPressed("jump") && CanTransitionOut()) // Interrupt.
                {
                    _jumpInterrupt = true;
                    InitiateTransitionOut();
                }
                else if (_slideShallFinishWhenAble || _player._slideWallDetectorArea.HasOverlappingBodies())
                {
                    // The slide also ends when the timer ran out earlier or the front area touches
                    // a body, but only once the player can stand.
                    if (CanTransitionOut()) // Interrupt.
                    {
                        InitiateTransitionOut();
                    }
                }
            }

            // The body keeps moving every frame, including while the slide-out animation plays.
            _player.MoveAndSlide();
        }

        private bool CanTransitionOut()
        {
            if (_player._slideDuration == null || _player._uprightCollisionShape == null) throw new NodeNotReadyException();

            // Places the upright shape, unrotated, at its own global position and reports whether
            // it overlaps anything in the mask (up to 32 hits).
            PhysicsShapeQueryParameters2D queryParams = new PhysicsShapeQueryParameters2D
            {
                CollisionMask = _player.CollisionMask,
                Shape = _player._uprightCollisionShape.Shape,
                Transform = new Transform2D(0, _player._uprightCollisionShape.GlobalPosition)
            };
            return _player.GetWorld2D().DirectSpaceState.IntersectShape(queryParams, 32).Count == 0;
        }

        private void OnSlideDurationTimeout()
        {
            if (_player._animationTree == null) throw new NotReadyException();

            if (CanTransitionOut())
            {
                InitiateTransitionOut();
            }
            else
            {
                // When there is no room to stand, the timeout is remembered so PhysicsUpdate can
                // end the slide later.
                _slideShallFinishWhenAble = true;
            }
        }

        private void OnAnimationFinished(StringName animationName)
        {
            if (animationName == _SLIDE_OUT_ANIMATION_NAME) // Before, and even if, sliding ends.
            {
                // A jump pressed during the slide, or held when the animation ends, becomes a
                // ground jump; otherwise the player returns to grounded.
                if (_jumpInterrupt || Input.IsActionPressed("jump"))
                {
                    _player._stateMachine.TransitionTo("jumpingfromground");
                }
                else
                {
                    _player._stateMachine.TransitionTo("grounded");
                }
            }
        }

        private void InitiateTransitionOut()
        {
            if (_player._animationTree == null) throw new NotReadyException();

            // Requests the slide-out animation and upright collision. The state changes only when
            // that animation finishes.
            _player._animationTree.Set("parameters/sliding_transition/transition_request", "out");
            _player._animationTree.Set("parameters/collision/transition_request", "upright");
            _awaitingTransitionOut = true;
        }
    }

    public abstract partial class PlayerState : State
    {
        /// <summary>
        /// The owning player, which gives every state access to its private nodes and tuning
        /// fields.
        /// </summary>
        protected AbstractPlayer _player;

        protected PlayerState(AbstractPlayer player)
        {
            _player = player;
        }

        /// <inheritdoc />
        public override void HandleInput(InputEvent @event)
        {
            base.HandleInput(@event);

            // Every overlapping area that is an Interactable gets BeInteractedWith, in the order
            // GetOverlappingAreas returns them.
            if (@event.IsActionPressed("interact"))
            {
                if (_player._interaction == null) throw new NodeNotReadyException();

                foreach (Area2D area in _player._interaction.GetOverlappingAreas())
                {
                    if (area is Scenes.Elements.Interactable interactable)
                    {
                        interactable.BeInteractedWith();
                    }
                }
            }
        }
    }

    public partial class PlayerWallSlideState : HorizontallyControllableState
    {
        public PlayerWallSlideState(AbstractPlayer player) : base(player)
        {
        }

        /// <inheritdoc />
        public override void EnterState()
        {
            base.EnterState();

            if (_player._wallSlideParticles == null || _player._animationTree == null ||
                _player._wallAttachParticles == null || _player._wallJumpParticles == null)
                throw new NotReadyException();

            // Continuous slide dust is switched on, and the attach burst is restarted once.
            _player._wallSlideParticles.Emitting = true;

            // Emit dust.
            _player._wallAttachParticles.Restart();
            _player._wallAttachParticles.Emitting = true;

            _player._animationTree.Set("parameters/wall_sliding/transition_request", "yes");
        }

        /// <inheritdoc />
        public override void ExitState()
        {
            base.ExitState();

            if (_player._wallSlideParticles == null || _player._animationTree == null) throw new NotReadyException();

            // Turns off the slide dust and clears the wall_sliding animation flag on the way out.
            _player._wallSlideParticles.Emitting = false;
            _player._animationTree.Set("parameters/wall_sliding/transition_request", "no");
        }

        /// <inheritdoc />
        public override void PhysicsUpdate(double delta)
        {
            if (_stateMachine == null || _player._playerSprite == null || _player._wallJumpParticles == null ||
                _player._wallJumpForgiveness == null)
                throw new NodeNotReadyException();

            // When the player stops dragging down against the wall, the wall-jump window opens and
            // the player falls.
            if (!_player.DraggingDownAgainstWall())
            {
                _player._wallJumpForgiveness.Start(-1);
                _stateMachine.TransitionTo("falling");

                return;
            }

            // CalculateWallSlide.
            float velocity = (float) Math.MinMagnitude(
                _player._terminalVelocity * _player._wallSlideGravityFactor,
                _player.Velocity.Y + _player._gravity * _player._wallSlideGravityFactor * delta);
            // The reduced speed is worked out before base.PhysicsUpdate, which applies full
            // gravity and steering, and then Y is overwritten with it. MinMagnitude keeps the
            // smaller: at 60 fps with gravity 980, Y = 100 gives min(80, 103.3) = 80.
            base.PhysicsUpdate(delta);
            _player.Velocity = new Vector2(_player.Velocity.X, velocity);

            // A wall jump needs the wall ray to still hit, so the normal is non-zero.
            if (Input.IsActionJustPressed("jump") && _player.IsOnWallRaycast())
            {
                Vector2 normalToJumpOffOf = _player.RaycastWallNormal();
                _player.Velocity = new Vector2(
                    normalToJumpOffOf.X * _player._jumpFromWallVelocityX,
                    _player._jumpFromWallVelocityY);
                // Emit dust.
                _player._wallJumpParticles.Restart();
                _player._wallJumpParticles.Emitting = true;

                _stateMachine.TransitionTo("jumpingfromwall");
                return;
            }

            // After the move, losing the wall gives falling, and landing gives grounded.
            _player.MoveAndSlide();

            // Transition back to falling if no wall is touched.
            if (!_player.IsOnWallRaycast())
            {
                _stateMachine.TransitionTo("falling");
                return;
            }

            if (_player.IsOnFloor())
            {
                _stateMachine.TransitionTo("grounded");
            }
        }
    }
}
