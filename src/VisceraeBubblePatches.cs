/*
 * Harmony prefixes cancel hazard damage for bodies that VisceraeBubbleShield reports as shielded.
 * The glass, coil, spike and spider prefixes return false to skip the game's method. The gunfire
 * prefix lets the shot run but flags it to ignore bodies. The explosion patch joins a prefix and a
 * postfix through static fields: the prefix zeroes the blast and saves one shielded body's shock
 * and consciousness, and the postfix restores them and stills the body. Each prefix lets the
 * original run when an input is null or no body can be found.
 */
using HarmonyLib;
using UnityEngine;

namespace NewDescents
{
    // Glass does not cut a body that carries the shield.
    [HarmonyPatch(typeof(GroundGlass), nameof(GroundGlass.OnCollisionEnter2D))]
    internal static class VisceraeBubbleGlassPatch
    {
        /// <summary>
        /// Returning true runs the game's glass handler and false skips it. Only contact from below
        /// with a barefoot body reaches the shield check.
        /// </summary>
        [HarmonyPrefix]
        private static bool Absorb(GroundGlass __instance, Collision2D collision)
        {
            if (__instance == null || collision == null)
            {
                return true;
            }

            if (!collision.gameObject.TryGetComponent<Body>(out var body))
            {
                return true;
            }

            // Glass at or above the body's position is not underfoot, so the original handles the
            // contact unchanged.
            if (__instance.transform.position.y >= body.transform.position.y)
            {
                return true;
            }

            // Only the uncovered part burns. A body in boots walks across it, and that is expected gameplay.
            if (body.GetWearableBySlotID("feet") != null)
            {
                return true;
            }

            return !VisceraeBubbleShield.Blocks(body);
        }
    }

    // The Coil's trap and its contact both lead to the same damage; the patch list catches either.
    [HarmonyPatch(typeof(CoilScript), nameof(CoilScript.Shock))]
    internal static class VisceraeBubbleCoilPatch
    {
        /// <summary>
        /// The shield cancels a shock only when the coil's cooldown is zero. While the cooldown is
        /// positive, the original Shock runs as usual.
        /// </summary>
        [HarmonyPrefix]
        private static bool Absorb(CoilScript __instance, Limb limb)
        {
            return __instance == null || limb == null || __instance.cooldown > 0f || !VisceraeBubbleShield.Blocks(limb.body);
        }
    }

    [HarmonyPatch(typeof(CoilScript), nameof(CoilScript.OnCollisionEnter2D))]
    internal static class VisceraeBubbleCoilBodyPatch
    {
        [HarmonyPrefix]
        private static bool Absorb(CoilScript __instance, Collision2D collision)
        {
            // The null-conditional keeps a missing collision or collider from throwing, and in
            // either case the original handler runs. BlockedBody decides whether the collider's
            // object belongs to a shielded body.
            return __instance == null || __instance.cooldown > 0f || collision?.collider == null || !VisceraeBubbleShield.BlockedBody(collision.collider.gameObject);
        }
    }

    [HarmonyPatch(typeof(SpikeStabberScript), nameof(SpikeStabberScript.CheckStab))]
    internal static class VisceraeBubbleSpikePatch
    {
        [HarmonyPrefix]
        private static bool Absorb(SpikeStabberScript __instance)
        {
            if (__instance == null)
            {
                return true;
            }

            // The six-unit ray runs along the spike's up axis. Any limb on it may be stabbed, so
            // one shielded body among them cancels the whole stab.
            foreach (var hit in Physics2D.RaycastAll(__instance.transform.position, __instance.transform.up, 6f))
            {
                // Hits on the spike's own transform and on colliders without a Limb are passed
                // over. An unshielded limb lets the loop go on, so a shielded one farther along
                // still cancels the stab.
                if (hit.transform == null || hit.transform == __instance.transform || !hit.transform.TryGetComponent<Limb>(out var limb))
                {
                    continue;
                }

                if (VisceraeBubbleShield.Blocks(limb.body))
                {
                    return false;
                }
            }

            return true;
        }
    }

    [HarmonyPatch(typeof(SpiderHandler), nameof(SpiderHandler.DamageLimb))]
    internal static class VisceraeBubbleSpiderPatch
    {
        [HarmonyPrefix]
        private static bool Absorb(Limb limb)
        {
            // Skipping DamageLimb cancels the spider's damage to this one limb only.
            return limb == null || !VisceraeBubbleShield.Blocks(limb.body);
        }
    }

    // --- the gun ------------------------------------------------------------

    [HarmonyPatch(typeof(TurretScript), nameof(TurretScript.Shoot))]
    internal static class VisceraeBubbleGunfirePatch
    {
        /// <summary>
        /// Only these four layers are tested, so the shield check does not see colliders on any
        /// other layer.
        /// </summary>
        private static readonly int HitMask = LayerMask.GetMask("Ground", "Body", "Limb", "Descriptor");

