/*
 * Builds a kinematic box at runtime from a sprite and a rectangle collider sized to its texture,
 * then moves it at a constant velocity every physics frame.
 */
using Godot;

namespace IxveRo.Scenes.SetPieces;

public partial class MovingBox : AnimatableBody2D
{
    private Vector2 _linearVelocity = Vector2.Zero;

    public MovingBox(Vector2 linearVelocity, Texture2D texture, float rotationDegrees, uint collisionLayer, uint collisionMask)
    {
        _linearVelocity = linearVelocity;
        CollisionLayer = collisionLayer;
        CollisionMask = collisionMask;
        
        var sprite = new Sprite2D
        {
            Texture = texture
        };

        var collision = new CollisionShape2D
        {
            Shape = new RectangleShape2D
            {
                Size = texture.GetSize()
            }
        };
        
        AddChild(sprite);
        AddChild(collision);

        // Shifting both children up by half the texture height puts the node's origin at the box's
        // bottom edge; a 64-pixel-tall texture shifts them up 32.
        var shift = new Vector2(0, -texture.GetSize().Y / 2);
        sprite.Position = shift;
        collision.Position = shift;

        Rotate(Mathf.DegToRad(rotationDegrees));
    }
    
    public override void _PhysicsProcess(double delta)
    {
        base._PhysicsProcess(delta);

        GlobalPosition += _linearVelocity * (float)delta;
    }
}
