using CUCoreLib.Data;
using CUCoreLib.Networking;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.UI;

namespace NewDescents
{
    /// <summary>The Carmine handdrill's two effects</summary>
    internal static class CarmineHanddrill
    {
        /// <summary>How much blood the tank holds</summary>
        internal const float TankMl = 222.0f;

        /// <summary>What one terrain hit costs, as a share of a full tank</summary>
        internal const float TileCostFraction = 0.00143f;

        /// <summary>What one animal hit gives back</summary>
        internal const float EnemyGainMl = 1.0f;

        /// <summary>What cauterising a bleeding limb costs</summary>
        internal const float CauterizeCostMl = 75.0f;

        /// <summary>How long a cauterised limb holds off bleeding - five minutes</summary>
        internal const float CauterizeHoldSeconds = 300.0f;

        /// <summary>
        /// Terrain shots pass AnimalDamage as their damage and TileDamage as structural damage;
        /// creature shots use AnimalDamage for both.
        /// </summary>
        internal const float TileDamage = 42.75f;
        internal const float AnimalDamage = 22.80f;

        /// <summary>
        /// Serves both as the raycast length and as the attack distance passed to Body.Attack.
        /// </summary>
        internal const float Reach = 5.5f;

        /// <summary>How long one laser frame shows before the next</summary>
        internal const float BeamFrameSeconds = 0.06f;

        /// <summary>
        /// Fire it, and work what it finds - an animal, a limb or a body gets hit and pays blood back into the tank,
        /// anything else is terrain, which costs blood.
        /// </summary>
        internal static void Use(Body body, Item item)
        {
            if (body == null || item == null)
                return;

            WaterContainerItem tank = item.GetComponent<WaterContainerItem>();
            if (tank == null || tank.stack == null)
                return;

            // what the tank holds picks the beam's colour
            bool amber = tank.HasLiquid(CarmineHanddrillBehaviour.BloodId);
            // Amber and alien blood both pick the yellow frames; only a tank holding neither shows
            // the plain laser.
            bool alien = tank.HasLiquid(CarmineHanddrillBehaviour.YellowBloodId);

            // the blood you actually have - a mix is priced by what it's made of
            float bloodMl = CarmineHanddrillBehaviour.BloodMl(tank);
            // Only liquids with a cost count as blood, so a tank holding nothing else reads as
            // empty and the shot does nothing.
            if (bloodMl <= 0f)
                return;

            // TankMl × TileCostFraction (222 × 0.00143 = 0.31746) is the red-blood price of one
            // terrain hit, scaled by the mix. Pure red costs 0.317 ml and pure alien 0.635 ml. 100
            // ml red with 100 ml alien scales by 1.5, about 0.476 ml. A full tank of red gives
            // about 699 hits.
            float tileCostMl = TankMl * TileCostFraction * CarmineHanddrillBehaviour.MixCostScale(tank);

            Vector2 origin = body.transform.position;
            Vector2 aim = (Vector2)body.targetLookPos - origin;
            // A look target on the body's own position gives no direction to normalise, so nothing
            // fires.
            if (aim.sqrMagnitude < 0.0001f)
                return;

            Vector2 dir = aim.normalized;

            // ground, limbs and bodies only - not items, not containers, not water
            bool hitAnimal = false;
            Vector2 impact = Vector2.zero;

            // the nearest hit that isn't the firing body decides what the shot is
            RaycastHit2D[] hits = Physics2D.RaycastAll(origin, dir, Reach,
                LayerMask.GetMask(new[] { "Ground", "Body", "Limb" }));
            // Sorted by ascending distance so that the first hit the loop accepts is the nearest
            // one.
            System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));

            foreach (RaycastHit2D hit in hits)
            {
                Collider2D collider = hit.collider;
                if (collider == null)
                    continue;

                // the body that fired isn't something it aims at
                if (collider.TryGetComponent(out Limb limb) && limb.body == body)
                    continue;

                if (collider.TryGetComponent(out Body hitBody) && hitBody == body)
                    continue;

                BuildingEntity building = collider.GetComponent<BuildingEntity>();

                // A limb or body belonging to anyone else, or a building flagged as an animal,
                // counts as a creature. With no hit at all, hitAnimal stays false and the shot is
                // priced as terrain.
                hitAnimal = collider.GetComponent<Limb>() != null
                    || collider.GetComponent<Body>() != null
                    || (building != null && building.animal);

                impact = hit.point;
                break;
            }

