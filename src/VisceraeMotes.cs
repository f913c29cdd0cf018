/*
 * Keeps a field of faint drifting sprites around the camera. Configure must run first: it spawns
 * one child sprite per mote near the camera, each with a random alpha, scale, upward-leaning
 * velocity and sway phase. Update moves each mote by its velocity plus a horizontal sine sway. A
 * mote that leaves the square world bounds or strays more than 90 units from the camera is moved
 * to a new spot near the camera.
 */
using UnityEngine;

namespace NewDescents
{
    internal sealed class VisceraeMotes : MonoBehaviour
    {
        /// <summary>
        /// Empty until Configure runs, so Update loops zero times before then; velocities and
        /// phases stay null until Configure.
        /// </summary>
        private Transform[] motes = new Transform[0];
        private Vector2[] velocities;
        private float[] phases;
        private Camera targetCamera;
        private Sprite sprite;
        private float spawnMinX, spawnMaxX, spawnMinY, spawnMaxY;

        internal void Configure(Sprite moteSprite, WorldGeneration world, int count)
        {
            motes = new Transform[count];
            velocities = new Vector2[count];
            phases = new float[count];
            sprite = moteSprite;
            targetCamera = PlayerCamera.main != null ? PlayerCamera.main.GetComponent<Camera>() : Camera.main;

            // Half the smaller world side, scaled by 1.6: a 300 by 200 world gives 160, so the
            // bounds run from -160 to 160 on both axes. Without a world they run from -200 to 200.
            float worldHalfExtent = world != null ? Mathf.Min(world.width, world.height) * 0.5f * 1.6f : 200f;
            spawnMinX = -worldHalfExtent;
            spawnMaxX = worldHalfExtent;
            spawnMinY = -worldHalfExtent;
            spawnMaxY = worldHalfExtent;

            for (int index = 0; index < motes.Length; index++)
            {
                GameObject mote = new GameObject("Mote " + index);
                mote.transform.SetParent(transform, false);

                SpriteRenderer renderer = mote.AddComponent<SpriteRenderer>();
                renderer.sprite = sprite;
                renderer.sortingOrder = -8450;
                renderer.color = new Color(0.8f, 1f, 0.94f, Random.Range(0.08f, 0.22f));

                mote.transform.position = RandomPosition();
                mote.transform.localScale = Vector3.one * Random.Range(0.2f, 0.5f);

                motes[index] = mote.transform;
                velocities[index] = new Vector2(Random.Range(-0.25f, 0.25f), Random.Range(0.05f, 0.35f));
                phases[index] = Random.Range(0f, 6.28f);
            }
        }

        private void Update()
        {
            if (targetCamera == null) return;
            float delta = Time.deltaTime;

            for (int index = 0; index < motes.Length; index++)
            {
                Transform mote = motes[index];
                if (mote == null) continue;

                Vector2 position = (Vector2)mote.position + velocities[index] * delta;
                // Sway adds at most 0.4 units per second sideways, offset per mote by its phase.
                position += new Vector2(Mathf.Sin(Time.time * 0.4f + phases[index]) * 0.4f, 0f) * delta;

                if (position.x < spawnMinX || position.x > spawnMaxX ||
                    position.y < spawnMinY || position.y > spawnMaxY ||
                    Vector2.Distance(position, targetCamera.transform.position) > 90f)
                    position = RandomPosition();

                mote.position = position;
            }
        }

        private Vector2 RandomPosition()
        {
            Vector2 cameraPosition = targetCamera.transform.position;
            return new Vector2(
                cameraPosition.x + Random.Range(-45f, 45f),
                cameraPosition.y + Random.Range(-28f, 28f)
            );
        }
    }
}
