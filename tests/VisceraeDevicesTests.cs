/*
 * Tests the Viscerae devices: the laser trap, the bloodgum shield and blood bubble ride with
 * gumtree regrowth, the Thorn Slinger's ammo-driven stats, and the Carmine Handdrill. InViscerae
 * starts the run with the arguments (1, 7) and clears a pocket around the player. It removes every
 * block right of the player's column, plus pus blocks anywhere in the box, and drains liquids. It
 * then destroys roaming Viscerae hazards and nearby entities and loose items, and after one frame
 * zeroes the Viscerae statuses, so each test starts from a known state.
 */
using System;
using System.Linq;
using CUCoreLib.Helpers;
using CUCoreLib.Registries;
using UnityEngine;
using Xunit;

namespace NewDescents.Tests;

public class VisceraeDevicesTests
{
    static Body InViscerae()
    {
        Game.StartRun(1, 7);
        Game.Set(EffectsQuality.SettingId, 0);
        Body body = Game.Player;
        WorldGeneration world = WorldGeneration.world;
        Vector2Int at = world.WorldToBlockPos(body.transform.position);
        for (int x = at.x - 3; x <= at.x + 12; x++)
            for (int y = at.y - 4; y <= at.y + 3; y++)
            {
                // Columns at or left of the player keep their solid blocks so the player keeps a
                // floor, and only pus is removed there.
                if (x > at.x || Viscerae.IsPus(world.GetBlock(new Vector2Int(x, y)))) world.SetBlock(new Vector2Int(x, y), 0);
                FluidManager.main.SetLiquid(x, y, 0);
            }
        foreach (BuildingEntity b in UnityEngine.Object.FindObjectsOfType<BuildingEntity>())
            if (b.GetComponent<VisceraeEyeLatch>() || b.GetComponent<VisceraeFlyer>() || b.GetComponent<VisceraeLaserTrapBehaviour>() || Vector2.Distance(b.transform.position, body.transform.position) < 20f) UnityEngine.Object.Destroy(b.gameObject);
        foreach (Item item in UnityEngine.Object.FindObjectsOfType<Item>())
            if (item.transform.parent == null && Vector2.Distance(item.transform.position, body.transform.position) < 20f) UnityEngine.Object.Destroy(item.gameObject);
        // Destroy takes effect at the end of the frame, so one frame passes before the statuses
        // are reset.
        Game.Frames(1);
        body.GetStatus<VisceraeIchorBurnStatus>().Exposure = body.GetStatus<VisceraeDigestionStatus>().Exposure = 0f;
        body.GetStatus<VisceraeParasiteStatus>().Amount = body.GetStatus<VisceraeAssimilationStatus>().Progress = 0f;
        return body;
    }

    static int Sparks() => UnityEngine.Object.FindObjectsOfType<SpriteRenderer>().Count(r => r.name == "Viscerae Laser Spark");

    // Job 36: Old Machinery fires 3 s and rests 3 s, burns the limb in its beam, grinds rock, sparks by effects quality and explodes once wrecked.
    [Fact]
    public void LaserTrapFiresBurnsGrindsAndExplodes()
    {
        Body body = InViscerae();
        WorldGeneration world = WorldGeneration.world;
        Vector3 at = body.transform.position;
        GameObject trap = BuildingEntityRegistry.Spawn("lasertrap", at + new Vector3(6f, 0f), Quaternion.identity);
        // Counts the frames in which radiation rose, which are the frames the beam hit; over 360
        // frames the count must fall between 160 and 200.
        int firing = 0;
        for (int i = 0; i < 360; i++)
        {
            float radiation = body.radiationSickness;
            Game.Frames(1);
            if (body.radiationSickness > radiation) firing++;
        }
        Assert.InRange(firing, 160, 200);
        Assert.Contains(body.limbs, l => l.skinHealth < 50f);
        Assert.True(Sparks() > 0);
        // The halo and the faded core are drawn as thick as the solid core or thicker.
        var beam = UnityEngine.Object.FindObjectsOfType<SpriteRenderer>().Where(r => r.name == "Viscerae Laser Beam").ToArray();
        Assert.Contains(beam, r => r.sprite != VisceraeThornSlinger.Pixel);
        // Every beam piece's drawn height, sprite height × local y scale, must be at least 0.25.
        Assert.All(beam, r => Assert.True(r.sprite.bounds.size.y * r.transform.localScale.y >= 0.25f));
        UnityEngine.Object.Destroy(trap);
        Game.Set(EffectsQuality.SettingId, 2);
        Vector2Int rock = world.WorldToBlockPos(at + new Vector3(12f, 0f));
        ushort tile = world.GetBlock(world.WorldToBlockPos(at + Vector3.down * 2f));
        Assert.NotEqual(0, tile);
        world.SetBlock(rock, tile);
        // The trap is rotated 180 degrees so that it aims right at the rock placed 12 units out,
        // rather than left at the player; at effects quality 2 it must produce no sparks.
        trap = BuildingEntityRegistry.Spawn("lasertrap", at + new Vector3(6f, 0f), Quaternion.Euler(0f, 0f, 180f));
        Game.Frames(360);
        Assert.True(world.GetBlock(rock) != tile || world.blockDamages.Any(d => d.pos == rock));
        Assert.Equal(0, Sparks());
        Game.Set(EffectsQuality.SettingId, 0);
        // With health set to 300 and 150 frames run, the trap must be gone and at least one limb
        // thrown left faster than 1.
        trap.GetComponent<BuildingEntity>().health = 300f;
        Game.Frames(150);
        Assert.True(trap == null);
        Assert.Contains(body.limbs, l => l.rb.velocity.x < -1f);
    }

