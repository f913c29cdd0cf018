/*
 * Nothing moves until Configure is given the cloud list and the world's half-width.
 */
using System.Collections.Generic;
using UnityEngine;

namespace NewDescents
{
    // Drifts its cloud transforms sideways and wraps them around the world's horizontal edges.
    internal sealed class ToxicAmbience : MonoBehaviour
    {
        private List<Transform> clouds;
        private float halfWidth;

        internal void Configure(List<Transform> cloudTransforms, uint worldHalfWidth)
        {
            clouds = cloudTransforms;
            halfWidth = worldHalfWidth;
        }

        private void Update()
        {
            if (clouds == null) return;
            foreach (Transform cloud in clouds)
            {
                if (cloud == null) continue;
                // Speed is 0.15 plus 0.03 times the remainder of the instance ID modulo 5, which
                // gives five speeds from 0.15 to 0.27 units per second.
                cloud.Translate(Vector3.right * (0.15f + (Mathf.Abs(cloud.GetInstanceID() % 5) * 0.03f)) * Time.deltaTime);
                // Clouds wrap 24 units past each edge. With a half-width of 100, a cloud beyond x
                // = 124 reappears at -124.
                if (cloud.position.x > halfWidth + 24f)
                    cloud.position = new Vector3(-halfWidth - 24f, cloud.position.y, cloud.position.z);
                else if (cloud.position.x < -halfWidth - 24f)
                    cloud.position = new Vector3(halfWidth + 24f, cloud.position.y, cloud.position.z);
            }
        }
    }
}
