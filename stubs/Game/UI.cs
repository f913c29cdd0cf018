// Stands in for the game's UI: tooltips, wound view, inventory buttons, labels, the bandage minigame and speech.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

// The screen overlay: darkening fades and the hover tooltip.
public class GlobalDark : MonoBehaviour
{
    public static GlobalDark main;
    public RectTransform tooltipRect, hoverNameBackground, hoverDescriptionBackground;
    public TextMeshProUGUI tooltipNameObj, tooltipDescriptionObj;
    public bool showTooltip, darkening;
    public float distortionAmount;

    private void Awake()
    {
        main = this;
        if (tooltipRect) return;
        tooltipRect = PlayerCamera.UIChild(transform, "Tooltip");
        hoverNameBackground = PlayerCamera.UIChild(tooltipRect, "NameBackground");
        hoverDescriptionBackground = PlayerCamera.UIChild(tooltipRect, "DescriptionBackground");
        hoverNameBackground.gameObject.AddComponent<Image>();
        hoverDescriptionBackground.gameObject.AddComponent<Image>();
        tooltipNameObj = PlayerCamera.UIChild(hoverNameBackground, "Name").gameObject.AddComponent<TextMeshProUGUI>();
        tooltipDescriptionObj = PlayerCamera.UIChild(hoverDescriptionBackground, "Description").gameObject.AddComponent<TextMeshProUGUI>();
        tooltipRect.gameObject.SetActive(false);
    }

    public bool IsDarkening() => darkening;

    // Swaps a share of the letters (by distortionAmount) for others, the same ones for the same text and amount.
    public string DistortStr(string s)
    {
        var sb = new StringBuilder(s);
        var random = new System.Random(s.Aggregate(distortionAmount.GetHashCode(), (hash, c) => hash * 31 + c));
        for (int i = 0; i < sb.Length; i++)
            if (char.IsLetter(sb[i]) && random.NextDouble() < distortionAmount) sb[i] = (char)('a' + random.Next(26));
        return sb.ToString();
    }

    public void HandleTooltip(string name, string description)
    {
        showTooltip = !string.IsNullOrEmpty(name);
        if (tooltipRect) tooltipRect.gameObject.SetActive(showTooltip);
        if (!showTooltip) return;
        if (tooltipNameObj) tooltipNameObj.text = distortionAmount > 0f ? DistortStr(name) : name;
        if (tooltipDescriptionObj) tooltipDescriptionObj.text = description;
    }
}

public static class UIUtil
{
    // The tooltip of the first cast carrying one: an item's description for inventory buttons and labels.
    public static (string, string) GetUITooltip(List<RaycastResult> UICasts)
    {
        foreach (RaycastResult cast in UICasts)
        {
            if (!cast.gameObject || !cast.gameObject.TryGetComponent(out UITooltip tip) || !tip.enabled) continue;
            InvButton button = cast.gameObject.GetComponentInParent<InvButton>();
            ItemLabel label = cast.gameObject.GetComponentInParent<ItemLabel>();
            Item item = button ? button.GetItem() : null;
            if (!item && label) item = label.refItem;
            if (item && PlayerCamera.main) return PlayerCamera.main.ItemHoverDescription(item);
            return (tip.title, tip.description);
        }
        return (null, null);
    }
}

public class UILocalizer : MonoBehaviour
{
    public string key;
}

public class UITooltip : MonoBehaviour
{
    public string title, description;
}

// The wound view: one image per limb of the viewed body.
public class WoundView : MonoBehaviour
{
    public static WoundView view;
    public Body body;
    public Image[] limbImages = new Image[0];
    public float[] limbImageLerp = new float[0];
    public bool armorMode;
    public Gradient bleedGradient = new Gradient();

    private void Awake() => view = this;

    private void Update()
    {
        if (PlayerCamera.main) body = PlayerCamera.main.body;
        if (!body || limbImages.Length == body.limbs.Length) return;
        foreach (Image old in limbImages) if (old) Destroy(old.gameObject);
        limbImages = new Image[body.limbs.Length];
        limbImageLerp = new float[body.limbs.Length];
        for (int i = 0; i < limbImages.Length; i++)
        {
            var go = new GameObject(body.limbs[i].name, typeof(RectTransform));
            go.transform.SetParent(transform, false);
            limbImages[i] = go.AddComponent<Image>();
        }
    }
}

public class InvButton : MonoBehaviour
{
    public Item item;
    public Item GetItem() => item;
    public bool Overlaps(List<RaycastResult> casts) => casts.Exists(c => c.gameObject == gameObject);
}

public class ItemLabel : MonoBehaviour
{
    public Item refItem;
}

// Runs the current minigame; it ends on a click.
public class MinigameBase : MonoBehaviour
{
    public static MinigameBase main;
    public BandageMinigame currentMinigame;
    public Item currentItem;

    private void Awake() => main = this;

    public void StartMinigame(BandageMinigame minigame, Item item)
    {
        currentMinigame = minigame;
        currentItem = item;
    }

    private void Update()
    {
        if (currentMinigame == null) return;
        currentMinigame.time += Time.deltaTime;
        if (Input.GetMouseButtonDown(0)) EndMinigame();
    }

    public void EndMinigame()
    {
        BandageMinigame game = currentMinigame;
        currentMinigame = null;
        currentItem = null;
        game?.Finish();
    }
}

// Wrapping a bandage: the needle swings, and the angle when stopped is the wrap's quality (0-12).
public class BandageMinigame
{
    public Action<float> onDone;
    public Color color;
    public Limb limb;
    public float time;

    public BandageMinigame(Action<float> onDone, Color color, Limb limb) { this.onDone = onDone; this.color = color; this.limb = limb; }

    public float NormalAngle => 12f * Mathf.Abs(Mathf.Cos(time * 2f));
    public void Finish() => onDone?.Invoke(NormalAngle);
}

// Speech over a body's head, revealed at 18 characters a second.
public class Talker : MonoBehaviour
{
    public TextMeshPro text;
    public int lastStringProgress;
    private string currentString;
    private float timeSinceTalked;

    public void Talk(string line, UnityEngine.Object voice, bool interrupt, bool important)
    {
        if (!interrupt && !FinishedTalking()) return;
        currentString = line;
        timeSinceTalked = 0f;
        lastStringProgress = 0;
        if (text) text.text = "";
    }

    public bool FinishedTalking() => currentString == null || lastStringProgress >= currentString.Length;

    public void Update()
    {
        if (currentString == null) return;
        timeSinceTalked += Time.deltaTime;
        lastStringProgress = Mathf.Min(currentString.Length, (int)(timeSinceTalked * 18f));
        if (text) text.text = currentString.Substring(0, lastStringProgress);
        if (timeSinceTalked > currentString.Length / 18f + 4f) { currentString = null; if (text) text.text = ""; }
    }

    public void EatBad() => Talk("Ugh. That was awful.", null, true, false);
    public void EatMediocre() => Talk("Edible, I suppose.", null, true, false);
    public void EatGood() => Talk("That was good!", null, true, false);
}
