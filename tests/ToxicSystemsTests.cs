/*
 * Exercises the toxic cavern systems through real runs started with Game.StartRun(1, 6), which the
 * terrain test in ToxicTests confirms gives a toxic layer. Each test builds its own world, then
 * advances time with Game.Frames, so any assertion made after a frame count relies on the
 * per-frame updates having run in between. Pour and Soak write liquid bytes straight into
 * FluidManager cells, and byte 0 drains a cell. Spawn and Count are helpers: Spawn creates an
 * item, and Count takes a scene-wide tally by building id, so a before/after count measures what
 * an action spawned or prevented.
 */
using System.Linq;
using CUCoreLib.Helpers;
using CUCoreLib.Registries;
using UnityEngine;
using Xunit;

namespace NewDescents.Tests;

public class ToxicSystemsTests
{
    /// <summary>
    /// Converts the world position to its block cell with WorldToBlockPos and sets that cell's
    /// liquid, so a limb or item standing there counts as being in that liquid.
    /// </summary>
    static void Pour(Vector2 position, byte liquid)
    {
        Vector2Int cell = WorldGeneration.world.WorldToBlockPos(position);
        FluidManager.main.SetLiquid(cell.x, cell.y, liquid);
    }

    /// <summary>
    /// Fills the cell under every limb; limbs that share a cell just rewrite the same cell, and
    /// passing 0 drains them all again.
    /// </summary>
    static void Soak(Body body, byte liquid)
    {
        foreach (Limb limb in body.limbs) Pour(limb.transform.position, liquid);
    }

    static Item Spawn(string id, Vector2 position) => Utils.Create(id, position).GetComponent<Item>();

    /// <summary>
    /// Searches the whole scene on each call, so only the difference between two calls says
    /// anything about a single action.
    /// </summary>
    static int Count(string buildingId) => Object.FindObjectsOfType<BuildingEntity>().Count(b => b.id == buildingId);

    [Fact] // Job 23: toxic poison from acid, radiation, toxic wet food; cures; bug repellent
    public void ToxicPoisonRisesFromHazardsAndFallsWithCures()
    {
        Game.StartRun(1, 6);
        Body body = Game.Player;
        var poison = body.GetStatus<ToxicPoisonStatus>();
        Assert.True(LiquidTileRegistry.TryGetWorldByte("toxicacid", out byte acid));

        // Acid stays on every limb for 120 frames and is then drained, so the exposure checked
        // below comes only from that soak and must land between 15 and 25, with radiation sickness
        // started as a side effect.
        Soak(body, acid);
        Game.Frames(120);
        Soak(body, 0);
        Assert.InRange(poison.Exposure, 15f, 25f);
        Assert.True(body.radiationSickness > 0f);

        // Radiation is zeroed first so that the rise below can only come from standing on the
        // glowing ore object.
        body.radiationSickness = 0f;
        body.transform.position = GameObject.Find("Radioactive Ore Glow").transform.position;
        Game.Frames(60);
        Assert.True(body.radiationSickness > 0.04f);

        // The fruit sits three units to the right with acid poured under it; two frames later its
        // name must carry the green Toxic prefix, which shows that wet contact turned it toxic.
        Vector2 spot = (Vector2)body.transform.position + Vector2.right * 3f;
        Item fruit = Spawn("glowplantfruit", spot);
        Pour(spot, acid);
        Game.Frames(2);
        Assert.StartsWith("<color=green>Toxic ", fruit.fullName);
        float before = poison.Exposure;
        // Eating the toxic fruit adds exactly 0.5 exposure, and using it again from the hand adds
        // another 0.5, so both use paths apply the toxin.
        body.UseItem(fruit);
        Assert.Equal(before + 0.5f, poison.Exposure, 3);
        // The hand is emptied first so that the forced PickUpItem puts the fruit in the hand slot.
        body.ReleaseItem(body.GetItem(body.handSlot));
        body.PickUpItem(fruit, body.handSlot, true);
        body.UseItemInHand();
        Assert.Equal(before + 1f, poison.Exposure, 3);

        // A poultice takes 50 down to 10; the final check of ToxicPoisonArithmetic takes 10 down
        // to 0, which fits a flat 40 removed and clamped at zero.
        poison.Exposure = 50f;
        body.UseItem(Spawn("toxicpoultice", spot));
        Assert.Equal(10f, poison.Exposure, 3);

        // With the repellent active, a tick swarm trigger must add no cave ticks and the swarm
        // object must survive, and the trader's reputation must read 20 afterwards. SendMessage
        // reaches the OnTriggerEnter2D handlers by name whatever their access, and the one frame
        // lets any spawn run.
        body.UseItem(Spawn("bugrepellantmush", spot));
        int ticks = Count("cavetick");
        var swarm = new GameObject("Tick swarm").AddComponent<CaveTickSpawner>();
        swarm.SendMessage("OnTriggerEnter2D", body.col);
        var trader = new GameObject("Trader").AddComponent<TraderScript>();
        trader.SendMessage("OnTriggerEnter2D", body.col);
        Game.Frames(1);
        Assert.Equal(ticks, Count("cavetick"));
        Assert.True(swarm != null);
        Assert.Equal(20f, trader.reputation);
    }

