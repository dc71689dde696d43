/*
 * Tile map that answers gameplay queries about its cells. It reports whether a cell is half of a
 * paired ladder, where that ladder's top middle sits in global space, and whether a foreground
 * cell can be dropped through or crumbles when hung from. _Ready resolves layer and custom-data
 * indices by name once, and the public queries throw NodeNotReadyException while those cached
 * indices are unset. Global-position overloads convert through ToLocal and LocalToMap and then
 * call the tile-coordinate versions. Crumbling removes the cell through this class's own
 * EraseCell, which raises CellErased with the cell's coordinates.
 */
using Godot;
using IxveRo.Exceptions;
using System;

namespace IxveRo.Assets.TileMaps
{
    public partial class JamTileMap : TileMap
    {
        /// <summary>
        /// Name of the tilemap layer that contains ladders.
        /// </summary>
        [Export] private string _ladderLayerName = "Ladders";
        /// <summary>
        /// Name of the custom tile data that indicates whether a tile is a ladder.
        /// </summary>
        [Export] private string _ladderDataLayerName = "ladder";
        /// <summary>
        /// Name of the tilemap layer that contains the foreground, including platforms.
        /// </summary>
        [Export] private string _foregroundLayerName = "Foreground";
        /// <summary>
        /// Name of the custom tile data that indicates whether a tile is climb-upable and drop-through-able
        /// </summary>
        [Export] private string _dropthroughDataLayerName = "dropthrough";
        /// <summary>
        /// Name of the custom tile data that indicates whether a tile is usable when hung from below, and crumbles immediately.
        /// </summary>
        [Export] private string _crumbleOnHangDataLayerName = "crumbleonhang";


        /// <summary>
        /// These stay null until _Ready fills them, and the queries test HasValue on them to detect
        /// use before _Ready.
        /// </summary>
        private int? _ladderLayerIndex;
        private int? _ladderDataLayerIndex;
        private int? _foregroundLayerIndex;
        private int? _dropthroughDataLayerIndex;
        private int? _crumbleOnHangDataLayerIndex;

        /// <summary>
        /// Values of the ladder custom data: 1 marks a left half and 2 a right half. A valid ladder
        /// needs one of each side by side; any other value is not a ladder half.
        /// </summary>
        private const int _ladderLeft = 1;
        private const int _ladderRight = 2;

        public override void _Ready()
        {
            base._Ready();

            // Set ladder layer index
            for (int i = 0; i < GetLayersCount(); i++)
            {
                string layerName = GetLayerName(i);
                // If two layers share a name, the later index wins because each match overwrites
                // the field.
                if (layerName == _ladderLayerName)
                {
                    _ladderLayerIndex = i;
                }
                else if (layerName == _foregroundLayerName)
                {
                    _foregroundLayerIndex = i;
                }
            }

            // If no ladder layer found, throw exception
            if (_ladderLayerIndex == null)
            {
                // Failing here stops a misnamed layer at scene load; otherwise the queries would
                // later throw NodeNotReadyException.
                throw new NodeStructureException("No ladder layer named '" + _ladderLayerName + "' found.");
            }
            if (_foregroundLayerIndex == null)
            {
                throw new NodeStructureException("No foreground layer named '" + _foregroundLayerName + "' found.");
            }

            // Set ladder layer data index
            _ladderDataLayerIndex = TileSet.GetCustomDataLayerByName(_ladderDataLayerName);
            // GetCustomDataLayerByName reports a missing name as -1, not null, so the checks below
            // compare against -1; HasValue alone would accept it.
            _dropthroughDataLayerIndex = TileSet.GetCustomDataLayerByName(_dropthroughDataLayerName);
            _crumbleOnHangDataLayerIndex = TileSet.GetCustomDataLayerByName(_crumbleOnHangDataLayerName);

            // If no ladder layer data found, throw exception
            if (_ladderDataLayerIndex == -1)
            {
                throw new NodeStructureException("No ladder custom data layer named '" + _ladderDataLayerName + "' found.");
            }
            if (_dropthroughDataLayerIndex == -1)
            {
                throw new NodeStructureException("No dropthrough custom data layer named '" + _dropthroughDataLayerName + "' found.");
            }
            if (_crumbleOnHangDataLayerIndex == -1)
            {
                throw new NodeStructureException("No crumble on hang custom data layer named '" + _crumbleOnHangDataLayerName + "' found.");
            }
        }

        /// <summary>
        /// A cell is a valid ladder only if it holds a ladder half and the cell on its open side
        /// holds the opposite half. For example, a left half at (4,7) needs a right half at (5,7).
        /// An empty cell, or any other value, gives false.
        /// </summary>
        public bool IsValidLadder(Vector2I tileCoordinates)
        {
            int? tileType = TileLadderData(tileCoordinates);

            if (tileType.HasValue)
            {
                // Non-ladder values map to Zero, which skips the neighbour lookup and falls
                // through to false.
                var neighbourDir = tileType switch
                {
                    _ladderLeft => Vector2I.Right,
                    _ladderRight => Vector2I.Left,
                    _ => Vector2I.Zero
                };

                if (neighbourDir != Vector2I.Zero)
                {
                    int? neighbourType = TileLadderData(tileCoordinates + neighbourDir);
                    if (neighbourType.HasValue)
                    {
                        // Two identical halves side by side, such as two left halves, fail this
                        // pairing test.
                        return tileType switch
                        {
                            _ladderLeft => neighbourType == _ladderRight,
                            _ladderRight => neighbourType == _ladderLeft,
                            _ => false
                        };
                    }
                }
            }

            // If the tile is not a ladder, or has no ladder neighbour, return false
            return false;
        }

