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
        internal readonly Dictionary<Vector3Int, TileBase> tiles = new Dictionary<Vector3Int, TileBase>();
        readonly Dictionary<Vector3Int, Matrix4x4> matrices = new Dictionary<Vector3Int, Matrix4x4>();
        public Color color { get; set; } = Color.white;
        internal int version;

        public void SetTile(Vector3Int position, TileBase tile)
        {
            version++;
            matrices.Remove(position);
            if (tile == null) { tiles.Remove(position); return; }
            tiles[position] = tile;
            if (tile is Tile t) matrices[position] = t.transform;
        }
        public TileBase GetTile(Vector3Int position) => tiles.TryGetValue(position, out TileBase t) && t != null ? t : null;
        public bool HasTile(Vector3Int position) => GetTile(position) != null;
        public void SetTransformMatrix(Vector3Int position, Matrix4x4 transform) { if (tiles.ContainsKey(position)) matrices[position] = transform; }
        public void ClearAllTiles() { version++; tiles.Clear(); matrices.Clear(); }
    }

    /// <summary>The tilemap's cells whose tile collides, each a unit box in the tilemap object's space.</summary>
    public class TilemapCollider2D : Collider2D
    {
        Tilemap map;
        int boundsVersion = -1;
        bool hasCells;
        Bounds cellBox;

        bool Solid(int x, int y)
        {
            if (map == null) map = GetComponent<Tilemap>();
            // Sprite and Grid collider types both fill the whole cell in this stub, unlike Unity,
            // where Sprite uses the sprite's physics shape.
            return map != null && map.GetTile(new Vector3Int(x, y, 0)) is Tile tile && tile.colliderType != Tile.ColliderType.None;
        }

        // The cells' box in the world, or false when the map holds no tile.
        bool CellBounds(out Bounds box)
        {
            if (map == null) map = GetComponent<Tilemap>();
            box = cellBox;
            if (map == null) return false;
            if (boundsVersion == map.version) return hasCells;
            boundsVersion = map.version;
            hasCells = map.tiles.Count > 0;
            if (!hasCells) return false;
            int minX = int.MaxValue, minY = int.MaxValue, maxX = int.MinValue, maxY = int.MinValue;
            foreach (Vector3Int cell in map.tiles.Keys)
            {
                minX = Mathf.Min(minX, cell.x); minY = Mathf.Min(minY, cell.y);
                maxX = Mathf.Max(maxX, cell.x + 1); maxY = Mathf.Max(maxY, cell.y + 1);
            }
            // Only the tilemap's position counts here; its scale, rotation and the Grid's cell
            // size are ignored, unlike Unity, which places cells by the Grid.
            Vector3 corner = transform.position;
            cellBox.SetMinMax(corner + new Vector3(minX, minY, 0f), corner + new Vector3(maxX, maxY, 0f));
            box = cellBox;
            return true;
        }

        // Walks the cells the ray crosses inside the map's box and stops at the first colliding one.
        internal override bool Hit(Vector2 origin, Vector2 dir, float distance, out float near, out Vector2 normal)
        {
            near = 0f;
            normal = -dir;
            if (!CellBounds(out Bounds box) || !Physics2D.HitBox(box, origin, dir, distance, out float enter, out float exit, out normal)) return false;
            Vector2 local = origin + dir * enter - (Vector2)transform.position;
            int x = Mathf.FloorToInt(local.x + dir.x * 1e-4f), y = Mathf.FloorToInt(local.y + dir.y * 1e-4f);
            int stepX = dir.x > 0f ? 1 : -1, stepY = dir.y > 0f ? 1 : -1;
            float deltaX = Mathf.Abs(dir.x) < 1e-6f ? float.PositiveInfinity : Mathf.Abs(1f / dir.x);
            float deltaY = Mathf.Abs(dir.y) < 1e-6f ? float.PositiveInfinity : Mathf.Abs(1f / dir.y);
            float nextX = enter + (dir.x > 0f ? x + 1 - local.x : local.x - x) * deltaX;
            float nextY = enter + (dir.y > 0f ? y + 1 - local.y : local.y - y) * deltaY;
            for (near = enter; near <= exit; )
            {
                if (Solid(x, y)) return true;
                if (nextX < nextY) { near = nextX; nextX += deltaX; x += stepX; normal = new Vector2(-stepX, 0f); }
                else { near = nextY; nextY += deltaY; y += stepY; normal = new Vector2(0f, -stepY); }
            }
            return false;
        }

        internal override bool Overlaps(Vector2 point, float radius)
        {
            Vector2 local = point - (Vector2)transform.position;
            int reach = Mathf.CeilToInt(radius);
            int cx = Mathf.FloorToInt(local.x), cy = Mathf.FloorToInt(local.y);
            for (int x = cx - reach; x <= cx + reach; x++)
                for (int y = cy - reach; y <= cy + reach; y++)
                {
                    if (!Solid(x, y)) continue;
                    Vector2 closest = new Vector2(Mathf.Clamp(local.x, x, x + 1), Mathf.Clamp(local.y, y, y + 1));
                    if ((closest - local).sqrMagnitude <= radius * radius) return true;
                }
            return false;
        }
    }

    public class TilemapRenderer : Renderer
    {
        public enum Mode { Chunk = 0, Individual = 1, SRPBatch = 2 }
        public Mode mode { get; set; }
    }
}