    [Fact] // Job 24: grass tilemap tufts fall with their support and may drop spores
    public void GrassTuftsFallWithTheirSupportAndDropSpores()
    {
        WorldGeneration world = Game.StartRun(1, 6);
        var grass = GameObject.Find("New Descents Grass").GetComponent<UnityEngine.Tilemaps.Tilemap>();
        var tufts = new System.Collections.Generic.List<Vector3Int>();
        // Scans every block, starting at y = 1 so that y - 1 is valid, and maps it to tilemap
        // coordinates by subtracting half the world size; a tuft counts only when the block
        // directly below it is solid.
        for (int x = 0; x < world.width; x++)
            for (int y = 1; y < world.height; y++)
            {
                var cell = new Vector3Int(x - (int)world.halfWidth, y - (int)world.halfHeight, 0);
                if (world.GetBlock(new Vector2Int(x, y - 1)) != 0 && grass.HasTile(cell)) tufts.Add(cell);
            }
        // More than 500 tufts keeps the spore range below wide enough to be meaningful.
        Assert.True(tufts.Count > 500);

        int spores = Object.FindObjectsOfType<Item>().Count(i => i.id == "toxicspore");
        // A fixed seed makes the spore drops the same on every run.
        Random.InitState(24);
        foreach (Vector3Int cell in tufts)
            world.DamageBlock(new Vector2Int(cell.x + (int)world.halfWidth, cell.y + (int)world.halfHeight - 1), 1e6f, true, true, true);
        Game.Frames(1);
        Assert.DoesNotContain(tufts, grass.HasTile);
        // The spore gain must fall between 1/40 and 1/10 of the tufts, using integer division; for
        // example, 800 tufts allow 20 to 80 spores.
        Assert.InRange(Object.FindObjectsOfType<Item>().Count(i => i.id == "toxicspore") - spores, tufts.Count / 40, tufts.Count / 10);
    }

    [Fact] // Job 25: custom liquids drawn through a painted copy of the magma material
    public void CustomLiquidsAreDrawnWithTheMagmaArt()
    {
        Game.StartRun(1, 6);
        foreach (string id in new[] { "toxicacid", "bilefluid", "venousblood" })
        {
            Assert.True(LiquidTileRegistry.TryGetWorldByte(id, out byte liquid));
            // Liquid bytes start at 1, since 0 is an empty cell, so FluidManager's child at liquid
            // - 1 holds the particle renderer for that liquid.
            Material look = FluidManager.main.transform.GetChild(liquid - 1).GetComponent<ParticleSystemRenderer>().sharedMaterial;
            Assert.Equal("Shader Graphs/MagmaShader", look.shader.name);
            // The expected texture name drops "fluid" and "venous" from the id: bilefluid gives
            // biletexture.png, venousblood gives bloodtexture.png, and toxicacid stays
            // toxicacidtexture.png.
            Assert.EndsWith(id.Replace("fluid", "").Replace("venous", "") + "texture.png", look.GetTexture("_MagmaTex").name);
            Assert.Same(Texture2D.blackTexture, look.GetTexture("_EmmisTex"));
        }
    }

