/*
 * Adds an elder wall strider spider, its body segments and pincers, and several item and light
 * helpers. Bites and pincer hits damage the player's limbs, which are weakened when a viscerae
 * bubble shield blocks them. Each hit makes the spider retreat for a while, and any hit on the
 * spider or its segments ends that retreat and sends it back toward the player. Harmony
 * prefix/postfix pairs raise static flags while a player melee attack or a gunshot is running, so
 * tick deaths inside those calls can be counted. The rest of the file covers a jelly that restores
 * item condition, a poultice, camera-based culling of vine lights, and a transpiler that lets
 * multiplayer rope spawning find prefabs registered by mods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using CUCoreLib.Helpers;
using CUCoreLib.Networking;
using CUCoreLib.Registries;
using HarmonyLib;
using InfestedPlanet;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
using Extensions = CUCoreLib.Helpers.StatusExtensions;

namespace NewDescents
{
/// <summary>
/// Each timer is stored as an absolute Time.time deadline, and the properties compare against it,
/// so a value of 0 means the timer has expired.
/// </summary>
sealed class ElderWallStriderSpider : SpiderHandler
{
    const float MainBiteCooldownSeconds = 12f;
    const float BubbleBiteShare = 0.30f;
    float forcePlayerTargetUntil, forcedDeaggroUntil, mainBiteCooldownUntil;
    internal bool ForcePlayerTarget => Time.time < forcePlayerTargetUntil;
    internal bool IsForcefullyDeaggroed => Time.time < forcedDeaggroUntil;
    internal bool IsMainBiteOnCooldown => Time.time < mainBiteCooldownUntil;
    /// <summary>
    /// False during a forced retreat. Otherwise it needs a player body plus either an active forced
    /// target or a movement target within 1.5 units of that body.
    /// </summary>
    internal bool IsPlayerAggroed => !IsForcefullyDeaggroed && PlayerCamera.main != null && PlayerCamera.main.body is { } body && body != null && (ForcePlayerTarget || Vector2.Distance(target, body.transform.position) < 1.5f);

    /// <summary>
    /// When the shield blocks, the base damage fields are scaled by 0.30 only for the base call and
    /// then restored. If the restore were skipped, the shrink would compound on every bite.
    /// Example: biteSkinDamage 20 becomes 6 during the call and is 20 again afterwards.
    /// </summary>
    public override void DamageLimb(Limb limb)
    {
        bool blocked = limb != null && limb.body != null && VisceraeBubbleShield.Blocks(limb.body);
        float skin = biteSkinDamage, muscle = biteMuscleDamage, pain = bitePain, bleed = bleedDamage, venom = venomAmount;
        if (blocked) { biteSkinDamage *= BubbleBiteShare; biteMuscleDamage *= BubbleBiteShare; bitePain *= BubbleBiteShare; bleedDamage *= BubbleBiteShare; venomAmount *= BubbleBiteShare; }
        base.DamageLimb(limb);
        if (blocked) { biteSkinDamage = skin; biteMuscleDamage = muscle; bitePain = pain; bleedDamage = bleed; venomAmount = venom; }
        // This runs before the null check, so the 180 s engagement is marked even when the limb or
        // its body is null.
        GetComponent<ElderWallStriderBehaviour>()?.MarkEngaged(180f);
        if (limb == null || limb.body == null) return;
        Sound.Play("fleshrip", limb.transform.position);
        // An unblocked bite dismembers with 50% chance. Any other bite raises bleed to at least
        // 45, or to 13.5 (45 × 0.30) when blocked.
        if (!blocked && UnityEngine.Random.value < 0.5f)
        {
            Limb dismemberable = limb;
            // Heads, abdomens, vital limbs and already removed limbs are swapped for a random
            // eligible limb, and that search can return null.
            if (dismemberable.isHead || dismemberable.isAbdomen || dismemberable.isVital || dismemberable.dismembered) dismemberable = FindDismemberableLimb(limb.body);
            if (dismemberable != null) dismemberable.Dismember();
        }
        else { float bleedSeconds = blocked ? 45f * BubbleBiteShare : 45f; limb.bleedAmount = Mathf.Max(limb.bleedAmount, bleedSeconds); }
        // A null limb or body returns earlier, so the bite cooldown and retreat only follow a bite
        // that landed on a body.
        mainBiteCooldownUntil = Time.time + MainBiteCooldownSeconds;
        RetreatFrom(limb.transform.position, 180f);
    }

    /// <summary>
    /// A blocked pincer hit only marks 5 s of engagement: it deals no damage and starts no retreat.
    /// Armor is floored at 1 so it only ever reduces damage. Example: armor 2 gives skin −12,
    /// muscle −8, bleed +10, pain +19.
    /// </summary>
    internal void PincerHit(Limb limb, Vector2 contactPoint)
    {
        if (limb == null || limb.body == null) return;
        GetComponent<ElderWallStriderBehaviour>()?.MarkEngaged(5f);
        if (VisceraeBubbleShield.Blocks(limb.body)) return;
        Sound.Play("fleshrip", contactPoint);
        float armor = Mathf.Max(1f, limb.GetArmorReduction());
        limb.DamageWearables(0.5f);
        limb.skinHealth -= 24f / armor; limb.muscleHealth -= 16f / armor;
        limb.bleedAmount += 20f / armor; limb.pain += 38f / armor;
        limb.body.venomTotal += 5f; limb.body.adrenaline += 45f; limb.body.eyeScareTime = 3f;
        RetreatFrom(contactPoint, 5f);
    }

    /// <summary>
    /// Both entry points ignore the damage amount and wake the spider with the same 5 s engagement.
    /// </summary>
    internal void Reaggro(float damage) => WakeAndReaggro(5f);
    public void AnimalHit(float damage) => WakeAndReaggro(5f);

    /// <summary>
    /// Cancels any retreat, forces player targeting for at least 5 s and clears stun. Threat time
    /// scale and music are applied only when a player body exists. moveTime is zeroed only when it
    /// exceeds the wait maximum.
    /// </summary>
    void WakeAndReaggro(float engageSeconds)
    {
        forcedDeaggroUntil = 0f;
        forcePlayerTargetUntil = Time.time + Mathf.Max(engageSeconds, 5f);
        stunTime = 0f;
        if (PlayerCamera.main != null && PlayerCamera.main.body != null) PlayerCamera.main.SetTimeScale(PlayerCamera.SpeedType.threat, false, false);
        if (PlayerCamera.main != null && PlayerCamera.main.body != null) PlayThreatMusic();
        if (moveTime > moveWaitTime.max) moveTime = 0f;
        GetComponent<ElderWallStriderBehaviour>()?.ForceEngaged(engageSeconds);
        ReaggroPlayer();
    }

    public void AnimalDeath()
    {
        GetComponent<ElderWallStriderBehaviour>()?.HandleDeath();
        base.AnimalDeath();
    }

    /// <summary>
    /// With no player body, the target falls back to the spider's own position. Movement and bite
    /// timers are zeroed so it can act at once.
    /// </summary>
    void ReaggroPlayer()
    {
        Vector3 playerPos = PlayerCamera.main != null && PlayerCamera.main.body != null ? PlayerCamera.main.body.transform.position : transform.position;
        target = playerPos;
        moveTime = 0f;
        biteCooldown = 0f;
        PlayThreatMusic();
    }

    /// <summary>
    /// Negative durations clamp to 0. The spider flees 18 units directly away from the player, or
    /// from the contact point when there is no player. Example: spider at (0,0), player at (3,4)
    /// gives away (−0.6,−0.8) and target (−10.8,−14.4). biteCooldown is only ever raised here.
    /// </summary>
    void RetreatFrom(Vector2 point, float seconds)
    {
        forcePlayerTargetUntil = 0f;
        forcedDeaggroUntil = Time.time + Mathf.Max(0f, seconds);
        Body player = PlayerCamera.main != null ? PlayerCamera.main.body : null;
        Vector2 threatCenter = player != null ? player.transform.position : (Vector3)point;
        Vector2 away = ((Vector2)transform.position - threatCenter).normalized;
        // A spider standing exactly on the threat normalizes to zero, so it falls back to fleeing
        // left.
        if (away == Vector2.zero) away = Vector2.left;
        target = (Vector2)transform.position + away * 18f;
        moveTime = 0f;
        biteCooldown = Mathf.Max(biteCooldown, seconds);
    }

    /// <summary>
    /// Makes up to 100 random picks from index 3 upward, since Range excludes the length. A
    /// candidate qualifies only if its connectedLimbs list exists and none of those limbs is
    /// dismembered. Returns null for three or fewer limbs, or if every attempt fails.
    /// </summary>
    static Limb FindDismemberableLimb(Body body)
    {
        if (body.limbs == null || body.limbs.Length <= 3) return null;
        for (int attempt = 0; attempt < 100; attempt++)
        {
            Limb candidate = body.limbs[UnityEngine.Random.Range(3, body.limbs.Length)];
            if (candidate == null || candidate.isHead || candidate.isAbdomen || candidate.isVital || candidate.dismembered) continue;
            if (candidate.connectedLimbs == null) continue;
            bool connectedAlive = true;
            foreach (Limb connected in candidate.connectedLimbs)
                if (connected != null && connected.dismembered) connectedAlive = false;
            if (connectedAlive) return candidate;
        }
        return null;
    }
}

/// <summary>
/// Lives on a segment or horn and relays hits and deaths from that object to the owning spider and
/// its behaviour.
/// </summary>
sealed class ElderWallStriderPart : MonoBehaviour
{
    ElderWallStriderSpider spider;
    BuildingEntity part;
    bool horn;

    /// <summary>
    /// If Configure runs before Start, Start keeps the given owner. Otherwise the owner is looked
    /// up in the parents.
    /// </summary>
    internal void Configure(bool isHorn, ElderWallStriderSpider owner)
    {
        horn = isHorn;
        spider = owner;
    }

    void Start()
    {
        if (spider == null) spider = GetComponentInParent<ElderWallStriderSpider>();
        part = GetComponent<BuildingEntity>();
    }

    /// <summary>
    /// Only horns play a sound, and only on positive damage. Every hit, including zero damage,
    /// reaggros the spider.
    /// </summary>
    public void AnimalHit(float damage)
    {
        if (part == null) part = GetComponent<BuildingEntity>();
        if (horn && damage > 0f) Sound.Play("gore", transform.position);
        if (spider != null) spider.Reaggro(damage);
    }

    /// <summary>
    /// The behaviour is told which segment died by its GameObject name. Only horns then spawn the
    /// gore sound and the BloodExplosion resource.
    /// </summary>
    public void AnimalDeath()
    {
        ElderWallStriderBehaviour behaviour = spider != null ? spider.GetComponent<ElderWallStriderBehaviour>() : GetComponentInParent<ElderWallStriderBehaviour>();
        if (behaviour != null) behaviour.OnSegmentDeath(gameObject.name);
        if (!horn) return;
        Sound.Play("gore", transform.position);
        GameObject blood = Resources.Load<GameObject>("BloodExplosion");
        if (blood != null) UnityEngine.Object.Instantiate(blood, transform.position, Quaternion.identity);
    }
}

/// <summary>
/// Damages limbs, terrain blocks and buildings through physics callbacks and a timed overlap sweep.
/// A shared cooldown keeps it to one hit per window.
/// </summary>
sealed class ElderWallStriderPincer : MonoBehaviour
{
    internal float Damage = 80f;
    /// <summary>
    /// cooldown gates every hit path. scanCooldown limits the overlap sweep to once per 0.12 s.
    /// </summary>
    float cooldown, scanCooldown;
    ElderWallStriderSpider spider;
    ElderWallStriderBehaviour behaviour;
    Collider2D ownCollider;
    BuildingEntity building;

    void Start()
    {
        spider = GetComponentInParent<ElderWallStriderSpider>();
        behaviour = GetComponentInParent<ElderWallStriderBehaviour>();
        ownCollider = GetComponent<Collider2D>();
        building = GetComponent<BuildingEntity>();
    }

    void Update()
    {
        // A pincer whose building health is below 0.5 is inert. The same check repeats in each Hit
        // overload because physics callbacks do not go through Update.
        if (building != null && BuildingEntityHealth.GetHealth(building) < 0.5f) return;
        cooldown -= Time.deltaTime;
        scanCooldown -= Time.deltaTime;
        if (scanCooldown > 0f) return;
        // An extra, independent sweep across the pincer's footprint.
        scanCooldown = 0.12f;
        // scanCooldown is already reset at this point, so a skipped sweep still waits 0.12 s
        // before the next try.
        if (cooldown > 0f || WorldGeneration.world == null || (behaviour != null && behaviour.IsFarDormant)) return;
        Bounds bounds = ownCollider != null ? ownCollider.bounds : new Bounds(transform.position, Vector3.one);
        // The box matches the collider bounds, or a unit box when there is no collider. It is
        // rotated by the pincer's z angle and tests only the Ground layer.
        Collider2D[] hits = Physics2D.OverlapBoxAll(bounds.center, bounds.size, transform.eulerAngles.z, LayerMask.GetMask("Ground"));
        foreach (Collider2D hit in hits)
        {
            if (hit == null || hit.transform.root == transform.root) continue;
            // The normal points from the contact to the pincer. When the two are within 0.1 units,
            // transform.right is used instead.
            Vector2 point = hit.ClosestPoint(transform.position), normal = ((Vector2)transform.position - point);
            if (normal.sqrMagnitude < 0.01f) normal = transform.right;
            Hit(hit.gameObject, point, normal.normalized);
            // Stops at the first target that started a cooldown. A hit that set no cooldown lets
            // the loop continue.
            if (cooldown > 0f) break;
        }
    }

    /// <summary>
    /// The Stay callbacks fire every physics step, and the cooldown is what keeps damage to one hit
    /// per window.
    /// </summary>
    void OnCollisionEnter2D(Collision2D collision) => Hit(collision);
    void OnCollisionStay2D(Collision2D collision) => Hit(collision);
    void OnTriggerEnter2D(Collider2D collider) => Hit(collider);
    void OnTriggerStay2D(Collider2D collider) => Hit(collider);

    void Hit(Collision2D collision)
    {
        if (building != null && BuildingEntityHealth.GetHealth(building) < 0.5f) return;
        if (collision == null || collision.transform.root == transform.root || cooldown > 0f) return;
        ContactPoint2D contact = collision.GetContact(0);
        Hit(collision.gameObject, contact.point, contact.normal);
    }

    void Hit(Collider2D collider)
    {
        if (building != null && BuildingEntityHealth.GetHealth(building) < 0.5f) return;
        if (collider == null || collider.transform.root == transform.root || cooldown > 0f) return;
        // Triggers give no contact point, so the pincer's own position and the direction from the
        // collider to the pincer are used.
        Hit(collider.gameObject, transform.position, (transform.position - collider.transform.position).normalized);
    }

    /// <summary>
    /// A limb gets PincerHit and a 0.7 s cooldown, even when no spider was found. Anything else
    /// damages the world block and takes half damage as building health if it belongs to another
    /// root, then sets a 0.2 s cooldown.
    /// </summary>
    void Hit(GameObject target, Vector2 point, Vector2 normal)
    {
        if (building != null && BuildingEntityHealth.GetHealth(building) < 0.5f) return;
        if (target == null || target.transform.root == transform.root || cooldown > 0f) return;
        Limb limb = Body.LimbFromObject(target, point);
        if (limb != null)
        {
            spider?.PincerHit(limb, point);
            cooldown = 0.7f;
            return;
        }
        if (WorldGeneration.world != null)
        {
            // Stepping 0.5 units against the normal samples inside the struck surface. Example:
            // point (10,5) with normal (1,0) samples (9.5,5).
            Vector2Int block = WorldGeneration.world.WorldToBlockPos(point - normal * 0.5f);
            WorldGeneration.world.DamageBlock(block, Damage, true, false, true);
            BuildingEntity hitBuilding = target.GetComponent<BuildingEntity>();
            if (hitBuilding != null && hitBuilding.transform.root != transform.root) BuildingEntityHealth.SetHealth(hitBuilding, BuildingEntityHealth.GetHealth(hitBuilding) - Damage * 0.5f);
            cooldown = 0.2f;
        }
    }
}

/// <summary>
/// The flag is true only while Body.Attack runs, so AnimalHit calls nested in that attack can see
/// it.
/// </summary>
[HarmonyPatch(typeof(Body), "Attack")]
static class ElderWallStriderMeleePatch
{
    [HarmonyPrefix]
    static void Prefix() => ElderWallStriderBehaviour.PlayerMeleeUnderway = true;

    [HarmonyPostfix]
    static void Postfix() => ElderWallStriderBehaviour.PlayerMeleeUnderway = false;
}

[HarmonyPatch(typeof(TurretScript), "Shoot")]
static class ElderWallStriderGunfirePatch
{
    /// <summary>
    /// Only shots with no ignoreTrans set count as player gunfire.
    /// </summary>
    [HarmonyPrefix]
    static void Prefix(FireInfo info) => ElderWallStriderBehaviour.PlayerGunfireUnderway = info.ignoreTrans == null;

    [HarmonyPostfix]
    static void Postfix() => ElderWallStriderBehaviour.PlayerGunfireUnderway = false;
}

/// <summary>
/// Runs before the original AnimalHit. A kill counts only during player melee or gunfire, on an
/// animal entity with health below 0.5 whose id is one of the two tick ids.
/// </summary>
[HarmonyPatch(typeof(SpiderHandler), "AnimalHit")]
static class ElderWallStriderTickKillPatch
{
    [HarmonyPrefix]
    static void Prefix(SpiderHandler __instance)
    {
        if (!ElderWallStriderBehaviour.PlayerMeleeUnderway && !ElderWallStriderBehaviour.PlayerGunfireUnderway) return;
        BuildingEntity entity = __instance.GetComponent<BuildingEntity>();
        if (entity == null || !entity.animal || entity.health >= 0.5f) return;
        if (entity.id != "cavetick" && entity.id != "overgrowntick") return;
        ElderWallStriderBehaviour.NoteTickKill();
    }
}

[HarmonyPatch(typeof(PlayerCamera), "TryPerformInventoryAction")]
static class EndomorphicJellyPatch
{
    /// <summary>
    /// Returning true lets the original inventory action run. Once jelly is dropped on an
    /// overlapped button holding an item, the action is reported as done and the original is
    /// skipped, even if the restore was refused.
    /// </summary>
    [HarmonyPrefix]
    static bool ApplyJelly(PlayerCamera __instance, RaycastResult hit, List<RaycastResult> uiCasts, ref bool __result)
    {
        Item dragged = __instance.dragItem;
        if (!dragged || dragged.id != "endomorphicjelly" || !hit.gameObject || !hit.gameObject.TryGetComponent(out InvButton button) || !button.Overlaps(uiCasts)) return true;
        Item target = button.GetItem();
        if (!target) return true;
        TryRestoreCondition(dragged, target);
        __result = true;
        return false;
    }

    /// <summary>
    /// Adds 0.25 condition, capped at 1, and empties the whole jelly. Example: 0.5 becomes 0.75,
    /// and 0.9 becomes 1.0. Refused for the same item, empty jelly, negative or full condition, and
    /// water containers.
    /// </summary>
    internal static bool TryRestoreCondition(Item jelly, Item target)
    {
        if (!jelly || !target || ReferenceEquals(jelly, target) || jelly.id != "endomorphicjelly" || jelly.condition <= 0f || target.condition < 0f || target.condition >= 1f || target.GetComponent<WaterContainerItem>()) return false;
        target.condition = Mathf.Min(1f, target.condition + .25f);
        jelly.condition = 0f;
        return true;
    }
}

static class GringlevineBulbPoultice
{
    internal const float DisinfectSeconds = 160f;
    /// <summary>
    /// Each use costs 5 skin and 10 muscle, disinfects for 160 s, lowers toxic exposure by 1 within
    /// 0–100, and uses up 1 condition.
    /// </summary>
    internal static void Apply(Limb limb, Item item)
    {
        if (!limb || !item || !limb.body || item.condition <= 0f) return;
        limb.skinHealth -= 5f;
        limb.muscleHealth -= 10f;
        limb.SetDisinfect(DisinfectSeconds);
        Extensions.GetStatus<ToxicPoisonStatus>(limb.body).Exposure = Mathf.Clamp(Extensions.GetStatus<ToxicPoisonStatus>(limb.body).Exposure - 1f, 0f, 100f);
        item.condition -= 1f;
        Sound.Play("goo", limb.body.transform.position);
    }
}

/// <summary>
/// Every 0.1 s of unscaled time, each light's enabled state follows whether it sits inside a
/// rectangle 1.5 times the orthographic half-size. Example: size 10 and aspect 16/9 give ±26.7 by
/// ±15 units.
/// </summary>
static class GringlevineLightCulling
{
    static readonly List<Light2D> Lights = new();
    static float nextCheck;
    internal static void Register(GameObject instance)
    {
        Light2D light = instance != null ? instance.transform.Find("Light 2D")?.GetComponent<Light2D>() : null;
        if (light != null && !Lights.Contains(light)) Lights.Add(light);
        // Resetting nextCheck makes the next Update recheck straight away.
        nextCheck = 0f;
    }
    internal static void Update()
    {
        if (Lights.Count == 0 || Time.unscaledTime < nextCheck) return;
        nextCheck = Time.unscaledTime + .1f;
        Camera camera = Camera.main;
        // With no camera, or a perspective one, lights keep their current state.
        if (camera == null || !camera.orthographic) return;
        float vertical = camera.orthographicSize * 1.5f, horizontal = vertical * camera.aspect;
        // Iterating backward lets destroyed lights be removed without skipping the entry after
        // them.
        for (int index = Lights.Count - 1; index >= 0; index--)
        {
            Light2D light = Lights[index]; if (light == null) { Lights.RemoveAt(index); continue; }
            Vector3 local = camera.transform.InverseTransformPoint(light.transform.position);
            bool visible = Mathf.Abs(local.x) <= horizontal && Mathf.Abs(local.y) <= vertical;
            if (light.enabled != visible) light.enabled = visible;
        }
    }
    internal static void Clear() { Lights.Clear(); nextCheck = 0f; }
}

/// <summary>
/// Rewrites the multiplayer rope receiver so its Resources.Load and Instantiate calls go through
/// the helpers below.
/// </summary>
static class GringlevineRopeCompatibility
{
    internal static void Install(Harmony harmony)
    {
        Type type = MultiplayerApi.ResolveKrokMpType("KrokoshaCasualtiesMP.Krokosha_BuildingEntity_Rope_TrackerComponent");
        // A missing tracker type returns silently, while a type without the receiver method logs a
        // warning.
        if (type == null) return;
        MethodInfo method = AccessTools.DeclaredMethod(type, "Client_ThereIsARope");
        if (method == null) { Plugin.Logger.LogWarning("Gringlevine rope compatibility: KrokMP rope receiver was not found."); return; }
        harmony.Patch(method, transpiler: new(typeof(GringlevineRopeCompatibility), nameof(ResolveRuntimeRope)));
    }

    static UnityEngine.Object LoadRope(string id)
    {
        UnityEngine.Object resourcePrefab = Resources.Load(id);
        // The Resources result comes first. The registry prefab is used only when Resources
        // returns nothing and the id is registered.
        return resourcePrefab != null || !BuildingEntityRegistry.TryGetPrefab(id, out GameObject modPrefab) ? resourcePrefab : modPrefab;
    }

    /// <summary>
    /// For registered entities, climbable auto-setting is disabled and the object activated. A null
    /// prefab returns null rather than reaching Instantiate.
    /// </summary>
    static UnityEngine.Object InstantiateRope(UnityEngine.Object prefab, Vector3 position, Quaternion rotation)
    {
        if (prefab == null) return null;
        UnityEngine.Object instance = UnityEngine.Object.Instantiate(prefab, position, rotation);
        if (instance is GameObject gameObject && gameObject.TryGetComponent(out BuildingEntity entity) && BuildingEntityRegistry.IsRegistered(entity.id))
        {
            Climbable climbable = gameObject.GetComponent<Climbable>();
            if (climbable != null) climbable.autoSet = false;
            gameObject.SetActive(true);
        }
        return instance;
    }

    static IEnumerable<CodeInstruction> ResolveRuntimeRope(IEnumerable<CodeInstruction> instructions)
    {
        // A generic parameter count of 0 selects the non-generic Load(string) overload.
        MethodInfo load = typeof(Resources).GetMethod(nameof(Resources.Load), 0, new[] { typeof(string) });
        MethodInfo instantiate = AccessTools.Method(typeof(UnityEngine.Object), nameof(UnityEngine.Object.Instantiate), new[] { typeof(UnityEngine.Object), typeof(Vector3), typeof(Quaternion) });
        int loads = 0, instantiations = 0;
        foreach (CodeInstruction instruction in instructions)
        {
            if (instruction.Calls(load)) { instruction.opcode = OpCodes.Call; instruction.operand = AccessTools.Method(typeof(GringlevineRopeCompatibility), nameof(LoadRope)); loads++; }
            else if (instruction.Calls(instantiate)) { instruction.opcode = OpCodes.Call; instruction.operand = AccessTools.Method(typeof(GringlevineRopeCompatibility), nameof(InstantiateRope)); instantiations++; }
            yield return instruction;
        }
        // This throws only after every instruction has been yielded, when the method did not
        // contain exactly one load and one instantiation.
        if (loads != 1 || instantiations != 1) throw new InvalidOperationException("KrokMP rope receiver changed; expected one resource load and one instantiation.");
    }
}
}
