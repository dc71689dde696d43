/*
 * Clamps the player camera to the area the tile map actually uses, turning the used cell rectangle
 * into pixel limits once, in _Ready.
 */
using Godot;
using IxveRo.Exceptions;

namespace IxveRo.Scenes;

/// <summary>
/// Responsible for setting camera limits and doing other viewport-wide actions.
/// </summary>
public partial class ViewportControl : Node
{
    private TileMap _tileMap;
    private Camera2D _playerCamera;


    public override void _Ready()
    {
        base._Ready();

        _tileMap = GetNode<TileMap>("TileMap");
        if (_tileMap is null) throw new NodeChildNotFoundException("TileMap");

        _playerCamera = GetNode<Camera2D>("AbstractPlayer/PlayerCamera");
        if (_playerCamera is null) throw new NodeChildNotFoundException("AbstractPlayer/PlayerCamera");

        // GetUsedRect works in cells, so each edge is multiplied by the tile size: with 16-pixel
        // tiles, a rect from cell 2 with End 12 gives limits of 32 and 192.
        var rect = _tileMap.GetUsedRect();
        var tileSize = _tileMap.TileSet.TileSize;
        _playerCamera.LimitLeft = rect.Position.X * tileSize.X;
        _playerCamera.LimitRight = rect.End.X * tileSize.X;
        _playerCamera.LimitTop = rect.Position.Y * tileSize.Y;
        _playerCamera.LimitBottom = rect.End.Y * tileSize.Y;
    }
}