        public bool IsValidLadder(Vector2 globalPosition)
        {
            return IsValidLadder(LocalToMap(ToLocal(globalPosition)));
        }

        /// <summary>
        /// Returns the ladder custom value of a cell, or null when the ladder layer has no tile
        /// there.
        /// </summary>
        private int? TileLadderData(Vector2I tileCoordinates)
        {
            if (_ladderLayerIndex.HasValue && _ladderDataLayerIndex.HasValue)
            {
                TileData tileData = GetCellTileData(_ladderLayerIndex.Value, tileCoordinates);
                if (tileData is not null)
                {
                    return (int)tileData.GetCustomDataByLayerId(_ladderDataLayerIndex.Value);
                }

                return null;
            }

            throw new NodeNotReadyException();
        }

        /// <summary>
        /// MapToLocal gives the cell centre. X moves half a tile towards the partner half, landing
        /// on the shared edge, and Y moves up half a tile to the top edge. For example, with 16×16
        /// tiles, a left half centred at (72,120) gives (80,112). TileSize is a Vector2I, so the
        /// halving is integer division: a 15-wide tile shifts by 7. The offsets are added after
        /// ToGlobal, in unscaled tile units.
        /// </summary>
        public Vector2 GetLadderGlobalTopMiddle(Vector2I ladderTileCoordinates)
        {
            Vector2 position = ToGlobal(MapToLocal(ladderTileCoordinates));
            // An empty cell yields null, which falls to the default arm and throws like any
            // non-ladder value.
            float x = TileLadderData(ladderTileCoordinates) switch
            {
                _ladderLeft => position.X + TileSet.TileSize.X / 2,
                _ladderRight => position.X - TileSet.TileSize.X / 2,
                _ => throw new ArgumentException($"Tile coordinates {ladderTileCoordinates} are not a ladder tile.", nameof(ladderTileCoordinates))
            };

            return new Vector2(x, position.Y - TileSet.TileSize.Y / 2);
        }

        public Vector2 GetLadderGlobalTopMiddle(Vector2 ladderGlobalPosition)
        {
            try
            {
                return GetLadderGlobalTopMiddle(LocalToMap(ToLocal(ladderGlobalPosition)));
            }
            catch (ArgumentException e)
            {
                // Rethrows with the global position in the message and parameter name, keeping the
                // tile-coordinate error as the inner exception.
                throw new ArgumentException($"Tile position {ladderGlobalPosition} is not on a ladder tile.", nameof(ladderGlobalPosition), e);
            }
        }

        /// <summary>
        /// Only the foreground layer is consulted, and an empty cell counts as not dropthrough.
        /// </summary>
        public bool IsDropthrough(Vector2I tileCoordinates)
        {
            if (_foregroundLayerIndex.HasValue && _dropthroughDataLayerIndex.HasValue)
            {
                bool? isDropthrough = GetBoolTileData(tileCoordinates, _foregroundLayerIndex.Value, _dropthroughDataLayerIndex.Value);
                return isDropthrough.HasValue && isDropthrough.Value;
            }

            throw new NodeNotReadyException();
        }

        public bool IsDropthrough(Vector2 platformGlobalPosition)
        {
            return IsDropthrough(LocalToMap(ToLocal(platformGlobalPosition)));
        }

        /// <summary>
        /// An empty foreground cell gives false.
        /// </summary>
        public bool IsCrumbleOnHang(Vector2I tileCoordinates)
        {
            if (_foregroundLayerIndex.HasValue && _crumbleOnHangDataLayerIndex.HasValue)
            {
                bool? isCrumbleOnHang = GetBoolTileData(tileCoordinates, _foregroundLayerIndex.Value, _crumbleOnHangDataLayerIndex.Value);
                return isCrumbleOnHang.HasValue && isCrumbleOnHang.Value;
            }

            throw new NodeNotReadyException();
        }

        /// <summary>
        /// Erases the foreground cell only when its crumble-on-hang flag is set. Non-crumbling and
        /// empty cells are left unchanged.
        /// </summary>
        public void BeLedgeHung(Vector2I tileCoordinates)
        {
            if (_foregroundLayerIndex.HasValue)
            {
                if (IsCrumbleOnHang(tileCoordinates))
                {
                    // Goes through this class's EraseCell so CellErased is emitted.
                    EraseCell(_foregroundLayerIndex.Value, tileCoordinates);
                }
            }
            else throw new NodeNotReadyException();
        }

        /// <inheritdoc />
        public new void EraseCell(int layer, Vector2I coords)
        {
            // The cell is erased before the signal, so listeners that query the map already see it
            // gone.
            base.EraseCell(layer, coords);
            EmitSignal(SignalName.CellErased, coords);
        }


        /// <summary>
        /// Because EraseCell hides the base method with new rather than overriding it, an erase
        /// called through a TileMap-typed reference reaches the base method and emits nothing.
        /// </summary>
        [Signal]
        public delegate void CellErasedEventHandler(Vector2I cellCoordinates);

        /// <summary>
        /// Returns null when the layer has no tile at the cell, which callers treat as false. The
        /// cast assumes the data layer holds booleans.
        /// </summary>
        private bool? GetBoolTileData(Vector2I tileCoordinates, int layerIndex, int dataLayerIndex)
        {
            TileData tileData = GetCellTileData(layerIndex, tileCoordinates);
            if (tileData is not null)
            {
                return (bool)tileData.GetCustomDataByLayerId(dataLayerIndex);
            }
            return null;
        }
    }
}
