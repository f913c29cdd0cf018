// Stands in for the game's player: the player camera with its screen shaders, tooltips and inventory drops, and the player's body rig.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

public class PlayerCamera : MonoBehaviour
{
    public enum SpeedType { normal, fast, threat }
    public static PlayerCamera main;
    public Body body;
    public Item dragItem;
    public Material blurPass = new Material(new Shader("BlurPass", "_DropletColor", "_DropletAmount", "_SicknessAmount"));
    public GameObject backgroundSnow;
    public Canvas mainCanvas;
    public bool[] showInfection = new bool[11];
    public ScreenShake shaker;
    public int currentThreatTheme;
    public float threatMusicTime, irradiateIntensity;
    public SpeedType speed;
    public string alertText;
    // The UI under the cursor this frame (nearest first).
    public List<RaycastResult> uiCasts = new List<RaycastResult>();

    private void Awake()
    {
        main = this;
        if (!shaker) shaker = gameObject.AddComponent<ScreenShake>();
    }

    private void Update()
    {
        if (body) transform.position = new Vector3(body.transform.position.x, body.transform.position.y, transform.position.z);
        threatMusicTime = Mathf.Max(0f, threatMusicTime - Time.deltaTime);
        HandleScreenShaders();
        if (dragItem && !Input.GetMouseButton(0))
        {
            foreach (RaycastResult hit in uiCasts) if (TryPerformInventoryAction(hit, uiCasts)) break;
            dragItem = null;
        }
        (string name, string description) = dragItem ? ItemHoverDescription(dragItem) : UIUtil.GetUITooltip(uiCasts);
        if (GlobalDark.main) GlobalDark.main.HandleTooltip(name, description);
    }

    public void HandleScreenShaders()
    {
        if (!blurPass) return;
        blurPass.SetColor("_DropletColor", Color.white);
        blurPass.SetFloat("_DropletAmount", Mathf.MoveTowards(blurPass.GetFloat("_DropletAmount"), 0f, Time.deltaTime));
        blurPass.SetFloat("_SicknessAmount", body ? Mathf.Clamp01(body.sicknessAmount * 0.01f) : 0f);
    }

    // The hover box of an item: its name with condition, and its description.
    public (string, string) ItemHoverDescription(Item item)
    {
        if (!item) return (null, null);
        ItemInfo info = item.Stats;
        if (info != null && info.rec != null && !info.rec.recognizable) return ("???", null);
        return ($"{item.fullName} ({Mathf.RoundToInt(item.condition * 100f)}%)", info?.description);
    }

    // Dropping the dragged item on an inventory button loads it into that item's container.
    private bool TryPerformInventoryAction(RaycastResult hit, List<RaycastResult> uiCasts)
    {
        if (!dragItem || !hit.gameObject || !hit.gameObject.TryGetComponent(out InvButton button) || !button.Overlaps(uiCasts)) return false;
        Item target = button.GetItem();
        return target && target != dragItem && target.container && target.container.LoadItem(dragItem);
    }

    public void SetTimeScale(SpeedType type, bool force, bool silent)
    {
        speed = type;
        Time.timeScale = type == SpeedType.fast ? 3f : 1f;
    }

    public void DoAlert(string text, bool important) => alertText = text;
    public void SetIrradiateIntensity(float intensity) => irradiateIntensity = intensity;

    // The UI singletons the game keeps on the camera's canvas, made when the scene has none.
    private void Start()
    {
        if (!mainCanvas)
        {
            mainCanvas = UIChild(transform, "Canvas").gameObject.AddComponent<Canvas>();
        }
        if (!GlobalDark.main) UIChild(mainCanvas.transform, "GlobalDark").gameObject.AddComponent<GlobalDark>();
        if (!WoundView.view) UIChild(mainCanvas.transform, "WoundView").gameObject.AddComponent<WoundView>();
        if (!MinigameBase.main) UIChild(mainCanvas.transform, "Minigame").gameObject.AddComponent<MinigameBase>();
    }

    internal static RectTransform UIChild(Transform parent, string name)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        return (RectTransform)go.transform;
    }
}

public class ScreenShake : MonoBehaviour
{
    public float amount;
    public void Shake(float strength) => amount = Mathf.Max(amount, strength);
    private void Update() => amount = Mathf.MoveTowards(amount, 0f, Time.deltaTime * 10f);
}

public partial class Body
{
    private static readonly (string name, float x, float y)[] LimbLayout =
    {
        ("Head", 0f, 1.2f), ("UpTorso", 0f, 0.5f), ("DownTorso", 0f, -0.1f),
        ("UpArmF", 0.3f, 0.5f), ("DownArmF", 0.3f, 0f), ("UpArmB", -0.3f, 0.5f), ("DownArmB", -0.3f, 0f),
        ("ThighF", 0.15f, -0.6f), ("ShinF", 0.15f, -1.2f), ("ThighB", -0.15f, -0.6f), ("ShinB", -0.15f, -1.2f),
    };
    // Which limbs each limb joins (indices into LimbLayout).
    private static readonly int[][] Joints = { new[] { 1 }, new[] { 0, 2, 3, 5 }, new[] { 1, 7, 9 }, new[] { 1, 4 }, new[] { 3 }, new[] { 1, 6 }, new[] { 5 }, new[] { 2, 8 }, new[] { 7 }, new[] { 2, 10 }, new[] { 9 } };

    // The player: a body with its limbs, arms animator and talker, followed by the player camera (made if the scene has none).
    internal static Body CreatePlayer(Vector3 position)
    {
        var root = new GameObject("Body") { layer = LayerMask.NameToLayer("Body") };
        root.transform.position = position;
        root.AddComponent<Rigidbody2D>();
        root.AddComponent<BoxCollider2D>().size = new Vector2(0.8f, 2.6f);
        var limbs = new Limb[LimbLayout.Length];
        for (int i = 0; i < limbs.Length; i++)
        {
            var go = new GameObject(LimbLayout[i].name) { layer = LayerMask.NameToLayer("Limb") };
            go.transform.SetParent(root.transform, false);
            go.transform.localPosition = new Vector3(LimbLayout[i].x, LimbLayout[i].y, 0f);
            go.AddComponent<BoxCollider2D>();
            go.AddComponent<Rigidbody2D>();
            limbs[i] = go.AddComponent<Limb>();
        }
        limbs[0].isHead = limbs[0].isVital = limbs[1].isVital = limbs[2].isVital = limbs[2].isAbdomen = true;
        for (int i = 0; i < limbs.Length; i++) limbs[i].connectedLimbs = System.Array.ConvertAll(Joints[i], j => limbs[j]);
        var arms = new GameObject("Arms");
        arms.transform.SetParent(root.transform, false);
        var talk = new GameObject("Talker");
        talk.transform.SetParent(root.transform, false);
        talk.transform.localPosition = new Vector3(0f, 2.2f, 0f);
        talk.AddComponent<Talker>().text = talk.AddComponent<TextMeshPro>();
        Body body = root.AddComponent<Body>();
        body.limbs = limbs;
        body.armsAnimator = arms.AddComponent<Animator>();
        body.skills = new Skills();
        foreach (Limb limb in limbs) limb.body = body;
        PlayerCamera camera = PlayerCamera.main ? PlayerCamera.main : new GameObject("Main Camera", typeof(Camera)) { tag = "MainCamera" }.AddComponent<PlayerCamera>();
        camera.body = body;
        camera.transform.position = new Vector3(position.x, position.y, -10f);
        return body;
    }
}