    // Job 37: chewed bloodgum raises a blood-bubble shield (with overlay) that takes a hazard's bite; a bubble carries its rider and the gumtree regrows it.
    [Fact]
    public void BloodBubbleShieldsRidesAndRegrows()
    {
        Body body = InViscerae();
        Vector3 at = body.transform.position;
        body.UseItem(Utils.Create("bloodgum", at).GetComponent<Item>());
        Game.Frames(1);
        SpriteRenderer overlay = GameObject.Find("Blood Bubble Shield").GetComponent<SpriteRenderer>();
        Assert.True(overlay.enabled);
        // Assimilation is set to 30 so that the ride's gain can be measured below.
        body.GetStatus<VisceraeAssimilationStatus>().Progress = 30f;
        GameObject flower = BuildingEntityRegistry.Spawn("mawflower", at + Vector3.right);
        // Ten frames next to a mawflower must leave every limb above 95 skin, hide the overlay and
        // show a burst object.
        Game.Frames(10);
        Assert.All(body.limbs, l => Assert.True(l.skinHealth > 95f));
        Assert.False(overlay.enabled);
        Assert.NotNull(GameObject.Find("Blood Bubble Burst"));
        UnityEngine.Object.Destroy(flower);
        GameObject ride = BuildingEntityRegistry.Spawn("bloodbubble", at);
        Game.Frames(5);
        Assert.False(body.standing);
        // The bubble lifts the player off their feet at speed 42, sets its status to last past
        // four seconds from now and adds 0.5 to 0.6 assimilation.
        Assert.Equal(42f, body.rb.velocity.magnitude, 2);
        Assert.True(body.GetStatus<VisceraeBubbleStatus>().Until > Time.time + 4f);
        Assert.InRange(body.GetStatus<VisceraeAssimilationStatus>().Progress, 30.5f, 30.6f);
        // The ride's shield: a spike stabber aimed at the head never stabs it.
        var stabber = Utils.Create("spikestabber", body.transform.position + new Vector3(-3f, 1.5f), -90f).GetComponent<SpikeStabberScript>();
        float head = body.limbs[0].skinHealth;
        // The cooldown is reset before each of the 20 checks so that every call could stab; the
        // head's skin must stay unchanged.
        for (int i = 0; i < 20; i++) { stabber.cooldown = 0f; stabber.CheckStab(); }
        Assert.Equal(head, body.limbs[0].skinHealth);
        UnityEngine.Object.Destroy(stabber.gameObject);
        UnityEngine.Object.Destroy(ride);
        VisceraeGumtreeBehaviour tree = UnityEngine.Object.FindObjectOfType<VisceraeGumtreeBehaviour>();
        // Adopt returns the bubble at the tree's crown; once it is destroyed, 600 frames must grow
        // a new one with health between 5 and 20.
        Vector2 crown = VisceraeGumtree.CrownOf(tree.GetComponent<BuildingEntity>());
        UnityEngine.Object.Destroy(VisceraeGumtree.Adopt(crown).gameObject);
        Game.Frames(600);
        BuildingEntity regrown = VisceraeGumtree.Adopt(crown).GetComponent<BuildingEntity>();
        Assert.InRange(regrown.health, 5f, 20f);
    }