            // A creature shot refills rather than costs, so it only needs some blood in the tank.
            // A terrain shot needs the whole per-hit cost.
            if (!hitAnimal && bloodMl < tileCostMl)
                return;

            // The beam is drawn on its own test, regardless of whether the Attack below lands.
            if (body.conscious && body.attackCooldown <= 0f)
                SpawnBeam(body, (amber || alien) ? Viscerae.YellowLaserFrames : Viscerae.LaserFrames);

            if (hitAnimal)
            {
                // Only a landed hit refills, and always as alien blood whatever the target was.
                // Alien blood costs 2 per ml on later terrain shots, so hits shift the mix toward
                // dearer fuel.
                if (body.Attack(new AttackInfo
                {
                    damage = AnimalDamage,
                    structuralDamage = AnimalDamage,
                    attackCooldownMult = 0.5f,
                    distance = Reach,
                    knockBack = 0f,
                    cooldown = 0.28f,        // a sweep's beat, so the hits spread rather than arriving together
                    attackAnim = null,
                    staminaUse = 0f,
                    piercing = false,
                    swingSounds = new[] { "laser" },
                    volume = 0.8f,
                    physicalSwing = false,
                    rotateAmount = 3f,       // a keen aim, not a swinging tool
                    doAttackAnim = false
                }, 0))
                {
                    CarmineHanddrillBehaviour.AddMl(item, CarmineHanddrillBehaviour.YellowBloodId, EnemyGainMl);
                    VisceraeThornSlinger.SpawnPuff(impact);
                }

                // Creature shots end here, so they never drain the tank.
                return;
            }

