// Stand-in for Unity's Grid and UnityEngine.Tilemaps: a tilemap keeps its tiles, matrices and colours by cell.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Grid : Behaviour
    {
        public Vector3 cellSize { get; set; } = Vector3.one;
    }
}

namespace UnityEngine.Tilemaps
{
    public abstract class TileBase : ScriptableObject { }

    [System.Flags] public enum TileFlags { None = 0, LockColor = 1, LockTransform = 2, LockAll = 3 }

    public class Tile : TileBase
    {
        public enum ColliderType { None, Sprite, Grid }
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public Matrix4x4 transform { get; set; } = Matrix4x4.identity;
        public TileFlags flags { get; set; } = TileFlags.LockColor;
        public ColliderType colliderType { get; set; } = ColliderType.Sprite;
    }

    public class Tilemap : Behaviour
    {
        internal readonly Dictionary<Vector3Int, TileBase> tiles = new Dictionary<Vector3Int, TileBase>();
        readonly Dictionary<Vector3Int, Matrix4x4> matrices = new Dictionary<Vector3Int, Matrix4x4>();
        readonly Dictionary<Vector3Int, Color> colors = new Dictionary<Vector3Int, Color>();
        public Color color { get; set; } = Color.white;

        public void SetTile(Vector3Int position, TileBase tile)
        {
            matrices.Remove(position); colors.Remove(position);
            if (tile == null) { tiles.Remove(position); return; }
            tiles[position] = tile;
            if (tile is Tile t) { matrices[position] = t.transform; colors[position] = t.color; }
        }
        public void SetTiles(Vector3Int[] positions, TileBase[] tileArray) { for (int i = 0; i < positions.Length; i++) SetTile(positions[i], tileArray[i]); }
        public TileBase GetTile(Vector3Int position) => tiles.TryGetValue(position, out TileBase t) && t != null ? t : null;
        public T GetTile<T>(Vector3Int position) where T : TileBase => GetTile(position) as T;
        public bool HasTile(Vector3Int position) => GetTile(position) != null;
        public void SetTransformMatrix(Vector3Int position, Matrix4x4 transform) { if (Free(position, TileFlags.LockTransform)) matrices[position] = transform; }
        public Matrix4x4 GetTransformMatrix(Vector3Int position) => matrices.TryGetValue(position, out Matrix4x4 m) ? m : Matrix4x4.identity;
        public void SetColor(Vector3Int position, Color color) { if (Free(position, TileFlags.LockColor)) colors[position] = color; }
        public Color GetColor(Vector3Int position) => colors.TryGetValue(position, out Color c) ? c : Color.white;
        bool Free(Vector3Int position, TileFlags lockFlag) => tiles.TryGetValue(position, out TileBase t) && !(t is Tile tile && (tile.flags & lockFlag) != 0);
        public void ClearAllTiles() { tiles.Clear(); matrices.Clear(); colors.Clear(); }
        public void RefreshTile(Vector3Int position) { }
        public void RefreshAllTiles() { }
    }

    public class TilemapRenderer : Renderer
    {
        public enum Mode { Chunk = 0, Individual = 1, SRPBatch = 2 }
        public Mode mode { get; set; }
    }
}
