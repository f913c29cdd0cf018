using System;
using System.Linq;
using CUCoreLib.Helpers;
using CUCoreLib.Registries;
using UnityEngine;
using Xunit;

namespace NewDescents.Tests;

public class VisceraeSystemsTests
{
    static Body InViscerae()
    {
        Game.StartRun(1, 7);
        Body body = Game.Player;
        WorldGeneration world = WorldGeneration.world;
        Vector2Int at = world.WorldToBlockPos(body.transform.position);
        for (int x = at.x - 3; x <= at.x + 3; x++)
            for (int y = at.y - 4; y <= at.y + 3; y++)
            {
                if (Viscerae.IsPus(world.GetBlock(new Vector2Int(x, y)))) world.SetBlock(new Vector2Int(x, y), 0);
                FluidManager.main.SetLiquid(x, y, 0);
            }
        foreach (BuildingEntity b in UnityEngine.Object.FindObjectsOfType<BuildingEntity>())
            if (b.GetComponent<VisceraeEyeLatch>() || b.GetComponent<VisceraeFlyer>() || Vector2.Distance(b.transform.position, body.transform.position) < 20f) UnityEngine.Object.Destroy(b.gameObject);
        foreach (Item item in UnityEngine.Object.FindObjectsOfType<Item>())
            if (item.transform.parent == null && Vector2.Distance(item.transform.position, body.transform.position) < 20f) UnityEngine.Object.Destroy(item.gameObject);
        Game.Frames(1);
        body.GetStatus<VisceraeIchorBurnStatus>().Exposure = body.GetStatus<VisceraeDigestionStatus>().Exposure = 0f;
        body.GetStatus<VisceraeParasiteStatus>().Amount = body.GetStatus<VisceraeAssimilationStatus>().Progress = 0f;
        return body;
    }

    static MoodleRegistry.Moodle Moodle<T>() => MoodleRegistry.Active.FirstOrDefault(m => m.Id == "status:" + typeof(T).FullName);

    // Job 32: fog, motes, god rays, ambience, screen tint, parallax, heartbeat pulsing and the radiation band dress the layer.
    [Fact]
    public void EnvironmentDressesTheLayer()
    {
        InViscerae();
        RadiationLine line = UnityEngine.Object.FindObjectOfType<RadiationLine>();
        SpriteRenderer vanilla = line.GetComponent<SpriteRenderer>();
        line.active = true;
        Transform squish = UnityEngine.Object.FindObjectOfType<VisceraePulseSquish>().transform;
        var scales = new System.Collections.Generic.HashSet<Vector3>();
        for (int i = 0; i < 120; i++) { Game.Frames(1); scales.Add(squish.localScale); }
        Assert.True(scales.Count > 10);
        Assert.True(RenderSettings.fog);
        Assert.Equal(0.005f, RenderSettings.fogDensity);
        Assert.Equal(20, UnityEngine.Object.FindObjectOfType<VisceraeMotes>().transform.childCount);
        Assert.Contains(UnityEngine.Object.FindObjectsOfType<UnityEngine.Rendering.Universal.Light2D>(), l => l.name == "Viscerae God Ray");
        Assert.True(GameObject.Find("Viscerae Ambience").GetComponent<AudioSource>().isPlaying);
        Assert.Equal(new Color(0.92f, 0.4f, 0.62f, 1f), PlayerCamera.main.blurPass.GetColor("_DropletColor"));
        Assert.True(GameObject.Find("Viscerae Parallax").GetComponentsInChildren<ToxicParallax>().Length >= 3);
        Assert.False(vanilla.enabled);
        Assert.True(line.transform.Find("Viscerae Radiation Band").childCount > 0);
    }

