// Stand-in for the Godot 4 engine API, written for this project; not Godot's code.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot;

public class TileSet : Resource
{
    public Vector2I TileSize { get; set; } = new(16, 16);
    private readonly List<(string Name, Variant.Type Type)> _customDataLayers = new();
    private readonly List<uint> _physicsLayers = new();
    private readonly Dictionary<int, TileSetAtlasSource> _sources = new();

    /// <summary>
    /// toPosition is ignored and the layer is always appended, unlike Godot, which inserts at the
    /// given index unless it is -1; the physics and map layers below do the same.
    /// </summary>
    public void AddCustomDataLayer(int toPosition = -1) => _customDataLayers.Add(("", Variant.Type.Nil));
    public void SetCustomDataLayerName(int layerIndex, string layerName) =>
        _customDataLayers[layerIndex] = (layerName, _customDataLayers[layerIndex].Type);
    public void SetCustomDataLayerType(int layerIndex, Variant.Type layerType) =>
        _customDataLayers[layerIndex] = (_customDataLayers[layerIndex].Name, layerType);
    public int GetCustomDataLayerByName(string layerName) => _customDataLayers.FindIndex(l => l.Name == layerName);

    /// <summary>
    /// Only bool and int layers get a typed default, and any other type gives a Nil value, where
    /// Godot gives that type's own default, such as 0.0 or an empty string.
    /// </summary>
    internal Variant CustomDataDefault(int layerId) => _customDataLayers[layerId].Type switch
    {
        Variant.Type.Bool => false,
        Variant.Type.Int => 0,
        _ => default,
    };

    public void AddPhysicsLayer(int toPosition = -1) => _physicsLayers.Add(1);
    public int GetPhysicsLayersCount() => _physicsLayers.Count;
    public void SetPhysicsLayerCollisionLayer(int layerIndex, uint layer) => _physicsLayers[layerIndex] = layer;
    public uint GetPhysicsLayerCollisionLayer(int layerIndex) => _physicsLayers[layerIndex];

    public int AddSource(TileSetAtlasSource source, int atlasSourceIdOverride = -1)
    {
        int id = atlasSourceIdOverride >= 0 ? atlasSourceIdOverride : _sources.Count;
        _sources[id] = source;
        source.TileSet = this;
        return id;
    }

    internal TileSetAtlasSource? GetSource(int id) => _sources.GetValueOrDefault(id);
}

public class TileSetAtlasSource : Resource
{
    internal TileSet? TileSet;
    private readonly Dictionary<Vector2I, TileData> _tiles = new();

    public void CreateTile(Vector2I atlasCoords, Vector2I? size = null) => _tiles[atlasCoords] = new TileData { Source = this };
    public TileData? GetTileData(Vector2I atlasCoords, int alternativeTile) => _tiles.GetValueOrDefault(atlasCoords);
}

/// <summary>A tile's custom data and its collision polygons, per physics layer.</summary>
public class TileData : GodotObject
{
    internal TileSetAtlasSource? Source;
    private readonly Dictionary<int, Variant> _customData = new();
    private readonly Dictionary<int, List<bool>> _polygonsOneWay = new();

    public void SetCustomData(string layerName, Variant value) => _customData[LayerId(layerName)] = value;
    public Variant GetCustomData(string layerName) => GetCustomDataByLayerId(LayerId(layerName));

    public Variant GetCustomDataByLayerId(int layerId) =>
        _customData.TryGetValue(layerId, out var v) ? v : Source!.TileSet!.CustomDataDefault(layerId);

    private int LayerId(string layerName) => Source!.TileSet!.GetCustomDataLayerByName(layerName) is var id and >= 0
        ? id
        : throw new ArgumentException($"No custom data layer '{layerName}'.");

    public void AddCollisionPolygon(int layerId)
    {
        if (!_polygonsOneWay.TryGetValue(layerId, out var list)) _polygonsOneWay[layerId] = list = new();
        list.Add(false);
    }

    public void SetCollisionPolygonOneWay(int layerId, int polygonIndex, bool oneWay) => _polygonsOneWay[layerId][polygonIndex] = oneWay;
    public int GetCollisionPolygonsCount(int layerId) => _polygonsOneWay.GetValueOrDefault(layerId)?.Count ?? 0;
    public bool IsCollisionPolygonOneWay(int layerId, int polygonIndex) => _polygonsOneWay[layerId][polygonIndex];
}

public class TileMap : Node2D
{
    public new class SignalName : Node2D.SignalName { }
    public new class PropertyName : Node2D.PropertyName { }
    public new class MethodName : Node2D.MethodName { }

    public TileSet? TileSet { get; set; }
    private readonly List<(string Name, Dictionary<Vector2I, (int Source, Vector2I Atlas)> Cells)> _layers = new() { ("", new()) };

    public int GetLayersCount() => _layers.Count;
    public void AddLayer(int toPosition) => _layers.Add(("", new()));
    public void SetLayerName(int layer, string name) => _layers[layer] = (name, _layers[layer].Cells);
    public string GetLayerName(int layer) => _layers[layer].Name;

    public void SetCell(int layer, Vector2I coords, int sourceId = -1, Vector2I? atlasCoords = null, int alternativeTile = 0)
    {
        if (sourceId < 0) EraseCell(layer, coords);
        else _layers[layer].Cells[coords] = (sourceId, atlasCoords ?? Vector2I.Zero);
    }

    public void EraseCell(int layer, Vector2I coords) => _layers[layer].Cells.Remove(coords);

    public TileData? GetCellTileData(int layer, Vector2I coords, bool useProxies = false) =>
        _layers[layer].Cells.TryGetValue(coords, out var cell)
            ? TileSet?.GetSource(cell.Source)?.GetTileData(cell.Atlas, 0)
            : null;

    public Godot.Collections.Array<Vector2I> GetUsedCells(int layer) => new(_layers[layer].Cells.Keys);

    public Rect2I GetUsedRect()
    {
        var cells = _layers.SelectMany(l => l.Cells.Keys).ToList();
        if (cells.Count == 0) return new Rect2I();
        var min = new Vector2I(cells.Min(c => c.X), cells.Min(c => c.Y));
        var max = new Vector2I(cells.Max(c => c.X), cells.Max(c => c.Y));
        return new Rect2I(min, max - min + new Vector2I(1, 1));
    }

    public Vector2I LocalToMap(Vector2 localPosition) => new(
        (int)MathF.Floor(localPosition.X / TileSet!.TileSize.X), (int)MathF.Floor(localPosition.Y / TileSet.TileSize.Y));

    public Vector2 MapToLocal(Vector2I mapPosition) =>
        (Vector2)(mapPosition * TileSet!.TileSize) + (Vector2)TileSet.TileSize / 2;
}
