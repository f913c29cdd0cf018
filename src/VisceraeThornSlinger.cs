/*
 * Turns any gun carrying VisceraeThornSlingerBehaviour into a caliber-shifting weapon through two
 * Harmony prefixes on GunScript. Loading ammo of a new type first returns the old load to the
 * holder, then copies firing stats from the stock pistol, rifle or shotgun prefab. Firing is taken
 * over entirely: the behaviour applies recoil, wear and jams itself and spreads one trigger pull's
 * pellets over a coroutine. Each pellet deals damage through TurretScript.Shoot. The static
 * helpers trace the same ray to draw a tracer, puff blood at each hit up to the ground and detect
 * flesh, which lets rifle rounds refill the shooter's blood.
 */
using System;
using System.Collections;
using System.Reflection;
using CUCoreLib.Helpers;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace NewDescents
{
    internal static class VisceraeThornSlinger
    {
        internal const int PistolPellets = 2;
        internal const int ShotgunPellets = 10;
        internal const float PelletDelay = 0.05f;
        internal const float PistolPairSpreadMin = 0.05f;
        internal const float PistolPairSpreadMax = 0.15f;
        internal const float ShotgunKnockbackMult = 0.1f;
        internal const float BloodThreshold = 100f;
        internal const float BloodPerHit = 2f;
        internal const float ShotRange = 200f;

        private const float TracerThickness = 0.22f;
        private const float TracerLife = 0.05f;
        private const float PuffScale = 1.5f;
        internal const float PuffFrameTime = 0.03f;

        private static readonly int GroundLayer = LayerMask.NameToLayer("Ground");
        internal static readonly Color TracerColor = new Color(1f, 0.2f, 0.26f, 1f);
        
        /// <summary>
        /// Line is null when the prefab or its LineRenderer is missing, and every use below checks
        /// for that.
        /// </summary>
        private static readonly GameObject LinePrefab = Resources.Load<GameObject>("Special/TurretLine");
        internal static readonly LineRenderer Line = LinePrefab != null ? LinePrefab.GetComponent<LineRenderer>() : null;
        
        /// <summary>
        /// One white pixel at one pixel per unit measures one world unit, and its left-middle pivot
        /// lets DrawTracer stretch it along x from the muzzle.
        /// </summary>
        internal static readonly Sprite Pixel = Sprite.Create(Texture2D.whiteTexture, new Rect(0f, 0f, 1f, 1f), new Vector2(0f, 0.5f), 1f);
        internal static readonly FieldInfo GasTime = AccessTools.Field(typeof(GunScript), "gasTime");

        internal static void LogPatchStatus()
        {
            Patches.LogStatus(AccessTools.Method(typeof(GunScript), nameof(GunScript.LoadMag)));
            Patches.LogStatus(AccessTools.Method(typeof(GunScript), nameof(GunScript.Fire)));
        }

        [HarmonyPatch(typeof(GunScript), nameof(GunScript.LoadMag))]
        private static class LoadMagPatch
        {
            /// <summary>
            /// Acts only on slinger guns and returns true, so the stock LoadMag still runs after
            /// Adopt has swapped the stats.
            /// </summary>
            [HarmonyPrefix]
            private static bool AdoptCaliber(GunScript __instance, AmmoScript ammo)
            {
                VisceraeThornSlingerBehaviour slinger = __instance.GetComponent<VisceraeThornSlingerBehaviour>();
                if (slinger != null) slinger.Adopt(ammo);
                return true;
            }
        }

        [HarmonyPatch(typeof(GunScript), nameof(GunScript.Fire))]
        private static class FirePatch
        {
            /// <summary>
            /// Returning false skips the stock Fire for slinger guns, and a suicide shot on one
            /// does nothing at all.
            /// </summary>
            [HarmonyPrefix]
            private static bool FireVolley(GunScript __instance, bool suicide)
            {
                VisceraeThornSlingerBehaviour slinger = __instance.GetComponent<VisceraeThornSlingerBehaviour>();
                if (slinger == null) return true;
                if (suicide) return false;
                slinger.Fire();
                return false;
            }
        }

        /// <summary>
        /// Sorting makes hits run nearest first, so puffs and flesh are counted only up to the
        /// first Ground collider, where the tracer end is set; with no ground hit, point stays at
        /// full range. The wielder's own limbs and body are skipped.
        /// </summary>
        internal static void Pierce(Vector2 pos, Vector2 dir, out Vector2 point, out bool flesh)
        {
            point = pos + dir * ShotRange;
            flesh = false;
            Body wielder = PlayerCamera.main.body;
            RaycastHit2D[] hits = Physics2D.RaycastAll(pos, dir, ShotRange,
                LayerMask.GetMask("Ground", "Body", "Limb", "Descriptor"));
            Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            foreach (RaycastHit2D hit in hits)
            {
                Collider2D col = hit.collider;
                if (col == null) continue;
                if (col.TryGetComponent<Limb>(out var limb) && limb.body == wielder) continue;
                if (col.TryGetComponent<Body>(out var body) && body == wielder) continue;

                SpawnPuff(hit.point);
                flesh |= IsFlesh(col);
                if (col.gameObject.layer == GroundLayer)
                {
                    point = hit.point;
                    break;
                }
            }
        }

        /// <summary>
        /// Building entities count only when marked animal and still hittable; other colliders
        /// count when they carry a Limb or Body.
        /// </summary>
        private static bool IsFlesh(Collider2D col)
        {
            if (col.TryGetComponent<BuildingEntity>(out var entity))
                return entity.animal && !entity.cantHit;
            return col.GetComponent<Limb>() != null || col.GetComponent<Body>() != null;
        }

        /// <summary>
        /// Segments under 0.01 units are skipped. Pointing transform.right along the segment and
        /// scaling x by its length stretches the pixel from 'from' to 'to', and the tracer is
        /// destroyed after TracerLife.
        /// </summary>
        internal static void DrawTracer(Vector2 from, Vector2 to)
        {
            Vector2 diff = to - from;
            if (diff.sqrMagnitude < 0.0001f) return;

            GameObject tracer = new GameObject("Thorn Slinger Tracer");
            SpriteRenderer renderer = tracer.AddComponent<SpriteRenderer>();
            renderer.sprite = Pixel;
            renderer.color = TracerColor;
            ApplyShotSorting(renderer);

            tracer.transform.position = new Vector3(from.x, from.y, 0f);
            tracer.transform.right = diff;
            tracer.transform.localScale = new Vector3(diff.magnitude, TracerThickness, 1f);
            UnityEngine.Object.Destroy(tracer, TracerLife);
        }

        /// <summary>
        /// Needs loaded puff frames with a first frame; the added behaviour steps through the rest.
        /// </summary>
        internal static void SpawnPuff(Vector2 at)
        {
            Sprite[] frames = Viscerae.BloodPuffFrames;
            if (frames == null || frames.Length == 0 || frames[0] == null) return;

            GameObject puff = new GameObject("Thorn Slinger Blood Puff")
            {
                transform =
                {
                    position = new Vector3(at.x, at.y, 0f),
                    localScale = new Vector3(PuffScale, PuffScale, 1f)
                }
            };
            SpriteRenderer renderer = puff.AddComponent<SpriteRenderer>();
            renderer.sprite = frames[0];
            ApplyShotSorting(renderer);
            puff.AddComponent<VisceraeBloodPuffBehaviour>();
        }

        /// <summary>
        /// Borrows the TurretLine renderer's sorting layer and order so tracers and puffs draw at
        /// turret-shot depth; without that renderer the defaults stay.
        /// </summary>
        internal static void ApplyShotSorting(SpriteRenderer sprite)
        {
            if (Line == null) return;
            sprite.sortingLayerID = Line.sortingLayerID;
            sprite.sortingOrder = Line.sortingOrder;
        }
    }

    internal sealed class VisceraeThornSlingerBehaviour : MonoBehaviour
    {
        private GunScript gun;
        private Item item;
        /// <summary>
        /// Null until the first successful Adopt, so the first load of any type adopts.
        /// </summary>
        private GunScript.AmmoType? adopted;
        private float stagger;

        private void Awake()
        {
            gun = GetComponent<GunScript>();
            item = GetComponent<Item>();
        }

        /// <summary>
        /// Reloading the same caliber changes nothing. Otherwise the old load is ejected, then the
        /// matching stock gun's stats are copied; if that prefab is missing, the gun stays emptied
        /// and adopted unchanged, so the next load retries. Shotgun knockback is cut to a tenth,
        /// shotsPerFire becomes 2 for pistol, 10 for shotgun and 1 otherwise, and only shotgun
        /// volleys are staggered.
        /// </summary>
        internal void Adopt(AmmoScript ammo)
        {
            if (adopted == ammo.ammoType) return;
            Eject();
            GunScript donor = Donor(ammo.ammoType);
            if (donor == null) return;

            gun.ammoType = ammo.ammoType;
            gun.feedType = donor.feedType;
            gun.firingMode = donor.firingMode;
            gun.magCapacity = donor.magCapacity;
            gun.desiredGasTime = donor.desiredGasTime;
            gun.knockBack = ammo.ammoType == GunScript.AmmoType.shotgun ? donor.knockBack * VisceraeThornSlinger.ShotgunKnockbackMult : donor.knockBack;
            gun.structureDamage = donor.structureDamage;
            gun.animalDamage = donor.animalDamage;
            gun.loudness = donor.loudness;
            gun.verticalSpread = donor.verticalSpread;
            gun.conditionLossPerShot = donor.conditionLossPerShot;
            gun.fireSound = donor.fireSound;
            gun.customRack = donor.customRack;
            gun.customUnrack = donor.customUnrack;
            gun.shotsPerFire = ammo.ammoType == GunScript.AmmoType.pistol ? VisceraeThornSlinger.PistolPellets : ammo.ammoType == GunScript.AmmoType.shotgun ? VisceraeThornSlinger.ShotgunPellets : 1;
            stagger = ammo.ammoType == GunScript.AmmoType.shotgun ? VisceraeThornSlinger.PelletDelay : 0f;
            adopted = ammo.ammoType;
        }

        /// <summary>
        /// Any type other than pistol or rifle loads the shotgun prefab.
        /// </summary>
        private static GunScript Donor(GunScript.AmmoType type)
        {
            string path = type == GunScript.AmmoType.pistol ? "pistol" : type == GunScript.AmmoType.rifle ? "rifle" : "shotgun";
            GameObject prefab = Resources.Load<GameObject>(path);
            return prefab != null ? prefab.GetComponent<GunScript>() : null;
        }

        /// <summary>
        /// Gives back one item per round still in the magazine after UnloadMag, a round for a live
        /// chamber and a casing for a spent one, then leaves the chamber empty.
        /// </summary>
        private void Eject()
        {
            gun.UnloadMag();
            while (gun.roundsInMag > 0)
            {
                SpawnAmmo(AmmoScript.AmmoTypeToItem(gun.ammoType));
                gun.roundsInMag--;
            }
            if (gun.roundInChamber == GunScript.RoundInChamber.ammo)
                SpawnAmmo(AmmoScript.AmmoTypeToItem(gun.ammoType));
            else if (gun.roundInChamber == GunScript.RoundInChamber.casing)
                SpawnAmmo("casing");
            gun.roundInChamber = GunScript.RoundInChamber.empty;
        }

        private void SpawnAmmo(string id)
        {
            // Only the owner of the holding body gets items; elsewhere Eject still counts the
            // rounds down.
            if (!MultiplayerCompat.IsOwner(HolderBody())) return;
            CUCoreUtils.GiveItem(id, 1);
        }

        private Body HolderBody()
        {
            Component origin = gun != null ? (Component)gun : this;
            return origin != null ? origin.GetComponentInParent<Body>() : null;
        }

        /// <summary>
        /// Recoil and the scare and hearing effects land on the local camera's body, pushed against
        /// the barrel and flipped by facing. Hearing loss grows by the full loudness up to 20 and
        /// by a fifth beyond that; for example, loudness 10 at 25 adds 2. Non-semi-auto guns cycle
        /// themselves: past the jam roll they rack and set the private gasTime to desiredGasTime,
        /// while on a jam racking is a coin flip.
        /// </summary>
        internal void Fire()
        {
            Body wielder = PlayerCamera.main.body;
            float sign = wielder.isRight ? 1f : -1f;

            wielder.rb.velocity -= (Vector2)transform.right * sign * gun.knockBack;
            wielder.eyeScareTime = 1f;
            wielder.hearingLoss += gun.loudness * (wielder.hearingLoss > 20f ? 0.2f : 1f);

            if (gun.muzzleParticle != null) gun.muzzleParticle.Play();
            gun.roundInChamber = GunScript.RoundInChamber.casing;
            item.condition -= gun.conditionLossPerShot * 0.01f;

            if (gun.firingMode != GunScript.FiringMode.semiAuto)
            {
                if (UnityEngine.Random.value > gun.JamChance())
                {
                    gun.racked = true;
                    VisceraeThornSlinger.GasTime.SetValue(gun, gun.desiredGasTime);
                }
                else
                {
                    gun.racked = UnityEngine.Random.value > 0.5f;
                    Sound.Play("gunjam", transform.position, true, true);
                }
            }

            Sound.Play(gun.fireSound, transform.position, true);
            // The coroutine fires its first pellet before StartCoroutine returns.
            StartCoroutine(ShootVolley(sign));
            wielder.armsAnimator.SetFloat("gunangle", wielder.armsAnimator.GetFloat("gunangle") + gun.knockBack * 8f);
        }

        /// <summary>
        /// Pistol pairs share one random vertical offset and skew the second pellet 0.05 to 0.15 to
        /// either side; shared 0.04 with skew -0.1 gives 0.04 and -0.06. Other volleys roll each
        /// pellet within ±verticalSpread. With stagger set, a wait follows each pellet, so ten
        /// shotgun pellets leave at 0, 0.05 … 0.45 seconds.
        /// </summary>
        private IEnumerator ShootVolley(float sign)
        {
            WaitForSeconds wait = new WaitForSeconds(stagger);
            bool pair = gun.shotsPerFire == 2;
            float shared = UnityEngine.Random.Range(-1f, 1f) * gun.verticalSpread;
            float skew = pair
                ? UnityEngine.Random.Range(VisceraeThornSlinger.PistolPairSpreadMin, VisceraeThornSlinger.PistolPairSpreadMax)
                    * (UnityEngine.Random.value < 0.5f ? -1f : 1f)
                : 0f;
            for (int shot = 0; shot < gun.shotsPerFire; shot++)
            {
                ShootOnce(sign, pair ? shared + (shot == 1 ? skew : 0f) : UnityEngine.Random.Range(-1f, 1f) * gun.verticalSpread);
                if (stagger > 0f) yield return wait;
            }
        }

        private void ShootOnce(float sign, float vertical)
        {
            Body wielder = PlayerCamera.main.body;
            Vector2 from = gun.barrel != null ? (Vector2)gun.barrel.position : (Vector2)transform.position;
            Vector3 dir = (transform.right + transform.up * vertical) * sign;
            VisceraeThornSlinger.Pierce(from, dir, out Vector2 point, out bool flesh);
            
            // The TurretLine renderer is off only during the damage call; the visible trail comes
            // from DrawTracer at Pierce's endpoint.
            if (VisceraeThornSlinger.Line != null) VisceraeThornSlinger.Line.enabled = false;
            TurretScript.Shoot(new FireInfo
            {
                pos = from,
                dir = dir,
                doTinnitus = false,
                ignoreBody = true,
                structureDamage = gun.structureDamage,
                animalDamage = gun.animalDamage
            });
            if (VisceraeThornSlinger.Line != null) VisceraeThornSlinger.Line.enabled = true;
            
            VisceraeThornSlinger.DrawTracer(from, point);
            // Rifle hits on flesh add 2 blood but never past 100, so at 99 a hit brings it to 100.
            if (flesh && gun.ammoType == GunScript.AmmoType.rifle && wielder.bloodVolume < VisceraeThornSlinger.BloodThreshold)
                wielder.bloodVolume = Mathf.Min(VisceraeThornSlinger.BloodThreshold, wielder.bloodVolume + VisceraeThornSlinger.BloodPerHit);
        }
    }

    /// <summary>
    /// Frame 0 comes from SpawnPuff. Each time PuffFrameTime has gathered, the next frame shows,
    /// and the object is destroyed when frames run out or one is null, so five frames last about
    /// five steps.
    /// </summary>
    internal sealed class VisceraeBloodPuffBehaviour : MonoBehaviour
    {
        private SpriteRenderer render;
        private int frame;
        private float timer;

        private void Awake()
        {
            render = GetComponent<SpriteRenderer>();
        }

        private void Update()
        {
            timer += Time.deltaTime;
            if (timer < VisceraeThornSlinger.PuffFrameTime) return;
            // The overshoot is dropped, so slow frames stretch the animation rather than skip
            // frames.
            timer = 0f;
            frame++;
            
            Sprite[] frames = Viscerae.BloodPuffFrames;
            if (frames == null || frame >= frames.Length || frames[frame] == null)
            {
                UnityEngine.Object.Destroy(gameObject);
                return;
            }
            render.sprite = frames[frame];
        }
    }
}