        [HarmonyPrefix]
        private static void Catch(FireInfo info)
        {
            if (info == null || info.ignoreBody)
            {
                return;
            }

            // The 200-unit ray is walked in the order its hits are returned. A layer-6 collider
            // ends the search with the shot unchanged. An unshielded body does not end it, so a
            // shielded body after it still sets the flag.
            foreach (var hit in Physics2D.RaycastAll(info.pos, info.dir, 200f, HitMask))
            {
                if (hit.collider == null || hit.transform == info.ignoreTrans)
                {
                    continue;
                }

                if (hit.collider.gameObject.layer == 6)
                {
                    return;
                }

                // A limb resolves to its owning body, then a Body on the collider itself is tried,
                // and anything else gives null, which is passed to Blocks as is.
                var body = hit.collider.TryGetComponent<Limb>(out var hitLimb) ? hitLimb.body
                    : hit.collider.TryGetComponent<Body>(out var hitBody) ? hitBody
                    : null;
                if (VisceraeBubbleShield.Blocks(body))
                {
                    info.ignoreBody = true;
                    return;
                }
            }
        }
    }

    // A blast that reaches a shielded body does no damage and leaves its shock and consciousness as they
    // were before it.
    [HarmonyPatch(typeof(WorldGeneration), nameof(WorldGeneration.CreateExplosion))]
    internal static class VisceraeBubbleExplosionPatch
    {
        private static readonly int GroundMask = LayerMask.GetMask("Ground");
        /// <summary>
        /// The prefix and postfix share these statics. At most one body is rescued per explosion,
        /// and the state lasts only from one prefix to its postfix.
        /// </summary>
        private static Body rescued;
        private static float savedShock;
        private static float savedConsciousness;

        [HarmonyPrefix]
        private static void Absorb(ExplosionParams param)
        {
            // Cleared first so the postfix never acts on a body left over from an earlier
            // explosion.
            rescued = null;
            if (param == null)
            {
                return;
            }

            foreach (var collider in Physics2D.OverlapCircleAll(param.position, param.range))
            {
                if (collider == null)
                {
                    continue;
                }

                var body = collider.TryGetComponent<Limb>(out var limb) ? limb.body
                    : collider.TryGetComponent<Body>(out var direct) ? direct
                    : null;
                if (body == null || body.limbs == null)
                {
                    continue;
                }

                foreach (var part in body.limbs)
                {
                    // A limb whose straight line from the blast centre crosses Ground is covered
                    // by terrain and is skipped. The first limb with a clear line decides for the
                    // whole body.
                    if (part == null || Physics2D.Linecast(param.position, part.transform.position, GroundMask))
                    {
                        continue;
                    }

                    if (!VisceraeBubbleShield.Blocks(body))
                    {
                        // Break moves on to the next collider, so an unshielded body does not stop
                        // the search for a shielded one.
                        break;
                    }

                    // Zeroing the parameters affects every target of this blast, not just the
                    // shielded body. The first shielded body found ends the scan.
                    Zero(param);
                    rescued = body;
                    savedShock = body.shock;
                    savedConsciousness = body.consciousness;
                    return;
                }
            }
        }

        /// <summary>
        /// Ranges shrink to zero width and every chance drops to zero, so no roll can cause damage,
        /// bleeding, breaks or shrapnel. A velocity of zero removes the push.
        /// </summary>
        private static void Zero(ExplosionParams param)
        {
            param.skinDamage = new RangeF(0f, 0f);
            param.skinDamageChance = 0f;
            param.muscleDamage = new RangeF(0f, 0f);
            param.bleedChance = 0f;
            param.bleedAmount = new RangeF(0f, 0f);
            param.boneBreakChance = 0f;
            param.dislocationChance = 0f;
            param.disfigureChance = 0f;
            param.shrapnelChance = 0f;
            param.velocity = 0f;
        }

        [HarmonyPostfix]
        private static void GetUp()
        {
            // Read and cleared before any other work so the saved state is used up even if this
            // postfix returns early.
            var body = rescued;
            rescued = null;
            if (body == null)
            {
                return;
            }

            body.shock = savedShock;
            body.consciousness = savedConsciousness;

            if (body.limbs != null)
            {
                foreach (var limb in body.limbs)
                {
                    if (limb != null && !limb.dismembered && limb.rb != null)
                    {
                        // Dismembered limbs keep moving, while attached limbs and the main
                        // rigidbody are stopped before Stand(false) is called.
                        limb.rb.velocity = Vector2.zero;
                    }
                }
            }

            body.rb.velocity = Vector2.zero;
            body.Stand(false);
        }
    }
}