    // Job 33: digestion, parasites, assimilation drift, ichor burn, their moodles, armour burn and ichor glow each frame.
    [Fact]
    public void HazardsWearTheBodyEachFrame()
    {
        Body body = InViscerae();
        Limb head = body.limbs[0];
        body.WearItem(Utils.Create("riothelmet", body.transform.position).GetComponent<Item>());
        float armour = head.GetArmorReduction();
        body.GetStatus<VisceraeDigestionStatus>().Exposure = 95f;
        body.GetStatus<VisceraeParasiteStatus>().Amount = 60f;
        body.GetStatus<VisceraeIchorBurnStatus>().Exposure = 80f;
        float hunger = body.hunger, muscle = head.muscleHealth, sickness = body.sicknessAmount;
        Game.Frames(60);
        Assert.True(head.skinHealth < 85f);
        Assert.True(head.muscleHealth < muscle - 0.5f);
        Assert.True(body.hunger < hunger - 0.04f);
        Assert.True(body.sicknessAmount > sickness);
        Assert.InRange(body.GetStatus<VisceraeAssimilationStatus>().Progress, 0.01f, 0.05f);
        Assert.True(head.GetArmorReduction() < armour - 1f);
        Assert.NotNull(body.GetComponentInChildren<UnityEngine.Rendering.Universal.Light2D>());
        Assert.NotNull(Moodle<VisceraeDigestionStatus>());
        Assert.NotNull(Moodle<VisceraeParasiteStatus>());
        Assert.NotNull(Moodle<VisceraeIchorBurnStatus>());
        body.GetStatus<VisceraeIchorBurnStatus>().Exposure = 0f;
        Game.Frames(2);
        Assert.Null(body.GetComponent<VisceraeIchorGlow>());
    }

    // Job 34: assimilation gains (bites, blood, claw wrecks), its effects (hunger, lock), loot bonus on broken anatomy and material regrowth.
    [Fact]
    public void AssimilationGainsEffectsAndLoot()
    {
        Body body = InViscerae();
        WorldGeneration world = WorldGeneration.world;
        var meter = body.GetStatus<VisceraeAssimilationStatus>();
        body.UseItem(Utils.Create("viscerachunk", body.transform.position).GetComponent<Item>());
        Assert.InRange(meter.Progress, 3f, 3.01f);
        Vector2Int cell = world.WorldToBlockPos(body.limbs[0].transform.position);
        FluidManager.main.SetLiquid(cell.x, cell.y, Viscerae.BloodByte);
        meter.Progress = 0f;
        Game.Frames(60);
        Assert.InRange(meter.Progress, 0.07f, 0.08f);
        FluidManager.main.SetLiquid(cell.x, cell.y, 0);
        BuildingEntity[] anatomy = UnityEngine.Object.FindObjectsOfType<VisceraeLootBonus>().Select(b => b.GetComponent<BuildingEntity>()).ToArray();
        BuildingEntity clawed = anatomy[0];
        Vector3 home = body.transform.position;
        body.transform.position = clawed.transform.position + Vector3.right;
        body.targetLookPos = clawed.transform.position;
        float before = meter.Progress;
        Assert.True(body.Attack(new AttackInfo { unarmed = true, damage = 5f, structuralDamage = 1000f, distance = 3f }, 0));
        Game.Frames(1);
        Assert.InRange(meter.Progress - before, 1.05f, 1.1f);
        body.transform.position = home;
        meter.Progress = 100f;
        body.hunger = 80f;
        float hungerRate = body.BaseHungerRate;
        int depth = world.biomeDepth;
        world.ContinueRun();
        Game.Frames(3);
        Assert.Same(world, WorldGeneration.world);
        Assert.Equal(depth, world.biomeDepth);
        Item torn = Utils.Create("viscerachunk", body.transform.position).GetComponent<Item>();
        torn.condition = 0.5f;
        int items = UnityEngine.Object.FindObjectsOfType<Item>().Length;
        foreach (BuildingEntity building in anatomy.Skip(1)) building.health = 0f;
        Game.Frames(60);
        Assert.True(torn.condition > 0.501f);
        Assert.True(UnityEngine.Object.FindObjectsOfType<Item>().Length - items > 2 * (anatomy.Length - 1));
        meter.Progress = 0f;
        Assert.Equal(hungerRate / 1.5f, body.BaseHungerRate, 6);
    }

