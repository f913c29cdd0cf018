using CUCoreLib.Registries;
using UnityEngine;
using UnityEngine.UI;

namespace NewDescents
{
    /// <summary>The plug-in's marks on the wound view, and what hovering one tells of the limb</summary>
    internal static class LimbConditionTips
    {
        private static readonly (string Key, string Line)[] Lines =
        {
            ("limbcondition_title", "Limb condition"),
            ("limbcondition_cauterized", "Cauterized: the wound is seared shut and can't bleed for a while."),
            ("limbcondition_carminebite", "Carmine bite: a starving symbiote is feeding on this limb."),
        };

        /// <summary>The tooltip text for each mix of conditions, looked up once and kept</summary>
        private static readonly string[] Descriptions = new string[4];

        internal static void RegisterLocale()
        {
            foreach ((string key, string line) in Lines)
                LocaleRegistry.Register("other", key, line);
        }

        /// <summary>A mark of its own on the wound view, hoverable; the caller places, colours and removes it</summary>
        internal static Image MakeIcon(WoundView view, Sprite sprite)
        {
            GameObject mark = new GameObject("Limb Condition Mark");
            mark.transform.SetParent(view.transform, false);
            Image icon = mark.AddComponent<Image>();
            icon.sprite = sprite;
            icon.raycastTarget = true;
            icon.SetNativeSize();
            mark.AddComponent<UITooltip>();
            return icon;
        }

        /// <summary>Points the mark's tooltip at the limb's conditions; it writes only when they change</summary>
        internal static void Describe(Image icon, Limb limb)
        {
            if (icon == null || limb == null || !icon.TryGetComponent(out UITooltip tooltip))
                return;

            int shown = (limb.TryGetComponent(out CauterizedLimb _) ? 1 : 0) | (limb.TryGetComponent(out CarmineBiteLimb _) ? 2 : 0);
            if (Descriptions[shown] == null)
                Descriptions[shown] = Compose(shown);

            if (tooltip.description == Descriptions[shown])
                return;

            tooltip.title = Text(0);
            tooltip.description = Descriptions[shown];
        }

        private static string Compose(int shown)
        {
            string cauterized = (shown & 1) != 0 ? Text(1) : null;
            string bite = (shown & 2) != 0 ? Text(2) : null;
            return cauterized != null && bite != null ? cauterized + "\n" + bite : cauterized ?? bite ?? string.Empty;
        }

        private static string Text(int line)
        {
            return LocaleRegistry.Get(Lines[line].Key, Lines[line].Line);
        }
    }
}
