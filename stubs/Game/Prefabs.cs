// Stands in for the game's Resources folder: the vanilla prefabs, items, sprites and clips the code loads by name, made bare when the assembly loads.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;

internal static class Prefabs
{
    // id category tags(,) then extras: wear=slot@Limb armor=n cont=n liquid=n[:content] battery gun=type ammo=type use limb rot=n
    private static readonly string[] VanillaItems =
    {
        "foliagebag container - cont=6", "slingbag container - wear=side@UpTorso cont=8", "bigpack container - wear=back@UpTorso cont=30",
        "brokenbag container - wear=back@UpTorso cont=10", "gravbag container - wear=hip@DownTorso cont=12", "materialpouch container - wear=waist@DownTorso cont=5",
        "legpouch container - wear=thigh@ThighF cont=4", "belt clothing - wear=belt@DownTorso cont=4", "traumarig clothing - wear=chest@UpTorso armor=3 cont=6",
        "dustmask clothing - wear=face@Head", "makeshifthelmet clothing - wear=head@Head armor=1", "bikehelmet clothing - wear=head@Head armor=2", "riothelmet clothing - wear=head@Head armor=4",
        "tacticalgloves clothing - wear=hands@DownArmF armor=1", "tacticalboots clothing - wear=feet@ShinF armor=1",
        "flimsyknife tool", "machete tool", "titaniummachete tool", "pickaxe tool", "titaniumpickaxe tool", "wrench tool", "titaniummultitool tool",
        "makeshiftdiggingtool tool", "firestarter utility", "minilaserdrill tool - battery", "plasmacutter tool - battery",
        "emergencylight utility - battery", "flashlight utility - battery", "lantern utility - battery",
        "smallbattery utility battery", "mediumbattery utility battery",
        "canteen water cangetwet liquid=1000:water use", "waterbottle water cangetwet liquid=500:water use", "saline medical - liquid=500:saline use limb",
        "bandage medical dressing limb", "rag medical dressing,cangetwet limb", "painkillers drug medicine use", "stimulants drug medicine use", "antiseptic drug medicine limb",
        "rope utility", "flare utility", "ducttape utility", "lighter utility",
        "pistol weapon gun gun=pistol", "rifle weapon gun gun=rifle", "makeshiftrifle weapon gun gun=rifle", "shotgun weapon gun gun=shotgun",
        "pistolammo ammo - ammo=pistol", "rifleammo ammo - ammo=rifle", "shotgunammo ammo - ammo=shotgun", "casing ammo",
        "scrapmetal material metal", "animalflesh food meat,cangetwet use rot=1", "fleshchunk food meat,cangetwet use rot=1", "glowplantfruit food cangetwet use rot=0.5",
        "venomgland material", "bloodsac material", "clottingmush medical medicine use", "stick material", "string material", "woodpanel material", "woodscraps material",
        "sap material", "foliage material", "circuitboard material", "flexiglass material", "titaniumrod material", "titaniumsheet material", "titaniumslab material",
        "ilmenitechunk material", "lumalgae material",
    };

    private static readonly Dictionary<string, string[]> LootPools = new Dictionary<string, string[]>
    {
        ["container"] = new[] { "foliagebag", "slingbag", "bigpack", "gravbag", "brokenbag", "legpouch" },
        ["water"] = new[] { "canteen", "waterbottle" },
        ["drug"] = new[] { "painkillers", "stimulants", "antiseptic" },
        ["utility"] = new[] { "rope", "flare", "ducttape", "lighter", "flashlight" },
    };

