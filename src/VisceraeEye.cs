/*
 * Registers the Atropus Eye, a gravity-free dynamic building entity with a latch component that
 * spawns on the Viscerae layer, and finds the player body nearest a point. Outside a server, only
 * the local camera's body counts. On a server, remote player bodies are read by reflection from
 * KrokMP's NetBody list into a set that NearestBody and IsRemotePlayer share. That set is rebuilt
 * at most once a second, and the reflection members are cached once all four are found.
 */
using CUCoreLib.Data;
using CUCoreLib.Networking;
using CUCoreLib.Registries;
using UnityEngine;

namespace NewDescents
{
    internal static class VisceraeEye
    {
        internal static void Register()
        {
            var frames = Viscerae.EyeFrames;
            // Without a first eye frame there is no sprite, so nothing is registered.
            if (frames == null || frames.Length == 0 || frames[0] == null)
            {
                return;
            }

            // AlwaysDrop always gives the eye, while the meat drops go in ItemsDropOnDestroy.
            // Drop's numeric arguments are passed to VisceraeHazards unchanged.
            var eye = new[] { VisceraeHazards.Drop("vitreouseye", 1f, 0.6f, 1f) };
            var meat = new[] { VisceraeHazards.Drop("bloodtendril", 0.7f, 0.5f, 1f), VisceraeHazards.Drop("bloodsac", 0.35f, 0.6f, 1f) };

            // Populate uses the same id, so the two must stay in step.
            const string id = "atropuseye";

            var def = new CustomBuildingEntityDefinition
            {
                Name = "Atropus Eye",
                Description =
                    "A swollen eye on a stalk of nerves. <i>Close up, you are the only thing worth looking at, and it would like a closer look.</i>",
                Sprite = frames[0],
                Health = 120f,
                SortingOrder = 40,
                Scale = Vector3.one * 1.15f,
                Animal = true,
                IgnoreBodyOptimize = true,
                AddRigidbody2D = true,
                RigidbodyBodyType = RigidbodyType2D.Dynamic,
                RigidbodyGravityScale = 0f,
                DamagePlayerOnImpact = false,
                RequireGround = false,
                ColliderIsTrigger = false,
                ColliderSize = new Vector2(1.7f, 1.7f),
                ColliderOffset = Vector2.zero,
                Placement = BuildingPlacementType.Ground,
                GenerationStyle = BuildingGenerationStyle.Individual,
                RandomFlip = false,
                SpawnLayers = BuildingEntityRegistry.LayerToMask(Viscerae.LayerNumber),
                SpawnMinPerChunk = 0.11f,
                SpawnMaxPerChunk = 0.14f,
                ItemsDropOnDestroy = meat,
                AlwaysDrop = eye,
                Components = new[] { typeof(VisceraeEyeLatch) },
            };

            BuildingEntityRegistry.Register(id, def);
        }

        internal static void Populate(WorldGeneration world)
        {
            // Uses the id passed to BuildingEntityRegistry in Register.
            VisceraeMonsters.Spawn(world, "atropuseye", 0.28f, 0.45f);
        }

        // --- nearest player body (solo is PlayerCamera; KrokMP server also treats remote bodies) ----

        private static float remoteBodyRefreshTime;
        /// <summary>
        /// Reflection handles into KrokMP's NetBody. A null in any of them makes TryResolveNetBody
        /// retry the lookup.
        /// </summary>
        private static System.Reflection.FieldInfo netBodyInstances;
        private static System.Reflection.PropertyInfo netBodyBody;
        private static System.Reflection.PropertyInfo netBodyIsPlayer;
        private static System.Reflection.PropertyInfo netBodyIsLocal;
        /// <summary>
        /// Holds the remote, non-local player bodies found at the last refresh, cleared and rebuilt
        /// in full each time.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<Body> RemotePlayerBodies = new System.Collections.Generic.HashSet<Body>();