    static float Wounds(Body body) => body.limbs.Sum(l => 200f - l.skinHealth - l.muscleHealth + l.pain) + 100f - body.bloodVolume;

    // Job 35: the monsters go for the player: eye latches, maw lashes its tendril, bat dives and bites, mawflower, claw nest and bladder bite, eyestalk watches.
    [Fact]
    public void MonstersGoForThePlayer()
    {
        Body body = InViscerae();
        string[] ids = { "atropuseye", "maw", "fublackbat", "mawflower", "clawnest", "bilebladder", "eyestalk" };
        foreach (BuildingEntity other in UnityEngine.Object.FindObjectsOfType<BuildingEntity>().Where(b => ids.Contains(b.id))) UnityEngine.Object.Destroy(other.gameObject);
        Vector3 at = body.transform.position;
        (string id, Vector3 offset, int frames)[] cases = { ("atropuseye", Vector3.zero, 5), ("maw", new Vector3(0f, 6f), 300), ("fublackbat", new Vector3(4f, 0f), 30), ("mawflower", Vector3.right, 10), ("clawnest", Vector3.right, 30), ("bilebladder", new Vector3(0f, 2f), 5) };
        foreach (var (id, offset, frames) in cases)
        {
            body.FullHeal();
            body.GetStatus<VisceraeDigestionStatus>().Exposure = body.GetStatus<VisceraeParasiteStatus>().Amount = 0f;
            body.GetStatus<VisceraeAssimilationStatus>().Progress = 30f;
            GameObject monster = BuildingEntityRegistry.Spawn(id, at + offset);
            Game.Frames(frames);
            if (id == "fublackbat")
            {
                Assert.True(monster.GetComponent<Rigidbody2D>().velocity.x < -1f);
                float pain = body.limbs[3].pain;
                monster.SendMessage("OnTriggerEnter2D", body.limbs[3].GetComponent<Collider2D>());
                // A bat bites for 15, scaled 1.3 by the meter at 30.
                Assert.Equal(15f * 1.3f, body.limbs[3].pain - pain, 2);
            }
            Assert.True(Wounds(body) > 1f, id);
            UnityEngine.Object.Destroy(monster);
            Game.Frames(1);
        }
        // A tendril cast straight down into rock damages the first solid block under the surface.
        WorldGeneration world = WorldGeneration.world;
        Vector2 from = at + new Vector3(3f, 0f);
        Vector2Int rock = world.WorldToBlockPos(from);
        while (world.GetBlock(rock) == 0) rock.y--;
        GameObject maw = BuildingEntityRegistry.Spawn("maw", at + new Vector3(0f, 40f));
        BuildingEntityRegistry.Spawn(VisceraeMaw.TendrilId, from).GetComponent<VisceraeMawTendril>().Cast(maw.GetComponent<VisceraeMawTrap>(), from + Vector2.down * 10f);
        Game.Frames(30);
        Assert.True(world.GetBlock(rock) == 0 || world.blockDamages.Any(d => d.pos == rock));
        UnityEngine.Object.Destroy(maw);
        var meter = body.GetStatus<VisceraeAssimilationStatus>();
        meter.Progress = 0f;
        BuildingEntity stalk = BuildingEntityRegistry.Spawn("eyestalk", at + new Vector3(5f, 0f)).GetComponent<BuildingEntity>();
        Game.Frames(60);
        Assert.InRange(meter.Progress, 0.15f, 0.2f);
        Assert.Equal(Locale.GetBuilding("eyestalkgazedsc"), stalk.description);
    }

