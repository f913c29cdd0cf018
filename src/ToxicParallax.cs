using UnityEngine;

namespace NewDescents
{
    /// <summary>
    /// One background plane behind a layer: it keeps the camera's view covered and slides across it as the camera crosses
    /// the world - the farther the plane, the less it slides.
    /// </summary>
    internal sealed class ToxicParallax : MonoBehaviour
    {
        /// <summary>Planes sit behind the clouds (-8880); the farthest is drawn first</summary>
        private const int FarthestOrder = -9000;

        /// <summary>How far past the view the farthest and the nearest planes reach, as a share of the view</summary>
        private const float FarthestMargin = 0.1f;
        private const float NearestMargin = 0.6f;

        /// <summary>Half the world's size when there is no world to measure</summary>
        private const float FallbackHalfSize = 500f;

        private Camera target;
        private SpriteRenderer plane;
        private float nearness;

        internal void Configure(Camera camera, Sprite sprite, int index, int count, Color tint)
        {
            target = camera;
            // index 0 is the farthest plane, count - 1 the nearest
            nearness = count > 1 ? Mathf.Clamp01((float)index / (count - 1)) : 1f;
            plane = GetComponent<SpriteRenderer>();
            if (plane == null)
                plane = gameObject.AddComponent<SpriteRenderer>();

            plane.sprite = sprite;
            plane.color = tint;
            plane.sortingOrder = FarthestOrder + index;
            LateUpdate();
        }

        private void LateUpdate()
        {
            if (target == null || plane == null || plane.sprite == null)
                return;

            Vector3 eye = target.transform.position;
            float viewHeight = target.orthographicSize * 2f;
            float viewWidth = viewHeight * target.aspect;
            Vector2 size = plane.sprite.bounds.size;
            if (size.x <= 0f || size.y <= 0f)
                return;

            // scaled to cover the view with the plane's margin to spare
            float margin = Mathf.Lerp(FarthestMargin, NearestMargin, nearness);
            float scale = Mathf.Max(viewWidth * (1f + margin) / size.x, viewHeight * (1f + margin) / size.y);
            transform.localScale = new Vector3(scale, scale, 1f);

            // The camera's place in the world, from -1 at one edge to 1 at the other, moves the plane across its spare
            // width, so the view never runs off it.
            WorldGeneration world = WorldGeneration.world;
            float halfWidth = world != null && world.halfWidth > 0 ? world.halfWidth : FallbackHalfSize;
            float halfHeight = world != null && world.halfHeight > 0 ? world.halfHeight : FallbackHalfSize;
            float across = Mathf.Clamp(eye.x / halfWidth, -1f, 1f);
            float up = Mathf.Clamp(eye.y / halfHeight, -1f, 1f);
            transform.position = new Vector3(
                eye.x - across * (size.x * scale - viewWidth) * 0.5f,
                eye.y - up * (size.y * scale - viewHeight) * 0.5f,
                transform.position.z);
        }
    }
}