    [ModuleInitializer]
    internal static void Register()
    {
        foreach (string spec in VanillaItems) AddItem(spec.Split(' '));
        foreach (var pool in LootPools) ItemLootPool.pool[pool.Key] = new List<string>(pool.Value);
        Gun("pistol", GunScript.FiringMode.semiAuto, 12, 1, 2f, 10f, 0.02f, 0.5f, 10f, 30f);
        Gun("rifle", GunScript.FiringMode.auto, 30, 1, 3f, 15f, 0.03f, 0.4f, 20f, 50f);
        Gun("makeshiftrifle", GunScript.FiringMode.semiAuto, 5, 1, 3f, 15f, 0.05f, 1f, 20f, 45f);
        Gun("shotgun", GunScript.FiringMode.semiAuto, 6, 8, 6f, 20f, 0.15f, 1f, 15f, 20f);

        AudioClip bite = Clip("sounds/spiderbite");
        Clip("Sounds/capsule");
        foreach (string id in new[] { "cavetick", "overgrowntick", "shadecrawler", "thornbackyoung", "thornbackelder", "snowstrider" })
        {
            SpiderHandler spider = Building(id, 40f, true, typeof(Rigidbody2D), typeof(SpiderHandler)).GetComponent<SpiderHandler>();
            spider.attackSounds.Add(bite);
        }
        BuildingEntity elder = Resources.Load<GameObject>("thornbackelder").GetComponent<BuildingEntity>();
        elder.health = 300f;
        elder.itemsDropOnDestroy = new[] { Drop("venomgland", 0.35f), Drop("fleshchunk", 0.65f), Drop("animalflesh", 0.8f) };
        elder.guaranteedDropAmount = 2;
        elder.itemCategoriesToAdd = new[] { "food" };

        foreach (string id in new[] { "spikestabber", "sidestabber", "sidestabberflip" }) Building(id, 50f, false, typeof(SpikeStabberScript));
        Building("beartrap", 30f, false, typeof(BearTrap)).GetComponent<BoxCollider2D>().isTrigger = true;
        Building("caveticks", 20f, false, typeof(CaveTickSpawner)).GetComponent<BoxCollider2D>().isTrigger = true;
        Building("coil", 50f, false, typeof(CoilScript));
        Building("turret", 60f, false, typeof(TurretScript));
        Building("sawblade", 80f, false, typeof(SawbladeScript));
        Building("skullcrusher", 100f, false, typeof(Rigidbody2D), typeof(DamagingCrate));
        foreach (string id in new[] { "lifepod", "gunmine", "jumppad", "grabberplant", "wallbiter", "corpse", "animalcorpse", "foodbox", "hydreed", "wallflower",
            "stoneplant", "ceilingrye", "geotree", "browncap", "leadbush", "pop", "bananaplant", "geyser", "heatfern", "frigiant", "spaceheater", "icestalagmite" })
            Building(id, 20f, false);
        foreach (string id in new[] { "glowplant", "glowshroom" })
            Child(Building(id, 20f, false), "Light 2D").AddComponent<Light2D>();

        Prefab("BloodExplosion", typeof(ParticleSystem));
        Prefab("DustSmall", typeof(ParticleSystem));
        Prefab("LaserAnim", typeof(SpriteRenderer), typeof(Animator)).GetComponent<SpriteRenderer>().sprite = Square("laser1");
        Prefab("Special/TurretLine", typeof(LineRenderer));
        foreach (string path in new[] { "Special/sandvinehook", "Special/sandvinerope" })
            Prefab(path, typeof(SpriteRenderer), typeof(Climbable)).GetComponent<SpriteRenderer>().sprite = Square(path);
        foreach (string path in new[] { "Special/bandageWrap", "Special/musharmwrap" }) Assets.Register(path, Square(path));

        GameObject input = Prefab("Special/GameSettingInput", typeof(RectTransform));
        Child(input, "Label", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
        GameObject button = Child(input, "Button", typeof(RectTransform));
        button.AddComponent<Image>();
        button.AddComponent<Button>();
        Child(button, "Text", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
    }

    private static void AddItem(string[] spec)
    {
        string id = spec[0];
        var info = new ItemInfo { fullName = Title(id), category = spec[1], tags = spec.Length > 2 && spec[2] != "-" ? spec[2] : "", weight = 0.5f };
        GameObject go = Prefab(id, typeof(SpriteRenderer), typeof(BoxCollider2D), typeof(Rigidbody2D));
        go.layer = LayerMask.NameToLayer("Item");
        go.AddComponent<Item>().id = id;
        for (int i = 3; i < spec.Length; i++)
        {
            string[] kv = spec[i].Split('=');
            string value = kv.Length > 1 ? kv[1] : null;
            switch (kv[0])
            {
                case "wear": info.wearable = true; info.wearSlotId = value.Split('@')[0]; info.desiredWearLimb = value.Split('@')[1]; break;
                case "armor": info.wearableArmor = F(value); break;
                case "cont": go.AddComponent<Container>().capacity = F(value); break;
                case "battery": go.AddComponent<BatteryItem>().drainPerSecond = 0.1f; break;
                case "gun": go.AddComponent<GunScript>().ammoType = (GunScript.AmmoType)Enum.Parse(typeof(GunScript.AmmoType), value); break;
                case "ammo": go.AddComponent<AmmoScript>().ammoType = (GunScript.AmmoType)Enum.Parse(typeof(GunScript.AmmoType), value); break;
                case "use": info.usable = info.usableWithLMB = true; break;
                case "limb": info.usableOnLimb = true; break;
                case "rot": info.rotSpeed = F(value); break;
                case "liquid":
                    var water = go.AddComponent<WaterContainerItem>();
                    string[] parts = value.Split(':');
                    water.Capacity = F(parts[0]);
                    water.stack.Add(new LiquidStack(parts[1], water.Capacity));
                    break;
            }
        }
        Item.GlobalItems[id] = info;
    }

    private static void Gun(string id, GunScript.FiringMode mode, int capacity, int shots, float knockBack, float loudness, float spread, float wear, float structure, float animal)
    {
        GunScript gun = Resources.Load<GameObject>(id).GetComponent<GunScript>();
        gun.firingMode = mode;
        gun.magCapacity = capacity;
        gun.shotsPerFire = shots;
        gun.knockBack = knockBack;
        gun.loudness = loudness;
        gun.verticalSpread = spread;
        gun.conditionLossPerShot = wear;
        gun.structureDamage = structure;
        gun.animalDamage = animal;
        gun.fireSound = id;
        gun.customRack = gun.customUnrack = "miniClick";
    }

    private static GameObject Building(string id, float health, bool animal, params Type[] components)
    {
        GameObject go = Prefab(id, typeof(SpriteRenderer), typeof(BoxCollider2D));
        if (animal) go.layer = LayerMask.NameToLayer("Body");
        foreach (Type t in components) go.AddComponent(t);
        BuildingEntity building = go.AddComponent<BuildingEntity>();
        building.id = id;
        building.health = health;
        building.animal = animal;
        building.fullName = Title(id);
        return go;
    }

    private static GameObject Prefab(string path, params Type[] components)
    {
        GameObject go = Assets.CreatePrefab(path.Substring(path.LastIndexOf('/') + 1));
        foreach (Type t in components) go.AddComponent(t);
        Assets.Register(path, go);
        return go;
    }

    private static GameObject Child(GameObject parent, string name, params Type[] components)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        foreach (Type t in components) go.AddComponent(t);
        return go;
    }

    private static Sprite Square(string name)
    {
        var texture = new Texture2D(8, 8, TextureFormat.RGBA32, false);
        var pixels = new Color[64];
        for (int i = 0; i < pixels.Length; i++) pixels[i] = Color.white;
        texture.SetPixels(pixels);
        texture.Apply();
        Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, 8f, 8f), new Vector2(0.5f, 0.5f), 8f);
        sprite.name = name.Substring(name.LastIndexOf('/') + 1);
        return sprite;
    }

    private static AudioClip Clip(string path)
    {
        AudioClip clip = AudioClip.Create(path.Substring(path.LastIndexOf('/') + 1), 4410, 1, 44100, false);
        Assets.Register(path, clip);
        return clip;
    }

    private static float F(string s) => float.Parse(s, System.Globalization.CultureInfo.InvariantCulture);
    private static ItemDrop Drop(string id, float chance) => new ItemDrop { id = id, chance = chance };
    private static string Title(string id) => char.ToUpperInvariant(id[0]) + id.Substring(1);
}
