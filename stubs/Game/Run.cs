// Stand-in for the game's run setup: difficulty presets, the pre-run menu, skills, and the two scenes
// ("MainMenu", "Game") registered with the engine when this assembly is first touched.
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class RunSettings
{
    public static List<RunSettings> presets = new List<RunSettings>
    {
        new RunSettings("paradise", 2f, 0.3f), new RunSettings("relaxed", 1.5f, 0.6f), new RunSettings("normal", 1f, 1f),
        new RunSettings("desolate", 0.6f, 1.5f), new RunSettings("custom", 1f, 1f),
    };
    public string presetName;
    public float lootRarity, trapRarity;
    public RunSettings(string presetName, float lootRarity, float trapRarity)
    {
        this.presetName = presetName; this.lootRarity = lootRarity; this.trapRarity = trapRarity;
    }
}

public class PreRunScript : MonoBehaviour
{
    public static PreRunScript instance;
    private static int characterSelected;
    public static int SelectedCharacter { get => characterSelected; set => characterSelected = value; }
    public int currentPreset = 2;
    public RunSettings runSettings;

    void Awake()
    {
        instance = this;
        runSettings = RunSettings.presets[currentPreset];
    }

    void Start() => instance = this;

    public void StartRun()
    {
        runSettings = RunSettings.presets[Mathf.Clamp(currentPreset, 0, RunSettings.presets.Count - 1)];
        WorldGeneration.runSettings = runSettings;
        SaveSystem.loadedRun = false;
        StartCoroutine(WaitLoad());
    }

    public void LoadRun()
    {
        if (!SaveSystem.HasSave()) return;
        SaveSystem.loadedRun = true;
        StartCoroutine(WaitLoad());
    }

    public IEnumerator WaitLoad()
    {
        if (GlobalDark.main != null) GlobalDark.main.darkening = true;
        yield return null;
        SceneManager.LoadScene("Game");
    }
}

public class Skill
{
    public enum SkillType { Strength, Resilience, Intelligence, Dexterity, Constitution }
}

public class Skills
{
    public static float xpGainMult = 1f;
    public float[] exp = new float[5], max = { 100f, 100f, 100f, 100f, 100f };
    public int[] level = new int[5];
    public float expSTR { get => exp[0]; set => exp[0] = value; }
    public float expRES { get => exp[1]; set => exp[1] = value; }
    public float expINT { get => exp[2]; set => exp[2] = value; }
    public float maxSTR { get => max[0]; set => max[0] = value; }
    public float maxRES { get => max[1]; set => max[1] = value; }
    public float maxINT { get => max[2]; set => max[2] = value; }

    // Experience past a level's maximum raises the level; each level needs a quarter more.
    public void AddExp(int stat, float xp)
    {
        if (stat < 0 || stat >= exp.Length) return;
        exp[stat] += xp * xpGainMult;
        while (exp[stat] >= max[stat]) { exp[stat] -= max[stat]; level[stat]++; max[stat] *= 1.25f; }
    }
}

internal static class GameScenes
{
    static readonly List<GameObject> liquidPrefabs = new List<GameObject>();
    static Shader spriteShader;
    static TMP_FontAsset font;

    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Init()
    {
        spriteShader = new Shader("Sprites/Default");
        font = ScriptableObject.CreateInstance<TMP_FontAsset>();
        font.name = "Retro Gaming SDF";
        var magma = new Shader("Shader Graphs/MagmaShader", "_MagmaTex", "_EmmisTex");
        var liquid = new Shader("Shader Graphs/LiquidShader", "_MainTex");
        foreach (string name in new[] { "water", "sap", "blood", "honey", "magma" })
        {
            GameObject prefab = Assets.CreatePrefab(name + "Particles");
            prefab.AddComponent<ParticleSystem>();
            var renderer = prefab.GetComponent<ParticleSystemRenderer>();
            if (renderer == null) renderer = prefab.AddComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = new Material(name == "magma" ? magma : liquid) { name = name };
            liquidPrefabs.Add(prefab);
        }
        SceneManager.RegisterScene("MainMenu", BuildMenu);
        SceneManager.RegisterScene("Game", BuildGame);
    }

    static TextMeshProUGUI Label(Transform parent, string name, string text)
    {
        var label = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
        label.transform.SetParent(parent, false);
        label.font = font;
        label.text = text;
        return label;
    }

