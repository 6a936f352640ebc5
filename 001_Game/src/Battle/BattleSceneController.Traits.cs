/*
 * Handles the per-unit battle traits. Each TryActivate method checks that the unit is usable and
 * that SkillCharacter reports the given trait as activatable. It then applies a heal, a stat
 * multiplier or a modifier, and records the result through RegisterTraitActivation. Chance rolls
 * come from _traitRandom; when it is null the roll is 0, so any positive chance succeeds. The
 * Execute methods deal follow-up damage from a recorded activation or a given amount. Each
 * captures alive states before the damage, logs each hit, spawns point FX for positive damage,
 * then calls HandleNewDeaths once and refreshes the party HP colors.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using Game.Battle.Skill;
using Game.Battle.UI;
using BattleLogUI = Game.Battle.UI.BattleLogUI;
using Game.Character;
using Game.CardGame.FX;
using PointFX = Game.CardGame.FX.PointFX;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.Video;
using Game.App.Runtime.Battle;
#nullable disable

namespace Game.Battle
{
    public partial class BattleSceneController : MonoBehaviour
    {
        /// <summary>
        /// Picks the living ally below full HP with the lowest HP rate, taken from the actor's own
        /// team list, which is not filtered for the actor itself.
        /// </summary>
        private void TryActivateShintaku(BattleUnit actor)
        {
            if (actor == null || actor.IsDead || _session == null) return;
            if (!actor.SkillCharacter.TryGetActivatableTraitData(Game.Character.CharacterTraitType.Shintaku, out CharacterTraitData traitData)) return;
            // A zero chance or a zero heal percent disables the trait before any random number is
            // drawn.
            if (traitData.TriggerChancePercent <= 0 || traitData.AllyHealHpPercent <= 0) return;

            IReadOnlyList<BattleUnit> allies = actor.Team == BattleTeam.Player ? _session.PlayerUnits : _session.EnemyUnits;
            BattleUnit target = null;
            for (int i = 0; i < allies.Count; i++)
            {
                BattleUnit ally = allies[i];
                if (ally == null || ally.IsDead || ally.SkillCharacter.Stats.IsFullHp) continue;
                if (target == null)
                {
                    target = ally;
                    continue;
                }

                float allyHpRate = ally.SkillCharacter.Stats.HpRate;
                float targetHpRate = target.SkillCharacter.Stats.HpRate;
                if (allyHpRate < targetHpRate)
                {
                    target = ally;
                    continue;
                }

                // Rates within float tolerance are broken by fewer raw HP. For example, 40/80 and
                // 100/200 both have a rate of 0.5, and the unit with 40 HP is chosen.
                if (Mathf.Approximately(allyHpRate, targetHpRate) && ally.SkillCharacter.Stats.Hp < target.SkillCharacter.Stats.Hp)
                {
                    target = ally;
                }
            }

            // With no damaged ally there is no roll and nothing is recorded.
            if (target == null) return;

            int roll = _traitRandom != null ? _traitRandom.Range(0, 100) : 0;
            if (roll >= traitData.TriggerChancePercent) return;

            // The heal is a percentage of the target's max HP, rounded up with a floor of 1. HpMax
            // 250 at 3% gives 7.5, which becomes 8.
            int healAmount = Mathf.Max(1, Mathf.CeilToInt(target.SkillCharacter.Stats.HpMax * traitData.AllyHealHpPercent / 100f));
            int actualHeal = target.SkillCharacter.Stats.Heal(healAmount);
            // Heal returns the amount it applied. A result of zero means no activation is
            // recorded.
            if (actualHeal <= 0) return;

            // The recorded value is the heal actually applied, with the healed ally as the target.
            actor.SkillCharacter.RegisterTraitActivation(traitData, actualHeal, target.InstanceID);
        }

        /// <summary>
        /// Speed is multiplied by 1.1 every time this runs, with no chance roll, so repeated
        /// activations compound.
        /// </summary>
        private void TryActivateKasoku(BattleUnit actor)
        {
            if (actor == null || actor.IsDead) return;
            if (!actor.SkillCharacter.TryGetActivatableTraitData(Game.Character.CharacterTraitType.Kasoku, out CharacterTraitData traitData)) return;

            int previousSpeed = actor.SkillCharacter.Stats.Speed;
            actor.SkillCharacter.Stats.MultiplySpeed(1.1f);
            int newSpeed = actor.SkillCharacter.Stats.Speed;
            // An activation is recorded only when the integer speed actually changes. Its value is
            // the new speed, not the increase.
            if (newSpeed == previousSpeed) return;

            actor.SkillCharacter.RegisterTraitActivation(traitData, newSpeed, actor.InstanceID);
        }

        private void TryActivateKuishinbo(BattleUnit actor)
        {
            // A unit already at full HP is skipped before the trait lookup.
            if (actor == null || actor.IsDead || actor.SkillCharacter.Stats.IsFullHp) return;
            if (!actor.SkillCharacter.TryGetActivatableTraitData(Game.Character.CharacterTraitType.Kuishinbo, out CharacterTraitData traitData)) return;
            if (traitData.TurnHealHpPercent <= 0) return;

            // Uses the same formula as the ally heal, but on the actor's own max HP.
            int healAmount = Mathf.Max(1, Mathf.CeilToInt(actor.SkillCharacter.Stats.HpMax * traitData.TurnHealHpPercent / 100f));
            int actualHeal = actor.SkillCharacter.Stats.Heal(healAmount);
            if (actualHeal <= 0) return;

            actor.SkillCharacter.RegisterTraitActivation(traitData, actualHeal, actor.InstanceID);
        }

        /// <summary>
        /// The trait checks and effects for this call sit inside SkillCharacter; only the alive
        /// check is done here.
        /// </summary>
        private void TryActivateSaiseitai(BattleUnit actor)
        {
            if (actor == null || actor.IsDead) return;
            actor.SkillCharacter.TryActivateSaiseitai();
        }

        private void TryActivateSaiseikaku(BattleUnit actor)
        {
            if (actor == null || actor.IsDead) return;
            actor.SkillCharacter.TryActivateSaiseikaku();
        }

        /// <summary>
        /// Previous modifiers are cleared before the dead or inactive check, so a unit that cannot
        /// activate this time keeps none of them.
        /// </summary>
        private void TryActivateKibunya(BattleUnit actor)
        {
            if (actor == null) return;

            actor.SkillCharacter.ClearKibunyaPersistentModifiers();
            if (actor.IsDead || !actor.SkillCharacter.TryGetActivatableTraitData(Game.Character.CharacterTraitType.Kibunya, out CharacterTraitData traitData)) return;

            // Draws two different effect types from 0 to 2. The second is drawn from 0 to 1 and
            // shifted up when it is at least the first. For example, first 1 and second 1 gives 2,
            // while first 1 and second 0 stays 0. With no RNG, first is 0 and second becomes 1.
            int firstEffectType = _traitRandom != null ? _traitRandom.Range(0, 3) : 0;
            int secondEffectType = _traitRandom != null ? _traitRandom.Range(0, 2) : 0;
            if (secondEffectType >= firstEffectType)
            {
                secondEffectType++;
            }

            // The first effect type is raised and the second is lowered.
            ApplyKibunyaModifier(actor, traitData, firstEffectType, true);
            ApplyKibunyaModifier(actor, traitData, secondEffectType, false);
            // The value is 0 and the target field carries both types joined with a bar, such as
            // "1|2", instead of an instance ID.
            actor.SkillCharacter.RegisterTraitActivation(traitData, 0, string.Format("{0}|{1}", firstEffectType, secondEffectType));
        }

        /// <summary>
        /// Maps statType 0 to turn attack rate, 1 to speed percent and 2 to dice amount; any other
        /// value changes nothing.
        /// </summary>
        private void ApplyKibunyaModifier(BattleUnit actor, CharacterTraitData traitData, int statType, bool increase)
        {
            switch (statType)
            {
                case 0:
                    // At 30%, an increase multiplies by 1.3 and a decrease by 0.7. A decrease
                    // above 100% is clamped to 0 rather than going negative.
                    float attackMultiplier = increase ? 1f + (traitData.KibunyaAttackPercent / 100f) : Mathf.Max(0f, 1f - (traitData.KibunyaAttackPercent / 100f));
                    actor.SkillCharacter.Stats.MultiplyTurnAttackRate(attackMultiplier);
                    break;

                case 1:
                    int speedPercent = increase ? traitData.KibunyaSpeedPercent : -traitData.KibunyaSpeedPercent;
                    actor.SkillCharacter.ApplyKibunyaSpeedPercent(speedPercent);
                    break;

                case 2:
                    int diceAmount = increase ? traitData.KibunyaDiceAmount : -traitData.KibunyaDiceAmount;
                    actor.SkillCharacter.ApplyKibunyaDiceAmount(diceAmount);
                    break;
            }
        }

        /// <summary>
        /// Builds the display text for the same statType mapping used by ApplyKibunyaModifier.
        /// Attack and speed carry a percent sign and dice does not; unknown types get generic
        /// wording.
        /// </summary>
        private static string GetKibunyaModifierText(CharacterTraitData traitData, int statType, bool increase)
        {
            string sign = increase ? "+" : "-";
            switch (statType)
            {
                case 0:
                    return "攻撃力" + sign + traitData.KibunyaAttackPercent + "%";

                case 1:
                    return "素早さ" + sign + traitData.KibunyaSpeedPercent + "%";

                case 2:
                    return "ダイス" + sign + traitData.KibunyaDiceAmount;

                default:
                    return increase ? "能力上昇" : "能力低下";
            }
        }

        private void TryActivateKakugo(BattleUnit actor)
        {
            if (actor == null || actor.IsDead) return;
            if (!actor.SkillCharacter.TryGetActivatableTraitData(Game.Character.CharacterTraitType.Kakugo, out CharacterTraitData traitData)) return;
            // A non-positive chance or multiplier leaves the trait inert.
            if (traitData.TriggerChancePercent <= 0 || traitData.AttackMultiplier <= 0f) return;

            int roll = _traitRandom != null ? _traitRandom.Range(0, 100) : 0;
            if (roll >= traitData.TriggerChancePercent) return;

            actor.SkillCharacter.Stats.MultiplyTurnAttackRate(traitData.AttackMultiplier);
            // The multiplier is recorded as a rounded percentage, so 1.5 is stored as 150.
            actor.SkillCharacter.RegisterTraitActivation(traitData, Mathf.RoundToInt(traitData.AttackMultiplier * 100f), actor.InstanceID);
        }

        /// <summary>
        /// Returns the unit that acts in the owner's place. When the trait is activatable and other
        /// living allies exist, one of them is picked at random; otherwise the owner itself is
        /// returned unchanged.
        /// </summary>
        private BattleUnit ResolveMendokusagariActor(BattleUnit owner)
        {
            if (owner == null || _session == null) return owner;
            if (!owner.SkillCharacter.TryGetActivatableTraitData(Game.Character.CharacterTraitType.Mendokusagari, out CharacterTraitData traitData)) return owner;

            IReadOnlyList<BattleUnit> allies = owner.Team == BattleTeam.Player ? _session.PlayerUnits : _session.EnemyUnits;
            List<BattleUnit> aliveAllies = new List<BattleUnit>();
            for (int i = 0; i < allies.Count; i++)
            {
                BattleUnit ally = allies[i];
                if (ally == null || ally.IsDead || ReferenceEquals(ally, owner)) continue;
                aliveAllies.Add(ally);
            }
            // With no other living ally the owner acts and no activation is recorded.
            if (aliveAllies.Count <= 0) return owner;

            // The pick draws from _diceRandom, not _traitRandom. Without it, the first eligible
            // ally in list order is chosen.
            int index = _diceRandom != null ? _diceRandom.Range(0, aliveAllies.Count) : 0;
            BattleUnit actualActor = aliveAllies[index];
            owner.SkillCharacter.RegisterTraitActivation(traitData, 0, actualActor.InstanceID);
            return actualActor;
        }

        /// <summary>
        /// Deals activation.Value as damage to the unit whose instance ID the activation recorded.
        /// </summary>
        private void ExecuteKarakasaGuard(BattleUnit defender, CharacterTraitActivation activation)
        {
            if (defender == null || activation == null || _session == null || activation.Value <= 0) return;
            BattleUnit target = _session.FindUnit(activation.TargetInstanceID);
            if (target == null || target.IsDead) return;

            // The snapshot is taken before the damage so that HandleNewDeaths can tell which units
            // this reflection killed.
            IReadOnlyDictionary<BattleUnit, bool> previousAliveStates = CaptureAliveStates();
            int actualDamage = target.SkillCharacter.TakeDamage(activation.Value);
            AddBattleLog(defender.Name + " は魔法ダメージを跳ね返した！", BattleLogUI.BattleLogType.System);
            AddBattleLog(string.Format("{0} に {1} ダメージ！", target.Name, actualDamage), BattleLogUI.BattleLogType.Damage);
            if (actualDamage > 0) SpawnPointFX(target.SkillCharacter, PointFX.PointType.Normal, actualDamage);
            HandleNewDeaths(defender, previousAliveStates);
            _partyHpStatusColorUIController?.RefreshColor();
        }

        /// <summary>
        /// Follows the same steps as ExecuteKarakasaGuard; only the first log line differs.
        /// </summary>
        private void ExecuteJusticeShield(BattleUnit defender, CharacterTraitActivation activation)
        {
            if (defender == null || activation == null || _session == null || activation.Value <= 0) return;
            BattleUnit target = _session.FindUnit(activation.TargetInstanceID);
            if (target == null || target.IsDead) return;

            IReadOnlyDictionary<BattleUnit, bool> previousAliveStates = CaptureAliveStates();
            int actualDamage = target.SkillCharacter.TakeDamage(activation.Value);
            AddBattleLog(defender.Name + " は正義の盾で物理ダメージを反射した！", BattleLogUI.BattleLogType.System);
            AddBattleLog(string.Format("{0} に {1} ダメージ！", target.Name, actualDamage), BattleLogUI.BattleLogType.Damage);
            if (actualDamage > 0) SpawnPointFX(target.SkillCharacter, PointFX.PointType.Normal, actualDamage);
            HandleNewDeaths(defender, previousAliveStates);
            _partyHpStatusColorUIController?.RefreshColor();
        }

        /// <summary>
        /// Every living unit on the opposing team takes the same damage. The source's own alive
        /// state is not checked here.
        /// </summary>
        private void ExecuteDaibakuhatsu(BattleUnit source, int damage)
        {
            if (source == null || _session == null || damage <= 0) return;

            IReadOnlyDictionary<BattleUnit, bool> previousAliveStates = CaptureAliveStates();
            IReadOnlyList<BattleUnit> enemies = source.Team == BattleTeam.Player ? _session.EnemyUnits : _session.PlayerUnits;
            AddBattleLog(source.Name + " は大爆発した！", BattleLogUI.BattleLogType.System);

            for (int i = 0; i < enemies.Count; i++)
            {
                BattleUnit target = enemies[i];
                if (target == null || target.IsDead) continue;
                int actualDamage = target.SkillCharacter.TakeDamage(damage);
                AddBattleLog(string.Format("{0} に {1} ダメージ！", target.Name, actualDamage), BattleLogUI.BattleLogType.Damage);
                if (actualDamage > 0) SpawnPointFX(target.SkillCharacter, PointFX.PointType.Normal, actualDamage);
            }

            // Death handling runs once, after all hits, against the snapshot taken before the
            // first one.
            HandleNewDeaths(source, previousAliveStates);
            _partyHpStatusColorUIController?.RefreshColor();
        }

        /// <summary>
        /// Performs activation.Value extra hits aimed at the recorded target.
        /// </summary>
        private void ExecuteYatsugashiraRengeki(BattleUnit source, CharacterTraitActivation activation)
        {
            if (source == null || source.IsDead || activation == null || activation.Value <= 0 || _session == null) return;

            IReadOnlyDictionary<BattleUnit, bool> previousAliveStates = CaptureAliveStates();
            IReadOnlyList<BattleUnit> enemies = source.Team == BattleTeam.Player ? _session.EnemyUnits : _session.PlayerUnits;
            BattleUnit preferredTarget = _session.FindUnit(activation.TargetInstanceID);
            // Each hit deals 20% of physical attack, rounded, with a floor of 1. Attack 37 gives
            // 7.4, which rounds to 7.
            int bonusPerHit = Mathf.Max(1, Mathf.RoundToInt(source.SkillCharacter.Stats.PhysicalAttack * 0.2f));
            AddBattleLog(string.Format("{0} の八頭連撃！ 追加攻撃 {1}回！", source.Name, activation.Value), BattleLogUI.BattleLogType.Critical);

            for (int hit = 0; hit < activation.Value; hit++)
            {
                // Before each hit, the target switches to the first living enemy in list order if
                // the current one is missing, dead or on the source's own team.
                if (preferredTarget == null || preferredTarget.IsDead || preferredTarget.Team == source.Team)
                {
                    preferredTarget = null;
                    for (int i = 0; i < enemies.Count; i++)
                    {
                        if (enemies[i] != null && !enemies[i].IsDead)
                        {
                            preferredTarget = enemies[i];
                            break;
                        }
                    }
                }

                // The remaining hits are dropped once no enemy is left alive.
                if (preferredTarget == null) break;
                int actualDamage = preferredTarget.SkillCharacter.TakeDamage(bonusPerHit);
                AddBattleLog(string.Format("{0} に {1} ダメージ！（{2}撃目）", preferredTarget.Name, actualDamage, hit + 1), BattleLogUI.BattleLogType.Damage);
                if (actualDamage > 0) SpawnPointFX(preferredTarget.SkillCharacter, PointFX.PointType.Normal, actualDamage);
            }

            HandleNewDeaths(source, previousAliveStates);
            _partyHpStatusColorUIController?.RefreshColor();
        }

        /// <summary>
        /// Coroutine wrapper that holds the caller until the trait activation banners are hidden.
        /// </summary>
        private IEnumerator WaitForActivationBannersTask()
        {
            yield return BattleTraitActivationBannerRuntime.WaitUntilHiddenTask();
        }
    }
}
