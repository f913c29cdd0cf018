// Stand-in for Unity's Grid and UnityEngine.Tilemaps: a tilemap keeps its tiles and their matrices by cell.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Grid : Behaviour { }
}

namespace UnityEngine.Tilemaps
{
    public abstract class TileBase : ScriptableObject { }

    public class Tile : TileBase
    {
        public enum ColliderType { None, Sprite, Grid }
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public Matrix4x4 transform { get; set; } = Matrix4x4.identity;
        public ColliderType colliderType { get; set; } = ColliderType.Sprite;
    }

    public class Tilemap : Behaviour
    {
        readonly Dictionary<Vector3Int, TileBase> tiles = new Dictionary<Vector3Int, TileBase>();
        readonly Dictionary<Vector3Int, Matrix4x4> matrices = new Dictionary<Vector3Int, Matrix4x4>();
        public Color color { get; set; } = Color.white;

        public void SetTile(Vector3Int position, TileBase tile)
        {
            matrices.Remove(position);
            if (tile == null) { tiles.Remove(position); return; }
            tiles[position] = tile;
            if (tile is Tile t) matrices[position] = t.transform;
        }
        public TileBase GetTile(Vector3Int position) => tiles.TryGetValue(position, out TileBase t) && t != null ? t : null;
        public bool HasTile(Vector3Int position) => GetTile(position) != null;
        public void SetTransformMatrix(Vector3Int position, Matrix4x4 transform) { if (tiles.ContainsKey(position)) matrices[position] = transform; }
        public Matrix4x4 GetTransformMatrix(Vector3Int position) => matrices.TryGetValue(position, out Matrix4x4 m) ? m : Matrix4x4.identity;
        public void ClearAllTiles() { tiles.Clear(); matrices.Clear(); }
    }

    public class TilemapRenderer : Renderer
    {
        public enum Mode { Chunk = 0, Individual = 1, SRPBatch = 2 }
        public Mode mode { get; set; }
    }
}
