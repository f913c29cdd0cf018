using UnityEngine;
using UnityEngine.UI;

namespace NewDescents
{
    /// <summary>A limb a starving carmine item is feeding on: the wound view marks it while the item is nearly starved</summary>
    internal sealed class CarmineBiteLimb : MonoBehaviour
    {
        /// <summary>A carmine item below this condition bites</summary>
        internal const float BiteCondition = 0.05f;

        private Limb limb;
        private Image icon;

        internal static void Ensure(Limb limb)
        {
            if (limb != null && !limb.TryGetComponent(out CarmineBiteLimb _))
                limb.gameObject.AddComponent<CarmineBiteLimb>();
        }

        private void Awake()
        {
            limb = GetComponent<Limb>();
        }

        private void Update()
        {
            // fed back above the mark, or taken off the limb: the bite is gone
            if (limb == null || !Biting(limb))
            {
                Destroy(this);
                return;
            }

            Draw();
        }

        private void OnDestroy()
        {
            if (icon != null)
                Destroy(icon.gameObject);
        }

        private static bool Biting(Limb limb)
        {
            foreach (Transform child in limb.transform)
            {
                if (child.TryGetComponent(out Item item) && CarmineSymbiosis.IsCarmine(item) && item.condition < BiteCondition)
                    return true;
            }

            return false;
        }

        private void Draw()
        {
            WoundView view = WoundView.view;
            if (view == null || view.body == null)
                return;

            int index = System.Array.IndexOf(view.body.limbs, limb);
            if (index < 0 || index >= view.limbImages.Length || index >= view.limbImageLerp.Length)
                return;

            if (view.armorMode)
            {
                if (icon != null && icon.enabled)
                    icon.enabled = false;
                return;
            }

            if (icon == null)
                icon = LimbConditionTips.MakeIcon(view, Viscerae.CarmineBiteSprite);

            if (!icon.enabled)
                icon.enabled = true;

            // after the wound view's own marks, and after the seared mark when there is one
            int slots = CauterizedLimb.SlotsInFront(limb, index) + (limb.TryGetComponent(out CauterizedLimb _) ? 1 : 0);
            float offset = slots * 25f * (view.limbImageLerp[index] * 0.8f + 0.2f);
            Vector2 position = new Vector2(offset, offset * 0.2f) + (Vector2)view.limbImages[index].transform.position;
            if ((Vector2)icon.rectTransform.position != position)
                icon.rectTransform.position = position;

            LimbConditionTips.Describe(icon, limb);
        }
    }
}