        internal static Body NearestBody(Vector2 position)
        {
            var local = PlayerCamera.main != null ? PlayerCamera.main.body : null;
            // A client or solo game considers only the local body, which is null when there is no
            // camera.
            if (!MultiplayerApi.IsServer)
            {
                return local;
            }

            // The remote set is rebuilt once at least a second has passed since the last refresh.
            if (Time.time - remoteBodyRefreshTime >= 1f)
            {
                RefreshRemotePlayers();
            }

            Body best = null;
            // Squared distances skip the square root but compare the same way: a local body 3
            // units away (9) loses to a remote one 2 units away (4).
            var bestSqr = float.MaxValue;
            if (local != null)
            {
                bestSqr = ((Vector2)local.transform.position - position).sqrMagnitude;
                best = local;
            }

            foreach (var body in RemotePlayerBodies)
            {
                // Destroyed or inactive bodies stay in the set until the next refresh, so they are
                // skipped here.
                if (body == null || !body.gameObject.activeSelf)
                {
                    continue;
                }

                var sqr = ((Vector2)body.transform.position - position).sqrMagnitude;
                if (sqr < bestSqr)
                {
                    bestSqr = sqr;
                    best = body;
                }
            }

            // Null only when there is no local body and no active remote one.
            return best;
        }

        internal static bool IsRemotePlayer(Body body)
        {
            if (!MultiplayerApi.IsServer)
            {
                return false;
            }

            if (Time.time - remoteBodyRefreshTime >= 1f)
            {
                RefreshRemotePlayers();
            }

            // The local player's body is never added to the set, so this returns false for it.
            return RemotePlayerBodies.Contains(body);
        }

        private static void RefreshRemotePlayers()
        {
            // The timestamp is set before anything can fail. A failed lookup is therefore not
            // retried for another second, and the set stays empty until then.
            remoteBodyRefreshTime = Time.time;
            RemotePlayerBodies.Clear();
            if (!TryResolveNetBody())
            {
                return;
            }

            // all_instances is read with a null target, and a value that is not an IList leaves
            // the set empty.
            if (!(netBodyInstances.GetValue(null) is System.Collections.IList instances))
            {
                return;
            }

            foreach (var instance in instances)
            {
                // Only instances flagged as players and not local are kept. A flag that cannot be
                // read counts as false.
                if (instance == null || !ReadFlag(netBodyIsPlayer, instance) || ReadFlag(netBodyIsLocal, instance))
                {
                    continue;
                }

                if (netBodyBody.GetValue(instance) is Body body)
                {
                    RemotePlayerBodies.Add(body);
                }
            }
        }

        private static bool ReadFlag(System.Reflection.PropertyInfo property, object target)
        {
            try
            {
                // Any value other than a boolean true, including null, gives false.
                return property.GetValue(target) is bool value && value;
            }
            catch (System.Exception)
            {
                // An exception from the getter counts as an unset flag, so the refresh continues.
                return false;
            }
        }

        private static bool TryResolveNetBody()
        {
            // Lookup is repeated on each rebuild until all four members are found.
            if (netBodyInstances != null && netBodyBody != null && netBodyIsPlayer != null && netBodyIsLocal != null)
            {
                return true;
            }

            var type = MultiplayerApi.ResolveKrokMpType("NetBody");
            if (type == null)
            {
                return false;
            }

            // The as casts turn a member of the wrong kind into null. The result is true only if
            // all_instances is a field and the other three are properties.
            netBodyInstances = MultiplayerApi.FindKrokMpMember(type, "all_instances") as System.Reflection.FieldInfo;
            netBodyBody = MultiplayerApi.FindKrokMpMember(type, "body") as System.Reflection.PropertyInfo;
            netBodyIsPlayer = MultiplayerApi.FindKrokMpMember(type, "is_player") as System.Reflection.PropertyInfo;
            netBodyIsLocal = MultiplayerApi.FindKrokMpMember(type, "is_local") as System.Reflection.PropertyInfo;
            return netBodyInstances != null && netBodyBody != null && netBodyIsPlayer != null && netBodyIsLocal != null;
        }
    }
}
