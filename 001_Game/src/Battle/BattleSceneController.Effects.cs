/*
 * Spawns a skill's effect prefab on the target's character model and logs effect prefab IDs that
 * could not be resolved. SpawnSkillEffect finds the target's battle unit by InstanceID and
 * instantiates the prefab as a child of that unit's prefab at _effectLocalPosition. It schedules
 * destruction only when _temporaryEffectLifetime is positive; otherwise the effect lives until its
 * parent is destroyed.
 */
using UnityEngine;
using Game.Battle.Skill;

namespace Game.Battle
{
    public partial class BattleSceneController
    {
        private void SpawnSkillEffect(
            GameObject effectPrefab,
            SkillBattleCharacter target)
        {
            if (effectPrefab == null || target == null)
            {
                return;
            }

            BattleUnit targetUnit = _session.FindUnit(target.InstanceID);

            if (targetUnit == null ||
                targetUnit.Character.Prefab == null)
            {
                return;
            }

            GameObject spawnedEffectObject =
                Instantiate(
                    effectPrefab,
                    targetUnit.Character.Prefab.transform);

            spawnedEffectObject.transform.localPosition =
                _effectLocalPosition;

            if (_temporaryEffectLifetime > 0.0f)
            {
                Destroy(
                    spawnedEffectObject,
                    _temporaryEffectLifetime);
            }
        }

        private void LogMissingEffectPrefab(string effectPrefabID)
        {
            Debug.LogWarning(
                "Battle effect prefab was not found. " +
                $"EffectPrefabID: {effectPrefabID}",
                this);
        }
    }
}
