/*
 * Turns battle-state changes into what the player sees and hears. It drains queued trait and
 * equipment activations from every unit into banners, log lines and heal popups, and runs the
 * one-time handling for units that died since a snapshot. It also creates each unit's character
 * prefab and status panel under its team's placement slot, picks and plays battle music, refreshes
 * the turn and dice counters, and builds the final BattleResult. ShowPendingTraitActivations and
 * HandleNewDeaths both edit _handledDeathInstanceIDs, so a revived unit's ID is removed before a
 * later death can be handled again. The Chubu and alternate music lookups are guarded by search
 * flags and hit Resources at most once per controller.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using TMPro;
using Game.CardGame.FX;
using PointFX = Game.CardGame.FX.PointFX;
using Game.Character;
using Game.Battle.Character;
using Game.Battle.Skill;
using Game.Battle.StatusAilment;
using Game.Battle.UI;
using SimpleGameFramework;

namespace Game.Battle
{
    public partial class BattleSceneController : MonoBehaviour
    {
        /// <summary>
        /// Empties every unit's trait queue and then its equipment queue, in AllUnits order. It
        /// repeats the whole sweep until one pass finds nothing. A second pass matters when an
        /// activation is queued on a unit whose turn in the sweep has already passed, for example
        /// by a handler called here; a single sweep would leave it unshown until the next call.
        /// Nothing happens when there is no session.
        /// </summary>
        private void ShowPendingTraitActivations()
        {
            if (_session == null)
            {
                return;
            }

            // Caps the number of sweeps so the outer loop stays bounded if activations keep being
            // requeued. If pass 128 still shows something, the loop ends and the warning at the
            // bottom is logged.
            const int maxPasses = 128;
            for (int pass = 0; pass < maxPasses; pass++)
            {
                // Set when any activation is dequeued during this pass. It stays false only when
                // the trait and equipment queues of every unit were empty.
                bool shown = false;
                for (int i = 0; i < _session.AllUnits.Count; i++)
                {
                    BattleUnit unit = _session.AllUnits[i];
                    // This unit's trait queue is drained completely before its equipment queue.
                    // Within one unit, all trait lines are therefore logged before any equipment
                    // lines.
                    while (unit.SkillCharacter.TryDequeueTraitActivation(out CharacterTraitActivation activation))
                    {
                        shown = true;
                        CharacterTraitData trait = activation.TraitData;

                        // KunoichiDamashii gets no banner, only the log lines and its own effect
                        // further down. Every other trait type shows the banner.
                        if (activation.TraitType != CharacterTraitType.KunoichiDamashii)
                        {
                            Game.App.Runtime.Battle.BattleTraitActivationBannerRuntime.Show(
                                unit.Name + "のスキル",
                                "「" + trait.Name + "」が発動した！");
                        }
                        // Every trait gets this generic log line first. The switch below then adds
                        // type-specific lines.
                        AddBattleLog($"{unit.Name} の特性「{trait.Name}」が発動！", UI.BattleLogUI.BattleLogType.System);

                        // Types not listed in this switch get only the banner and the generic
                        // line. Some cases hand the work to an Execute method or raise
                        // StatusAilmentEffectRequested instead of just logging.
                        switch (activation.TraitType)
                        {
                            case CharacterTraitType.ChainFire:
                            case CharacterTraitType.ChainAqua:
                            {
                                // For these cases, TargetInstanceID names the other unit involved.
                                // If no unit matches, a fallback label is used instead of failing.
                                BattleUnit target = _session.FindUnit(activation.TargetInstanceID);
                                string targetName = target != null ? target.Name : "味方";
                                AddBattleLog(
                                    $"{targetName} のダイスが +{activation.Value}！",
                                    UI.BattleLogUI.BattleLogType.System);
                                break;
                            }
                            case CharacterTraitType.Mendokusagari:
                            {
                                BattleUnit target = _session.FindUnit(activation.TargetInstanceID);
                                string targetName = target != null ? target.Name : "味方";
                                // Two lines are logged in order: first the handing-over, then the
                                // replacement's action.
                                AddBattleLog(
                                    $"{unit.Name} は 行動を {targetName} に任せた！",
                                    UI.BattleLogUI.BattleLogType.System);
                                AddBattleLog(
                                    $"{targetName} が 代わりに行動する！",
                                    UI.BattleLogUI.BattleLogType.System);
                                break;
                            }
                            case CharacterTraitType.Kakugo:
                                // The multiplier comes from the trait data, not from
                                // activation.Value. The 0.## format prints 1.5 as "1.5" and 2.0 as
                                // "2".
                                AddBattleLog(
                                    $"{unit.Name} の このターンの攻撃力が {trait.AttackMultiplier:0.##}倍！",
                                    UI.BattleLogUI.BattleLogType.System);
                                break;
                            case CharacterTraitType.Guardian:
                            {
                                BattleUnit target = _session.FindUnit(activation.TargetInstanceID);
                                string targetName = target != null ? target.Name : "味方";
                                AddBattleLog(
                                    $"{unit.Name} が {targetName} をかばった！",
                                    UI.BattleLogUI.BattleLogType.System);
                                break;
                            }
                            case CharacterTraitType.Kuishinbo:
                                // The heal popup is shown on the activating unit itself, with the
                                // same amount as the log line.
                                AddBattleLog(
                                    $"{unit.Name} は HPを {activation.Value} 回復した！",
                                    UI.BattleLogUI.BattleLogType.Heal);
                                SpawnPointFX(
                                    unit.SkillCharacter,
                                    PointFX.PointType.Heal,
                                    activation.Value);
                                break;
                            case CharacterTraitType.Shintaku:
                            {
                                BattleUnit target = _session.FindUnit(activation.TargetInstanceID);
                                string targetName = target != null ? target.Name : "味方";
                                // The heal is credited to the resolved target, not to the
                                // activating unit.
                                AddBattleLog(
                                    $"{unit.Name} の神託で {targetName} のHPが {activation.Value} 回復した！",
                                    UI.BattleLogUI.BattleLogType.Heal);
                                // The popup is shown only when the target resolved; the log line
                                // is written either way.
                                if (target != null)
                                {
                                    SpawnPointFX(
                                        target.SkillCharacter,
                                        PointFX.PointType.Heal,
                                        activation.Value);
                                }
                                break;
                            }
                            case CharacterTraitType.Revenge:
                                // Removing the ID lets HandleNewDeaths treat a later death of this
                                // revived unit as new. Without this, the unit would stay marked as
                                // handled and its next death would be skipped.
                                _handledDeathInstanceIDs.Remove(unit.InstanceID);
                                AddBattleLog(
                                    $"{unit.Name} は HP {activation.Value} で復活した！",
                                    UI.BattleLogUI.BattleLogType.Heal);
                                SpawnPointFX(
                                    unit.SkillCharacter,
                                    PointFX.PointType.Heal,
                                    activation.Value);
                                break;
                            case CharacterTraitType.EightLeggedTransformation:
                            {
                                // Same reason as for Revenge: the revived unit must be handled
                                // again if it falls again.
                                _handledDeathInstanceIDs.Remove(unit.InstanceID);
                                // The name shown on the status panel changes with the
                                // transformation, so it is refreshed; the log line names the
                                // original, which unit.Name no longer does.
                                unit.Character.StatusUI?.RefreshName();

                                BattleUnit transformationEnemy = _session.FindUnit(activation.TargetInstanceID);
                                // Falls back to the unit's current name when the unit it changed
                                // into cannot be found.
                                string enemyName = transformationEnemy == null ? unit.Name : transformationEnemy.Name;

                                AddBattleLog(
                                    $"{GetOwnCharacterData(unit).Name} は {enemyName} に変身し、HP {activation.Value} で復活した！",
                                    UI.BattleLogUI.BattleLogType.Heal);

                                SpawnPointFX(
                                    unit.SkillCharacter,
                                    PointFX.PointType.Heal,
                                    activation.Value);
                                break;
                            }
                            case CharacterTraitType.Sekkachi:
                                AddBattleLog(
                                    $"{unit.Name} のせっかちが発動！",
                                    UI.BattleLogUI.BattleLogType.System);
                                break;
                            case CharacterTraitType.Kyuushiniisshou:
                                AddBattleLog(
                                    $"{unit.Name} は HP1で耐えた！",
                                    UI.BattleLogUI.BattleLogType.System);
                                break;
                            case CharacterTraitType.SuperGaman:
                                AddBattleLog(
                                    $"{unit.Name} は超ガマンで HP1で耐えた！",
                                    UI.BattleLogUI.BattleLogType.System);
                                break;
                            case CharacterTraitType.Daibakuhatsu:
                                // The Daibakuhatsu work, including any effects, is done by
                                // ExecuteDaibakuhatsu with activation.Value. No extra log line is
                                // added here.
                                ExecuteDaibakuhatsu(unit, activation.Value);
                                break;
                            case CharacterTraitType.KunoichiDamashii:
                            {
                                BattleUnit kunoichiTarget = _session.FindUnit(activation.TargetInstanceID);
                                string kunoichiTargetName = kunoichiTarget == null ? "味方" : kunoichiTarget.Name;
                                // The effect is spawned before the log line. This is the only
                                // visible feedback for this trait besides the log, because the
                                // banner was skipped above.
                                SpawnKunoichiPowerEffect(unit);
                                AddBattleLog(
                                    $"{kunoichiTargetName} の攻撃に呼応し、{unit.Name} の攻撃力が上昇！（合計+{activation.Value}%）",
                                    UI.BattleLogUI.BattleLogType.System);
                                break;
                            }
                            case CharacterTraitType.KarakasaGuard:
                                // These three trait types receive the whole activation, not just
                                // its value, and produce their own presentation.
                                ExecuteKarakasaGuard(unit, activation);
                                break;
                            case CharacterTraitType.JusticeShield:
                                ExecuteJusticeShield(unit, activation);
                                break;
                            case CharacterTraitType.YatsugashiraRengeki:
                                ExecuteYatsugashiraRengeki(unit, activation);
                                break;
                            case CharacterTraitType.Numenume:
                            {
                                // Here TargetInstanceID is the attacker whose speed drops. The
                                // fallback label therefore differs from the ally fallback used in
                                // the other cases.
                                BattleUnit numenumeAttacker = _session.FindUnit(activation.TargetInstanceID);
                                string numenumeAttackerName = numenumeAttacker != null ? numenumeAttacker.Name : "攻撃者";
                                AddBattleLog(
                                    $"{unit.Name} のぬめぬめで {numenumeAttackerName} の素早さが低下！（合計-{activation.Value}%）",
                                    UI.BattleLogUI.BattleLogType.System);
                                break;
                            }
                            case CharacterTraitType.Mittsukubi:
                                AddBattleLog(
                                    $"{unit.Name} のワザが相手全体攻撃になった！",
                                    UI.BattleLogUI.BattleLogType.Critical);
                                break;
                            case CharacterTraitType.Kansen:
                            {
                                BattleUnit infected = _session.FindUnit(activation.TargetInstanceID);
                                string infectedName = infected != null ? infected.Name : "攻撃者";
                                AddBattleLog(
                                    $"{unit.Name} の感染で {infectedName} は猛毒状態になった！",
                                    UI.BattleLogUI.BattleLogType.System);

                                // The ailment effect is requested only for a resolved target that
                                // is still alive. A missing or dead target gets the log line only.
                                if (infected != null && !infected.IsDead)
                                {
                                    StatusAilmentEffectRequested?.Invoke(
                                        infected,
                                        StatusAilmentType.SuperPoison);
                                }
                                break;
                            }
                            case CharacterTraitType.KyushoKanpa:
                                AddBattleLog(
                                    $"{unit.Name} は急所を見抜いた！ ダメージ1.5倍！",
                                    UI.BattleLogUI.BattleLogType.Critical);
                                break;
                            case CharacterTraitType.Saiseitai:
                            {
                                AddBattleLog($"{unit.Name} は再生体でHPを{activation.Value}回復した！",
                                    UI.BattleLogUI.BattleLogType.Heal);
                                SpawnPointFX(unit.SkillCharacter, PointFX.PointType.Heal, activation.Value);
                                break;
                            }
                            case CharacterTraitType.Hankotsushin:
                            {
                                AddBattleLog($"{unit.Name} の反骨心が燃え上がった！ 次の攻撃ダメージ+{activation.Value}%！",
                                    UI.BattleLogUI.BattleLogType.System);
                                break;
                            }
                            case CharacterTraitType.Saiseikaku:
                            {
                                AddBattleLog($"{unit.Name} は再生核でHPを{activation.Value}回復した！",
                                    UI.BattleLogUI.BattleLogType.Heal);
                                SpawnPointFX(unit.SkillCharacter, PointFX.PointType.Heal, activation.Value);
                                break;
                            }
                            case CharacterTraitType.Kyuketsu:
                            {
                                AddBattleLog($"{unit.Name} は吸血でHPを{activation.Value}回復した！",
                                    UI.BattleLogUI.BattleLogType.Heal);
                                SpawnPointFX(unit.SkillCharacter, PointFX.PointType.Heal, activation.Value);
                                break;
                            }
                            case CharacterTraitType.KouunTaishitsu:
                            {
                                AddBattleLog($"{unit.Name} は幸運体質で攻撃を回避した！",
                                    UI.BattleLogUI.BattleLogType.System);
                                break;
                            }
                            case CharacterTraitType.ShouriNoBishu:
                            {
                                AddBattleLog($"{unit.Name} は勝利の美酒でHPを{activation.Value}回復した！",
                                    UI.BattleLogUI.BattleLogType.Heal);
                                SpawnPointFX(unit.SkillCharacter, PointFX.PointType.Heal, activation.Value);
                                break;
                            }
                            case CharacterTraitType.TousouHonnou:
                            {
                                AddBattleLog($"{unit.Name} の闘争本能が高まった！（攻撃+{activation.Value}%）",
                                    UI.BattleLogUI.BattleLogType.System);
                                break;
                            }
                            case CharacterTraitType.ShogekiHissatsu:
                            {
                                AddBattleLog($"{unit.Name} の初撃必殺！ ダメージ+{activation.Value}%！",
                                    UI.BattleLogUI.BattleLogType.Critical);
                                break;
                            }
                            case CharacterTraitType.ShukufukuNoTsubasa:
                            {
                                // An empty or whitespace TargetInstanceID selects the dice-total
                                // bonus variant. Any other value names a unit to be healed.
                                if (string.IsNullOrWhiteSpace(activation.TargetInstanceID))
                                {
                                    AddBattleLog($"{unit.Name} の祝福の翼で累計ダイスが+{activation.Value}！",
                                        UI.BattleLogUI.BattleLogType.System);
                                }
                                else
                                {
                                    BattleUnit shukufukuTarget = _session.FindUnit(activation.TargetInstanceID);
                                    string shukufukuTargetName = shukufukuTarget == null ? "味方" : shukufukuTarget.Name;
                                    AddBattleLog($"{unit.Name} の祝福の翼で {shukufukuTargetName} のHPが{activation.Value}回復した！",
                                        UI.BattleLogUI.BattleLogType.Heal);
                                    // As with Shintaku, the popup needs a resolved target, but the
                                    // log line is always written.
                                    if (shukufukuTarget != null)
                                    {
                                        SpawnPointFX(shukufukuTarget.SkillCharacter, PointFX.PointType.Heal, activation.Value);
                                    }
                                }
                                break;
                            }
                            case CharacterTraitType.ShugoTenshi:
                            {
                                BattleUnit shugoTarget = _session.FindUnit(activation.TargetInstanceID);
                                string shugoTargetName = shugoTarget == null ? "味方" : shugoTarget.Name;
                                AddBattleLog($"{unit.Name} の守護天使で {shugoTargetName} はHP1で耐えた！",
                                    UI.BattleLogUI.BattleLogType.System);
                                break;
                            }
                            case CharacterTraitType.MukuNaruInori:
                            {
                                BattleUnit mukuTarget = _session.FindUnit(activation.TargetInstanceID);
                                string mukuTargetName = mukuTarget == null ? "味方" : mukuTarget.Name;
                                AddBattleLog($"{unit.Name} の無垢なる祈りで {mukuTargetName} のHPが{activation.Value}回復した！",
                                    UI.BattleLogUI.BattleLogType.Heal);
                                if (mukuTarget != null)
                                {
                                    SpawnPointFX(mukuTarget.SkillCharacter, PointFX.PointType.Heal, activation.Value);
                                }
                                break;
                            }
                            case CharacterTraitType.TenNoMichibiki:
                            {
                                AddBattleLog($"{unit.Name} の天の導きで味方全員の素早さが{activation.Value}%上昇した！（最大30%）",
                                    UI.BattleLogUI.BattleLogType.System);
                                break;
                            }
                            case CharacterTraitType.FiveChallenges:
                            {
                                // Here TargetInstanceID is text shown as-is rather than an ID.
                                // Value is the count shown before "/5".
                                AddBattleLog($"{unit.Name} は「{activation.TargetInstanceID}」を得た！ " +
                                    $"（{activation.Value}/5）",
                                    UI.BattleLogUI.BattleLogType.System);
                                break;
                            }
                            case CharacterTraitType.SeikouNoHane:
                            {
                                BattleUnit seikouTarget = _session.FindUnit(
                                    activation.TargetInstanceID);
                                string seikouTargetName = seikouTarget != null
                                    ? seikouTarget.Name : "味方";
                                AddBattleLog(
                                    $"{unit.Name} の聖光の羽根で {seikouTargetName} の次の攻撃ダメージが1.2倍！",
                                    UI.BattleLogUI.BattleLogType.System);
                                break;
                            }
                            case CharacterTraitType.Kibunya:
                            {
                                // These defaults are used when TargetInstanceID has fewer than two
                                // parts.
                                int enemyIndex = 0;
                                int playerIndex = 1;

                                // TargetInstanceID packs two indices separated by '|'. For
                                // example, "2|0" gives enemyIndex 2 and playerIndex 0, and any
                                // parts after the second are ignored.
                                string[] kibunyaActivationValues =
                                    activation.TargetInstanceID.Split(
                                        new[] { '|' },
                                        StringSplitOptions.None);

                                if (kibunyaActivationValues.Length >= 2)
                                {
                                    // int.TryParse writes 0 on failure. So "3|x" gives playerIndex
                                    // 0, not the default 1.
                                    int.TryParse(kibunyaActivationValues[0], out enemyIndex);
                                    int.TryParse(kibunyaActivationValues[1], out playerIndex);
                                }

                                // GetKibunyaModifierText is called once per side, with the flag
                                // true for the enemy index and false for the player index. The two
                                // results are joined in one log line.
                                string enemyKibun = GetKibunyaModifierText(
                                    trait,
                                    enemyIndex,
                                    true);

                                string playerKibun = GetKibunyaModifierText(
                                    trait,
                                    playerIndex,
                                    false);

                                AddBattleLog(
                                    $"{unit.Name} は「{enemyKibun}・{playerKibun}」の気分！",
                                    UI.BattleLogUI.BattleLogType.System);
                                break;
                            }
                            case CharacterTraitType.Kakusei:
                                AddBattleLog($"{unit.Name} が覚醒！ ダイスが最大になり、攻撃力と素早さが1.5倍！",
                                    UI.BattleLogUI.BattleLogType.Critical);
                                break;
                            case CharacterTraitType.Kasoku:
                                AddBattleLog($"{unit.Name} の素早さが1.1倍になった！（現在 {activation.Value}）",
                                    UI.BattleLogUI.BattleLogType.System);
                                break;
                            case CharacterTraitType.Shoukan:
                                // Here TargetInstanceID is a skill ID looked up in _skillDatabase.
                                // A blank ID skips the lookup, and the generic label is used
                                // whenever summonedSkill stays null.
                                SkillData summonedSkill = null;
                                if (!string.IsNullOrWhiteSpace(activation.TargetInstanceID))
                                {
                                    _skillDatabase.TryGetData(
                                        activation.TargetInstanceID,
                                        out summonedSkill);
                                }
                                string summonedName = summonedSkill == null ? "攻撃ワザ" : summonedSkill.SlotName;
                                AddBattleLog($"{unit.Name} は {summonedName} を召喚した！",
                                    UI.BattleLogUI.BattleLogType.Critical);
                                break;
                        }
                    }

                    // Every equipment activation shows the banner and the generic log line, with
                    // no exception like the one for KunoichiDamashii.
                    while (unit.SkillCharacter.TryDequeueEquipmentActivation(out EquipmentActivation equipmentActivation))
                    {
                        shown = true;

                        Game.App.Runtime.Battle.BattleTraitActivationBannerRuntime.Show(
                            unit.Name + "のスキル",
                            "「" + equipmentActivation.ItemName + "」が発動した！");
                        AddBattleLog(
                            $"{unit.Name} の装備「{equipmentActivation.ItemName}」が発動！",
                            UI.BattleLogUI.BattleLogType.System);

                        // The item's own message is logged only when it has visible text.
                        if (!string.IsNullOrWhiteSpace(equipmentActivation.Message))
                        {
                            AddBattleLog(
                                $"{unit.Name}：{equipmentActivation.Message}",
                                UI.BattleLogUI.BattleLogType.System);
                        }

                        // Two items add a fixed extra line, matched by exact ordinal comparison of
                        // ItemID. Any other ItemID gets no extra line.
                        if (string.Equals(equipmentActivation.ItemID, "dogonjo_omamori", StringComparison.Ordinal))
                        {
                            AddBattleLog(
                                $"{unit.Name} は HP1で耐えた！",
                                UI.BattleLogUI.BattleLogType.System);
                        }
                        else if (string.Equals(equipmentActivation.ItemID, "miss_kakushi", StringComparison.Ordinal))
                        {
                            AddBattleLog(
                                $"{unit.Name} は HPを{equipmentActivation.Value}回復した！",
                                UI.BattleLogUI.BattleLogType.Heal);
                        }
                    }
                }

                // A pass that dequeued nothing means all queues are empty, so the method ends
                // normally.
                if (!shown)
                {
                    return;
                }
            }

            // Reached only when all 128 passes dequeued something. Any activations still queued
            // stay in their queues.
            Debug.LogWarning("特性・装備の連鎖発動回数が上限に達しました。", this);
        }

        /// <summary>
        /// Runs the one-time death handling for each unit that is dead now, was alive in the
        /// wasAlive snapshot, and is not already in _handledDeathInstanceIDs. The steps run in this
        /// order: clear ailments, log, actor kill triggers, rescue whistles, experience, and enemy
        /// drops. actor may be null; it is credited only under the conditions below.
        /// </summary>
        private void HandleNewDeaths(BattleUnit actor,IReadOnlyDictionary<BattleUnit, bool> wasAlive)
        {
            for (int i = 0; i < _session.AllUnits.Count; i++)
            {
                BattleUnit unit = _session.AllUnits[i];

                // Living units are removed from the handled set on every call. A unit revived by
                // any means is then handled again if it dies later.
                if (!unit.IsDead)
                {
                    _handledDeathInstanceIDs.Remove(unit.InstanceID);
                    continue;
                }

                // Units missing from the snapshot, or already dead in it, are skipped. Only a
                // change from alive to dead counts.
                if (!wasAlive.TryGetValue(unit, out bool unitWasAlive))
                {
                    continue;
                }

                if (!unitWasAlive)
                {
                    continue;
                }

                // Add returns false when the ID is already present. This stops a death from being
                // handled twice when this method runs more than once before the unit revives.
                if (!_handledDeathInstanceIDs.Add(unit.InstanceID))
                {
                    continue;
                }

                // Ailments are cleared before anything else reacts to the death.
                unit.StatusAilments.Clear();

                AddBattleLog($"{unit.Name} は倒れた。",UI.BattleLogUI.BattleLogType.Die);

                // Kill triggers fire only for a living actor on the other team. Killing an ally,
                // or a death with no actor, activates neither.
                if (actor != null 
                    && !actor.IsDead 
                    && actor.Team != unit.Team)
                {
                    actor.SkillCharacter.TryActivateShouriNoBishu(unit.SkillCharacter);
                    actor.SkillCharacter.TryActivateBloodstainedRing(unit.SkillCharacter);
                }

                // Rescue whistles are tried for every handled death, whoever caused it.
                TryActivateRescueWhistles(unit);

                // Experience is added only for an enemy killed by a player-team actor. Enemy
                // deaths with a null actor give no experience.
                if (actor != null 
                    && actor.Team == BattleTeam.Player 
                    && unit.Team == BattleTeam.Enemy)
                {
                    _session.AddPlayerExperienceReward(unit.Character.CharacterData.ExperienceDrop);
                }

                // Drops are rolled for every enemy death, whether or not there was an actor.
                if (unit.Team == BattleTeam.Enemy)
                {
                    RollAndShowDropOnDeath(unit);
                }
            }
        }

        /// <summary>
        /// Creates the unit's battle character under its team slot's CharacterRoot. It does nothing
        /// when no prefab is assigned, the unit is null, the character is dead, or a prefab is
        /// already attached, so repeated calls are harmless.
        /// </summary>
        private void SpawnCharacterPrefab(BattleUnit unit)
        {
            if (_battleCharacterPrefab == null || unit == null || unit.Character.IsDead || unit.Character.HasPrefab)
            {
                return;
            }

            BattleCharacterPlacement placement = GetPlacement(unit);
            BattleCharacterPrefab instance = Instantiate(
                _battleCharacterPrefab,
                placement.CharacterRoot);

            // BattleYOffset from the character data shifts the model vertically inside its slot.
            float yOffset = unit.Character.CharacterData.BattleYOffset;

            instance.transform.localPosition = new Vector3(0f, yOffset, 0f);

            // The bounce effects capture their rest position after the offset is applied, so a
            // bounce returns to the offset position. Passing true also includes inactive children.
            var bounceEffects = instance.GetComponentsInChildren<RectTransformScrollBounceEffect>(true);
            foreach (var eff in bounceEffects)
            {
                eff.CaptureCurrentPositionAsOriginal();
            }

            // Attaching marks the character as having a prefab, which makes later calls return
            // early.
            unit.Character.AttachPrefab(instance);
        }

        /// <summary>
        /// Creates the status panel under the slot's StatusUIRoot. Unlike the character prefab,
        /// this is not skipped for dead units; it is skipped only when a panel already exists.
        /// </summary>
        private void SpawnCharacterStatusUI(BattleUnit unit)
        {
            if (_characterStatusUIPrefab == null || unit == null || unit.Character.HasStatusUI)
            {
                return;
            }

            BattleCharacterPlacement placement = GetPlacement(unit);

            CharacterBattleStatusUI statusUI = Instantiate(
                _characterStatusUIPrefab,
                placement.StatusUIRoot);

            statusUI.transform.localPosition = UnityEngine.Vector3.zero;

            unit.Character.AttachStatusUI(statusUI);

            // Binding the unit's ailment collection links the panel to this unit's ailments. This
            // is the same collection HandleNewDeaths clears on death.
            statusUI.BindStatusAilments(unit.StatusAilments);
        }

        /// <summary>
        /// Handles a character's request for its prefab. Characters missing from _unitByCharacter
        /// are ignored.
        /// </summary>
        private void HandlePrefabSpawnRequested(BattleCharacter character)
        {
            if (character == null || !_unitByCharacter.TryGetValue(character, out BattleUnit unit))
            {
                return;
            }

            SpawnCharacterPrefab(unit);
        }
        /// <summary>
        /// Picks the player or enemy placement array from the unit's team, then indexes it by
        /// SlotIndex.
        /// </summary>
        private BattleCharacterPlacement GetPlacement(BattleUnit unit)
        {
            BattleCharacterPlacement[] placements = unit.Team == BattleTeam.Player ? _playerPlacements : _enemyPlacements;
            // SlotIndex must be a valid index into the team's placement list, otherwise this
            // throws IndexOutOfRangeException before the check below.
            BattleCharacterPlacement placement = placements[unit.SlotIndex];
            // Fails with a message naming team and slot. Otherwise the spawn methods would
            // instantiate with a null parent, which places the object at the scene root.
            if (placement == null || placement.CharacterRoot == null || placement.StatusUIRoot == null)
            {
                throw new InvalidOperationException($"Battle placement is incomplete. Team: {unit.Team}, SlotIndex: {unit.SlotIndex}");
            }
            return placement;
        }
        /// <summary>
        /// Returns null when no unit has this instance ID.
        /// </summary>
        private SkillBattleCharacter FindSkillCharacter(string instanceID)
        {
            BattleUnit unit = _session.FindUnit(instanceID);
            return unit == null ? null : unit.SkillCharacter;
        }
        /// <summary>
        /// Does nothing without a GameSystem. A Chubu stage track takes priority; otherwise one
        /// track is chosen from the assigned _battleBgm and the alternate found in Resources.
        /// </summary>
        private void PlayBattleBgm()
        {
            if (GameSystem.Instance == null)
            {
                return;
            }

            // 中部地方限定BGMが見つかればそれを最優先する
            if (TryPlayChubuBattleBgm())
            {
                return;
            }

            FindAlternateBattleBgm();

            // 既存BGM＋検出済みの新規BGMがあるなら乱数で選ぶ、どちらかのみ存在するならそれを再生する
            AudioClip selectedBgm;
            if (_battleBgm != null && _alternateBattleBgm != null)
            {
                // Range with int bounds excludes the maximum, so it returns 0 or 1 and each track
                // has an even chance.
                selectedBgm = UnityEngine.Random.Range(0, 2) == 0 ? _battleBgm : _alternateBattleBgm;
            }
            else
            {
                // When only one track exists, that one is used; when neither does, selectedBgm is
                // null.
                selectedBgm = _battleBgm != null ? _battleBgm : _alternateBattleBgm;
            }

            if (selectedBgm == null)
            {
                Debug.LogWarning(
                    "[BattleBgmRandom] 再生できるバトルBGMがありません。\n" +
                    "Assets/Game/Resources/Audio/Bgm内にAudioClipがあるか確認してください。");
                return;
            }

            Debug.Log($"[BattleBgmRandom] 再生BGM: {selectedBgm.name}");

            // Uses the same arguments as the home music, while the Chubu track uses 0.22f.
            GameSystem.Instance.Sound.PlayBgm(selectedBgm, true, 0.2f);
        }
        /// <summary>
        /// Returns true only when the Chubu track was actually played. Callers then skip the normal
        /// track choice, and the stage ID must be in ChubuStageIDs.
        /// </summary>
        private bool TryPlayChubuBattleBgm()
        {
            string stageID = _request?.StageID;

            if (string.IsNullOrWhiteSpace(stageID) || !ChubuStageIDs.Contains(stageID))
            {
                return false;
            }

            // The flag is set before loading, so a missing clip is not searched for again. The
            // warning below is still logged on every call.
            if (!_chubuBattleBgmSearched)
            {
                _chubuBattleBgmSearched = true;
                _chubuBattleBgm = Resources.Load<AudioClip>(ChubuBattleBgmResourcePath);
            }

            if (_chubuBattleBgm == null)
            {
                Debug.LogWarning(
                    "[ChubuBattleBgm] 中部地方用BGMが見つかりません。 Resources path: Audio/Bgm/ChubuBattleBgm",
                    this);
                return false;
            }

            // _request is non-null here, because stageID was read from it and passed the blank
            // check.
            Debug.Log($"[ChubuBattleBgm] {_request.StageID}: {_chubuBattleBgm.name}", this);
            GameSystem.Instance.Sound.PlayBgm(_chubuBattleBgm, true, 0.22f);
            return true;
        }
        /// <summary>
        /// Picks, once per controller, the first usable clip in the alternate folder. If none
        /// qualifies, _alternateBattleBgm is left unchanged, and the flag stops further searches.
        /// </summary>
        private void FindAlternateBattleBgm()
        {
            if (_alternateBattleBgmSearched)
            {
                return;
            }

            _alternateBattleBgmSearched = true;

            AudioClip[] clips = Resources.LoadAll<AudioClip>(AlternateBattleBgmResourceFolder);

            if (clips == null || clips.Length == 0)
            {
                Debug.LogWarning(
                    "[BattleBgmRandom] Resources/Audio/Bgm内に新しいBGMが見つかりません。");
                return;
            }

            for (int i = 0; i < clips.Length; i++)
            {
                AudioClip clip = clips[i];

                if (clip == null)
                {
                    continue;
                }

                // The assigned track is skipped so the random choice is between two different
                // clips.
                if (clip == _battleBgm)
                {
                    continue;
                }

                // The Chubu track is excluded by a case-insensitive name match, so it plays only
                // through the Chubu path.
                if (string.Equals(
                    clip.name,
                    "ChubuBattleBgm",
                    StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                _alternateBattleBgm = clip;

                Debug.Log(
                    $"[BattleBgmRandom] 新しいバトルBGMを検出: {clip.name}");

                // The first match wins; the remaining clips are not checked.
                return;
            }

            Debug.LogWarning(
                "[BattleBgmRandom] Resources/Audio/Bgm内に既存曲以外のBGMがありません。");
        }
        /// <summary>
        /// Does nothing without a GameSystem.
        /// </summary>
        private void StopBattleBgm()
        {
            if (GameSystem.Instance == null)
            {
                return;
            }

            GameSystem.Instance.Sound.StopBgm();
        }
        /// <summary>
        /// Loads the home track from Resources on each call, with no cache. A missing clip logs a
        /// warning and leaves the current music unchanged.
        /// </summary>
        private void PlayHomeBgm()
        {
            if (GameSystem.Instance == null)
            {
                return;
            }

            AudioClip homeBgm = Resources.Load<AudioClip>(HomeBgmResourcePath);
            if (homeBgm == null)
            {
                Debug.LogWarning(
                    "Home BGM was not found. Resources path: GameApp/Placeholder/home_bgm_placeholder",
                    this);
                return;
            }

            GameSystem.Instance.Sound.PlayBgm(homeBgm, true, 0.2f);
        }
        private void RefreshTurnCountText()
        {
            if (_turnCountText == null)
            {
                return;
            }

            // Shows 0 when there is no session.
            _turnCountText.text = SafeFormat(_turnCountFormat, _session?.TurnCount ?? 0);
        }
        /// <summary>
        /// Each label is updated independently, so a missing one does not block the other.
        /// </summary>
        private void RefreshAccumulatedDiceTexts()
        {
            if (_playerAccumulatedDiceText != null)
            {
                _playerAccumulatedDiceText.text = SafeFormat(_playerAccumulatedDiceFormat, _session?.PlayerAccumulatedDice ?? 0);
            }

            if (_enemyAccumulatedDiceText != null)
            {
                _enemyAccumulatedDiceText.text = SafeFormat(_enemyAccumulatedDiceFormat, _session?.EnemyAccumulatedDice ?? 0);
            }
        }
        private void ShowActorDiceResult(BattleUnit actor, int diceTotal)
        {
            // A null actor or a total of zero or below shows nothing.
            if (actor == null || diceTotal <= 0)
            {
                return;
            }

            actor.Character?.StatusUI?.ShowDiceResult(diceTotal);
        }
        /// <summary>
        /// Prints the roll's Total followed by its values joined with "+". For example, values 3
        /// and 4 with Total 7 give "7 (3+4)". Total is read from the roll, not summed here.
        /// </summary>
        private string CreateDiceLog(BattleUnit actor, BattleDiceRollResult diceRoll)
        {
            return $"{actor.Name} の出目: {diceRoll.Total} ({string.Join("+", diceRoll.Values)})";
        }
        private BattleResult CreateBattleResult()
        {
            // An escape request overrides the session's outcome. It also zeroes experience and
            // empties drops, while turn and dice counts are reported either way.
            bool escaped = _escapeRequested;
            BattleOutcome outcome = escaped ? BattleOutcome.Escaped : _session.GetOutcome();

            int totalTurnCount = _session.TurnCount;
            int playerAccumulatedDice = _session.PlayerAccumulatedDice;
            int enemyAccumulatedDice = _session.EnemyAccumulatedDice;
            int totalExperienceReward = escaped
            ? 0
            : GetDifficultyAdjustedExperience(_session.PlayerExperienceReward);

            string droppedItemName = string.Empty;

            // The drop list is copied, so later changes to _droppedItemIDs do not alter a result
            // already built.
            IReadOnlyList<string> droppedItemIDs =
                escaped
                ? (IReadOnlyList<string>)Array.Empty<string>()
                : new List<string>(_droppedItemIDs);

            return new BattleResult(
                outcome,
                totalTurnCount,
                playerAccumulatedDice,
                enemyAccumulatedDice,
                totalExperienceReward,
                droppedItemName,
                droppedItemIDs);
        }
        /// <summary>
        /// Matsu difficulty multiplies experience by 1.2; every other difficulty leaves it
        /// unchanged. The result is rounded and clamped to at least 0. For example, 7 becomes 8.4
        /// and rounds to 8, and 25 becomes exactly 30.
        /// </summary>
        private int GetDifficultyAdjustedExperience(int baseExperience)
        {
            float rate = _battleDifficulty == BattleDifficulty.Matsu ? 1.2f : 1f;
            return Mathf.Max(0, Mathf.RoundToInt(baseExperience * rate));
        }
    }
}