    [Fact] // Job 26: Elder Wall Strider parts, legs, bite, pincer, threat, roar, stages and death
    public void ElderWallStriderFightsInStagesAndDies()
    {
        WorldGeneration world = Game.StartRun(1, 6);
        Body body = Game.Player;
        // The torso and arm are taken as limbs 1 and 3, and the arm's armor is read before the
        // bite so the pincer check uses the same value.
        Limb torso = body.limbs[1], arm = body.limbs[3];
        GameObject boss = BuildingEntityRegistry.Spawn("elderwallstrider", torso.transform.position + Vector3.left * 5f);
        Game.Frames(1);
        var head = boss.GetComponent<BuildingEntity>();
        var spider = boss.GetComponent<SpiderHandler>();
        // Besides the head, the boss must have exactly these four part entities, compared in name
        // order, plus four IK handles for its legs.
        Assert.Equal(new[] { "Elder Wall Strider Lower", "Elder Wall Strider Lower Horn", "Elder Wall Strider Middle", "Elder Wall Strider Upper Horn" },
            boss.GetComponentsInChildren<BuildingEntity>().Where(b => b != head).Select(b => b.name).OrderBy(n => n));
        Assert.Equal(4, boss.GetComponentsInChildren<IKHandle>().Length);

        // A hand-built collision on the torso collider, with one contact at the torso, drives the
        // bite handler; the skin loss must equal biteSkinDamage divided by the torso's armor
        // reduction.
        var bite = new Collision2D { collider = torso.GetComponent<Collider2D>() };
        bite.contacts = new[] { new ContactPoint2D { point = torso.transform.position } };
        float torsoSkin = torso.skinHealth, armSkin = arm.skinHealth, armArmor = arm.GetArmorReduction();
        boss.SendMessage("OnCollisionEnter2D", bite);
        Assert.Equal(torsoSkin - spider.biteSkinDamage / torso.GetArmorReduction(), torso.skinHealth, 3);
        // The upper horn's trigger deals the pincer hit: 24 skin damage divided by the arm's armor
        // reduction.
        boss.transform.Find("Elder Wall Strider Upper Horn").SendMessage("OnTriggerEnter2D", arm.GetComponent<Collider2D>());
        Assert.Equal(armSkin - 24f / armArmor, arm.skinHealth, 3);
        // After 61 frames the boss's threat must be in full effect: horror at 100, threat theme 10
        // and a running threat music timer.
        Game.Frames(61);
        Assert.Equal(100f, body.horrifiedLevel);
        Assert.Equal(10, PlayerCamera.main.currentThreatTheme);
        Assert.True(PlayerCamera.main.threatMusicTime > 0f);

        // A block is placed three cells below the boss; once health is set to 9000, one frame must
        // clear it and shake the camera above 400.
        Vector2Int wall = world.WorldToBlockPos(boss.transform.position) + Vector2Int.down * 3;
        world.SetBlock(wall, 2);
        head.health = 9000f;
        Game.Frames(1);
        Assert.Equal(0, world.GetBlock(wall));
        Assert.True(PlayerCamera.main.shaker.amount > 400f);

        // Each health stage raises leg speed by one: 5000 gives +1, and 3000 gives +2 and also
        // spawns six overgrown ticks.
        float legSpeed = spider.legSpeed;
        int overgrown = Count("overgrowntick");
        head.health = 5000f;
        Game.Frames(1);
        Assert.Equal(legSpeed + 1f, spider.legSpeed);
        head.health = 3000f;
        Game.Frames(1);
        Assert.Equal(legSpeed + 2f, spider.legSpeed);
        Assert.Equal(overgrown + 6, Count("overgrowntick"));

        int ticks = Count("cavetick");
        // Damage one point above current health kills the boss; it must be destroyed, release 40
        // cave ticks and reset the player's horror to 0.
        head.Damage(head.health + 1f);
        Game.Frames(1);
        Assert.True(boss == null);
        Assert.Equal(ticks + 40, Count("cavetick"));
        Assert.Equal(0f, body.horrifiedLevel);
    }