            // a blocked swing burns nothing - only a landed one drains the tank
            if (body.Attack(new AttackInfo
            {
                damage = AnimalDamage,
                structuralDamage = TileDamage,
                attackCooldownMult = 0.5f,
                distance = Reach,
                knockBack = 0f,
                cooldown = 0.15f,
                attackAnim = null,
                staminaUse = 0f,
                piercing = false,
                swingSounds = new[] { "laser" },
                volume = 0.8f,
                physicalSwing = false,
                rotateAmount = 3f,
                doAttackAnim = false
            }, 0))
                CarmineHanddrillBehaviour.DrainBloodMl(item, tileCostMl);
        }

        private static void SpawnBeam(Body body, Sprite[] ladder)
        {
            // An empty ladder, or one with no first frame, draws nothing.
            if (ladder == null || ladder.Length == 0 || ladder[0] == null)
                return;

            GameObject prefab = Resources.Load<GameObject>("LaserAnim");
            if (prefab == null)
                return;

            // Assumes the body has at least two limbs; the beam starts at the limb at index 1.
            Limb tankArm = body.limbs[1];
            bool faceRight = body.targetLookPos.x >= body.transform.position.x;

            GameObject beam = Object.Instantiate(prefab);
            Vector2 aim = (Vector2)body.targetLookPos - (Vector2)tankArm.transform.position;
            // The angle is measured from the facing direction and the x scale mirrors the prefab.
            // A body facing left and aiming straight left gets angle 0 and scale -1.
            beam.transform.eulerAngles = new Vector3(0, 0, Vector2.SignedAngle(faceRight ? Vector3.right : Vector3.left, aim));
            beam.transform.localScale = new Vector3(faceRight ? 1 : -1, 1, 1);
            beam.transform.position = tankArm.transform.position;
            // Placed before parenting; from here on the beam moves with the body for its short
            // life.
            beam.transform.SetParent(body.transform);

            beam.AddComponent<CarmineLaserBeam>().Light(ladder);
        }
        /// <summary>Cauterise: flame that wound, and put a stop to its bleeding</summary>
        internal static void Cauterize(Limb limb, Item item)
        {
            if (limb == null || item == null || limb.body == null)
                return;

            WaterContainerItem tank = item.GetComponent<WaterContainerItem>();
            if (tank == null || tank.stack == null)
                return;

            float bloodMl = CarmineHanddrillBehaviour.BloodMl(tank);
            // Priced by the mix like terrain hits: 75 ml of pure red, about 57.7 ml of pure amber,
            // or 150 ml of pure alien, which is more than half a full tank.
            float costMl = CauterizeCostMl * CarmineHanddrillBehaviour.MixCostScale(tank);
            // MixCostScale returns 0 for a tank with no blood, which makes the cost 0, so the
            // blood test is needed as well.
            if (bloodMl <= 0f || bloodMl < costMl)
                return;

            // Every refusal comes before the drain, so a limb that isn't bleeding costs nothing.
            if (limb.bleedAmount <= 0f)
                return;

            CarmineHanddrillBehaviour.DrainBloodMl(item, costMl);

            // the wound's paid for in the flesh too - it scars, and it hurts
            limb.skinHealth -= 18f;
            limb.pain += 55f;
            limb.body.DoGoreSound();
            Sound.Play("laser", limb.transform.position, false, true, null, 1f, 1f, false, false);

            // An already seared limb keeps its one component. Cauterising it again resets the hold
            // to a full 300 s rather than stacking.
            CauterizedLimb seared = limb.GetComponent<CauterizedLimb>();
            if (seared == null)
                seared = limb.gameObject.AddComponent<CauterizedLimb>();

            seared.maxTime = CauterizeHoldSeconds;
            seared.timeLeft = CauterizeHoldSeconds;
        }

        /// <summary>
        /// Sprite names that mark which of the prefab's renderers belong to the beam; used in
        /// CarmineLaserBeam.Awake.
        /// </summary>
        internal static readonly string[] BeamCellNames = { "laser1", "laser2", "laser3" };
    }

    /// <summary>
    /// Steps through a ladder of sprites, one every BeamFrameSeconds, and destroys itself after the
    /// last. A ladder of n frames lasts about n × 0.06 s.
    /// </summary>
    internal sealed class CarmineLaserBeam : MonoBehaviour
    {
        private Sprite[] frames;
        private int frame;
        private float timer;
        private SpriteRenderer[] claimed = System.Array.Empty<SpriteRenderer>();

        /// <summary>
        /// Runs inside AddComponent, before Light, so the renderers are already claimed when the
        /// first frame is shown.
        /// </summary>
        private void Awake()
        {
            // the prefab's own animations would fight the frames set here, so they go first
            foreach (var animation in GetComponentsInChildren<Animation>(true))
                Destroy(animation);

            foreach (var animator in GetComponentsInChildren<Animator>(true))
                Destroy(animator);

            SpriteRenderer[] found = GetComponentsInChildren<SpriteRenderer>(true);

            // only the renderers already showing one of the beam's cells are claimed
            System.Collections.Generic.List<SpriteRenderer> claiming = new System.Collections.Generic.List<SpriteRenderer>();
            foreach (SpriteRenderer renderer in found)
                if (renderer != null && renderer.enabled && renderer.sprite != null
                    && System.Array.IndexOf(CarmineHanddrill.BeamCellNames, renderer.sprite.name) >= 0)
                    claiming.Add(renderer);

            // if none of them show a beam cell, every renderer is claimed
            claimed = claiming.Count > 0 ? claiming.ToArray() : found;
        }

        internal void Light(Sprite[] ladder)
        {
            frames = ladder;
            Show();
        }

        private void LateUpdate()
        {
            timer += Time.deltaTime;
            if (timer < CarmineHanddrill.BeamFrameSeconds)
                return;

            // The timer is reset rather than reduced, so at most one frame advances per update
            // however long that update was.
            timer = 0f;
            frame++;

            if (frame >= frames.Length)
            {
                Destroy(gameObject);
                return;
            }

            Show();
        }

        private void Show()
        {
            Sprite sprite = frames[frame];
            // A missing frame ends the beam early rather than leaving the previous sprite up.
            if (sprite == null)
            {
                Destroy(gameObject);
                return;
            }

            // every claimed renderer gets the frame, untinted
            foreach (SpriteRenderer renderer in claimed)
            {
                if (renderer == null)
                    continue;

                // Writes only on change, so a renderer already showing this frame in white is left
                // alone.
                if (renderer.sprite != sprite || renderer.color != Color.white)
                {
                    renderer.sprite = sprite;
                    renderer.color = Color.white;
                }
            }
        }
    }

    /// <summary>A cauterised limb: it can't bleed while this holds, and the wound view marks it</summary>
    [Saveable]
    [JsonObject(MemberSerialization.OptIn)]
    public class CauterizedLimb : MonoBehaviour
    {
        /// <summary>
        /// The mark's colour at the start of a hold.
        /// </summary>
        private static readonly Color32 Seared = new Color32(128, 0, 0, 255);

        /// <summary>
        /// Both fields are saved, so a loaded limb resumes its hold with the time it had left.
        /// </summary>
        [JsonProperty]
        public float timeLeft;

        [JsonProperty]
        public float maxTime = 300f;

        private Limb limb;
        private Image icon;

        private void Awake()
        {
            limb = GetComponent<Limb>();
        }

        private void Start()
        {
            if (limb == null)
                return;

            limb.blockedBleeding = true;
        }

        private void Update()
        {
            if (limb == null)
                return;

            timeLeft -= Time.deltaTime;

            // the hold runs out, or there's nothing left to hold back
            if (timeLeft <= 0f || limb.bleedAmount <= 0f)
            {
                // The block is lifted before the component goes, so the limb can bleed again at
                // once.
                limb.blockedBleeding = false;
                Destroy(this);
                return;
            }

            limb.blockedBleeding = true;
            Draw();
        }

        private void OnDestroy()
        {
            // The icon is a separate object, so it has to be removed along with this component.
            if (icon != null)
                Destroy(icon.gameObject);
        }

        private void Draw()
        {
            WoundView view = WoundView.view;
            if (view == null || view.body == null)
                return;

            // A limb that isn't on the viewed body has no slot in the view, so nothing is drawn
            // for it.
            int index = System.Array.IndexOf(view.body.limbs, limb);
            if (index < 0 || index >= view.limbImages.Length || index >= view.limbImageLerp.Length)
                return;

            // the armour view hides the mark
            if (view.armorMode)
            {
                if (icon != null && icon.enabled)
                    icon.enabled = false;
                return;
            }

            if (icon == null)
                icon = LimbConditionTips.MakeIcon(view, BleedSprite(limb));

            if (!icon.enabled)
                icon.enabled = true;

            Sprite sprite = BleedSprite(limb);
            if (icon.sprite != sprite)
            {
                icon.sprite = sprite;
                icon.SetNativeSize();
            }

            // seared red fading toward the bleed colour as the hold runs out
            Color colour = Color.Lerp(Seared, BleedColour(limb), Mathf.Clamp01(1f - timeLeft / maxTime));
            if (icon.color != colour)
                icon.color = colour;

            // placed after the marks the wound view already shows for this limb
            float offset = SlotsInFront(limb, index) * 25f * (view.limbImageLerp[index] * 0.8f + 0.2f);
            Vector2 position = new Vector2(offset, offset * 0.2f) + (Vector2)view.limbImages[index].transform.position;
            if ((Vector2)icon.rectTransform.position != position)
                icon.rectTransform.position = position;

            LimbConditionTips.Describe(icon, limb);
        }

        /// <summary>How many condition marks the wound view shows ahead of this one on the limb</summary>
        internal static int SlotsInFront(Limb limb, int index)
        {
            // The conditions here have to match the marks the wound view draws, or the seared mark
            // lands on top of one of them.
            int count = 0;

            if (limb.totalBleedAmount > 1f)
                count++;

            // Infection takes a slot once it reaches 25, or when the camera is set to show it for
            // this limb index.
            if (limb.infectionAmount >= 25f
                || (PlayerCamera.main != null && index < PlayerCamera.main.showInfection.Length && PlayerCamera.main.showInfection[index]))
                count++;

            if (!WorldGeneration.unchipped)
            {
                if (limb.broken)
                    count++;

                if (limb.dislocated)
                    count++;

                if (limb.disinfectionTime > 0f)
                    count++;
            }

            if (limb.hasShrapnel)
                count++;

            if (limb.TryGetComponent(out ChilledLimb _))
                count++;

            return count;
        }

        private static Sprite BleedSprite(Limb limb)
        {
            // Each sprite set needs at least four entries, with index 0 for the heaviest bleed.
            // The bandaged set applies once bandageSlowAmount passes 0.5.
            Sprite[] sprites = limb.bandageSlowAmount > 0.5f ? Viscerae.CauterBleedBandagedSprites : Viscerae.CauterBleedSprites;

            // Above 20 gives sprite 0, above 8 gives 1, above 3.75 gives 2, and anything less
            // gives 3. A bleed of exactly 8 takes sprite 2.
            if (limb.bleedAmount > 20f)
                return sprites[0];

            if (limb.bleedAmount > 8f)
                return sprites[1];

            if (limb.bleedAmount > 3.75f)
                return sprites[2];

            return sprites[3];
        }

        private static Color BleedColour(Limb limb)
        {
            // The bleed amount is read at a hundredth, so a bleed of 40 samples the gradient at
            // 0.4. This relies on WoundView.view, which Draw has already checked.
            return WoundView.view.bleedGradient.Evaluate(limb.bleedAmount * 0.01f);
        }
    }

    /// <summary>The handdrill's tank: what its blood is worth, and a condition bar that reads as the tank's fill</summary>
    internal sealed class CarmineHanddrillBehaviour : MonoBehaviour
    {
        internal const string RedBloodId = "redblood";
        internal const string BloodId = "blood";
        internal const string YellowBloodId = "alienblood";

        /// <summary>
        /// Relative price per ml of each blood. A liquid priced 0 isn't fuel, and is never counted
        /// or drained.
        /// </summary>
        private const float RedCostScale = 1f;
        private const float AmberCostScale = 0.7692308f;
        private const float AlienCostScale = 2f;

        private Item item;
        private WaterContainerItem tank;

        private void Awake()
        {
            item = GetComponent<Item>();
            tank = GetComponent<WaterContainerItem>();
        }

        /// <summary>
        /// Kept in step every frame, so item.condition follows the tank's fuel.
        /// </summary>
        private void Start()
        {
            WriteGauge(item, tank);
        }

        private void Update()
        {
            WriteGauge(item, tank);
        }

        /// <summary>How much of the tank is blood the drill can burn</summary>
        internal static float BloodMl(WaterContainerItem tank)
        {
            if (tank == null || tank.stack == null)
                return 0f;

            float total = 0f;
            foreach (LiquidStack content in tank.stack)
                total += FuelMl(content);

            return total;
        }

        /// <summary>What the tank's blood costs per millilitre, averaged over what it's made of</summary>
        internal static float MixCostScale(WaterContainerItem tank)
        {
            float bloodMl = BloodMl(tank);
            if (tank == null || tank.stack == null || bloodMl <= 0f)
                return 0f;

            float weighted = 0f;
            foreach (LiquidStack content in tank.stack)
                weighted += content.amount * CostOf(content.liquidId);

            // Non-fuel liquids add 0 to the weighted sum and are left out of bloodMl. For example,
            // 100 ml red with 100 ml alien gives (100 + 200) / 200 = 1.5.
            return weighted / bloodMl;
        }

        internal static void AddMl(Item item, string liquidId, float ml)
        {
            WaterContainerItem tank = item != null ? item.GetComponent<WaterContainerItem>() : null;
            if (tank == null)
                return;

            tank.AddLiquid(liquidId, ml);
            // Refreshed at once, so the gauge shows the gain without waiting for the next frame.
            WriteGauge(item, tank);
        }

        /// <summary>Drain blood from the tank, taken from each kind in proportion to how much of it there is</summary>
        internal static void DrainBloodMl(Item item, float ml)
        {
            WaterContainerItem tank = item != null ? item.GetComponent<WaterContainerItem>() : null;
            if (tank == null || tank.stack == null)
                return;

            float bloodMl = BloodMl(tank);
            if (bloodMl <= 0f)
                return;

            // Never takes more than the fuel present.
            float drained = Mathf.Min(ml, bloodMl);

            // One amount per stack entry, in the stack's own order, with 0 for non-fuel entries.
            // The split is by volume, not price: draining 30 ml from 100 ml red and 50 ml alien
            // takes 20 and 10.
            System.Collections.Generic.List<float> amounts = new System.Collections.Generic.List<float>(tank.stack.Count);
            foreach (LiquidStack content in tank.stack)
                amounts.Add(drained * FuelMl(content) / bloodMl);

            tank.Drain(amounts);
            WriteGauge(item, tank);
        }

        private static float FuelMl(LiquidStack content)
        {
            if (CostOf(content.liquidId) > 0f)
                return content.amount;

            return 0f;
        }

        private static float CostOf(string liquidId)
        {
            if (liquidId == RedBloodId)
                return RedCostScale;

            if (liquidId == BloodId)
                return AmberCostScale;

            if (liquidId == YellowBloodId)
                return AlienCostScale;

            return 0f;
        }

        private static void WriteGauge(Item item, WaterContainerItem tank)
        {
            if (item == null || tank == null || tank.stack == null)
                return;

            // Fill against TankMl: 111 ml of fuel reads as condition 0.5, and other liquids don't
            // show.
            float fill = BloodMl(tank) / CarmineHanddrill.TankMl;
            if (item.condition != fill)
                item.condition = fill;
        }
    }
}