    static Canvas MakeCanvas()
    {
        var canvas = new GameObject("Canvas", typeof(RectTransform), typeof(Canvas)).GetComponent<Canvas>();
        ((RectTransform)canvas.transform).sizeDelta = new Vector2(1920f, 1080f);
        return canvas;
    }

    static Camera MakeCamera()
    {
        var camera = new GameObject("Main Camera") { tag = "MainCamera" }.AddComponent<Camera>();
        camera.orthographic = true;
        camera.orthographicSize = 12f;
        camera.transform.position = new Vector3(0f, 0f, -10f);
        return camera;
    }

    static void BuildMenu()
    {
        MakeCamera();
        Canvas canvas = MakeCanvas();
        var settings = new GameObject("SettingsMenu", typeof(RectTransform)).AddComponent<SettingsMenu>();
        settings.transform.SetParent(canvas.transform, false);
        settings.content = new GameObject("Content", typeof(RectTransform)).GetComponent<RectTransform>();
        settings.content.SetParent(settings.transform, false);
        settings.gameObject.SetActive(false);
        new GameObject("GlobalDark").AddComponent<GlobalDark>();
        new GameObject("Console").AddComponent<ConsoleScript>();
        new GameObject("PreRun").AddComponent<PreRunScript>();
    }

    static void BuildGame()
    {
        Camera camera = MakeCamera();
        var fog = Child(camera.transform, "Fog").AddComponent<SpriteRenderer>();
        fog.color = new Color(1f, 1f, 1f, 0f);
        var rain = Child(camera.transform, "Rain").AddComponent<SpriteRenderer>();
        rain.enabled = false;
        GameObject snow = Child(camera.transform, "BackgroundSnow");
        snow.SetActive(false);
        var playerCamera = camera.gameObject.AddComponent<PlayerCamera>();
        playerCamera.backgroundSnow = snow;
        Canvas canvas = MakeCanvas();
        playerCamera.mainCanvas = canvas;
        TextMeshProUGUI loading = Label(canvas.transform, "LoadingText", "");
        new GameObject("GlobalDark").AddComponent<GlobalDark>();
        new GameObject("Console").AddComponent<ConsoleScript>();
        new GameObject("Music").AddComponent<MusicManager>();
        var fluids = new GameObject("Fluids").AddComponent<FluidManager>();
        fluids.LiquidParticlePrefabs.AddRange(liquidPrefabs);
        var light = new GameObject("Global Light").AddComponent<Light2D>();
        var world = new GameObject("World").AddComponent<WorldGeneration>();
        world.ambientLight = light;
        world.fogSprite = fog;
        world.rainSprite = rain;
        world.loadingText = loading;
        world.defaultMat = new Material(spriteShader);
        world.savePanel = SavePanel(canvas.transform, world);
        new GameObject("Radiation Line", typeof(SpriteRenderer)).AddComponent<RadiationLine>();
        Body body = Body.CreatePlayer(Vector3.zero);
        playerCamera.body = body;
        world.body = body;
    }

    static GameObject Child(Transform parent, string name)
    {
        var child = new GameObject(name);
        child.transform.SetParent(parent, false);
        return child;
    }

    // The panel shown at a layer's bottom; its buttons call the world through persistent listeners.
    static GameObject SavePanel(Transform canvas, WorldGeneration world)
    {
        var panel = new GameObject("SavePanel", typeof(RectTransform), typeof(Image));
        panel.transform.SetParent(canvas, false);
        ((RectTransform)panel.transform).sizeDelta = new Vector2(600f, 200f);
        PanelButton(panel.transform, "Continue", new Vector2(-120f, 0f), world.ContinueRun);
        PanelButton(panel.transform, "Save and exit", new Vector2(120f, 0f), world.SaveAndExit);
        panel.SetActive(false);
        return panel;
    }

    static void PanelButton(Transform parent, string caption, Vector2 position, UnityAction action)
    {
        var go = new GameObject(caption, typeof(RectTransform), typeof(Image), typeof(Button));
        go.transform.SetParent(parent, false);
        var rect = (RectTransform)go.transform;
        rect.sizeDelta = new Vector2(200f, 60f);
        rect.anchoredPosition = position;
        Label(go.transform, "Text", caption);
        go.GetComponent<Button>().onClick.AddPersistentListener(action);
    }
}