    [Fact] // Job 27: ticks on custom layers: threat music needs three ticks; spike stabbers spare ticks
    public void TickThreatMusicNeedsThreeTicksAndStabbersSpareThem()
    {
        Game.StartRun(1, 6);
        Vector3 near = Game.Player.transform.position;
        // Three ticks are placed at 2, 3 and 4 units to the right of the player.
        BuildingEntity[] ticks = Enumerable.Range(2, 3).Select(i => Utils.Create("cavetick", near + Vector3.right * i).GetComponent<BuildingEntity>()).ToArray();
        var stabber = Utils.Create("spikestabber", near + Vector3.left * 2f).GetComponent<SpikeStabberScript>();
        Game.Frames(1);
        // The timer is cleared so that only the tick hits below can set it; two damaged ticks
        // leave it at 0, and the third must start it.
        PlayerCamera.main.threatMusicTime = 0f;
        ticks[0].Damage(1f);
        ticks[1].Damage(1f);
        Assert.Equal(0f, PlayerCamera.main.threatMusicTime);
        ticks[2].Damage(1f);
        Assert.True(PlayerCamera.main.threatMusicTime > 0f);

        // When a tick enters the stabber's trigger, the cooldown stays at 0, so the stabber did
        // not fire at it.
        stabber.OnTriggerEnter2D(ticks[0].GetComponent<Collider2D>());
        Assert.Equal(0f, stabber.cooldown);
    }

    [Fact] // Job 28: gringlevine spawned through Utils.Create, its light culled off screen, its bulb a poultice
    public void GringlevineSpawnsCullsItsLightAndItsBulbDisinfects()
    {
        Game.StartRun(1, 6);
        Body body = Game.Player;
        Vector3 here = body.transform.position;
        // One vine is spawned two units away and the other ninety; after ten frames only the near
        // one keeps its Light2D enabled.
        GameObject near = Utils.Create("gringlevine", here + Vector3.right * 2f), far = Utils.Create("gringlevine", here + Vector3.right * 90f);
        Assert.Equal("Gringlevine", near.GetComponent<BuildingEntity>().fullName);
        Game.Frames(10);
        Assert.True(near.GetComponentInChildren<UnityEngine.Rendering.Universal.Light2D>().enabled);
        Assert.False(far.GetComponentInChildren<UnityEngine.Rendering.Universal.Light2D>().enabled);

        // A bulb used on the arm at exposure 10 must cost 5 skin and 10 muscle, set disinfection
        // time to 160 and lower exposure to 9.
        Limb arm = body.limbs[3];
        float skin = arm.skinHealth, muscle = arm.muscleHealth;
        body.GetStatus<ToxicPoisonStatus>().Exposure = 10f;
        Item bulb = Spawn("gringlevinebulb", here);
        body.UseItemOnLimb(bulb, arm);
        Assert.Equal(skin - 5f, arm.skinHealth, 3);
        Assert.Equal(muscle - 10f, arm.muscleHealth, 3);
        Assert.Equal(160f, arm.disinfectionTime);
        Assert.Equal(9f, body.GetStatus<ToxicPoisonStatus>().Exposure, 3);
    }