    // Job 38: the Thorn Slinger takes calibre, magazine, volley and recoil from the loaded ammo, ejecting the old rounds.
    [Fact]
    public void ThornSlingerTakesItsStatsFromTheAmmo()
    {
        Body body = InViscerae();
        Vector3 at = body.transform.position;
        Item slinger = Utils.Create("thornslinger", at).GetComponent<Item>();
        body.PickUpItem(slinger, 0, true);
        GunScript gun = slinger.GetComponent<GunScript>();
        // Shotgun ammo sets shotgun calibre, a magazine of 6, 10 shots per fire, 1 round loaded
        // and 0.6 recoil.
        gun.LoadMag(Utils.Create("shotgunammo", at).GetComponent<AmmoScript>());
        Assert.Equal((GunScript.AmmoType.shotgun, 6, 10, 1), (gun.ammoType, gun.magCapacity, gun.shotsPerFire, gun.roundsInMag));
        Assert.Equal(0.6f, gun.knockBack, 3);
        // Pistol ammo changes the stats to 12, 2 and 1 with recoil 2 and the pistol sound, and
        // ejects the old shotgun round as the only shotgunammo item in the world.
        gun.LoadMag(Utils.Create("pistolammo", at).GetComponent<AmmoScript>());
        Assert.Equal((GunScript.AmmoType.pistol, 12, 2, 1, 2f, "pistol"), (gun.ammoType, gun.magCapacity, gun.shotsPerFire, gun.roundsInMag, gun.knockBack, gun.fireSound));
        gun.Rack();
        float hearing = body.hearingLoss;
        // Firing costs 10 hearing and leaves a casing in the chamber.
        gun.Fire(false);
        Game.Frames(2);
        Assert.Equal(hearing + 10f, body.hearingLoss, 3);
        Assert.Equal(GunScript.RoundInChamber.casing, gun.roundInChamber);
        Assert.Single(UnityEngine.Object.FindObjectsOfType<Item>(), i => i.id == "shotgunammo");
    }

    // Job 39: the Carmine Handdrill fires a beam that draws blood from a creature, cauterises a bleeding limb (wound-view mark and tooltip) and shows its fuel as condition.
    [Fact]
    public void CarmineHanddrillFiresCauterisesAndGauges()
    {
        Body body = InViscerae();
        Vector3 at = body.transform.position;
        Item drill = Utils.Create("carminehanddrill", at).GetComponent<Item>();
        body.PickUpItem(drill, 0, true);
        var tank = drill.GetComponent<WaterContainerItem>();
        tank.stack.Clear();
        // 111 units of blood give condition 0.5, so the tank holds 222.
        tank.AddLiquid("redblood", 111f);
        Game.Frames(1);
        Assert.Equal(0.5f, drill.condition, 3);
        BuildingEntity eye = BuildingEntityRegistry.Spawn("atropuseye", at + new Vector3(3f, 0f)).GetComponent<BuildingEntity>();
        eye.GetComponent<VisceraeEyeLatch>().enabled = false;
        body.targetLookPos = eye.transform.position;
        float health = eye.health;
        // The beam hurts the eye and draws in 1 unit of alien blood, raising the fuel to 112 and
        // the condition to 112/222.
        body.UseItem(drill);
        Assert.True(eye.health < health);
        Assert.NotNull(UnityEngine.Object.FindObjectOfType<CarmineLaserBeam>());
        Assert.Equal(1f, tank.stack.Single(l => l.liquidId == "alienblood").amount, 3);
        Assert.Equal(112f / 222f, drill.condition, 4);
        Limb arm = body.limbs[3];
        // Cauterising the bleeding arm blocks the bleeding and leaves skin at 82. Fuel drops by 75
        // × 113/112 ≈ 75.67, leaving ≈ 36.33 and a condition of ≈ 0.164.
        arm.bleedAmount = 5f;
        body.UseItemOnLimb(drill, arm);
        Game.Frames(2);
        Assert.True(arm.blockedBleeding);
        Assert.Equal(82f, arm.skinHealth, 1);
        Assert.Equal((112f - 75f * 113f / 112f) / 222f, drill.condition, 4);
        // The wound-view mark on the limb must carry a tooltip that mentions Cauterized.
        UITooltip tip = UnityEngine.Object.FindObjectsOfType<UITooltip>().Single(t => t.name == "Limb Condition Mark");
        Assert.Contains("Cauterized", tip.description);
    }
}
