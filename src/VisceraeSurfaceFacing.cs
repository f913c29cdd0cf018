/*
 * Rotates a placed entity once at start so its up axis faces the block it sits on, snapped to the
 * nearest axis.
 */
using UnityEngine;

namespace NewDescents
{
    /// <summary>Turns the entity so its up axis points toward the block it was placed on.</summary>
    internal sealed class VisceraeSurfaceFacing : MonoBehaviour
    {
        private void Start()
        {
            WorldGeneration world = WorldGeneration.world;
            BuildingEntity placed = GetComponent<BuildingEntity>();
            if (world == null || placed == null) return;
            Vector2 toBlock = world.BlockToWorldPos(placed.blockPlacedOn) -
                (Vector2)transform.position;
            // The dominant axis wins, and ties go to x. An offset of (0.3, -0.8) gives a normal of
            // (0, -1).
            Vector2 normal = Mathf.Abs(toBlock.x) >= Mathf.Abs(toBlock.y)
                ? new Vector2(Mathf.Sign(toBlock.x), 0)
                : new Vector2(0, Mathf.Sign(toBlock.y));
            transform.rotation = Quaternion.FromToRotation(Vector2.up, normal);
        }
    }
}