    [Fact] // Job 29: endomorphic jelly dropped on an item's slot restores its condition
    public void EndomorphicJellyDroppedOnAnItemRestoresItsCondition()
    {
        Game.StartRun(1, 6);
        Vector2 here = Game.Player.transform.position;
        Item jelly = Spawn("endomorphicjelly", here), machete = Spawn("machete", here);
        machete.condition = 0.5f;
        // Setting the drag item and adding a UI raycast hit on the slot is read in the next frame
        // as dropping the jelly onto the machete.
        var slot = new GameObject("Slot").AddComponent<InvButton>();
        slot.item = machete;
        PlayerCamera.main.dragItem = jelly;
        PlayerCamera.main.uiCasts.Add(new UnityEngine.EventSystems.RaycastResult { gameObject = slot.gameObject });
        Game.Frames(1);
        // The machete goes from 0.5 to 0.75 condition, and the jelly is left at 0.
        Assert.Equal(0.75f, machete.condition, 3);
        Assert.Equal(0f, jelly.condition);
    }

    [Fact] // Rules: toxic poison arithmetic (ml to exposure, clamps, contact ramp, pain cap, decay, moodle levels, cure floor)
    public void ToxicPoisonArithmetic()
    {
        Game.StartRun(1, 6);
        Body body = Game.Player;
        var poison = body.GetStatus<ToxicPoisonStatus>();
        poison.Exposure = 0f;
        // Internal exposure is half the amount given and clamped to 0..100: -5 gives 0, 4 gives 2,
        // and 500 stops at 100.
        ToxicPoisonStatus.AddInternalExposure(body, -5f);
        Assert.Equal(0f, poison.Exposure);
        ToxicPoisonStatus.AddInternalExposure(body, 4f);
        Assert.Equal(2f, poison.Exposure);
        ToxicPoisonStatus.AddInternalExposure(body, 500f);
        Assert.Equal(100f, poison.Exposure);

        LiquidTileRegistry.TryGetWorldByte("toxicacid", out byte acid);
        Limb shin = body.limbs[8], head = body.limbs[0];
        // Acid is poured only at the shin, so only the shin is in contact and only it may gain
        // pain.
        Pour(shin.transform.position, acid);
        poison.Exposure = 0f;
        // A quarter second of contact adds 0.3 and a further second adds 12, so the rate climbs
        // steeply with contact. With ContactSeconds preset to 12.5, a five-second step adds 12 × 5
        // × 0.55 = 33, and shin pain stops at 50.
        ToxicCaverns.ApplyAcidLimbDamage(body, 0.25f, false);
        Assert.Equal(0.3f, poison.Exposure, 4);
        ToxicCaverns.ApplyAcidLimbDamage(body, 1f, false);
        Assert.Equal(12.3f, poison.Exposure, 4);
        poison.Exposure = 0f;
        poison.ContactSeconds = 12.5f;
        ToxicCaverns.ApplyAcidLimbDamage(body, 5f, false);
        Assert.Equal(12f * 5f * 0.55f, poison.Exposure, 3);
        Assert.Equal(50f, shin.pain);
        Assert.Equal(0f, head.pain);
        // Once the cell is drained, a step with no acid contact resets ContactSeconds to 0.
        Pour(shin.transform.position, 0);
        ToxicCaverns.ApplyAcidLimbDamage(body, 1f, false);
        Assert.Equal(0f, poison.ContactSeconds);

        // Sixty frames at 90 must remove about 1/9 (≈0.111) through decay.
        poison.Exposure = 90f;
        Game.Frames(60);
        Assert.Equal(90f - 1f / 9f, poison.Exposure, 2);
        // The moodle name changes past 33, 66 and 90, and it is critical only above 90; each value
        // is checked one frame after it is set.
        foreach ((float exposure, string name) in new[] { (32.9f, "Mild poisoning"), (33.1f, "Poisoning"), (66.1f, "Severe poisoning"), (90.1f, "Lethal poisoning") })
        {
            poison.Exposure = exposure;
            Game.Frames(1);
            var moodle = MoodleRegistry.Active.Single(m => m.Id == "newdescents.toxicpoison");
            Assert.Equal(name, moodle.Name);
            Assert.Equal(exposure > 90f, moodle.Critical);
        }

        poison.Exposure = 10f;
        body.UseItem(Spawn("toxicpoultice", body.transform.position));
        Assert.Equal(0f, poison.Exposure);
    }
}
