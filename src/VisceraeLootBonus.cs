/*
 * When a building at or below half health is removed on the Viscerae layer, this rolls extra
 * copies of the drops registered for it, scaled by the player's assimilation progress. Nothing is
 * added below 50 progress, with no player, or for a building with no registered drop list.
 */
using UnityEngine;

namespace NewDescents
{
    internal sealed class VisceraeLootBonus : MonoBehaviour
    {
        private const float LootMultRung2 = 1.25f;
        private const float LootMultRung3 = 1.5f;

        private void OnDestroy()
        {
            if (!Viscerae.IsLayer(WorldGeneration.world))
            {
                return;
            }
            BuildingEntity building = GetComponent<BuildingEntity>();
            // An intact building that is removed adds nothing.
            if (building == null || building.health >= 0.5f)
            {
                return;
            }
            Body player = PlayerCamera.main != null ? PlayerCamera.main.body : null;
            float progress = player != null ? VisceraeAssimilation.Progress(player) : 0f;
            if (progress < 50f)
            {
                return;
            }
            // Progress 50 gives 1.25, 62.5 gives 1.375, and anything from 75 up gives 1.5.
            float mult = progress >= 75f ? LootMultRung3 : Mathf.Lerp(LootMultRung2, LootMultRung3, (progress - 50f) / 25f);
            // The bonus is the extra share of each drop the definition holds: its chance scaled by mult - 1.
            if (!CUCoreLib.Registries.BuildingEntityRegistry.TryGetDefinition(building.id, out CUCoreLib.Data.CustomBuildingEntityDefinition definition)
                || definition.ItemsDropOnDestroy == null)
            {
                return;
            }
            foreach (ItemDrop drop in definition.ItemsDropOnDestroy)
            {
                // Each drop rolls on its own: a 0.8 chance at mult 1.5 spawns an extra copy 40% of
                // the time.
                if (drop != null && Random.value < drop.chance * (mult - 1f))
                    Utils.Create(drop.id, transform.position, 0f).GetComponent<Item>().condition = Random.Range(drop.conditionMin, drop.conditionMax);
            }
        }
    }
}