    // Rule: the hazard moodles switch on and climb at their levels (digestion 28/60/90, parasites 25/55/80, ichor 25/50/75).
    [Fact]
    public void HazardMoodlesSwitchOnAtTheirLevels()
    {
        Body body = InViscerae();
        var digestion = body.GetStatus<VisceraeDigestionStatus>();
        var parasite = body.GetStatus<VisceraeParasiteStatus>();
        var burn = body.GetStatus<VisceraeIchorBurnStatus>();
        (float value, int intensity)[] table = { (27.9f, -1), (28f, 1), (59.9f, 1), (60f, 2), (89.9f, 2), (90f, 3) };
        foreach (var (value, intensity) in table)
        {
            digestion.Exposure = value;
            Game.Frames(1);
            Assert.Equal(intensity, Moodle<VisceraeDigestionStatus>()?.Intensity ?? -1);
            Assert.Equal(intensity == 3, Moodle<VisceraeDigestionStatus>()?.Critical ?? false);
        }
        (float value, int intensity)[] parasites = { (24.9f, -1), (25f, 1), (55f, 2), (79.9f, 2), (80f, 3) };
        foreach (var (value, intensity) in parasites)
        {
            parasite.Amount = value;
            Game.Frames(1);
            Assert.Equal(intensity, Moodle<VisceraeParasiteStatus>()?.Intensity ?? -1);
        }
        (float value, int intensity)[] burns = { (24.9f, -1), (25f, 1), (49.9f, 1), (50f, 2), (75f, 3) };
        foreach (var (value, intensity) in burns)
        {
            burn.Exposure = value;
            Game.Frames(1);
            Assert.Equal(intensity, Moodle<VisceraeIchorBurnStatus>()?.Intensity ?? -1);
        }
    }

    // Rule: digestion wears skin by tier (0.06, 0.25 from 28, 0.75 from 60, 1.8 from 90 with muscle), parasites and burn over 28 feed it.
    [Fact]
    public void DigestionTiersAndFeeders()
    {
        Body body = InViscerae();
        Limb arm = body.limbs[3];
        var digestion = body.GetStatus<VisceraeDigestionStatus>();
        var parasite = body.GetStatus<VisceraeParasiteStatus>();
        (float exposure, float rate, bool muscle)[] tiers = { (27.5f, 0.06f, false), (28.5f, 0.25f, false), (59.5f, 0.25f, false), (60.5f, 0.75f, false), (89.5f, 0.75f, false), (90.5f, 1.81f, true) };
        foreach (var (exposure, rate, muscle) in tiers)
        {
            arm.skinHealth = arm.muscleHealth = 20f;
            digestion.Exposure = exposure;
            Game.Frames(1);
            Assert.Equal(20f - rate / 60f, arm.skinHealth, 4);
            Assert.Equal(muscle, arm.muscleHealth < 20f);
        }
        body.immunity = 100f;
        foreach (float amount in new[] { 27.5f, 28.5f })
        {
            digestion.Exposure = 0f;
            parasite.Amount = amount;
            Game.Frames(1);
            Assert.Equal(amount > 28f, digestion.Exposure > 0f);
            Assert.Equal(amount > 28f, parasite.Amount == amount);
        }
        parasite.Amount = 0f;
        foreach (float exposure in new[] { 27.5f, 28.5f })
        {
            digestion.Exposure = 0f;
            body.GetStatus<VisceraeIchorBurnStatus>().Exposure = exposure;
            Game.Frames(1);
            Assert.Equal(exposure > 28f, digestion.Exposure > 0f);
        }
    }

    // Rule: contact digestion holds off decay for 0.3 s, other sources do not.
    [Fact]
    public void ContactDigestionHoldsOffDecay()
    {
        Body body = InViscerae();
        var digestion = body.GetStatus<VisceraeDigestionStatus>();
        foreach (bool contact in new[] { false, true })
        {
            body.GetStatus<VisceraeAssimilationStatus>().Progress = 0f;
            digestion.Exposure = 0f;
            digestion.LastTouch = -1000f;
            VisceraeHazards.AddDigestion(body, 10f, contact);
            Game.Frames(10);
            Assert.Equal(contact ? 10f : 10f - 0.9f * 10f / 60f, digestion.Exposure, 3);
        }
    }
}
