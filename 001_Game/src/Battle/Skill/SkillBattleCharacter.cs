/*
 * Wraps a shared CharacterBattleData for one skill battle and applies trait and equipment effects
 * on top of its Stats. Each Try, Get or Consume method checks its condition, then returns a
 * multiplier or changes HP, speed, dice or ailments for the calling battle code. Traits pass
 * through TryGetActivatableTraitData, which compares a per-instance count with ActivationLimit;
 * RegisterTraitActivation raises that count and queues a record. Equipment effects go through
 * TryGetEquippedItemData and queue their own records, and callers drain both queues with the
 * TryDequeue methods. Charges and once-per-battle flags live on this instance, while stat changes
 * go to the shared Stats.
 */
using System;
using System.Collections.Generic;
using Game.Character;
using Game.Battle.StatusAilment;
using UnityEngine;

namespace Game.Battle.Skill
{
    /// <summary>
    /// 共有キャラクターデータへ接続した技バトル用キャラクター。
    /// </summary>
    public sealed class SkillBattleCharacter
    {
        /// <summary>
        /// Speed read the first time ApplyTenNoMichibikiSpeedBonus runs while this is still zero or
        /// less. Every later bonus percent is taken of this value, not of the already boosted
        /// speed.
        /// </summary>
        private int _tenNoMichibikiBaseSpeed;
        /// <summary>
        /// Total bonus percent granted so far by ApplyTenNoMichibikiSpeedBonus, capped by the
        /// caller's maximum. It is raised only after the speed really changed.
        /// </summary>
        private int _tenNoMichibikiBonusPercent;

        /// <summary>
        /// Returns true and queues a ShugoTenshi activation (value 1, with the protected ally's
        /// InstanceID as the target) when both characters are alive, distinct and on the same team,
        /// and the trait is under its activation limit. This method changes no HP or stats itself;
        /// it only reports the activation to the caller.
        /// </summary>
        public bool TryActivateShugoTenshi(SkillBattleCharacter protectedAlly)
        {
            if (
                protectedAlly == null ||
                ReferenceEquals(this, protectedAlly) ||
                IsDead ||
                protectedAlly.IsDead ||
                protectedAlly.Team != Team)
            {
                return false;
            }

            if (!TryGetActivatableTraitData(
                CharacterTraitType.ShugoTenshi,
                out CharacterTraitData traitData))
            {
                return false;
            }

            RegisterTraitActivation(
                traitData,
                1,
                protectedAlly.InstanceID);

            return true;
        }

        /// <summary>
        /// Heals a living teammate whose HP rate is at or below CriticalHpPercent, at most once per
        /// ally for this instance, and returns what Stats.Heal reported, or 0. Unlike ShugoTenshi
        /// it does not reject this character as the target. Example: HpMax 153 and
        /// AllyHealHpPercent 25 give 153 × 25 / 100 = 38.25, rounded up to 39 before Stats.Heal.
        /// </summary>
        public int TryActivateMukuNaruInori(SkillBattleCharacter ally)
        {
            if (
                ally == null ||
                IsDead ||
                ally.IsDead ||
                ally.Team != Team ||
                _mukuNaruInoriUsedTargetIDs.Contains(ally.InstanceID))
            {
                return 0;
            }

            if (!TryGetActivatableTraitData(
                CharacterTraitType.MukuNaruInori,
                out CharacterTraitData traitData))
            {
                return 0;
            }

            // Either percent at zero or below turns the trait off here. The threshold is compared
            // with HpRate as a fraction, so CriticalHpPercent 30 allows rates up to 0.30.
            if (
                traitData.CriticalHpPercent <= 0 ||
                traitData.AllyHealHpPercent <= 0 ||
                ally.Stats.HpRate > traitData.CriticalHpPercent / 100f)
            {
                return 0;
            }

            // Mathf.Max keeps the heal at 1 or more for characters with a very small HpMax.
            int rawHeal = Mathf.Max(
                1,
                Mathf.CeilToInt(
                    ally.Stats.HpMax *
                    traitData.AllyHealHpPercent /
                    100f));

            int healedValue = ally.Stats.Heal(rawHeal);

            if (healedValue <= 0)
            {
                return 0;
            }

            // The ally is marked as used only after a heal that restored HP, so a heal that does
            // nothing does not use up that ally's one use.
            _mukuNaruInoriUsedTargetIDs.Add(ally.InstanceID);

            RegisterTraitActivation(
                traitData,
                healedValue,
                ally.InstanceID);

            return healedValue;
        }


        /// <summary>
        /// Raises speed by bonusPercent of the speed stored at the first call, never letting the
        /// total pass maxBonusPercent, and returns the speed actually gained. Example: base 40,
        /// bonus 15, max 30. The first call takes the total from 0 to 15 and adds 6, the second
        /// from 15 to 30 and adds 6 more, and a third returns 0 at the cap. A total already at 20
        /// would get only the 10 points left, which adds 4.
        /// </summary>
        public int ApplyTenNoMichibikiSpeedBonus(
        int bonusPercent,
        int maxBonusPercent)
        {
            if (
                IsDead ||
                bonusPercent <= 0 ||
                maxBonusPercent <= 0 ||
                _tenNoMichibikiBonusPercent >= maxBonusPercent)
            {
                return 0;
            }

            // A base speed of zero or less is read again on each call, so the base keeps being
            // refreshed until it is positive.
            if (_tenNoMichibikiBaseSpeed <= 0)
            {
                _tenNoMichibikiBaseSpeed = Stats.Speed;
            }

            int previousBonusPercent =
                _tenNoMichibikiBonusPercent;

            int appliedBonusPercent =
                Mathf.Clamp(
                    previousBonusPercent + bonusPercent,
                    0,
                    maxBonusPercent);

            int appliedBonusDelta =
                appliedBonusPercent - previousBonusPercent;

            int rawSpeedDelta =
                Mathf.RoundToInt(
                    _tenNoMichibikiBaseSpeed *
                    appliedBonusDelta /
                    100f);

            // Small bases would round to nothing: base 3 with a 10 percent delta gives 0.3. At
            // least 1 point is given whenever the base is positive.
            if (rawSpeedDelta <= 0 && _tenNoMichibikiBaseSpeed > 0)
            {
                rawSpeedDelta = 1;
            }

            // The gain is measured from Stats before and after AddSpeed. When it is zero or less,
            // the percent total is left as it was, so a later call can try again.
            int previousSpeed = Stats.Speed;

            Stats.AddSpeed(rawSpeedDelta);

            int actualSpeedDelta =
                Stats.Speed - previousSpeed;

            if (actualSpeedDelta <= 0)
            {
                return 0;
            }

            _tenNoMichibikiBonusPercent = appliedBonusPercent;

            return actualSpeedDelta;
        }

        /// <summary>
        /// Pending one-shot attack multiplier; 1 means no boost is waiting.
        /// </summary>
        private float _seikouNoHaneAttackRate = 1f;

        /// <summary>
        /// Arms a one-shot attack boost and refuses rates of 1 or less. Boosts that arrive before
        /// it is used do not stack; the strongest rate is kept. Applying 1.2, then 1.5, then 1.3
        /// leaves 1.5 waiting.
        /// </summary>
        public bool ApplySeikouNoHaneAttackBuff(float attackRate)
        {
            if (IsDead || attackRate <= 1f)
            {
                return false;
            }

            _seikouNoHaneReady = true;
            _seikouNoHaneAttackRate = Mathf.Max(
                _seikouNoHaneAttackRate,
                attackRate);

            return true;
        }

        /// <summary>
        /// Returns the waiting boost once and resets it, so later calls return 1 until
        /// ApplySeikouNoHaneAttackBuff arms it again. The Max guard keeps the result at 1 or more.
        /// </summary>
        public float ConsumeSeikouNoHaneAttackRate()
        {
            if (!_seikouNoHaneReady)
            {
                return 1f;
            }

            float value = Mathf.Max(1f, _seikouNoHaneAttackRate);
            _seikouNoHaneReady = false;
            _seikouNoHaneAttackRate = 1f;
            return value;
        }
        // 装備中アイテムが指定された効果を持つかを確認する。
        public bool HasEquipmentEffect(Game.Item.EquipmentEffectType effectType)
        {
            return TryGetEquippedItemData(effectType, out _);
        }

        /// <summary>
        /// Every equipment message goes into one queue, so the battle code can show them in the
        /// order they happened. A null item queues nothing.
        /// </summary>
        private void QueueEquipmentActivation(Game.Item.ItemData item, string message, int value = 0)
        {
            if (item == null) return;
            _pendingEquipmentActivations.Enqueue(new EquipmentActivation(item.ID, item.Name, value, message));
        }

        /// <summary>
        /// True when the list holds no other living teammate. A null list gives false, while an
        /// empty list or one that holds only this character gives true. This character's own living
        /// state is not checked.
        /// </summary>
        private bool HasNoOtherLivingAlly(IReadOnlyList<SkillBattleCharacter> characters)
        {
            if (characters == null) return false;
            for (int i = 0; i < characters.Count; i++)
            {
                SkillBattleCharacter other = characters[i];
                if (other != null && !ReferenceEquals(this, other) && other.Team == Team && !other.IsDead) return false;
            }
            return true;
        }

        /// <summary>
        /// Multipliers that hold for every attack while the item is worn. TryGetEquippedItemData
        /// matches only the one equipped item's effect type, so at most one of these branches
        /// applies and the result is either 1 or 1.25.
        /// </summary>
        public float GetPersistentEquipmentAttackRate(IReadOnlyList<SkillBattleCharacter> characters)
        {
            float rate = 1f;
            if (TryGetEquippedItemData(Game.Item.EquipmentEffectType.EmptyCrown, out _) && HasNoOtherLivingAlly(characters))
                rate *= 1.25f;
            if (TryGetEquippedItemData(Game.Item.EquipmentEffectType.CursedBandage, out _))
                rate *= 1.25f;
            return rate;
        }

        /// <summary>
        /// Collects the one-shot and per-attack equipment multipliers and clears what it uses, so
        /// it should be called once per attack. A charge flag or the DudBomb store is cleared only
        /// while the matching item is still equipped; with another item worn, the charge stays
        /// stored. GamblerCoin rolls again on every call.
        /// </summary>
        public float ConsumeEquipmentAttackRate()
        {
            float rate = 1f;
            if (_retaliationNotebookReady && TryGetEquippedItemData(Game.Item.EquipmentEffectType.RetaliationNotebook, out Game.Item.ItemData notebook))
            {
                _retaliationNotebookReady = false;
                rate *= 1.3f;
                QueueEquipmentActivation(notebook, "仕返しの力で次の攻撃が30％強化された！");
            }
            if (_gekirinNecklaceReady && TryGetEquippedItemData(Game.Item.EquipmentEffectType.GekirinNecklace, out Game.Item.ItemData necklace))
            {
                _gekirinNecklaceReady = false;
                rate *= 1.5f;
                QueueEquipmentActivation(necklace, "逆鱗が燃え上がり、次の攻撃が50％強化された！");
            }
            if (_dudBombBonusPercent > 0 && TryGetEquippedItemData(Game.Item.EquipmentEffectType.DudBomb, out Game.Item.ItemData bomb))
            {
                // Example: three misses stored 60, which gives a rate of 1.6 and clears the store.
                int value = Mathf.Clamp(_dudBombBonusPercent, 0, 100);
                _dudBombBonusPercent = 0;
                rate *= 1f + value / 100f;
                QueueEquipmentActivation(bomb, $"蓄積した不発エネルギーを解放！ 攻撃＋{value}％！", value);
            }
            if (TryGetEquippedItemData(Game.Item.EquipmentEffectType.GamblerCoin, out Game.Item.ItemData coin))
            {
                // A roll below 50 counts as heads and gives 1.40 with the value 140. Otherwise the
                // rate is 0.80 with the value 80, so this item can lower the attack.
                bool heads = _traitRandom.Range(0, 100) < 50;
                float multiplier = heads ? 1.40f : 0.80f;
                rate *= multiplier;
                QueueEquipmentActivation(coin, heads ? "表が出た！ 攻撃威力が40％上昇！" : "裏が出た……攻撃威力が20％低下。", heads ? 140 : 80);
            }
            return rate;
        }

        /// <summary>
        /// Attack multipliers that depend on the chosen target. ReverseClock needs the target to be
        /// strictly faster, and BalanceEarring needs this character's HP rate to be strictly below
        /// the target's. Ties give 1.
        /// </summary>
        public float GetTargetEquipmentAttackRate(SkillBattleCharacter target)
        {
            if (target == null) return 1f;
            float rate = 1f;
            if (TryGetEquippedItemData(Game.Item.EquipmentEffectType.ReverseClock, out _) && target.Stats.Speed > Stats.Speed) rate *= 1.25f;
            if (TryGetEquippedItemData(Game.Item.EquipmentEffectType.BalanceEarring, out _) && Stats.HpRate < target.Stats.HpRate) rate *= 1.20f;
            return rate;
        }

        public float GetMagicEquipmentAttackRate()
        {
            return TryGetEquippedItemData(Game.Item.EquipmentEffectType.CrackedGrimoire, out _) ? 1.20f : 1f;
        }

        /// <summary>
        /// Multiplier on damage this character receives. BalanceEarring mirrors its attack side
        /// here: it cuts damage to 0.85 when this character's HP rate is above the attacker's. A
        /// null attacker skips only that check.
        /// </summary>
        public float GetEquipmentIncomingDamageRate(SkillBattleCharacter attacker)
        {
            float rate = 1f;
            if (TryGetEquippedItemData(Game.Item.EquipmentEffectType.ProvocationMask, out _)) rate *= 0.85f;
            if (attacker != null && TryGetEquippedItemData(Game.Item.EquipmentEffectType.BalanceEarring, out _) && Stats.HpRate > attacker.Stats.HpRate) rate *= 0.85f;
            return rate;
        }

        /// <summary>
        /// With EmptyCrown worn and no other teammate alive, the speed used is 1.25 times the
        /// stored speed, so 40 becomes 50; otherwise it is the plain Stats speed. The stored speed
        /// itself is never changed here.
        /// </summary>
        public int GetEquipmentAdjustedSpeed(IReadOnlyList<SkillBattleCharacter> characters)
        {
            if (!TryGetEquippedItemData(Game.Item.EquipmentEffectType.EmptyCrown, out _) || !HasNoOtherLivingAlly(characters)) return Stats.Speed;
            return Mathf.Max(0, Mathf.RoundToInt(Stats.Speed * 1.25f));
        }

        /// <summary>
        /// Returns 1 while FrugalWallet is equipped and 0 otherwise; the caller applies it to the
        /// cost.
        /// </summary>
        public int GetSpecialSkillCostReduction()
        {
            return TryGetEquippedItemData(Game.Item.EquipmentEffectType.FrugalWallet, out _) ? 1 : 0;
        }

        public bool HasProvocationMask()
        {
            return TryGetEquippedItemData(Game.Item.EquipmentEffectType.ProvocationMask, out _);
        }

        /// <summary>
        /// Once per instance, a worn SubstituteDoll tells the caller to cancel an enemy's attack
        /// damage. The flag is set before true is returned, so a second enemy hit in the same
        /// battle gets false.
        /// </summary>
        public bool TryActivateSubstituteDoll(SkillBattleCharacter attacker)
        {
            if (_substituteDollUsed || IsDead || attacker == null || attacker.Team == Team
                || !TryGetEquippedItemData(Game.Item.EquipmentEffectType.SubstituteDoll, out Game.Item.ItemData item))
                return false;
            _substituteDollUsed = true;
            QueueEquipmentActivation(item, "身代わり人形が攻撃ダメージを完全に防いだ！");
            return true;
        }

        /// <summary>
        /// Arms the RetaliationNotebook boost after an enemy attack. While a charge waits, further
        /// hits return false and queue nothing; ConsumeEquipmentAttackRate spends the charge.
        /// </summary>
        public bool TryPrepareRetaliationNotebook(SkillBattleCharacter attacker)
        {
            if (_retaliationNotebookReady || IsDead || attacker == null || attacker.Team == Team
                || !TryGetEquippedItemData(Game.Item.EquipmentEffectType.RetaliationNotebook, out Game.Item.ItemData item))
                return false;
            _retaliationNotebookReady = true;
            QueueEquipmentActivation(item, "受けた攻撃を記録した。次の攻撃が30％強化される！");
            return true;
        }

        /// <summary>
        /// Arms the GekirinNecklace boost when a single enemy hit dealt at least 30 percent of
        /// HpMax, rounded up; HpMax 120 needs 36 damage. Only one charge can wait at a time.
        /// </summary>
        public bool TryPrepareGekirinNecklace(SkillBattleCharacter attacker, int appliedDamage)
        {
            if (_gekirinNecklaceReady || IsDead || attacker == null || attacker.Team == Team
                || appliedDamage <= 0 || appliedDamage < Mathf.CeilToInt(Stats.HpMax * 0.30f)
                || !TryGetEquippedItemData(Game.Item.EquipmentEffectType.GekirinNecklace, out Game.Item.ItemData item))
                return false;
            _gekirinNecklaceReady = true;
            QueueEquipmentActivation(item, "大ダメージで逆鱗が発動！ 次の攻撃が50％強化される！");
            return true;
        }

        /// <summary>
        /// Heals 20 percent of HpMax, rounded up and at least 1, when an enemy falls and HP is not
        /// full. There is no once-per-battle flag, so each defeated enemy can trigger it. A message
        /// is queued only when HP rose.
        /// </summary>
        public int TryActivateBloodstainedRing(SkillBattleCharacter defeatedEnemy)
        {
            if (IsDead || defeatedEnemy == null || defeatedEnemy.Team == Team || Stats.IsFullHp
                || !TryGetEquippedItemData(Game.Item.EquipmentEffectType.BloodstainedRing, out Game.Item.ItemData item))
                return 0;
            int healed = Stats.Heal(Mathf.Max(1, Mathf.CeilToInt(Stats.HpMax * 0.20f)));
            if (healed > 0) QueueEquipmentActivation(item, $"敵を倒した力を吸収し、HPを{healed}回復した！", healed);
            return healed;
        }

        /// <summary>
        /// Once per instance, reacts to a teammate's defeat by healing 30 percent of HpMax and
        /// reporting 2 dice through diceGain. The whistle counts as used, and the dice and message
        /// are still reported, even when the heal returns 0.
        /// </summary>
        public int TryActivateRescueWhistle(SkillBattleCharacter defeatedAlly, out int diceGain)
        {
            diceGain = 0;
            if (_rescueWhistleUsed || IsDead || defeatedAlly == null || ReferenceEquals(this, defeatedAlly)
                || defeatedAlly.Team != Team
                || !TryGetEquippedItemData(Game.Item.EquipmentEffectType.RescueWhistle, out Game.Item.ItemData item))
                return 0;
            _rescueWhistleUsed = true;
            diceGain = 2;
            int healed = Stats.Heal(Mathf.Max(1, Mathf.CeilToInt(Stats.HpMax * 0.30f)));
            QueueEquipmentActivation(item, $"味方の危機に反応！ HPを{healed}回復し、累計ダイス＋{diceGain}！", healed);
            return healed;
        }

        /// <summary>
        /// A roll below 30 succeeds, reporting 1 die and a self-hit of 5 percent of HpMax. On
        /// failure both outputs stay 0. There is no per-battle limit.
        /// </summary>
        public bool TryActivateRampageDice(out int diceGain, out int hpLoss)
        {
            diceGain = 0; hpLoss = 0;
            if (IsDead || !TryGetEquippedItemData(Game.Item.EquipmentEffectType.RampageDice, out Game.Item.ItemData item)
                || _traitRandom.Range(0, 100) >= 30)
                return false;
            diceGain = 1;
            hpLoss = ApplyEquipmentSelfDamage(0.05f);
            QueueEquipmentActivation(item, $"暴走して累計ダイス＋1！ 代償としてHPを{hpLoss}失った。", hpLoss);
            return true;
        }

        /// <summary>
        /// CursedBandage takes 5 percent of HpMax on every call. Its 1.25 attack bonus comes
        /// separately, from GetPersistentEquipmentAttackRate.
        /// </summary>
        public int TryActivateCursedBandage()
        {
            if (IsDead || !TryGetEquippedItemData(Game.Item.EquipmentEffectType.CursedBandage, out Game.Item.ItemData item))
                return 0;
            int lost = ApplyEquipmentSelfDamage(0.05f);
            if (lost > 0) QueueEquipmentActivation(item, $"呪いの代償でHPを{lost}失った。攻撃威力は25％上昇中！", lost);
            return lost;
        }

        /// <summary>
        /// The 5 percent HP cost applies only when the skill has a magic Damage effect. This
        /// matches the 1.20 rate that GetMagicEquipmentAttackRate gives.
        /// </summary>
        public int TryActivateCrackedGrimoire(SkillData skill)
        {
            if (IsDead || !ContainsMagicDamage(skill)
                || !TryGetEquippedItemData(Game.Item.EquipmentEffectType.CrackedGrimoire, out Game.Item.ItemData item))
                return 0;
            int lost = ApplyEquipmentSelfDamage(0.05f);
            if (lost > 0) QueueEquipmentActivation(item, $"魔法を増幅した代償でHPを{lost}失った。", lost);
            return lost;
        }

        /// <summary>
        /// A roll below 20 on a damage skill returns true. The caller performs the repeated use
        /// that the queued message announces.
        /// </summary>
        public bool TryActivateMimicMirror(SkillData skill)
        {
            if (IsDead || skill == null || !skill.HasEffect(SkillEffectType.Damage)
                || !TryGetEquippedItemData(Game.Item.EquipmentEffectType.MimicMirror, out Game.Item.ItemData item)
                || _traitRandom.Range(0, 100) >= 20)
                return false;
            QueueEquipmentActivation(item, "攻撃ワザを模倣し、50％の威力でもう一度発動する！");
            return true;
        }

        /// <summary>
        /// Only answers whether EchoBell applies: to damage skills that hit all targets or are
        /// forced to do so. It queues nothing, so RegisterEchoBellActivation must be called for
        /// each message.
        /// </summary>
        public bool CanActivateEchoBell(SkillData skill, bool forceAllEnemyTargets)
        {
            return !IsDead && skill != null && skill.HasEffect(SkillEffectType.Damage)
                && ((skill.TargetRule == SkillTargetRule.All) || forceAllEnemyTargets)
                && TryGetEquippedItemData(Game.Item.EquipmentEffectType.EchoBell, out _);
        }

        /// <summary>
        /// A null target queues the general all-target message; otherwise the message names the
        /// target.
        /// </summary>
        public void RegisterEchoBellActivation(SkillBattleCharacter target)
        {
            if (!TryGetEquippedItemData(Game.Item.EquipmentEffectType.EchoBell, out Game.Item.ItemData item)) return;
            QueueEquipmentActivation(item, target == null ? "全体攻撃の残響が発生した！" : $"残響が{target.Name}を追撃する！");
        }

        /// <summary>
        /// Stores 20 more bonus percent per miss, capped at 100: 20, 40 and so on up to 100. After
        /// that the delta is 0 and no message is queued. ConsumeEquipmentAttackRate spends the
        /// whole store at once.
        /// </summary>
        public int RegisterDudBombMiss()
        {
            if (IsDead || !TryGetEquippedItemData(Game.Item.EquipmentEffectType.DudBomb, out Game.Item.ItemData item)) return 0;
            int previous = _dudBombBonusPercent;
            _dudBombBonusPercent = Mathf.Clamp(previous + 20, 0, 100);
            int delta = _dudBombBonusPercent - previous;
            if (delta > 0) QueueEquipmentActivation(item, $"ミスの力を蓄積！ 次の攻撃＋{_dudBombBonusPercent}％！", _dudBombBonusPercent);
            return delta;
        }

        /// <summary>
        /// Once per instance, a worn PoisonEatingPot absorbs Poison or SuperPoison. It returns true
        /// so the caller can skip the ailment, and it heals 15 percent of HpMax. Other ailment
        /// types are ignored without using up the pot.
        /// </summary>
        public bool TryActivatePoisonEatingPot(Game.Battle.StatusAilment.StatusAilmentType ailmentType)
        {
            if (_poisonEatingPotUsed || IsDead
                || (ailmentType != Game.Battle.StatusAilment.StatusAilmentType.Poison && ailmentType != Game.Battle.StatusAilment.StatusAilmentType.SuperPoison)
                || !TryGetEquippedItemData(Game.Item.EquipmentEffectType.PoisonEatingPot, out Game.Item.ItemData item))
                return false;
            _poisonEatingPotUsed = true;
            int healed = Stats.Heal(Mathf.Max(1, Mathf.CeilToInt(Stats.HpMax * 0.15f)));
            QueueEquipmentActivation(item, $"毒を吸収して無効化し、HPを{healed}回復した！", healed);
            return true;
        }

        /// <summary>
        /// Every call with the pillow equipped reports 1 die and returns true; no once-per-battle
        /// flag limits it.
        /// </summary>
        public bool TryActivateSleeplessPillow(out int diceGain)
        {
            diceGain = 0;
            if (IsDead || !TryGetEquippedItemData(Game.Item.EquipmentEffectType.SleeplessPillow, out Game.Item.ItemData item)) return false;
            diceGain = 1;
            QueueEquipmentActivation(item, "睡眠を無効化し、累計ダイス＋1！", diceGain);
            return true;
        }

        /// <summary>
        /// Once per instance, when the HP rate is 0.20 or below, returns the special skill dice
        /// cost, or 12 when that cost is zero or less. The caller applies the value to the dice
        /// total.
        /// </summary>
        public int TryActivateLastTrump()
        {
            if (_lastTrumpUsed || IsDead || Stats.HpRate > 0.20f
                || !TryGetEquippedItemData(Game.Item.EquipmentEffectType.LastTrump, out Game.Item.ItemData item))
                return 0;
            _lastTrumpUsed = true;
            int special = Character.Data.SpecialSkillDiceCost > 0 ? Character.Data.SpecialSkillDiceCost : 12;
            QueueEquipmentActivation(item, $"最後の力を解放！ 累計ダイスを{special}まで増やした！", special);
            return special;
        }

        /// <summary>
        /// Self-inflicted HP loss, rounded up and at least 1: HpMax 90 at 0.05 gives 4.5, so 5. It
        /// calls Stats.TakeDamage directly, so the survival effects and death triggers in this
        /// class's TakeDamage do not run for it.
        /// </summary>
        private int ApplyEquipmentSelfDamage(float hpRate)
        {
            if (IsDead) return 0;
            int damage = Mathf.Max(1, Mathf.CeilToInt(Stats.HpMax * Mathf.Max(0f, hpRate)));
            return Stats.TakeDamage(damage);
        }

        /// <summary>
        /// True when any effect of the skill is a DamageSkillEffectData with the Magic attack type.
        /// </summary>
        private static bool ContainsMagicDamage(SkillData skill)
        {
            if (skill == null) return false;
            for (int i = 0; i < skill.Effects.Count; i++)
                if (skill.Effects[i] is DamageSkillEffectData d && d.AttackType == AttackType.Magic) return true;
            return false;
        }

        /// <summary>
        /// Per-instance flags. The Used ones block an item's second activation, and the Ready ones
        /// mark a charge that is waiting for ConsumeEquipmentAttackRate or
        /// ConsumeSeikouNoHaneAttackRate.
        /// </summary>
        private bool _seikouNoHaneReady;
        private bool _substituteDollUsed;
        private bool _rescueWhistleUsed;
        private bool _poisonEatingPotUsed;
        private bool _lastTrumpUsed;

        private bool _retaliationNotebookReady;
        private bool _gekirinNecklaceReady;
        /// <summary>
        /// Stored DudBomb bonus percent, kept between 0 and 100.
        /// </summary>
        private int _dudBombBonusPercent;

        /// <summary>
        /// All five bits together (31). Once the mask equals this value, TryAcquireFiveChallenges
        /// stops granting effects.
        /// </summary>
        private const int FiveChallengesAllMask =
            (int)FiveChallengesEffect.BuddhaStoneBowl
            | (int)FiveChallengesEffect.HouraiJewelBranch
            | (int)FiveChallengesEffect.FireRatRobe
            | (int)FiveChallengesEffect.DragonNeckJewel
            | (int)FiveChallengesEffect.SwallowCowry;

        /// <summary>
        /// Bit set of the FiveChallengesEffect values acquired so far.
        /// </summary>
        private int _fiveChallengesEffectMask;

        /// <summary>
        /// Set on the first SekkachiClock check, whether that roll succeeded or not.
        /// </summary>
        private bool _sekkachiClockRollResolved;

        /// <summary>
        /// Bit flags, so acquired effects can be stored together in _fiveChallengesEffectMask.
        /// </summary>
        [Flags]
        private enum FiveChallengesEffect
        {
            None = 0,
            BuddhaStoneBowl = 1 << 0,
            HouraiJewelBranch = 1 << 1,
            FireRatRobe = 1 << 2,
            DragonNeckJewel = 1 << 3,
            SwallowCowry = 1 << 4,
        }

        /// <summary>
        /// Grants one effect not yet acquired, chosen at random, and returns true until all five
        /// are owned. Two effects change stats at once. TryHealFiveChallengesTurnStart,
        /// GetFiveChallengesIncomingDamageRate and IsFiveChallengesFireImmune read the other three
        /// later. The activation is queued with the number of effects now owned as its value, and
        /// with the effect's display name in place of a target InstanceID.
        /// </summary>
        public bool TryAcquireFiveChallenges()
        {
            if (IsDead ||
                _fiveChallengesEffectMask == FiveChallengesAllMask ||
                !TryGetActivatableTraitData(
                    CharacterTraitType.FiveChallenges,
                    out CharacterTraitData traitData))
            {
                return false;
            }

            // Holds only the effects whose bits are still clear, so the random pick can never
            // repeat an effect.
            List<FiveChallengesEffect> availableEffects =
                new List<FiveChallengesEffect>(5);

            AddRemainingFiveChallenge(availableEffects, FiveChallengesEffect.BuddhaStoneBowl);
            AddRemainingFiveChallenge(availableEffects, FiveChallengesEffect.HouraiJewelBranch);
            AddRemainingFiveChallenge(availableEffects, FiveChallengesEffect.FireRatRobe);
            AddRemainingFiveChallenge(availableEffects, FiveChallengesEffect.DragonNeckJewel);
            AddRemainingFiveChallenge(availableEffects, FiveChallengesEffect.SwallowCowry);

            if (availableEffects.Count <= 0)
            {
                return false;
            }

            // Without a random source, the first remaining effect is taken.
            int randomValue = _traitRandom == null
                ? 0
                : _traitRandom.Range(0, availableEffects.Count);

            FiveChallengesEffect selectedEffect = availableEffects[randomValue];
            // The bit is set before any stat bonus is applied, so the count below includes the new
            // effect.
            _fiveChallengesEffectMask |= (int)selectedEffect;

            switch (selectedEffect)
            {
                case FiveChallengesEffect.DragonNeckJewel:
                    ApplyFiveChallengesMagicBonus();
                    break;

                case FiveChallengesEffect.SwallowCowry:
                    ApplyFiveChallengesSpeedBonus();
                    break;
            }

            // Example: the binary mask 01011 counts 3.
            int acquiredEffectCount = CountFiveChallengesEffects();

            RegisterTraitActivation(
                traitData,
                acquiredEffectCount,
                GetFiveChallengesEffectName(selectedEffect));

            return true;
        }

        /// <summary>
        /// Appends the effect only if its bit is not yet in the mask.
        /// </summary>
        private void AddRemainingFiveChallenge(
            List<FiveChallengesEffect> list,
            FiveChallengesEffect effect)
        {
            if (list == null || HasFiveChallengesEffect(effect))
            {
                return;
            }

            list.Add(effect);
        }

        private bool HasFiveChallengesEffect(FiveChallengesEffect effect)
        {
            return (_fiveChallengesEffectMask & (int)effect) != 0;
        }

        /// <summary>
        /// Counts the set bits by adding the lowest bit and shifting right until the mask is zero.
        /// </summary>
        private int CountFiveChallengesEffects()
        {
            int mask = _fiveChallengesEffectMask;
            int count = 0;

            while (mask != 0)
            {
                count += mask & 1;
                mask >>= 1;
            }

            return count;
        }

        /// <summary>
        /// Display names used as the activation's target text; the default case covers None.
        /// </summary>
        private static string GetFiveChallengesEffectName(FiveChallengesEffect effect)
        {
            switch (effect)
            {
                case FiveChallengesEffect.BuddhaStoneBowl:
                    return "仏の御石の鉢";

                case FiveChallengesEffect.HouraiJewelBranch:
                    return "蓬莱の玉の枝";

                case FiveChallengesEffect.FireRatRobe:
                    return "火鼠の皮衣";

                case FiveChallengesEffect.DragonNeckJewel:
                    return "龍の首の珠";

                case FiveChallengesEffect.SwallowCowry:
                    return "燕の子安貝";

                default:
                    return "五つの難題";
            }
        }

        /// <summary>
        /// Adds 20 percent of the current MagicAttack, at least 1: 42 gives 8.4, so 8 is added.
        /// Nothing is added when MagicAttack is zero or less.
        /// </summary>
        private void ApplyFiveChallengesMagicBonus()
        {
            int baseMagicAttack = Stats.MagicAttack;

            if (baseMagicAttack <= 0)
            {
                return;
            }

            int bonus = Mathf.Max(
                1,
                Mathf.RoundToInt(baseMagicAttack * 0.20f));

            Stats.AddMagicAttack(bonus);
        }

        /// <summary>
        /// Same rule for Speed: 30 gives 6, and any positive speed gains at least 1.
        /// </summary>
        private void ApplyFiveChallengesSpeedBonus()
        {
            int baseSpeed = Stats.Speed;

            if (baseSpeed <= 0)
            {
                return;
            }

            int bonus = Mathf.Max(
                1,
                Mathf.RoundToInt(baseSpeed * 0.20f));

            Stats.AddSpeed(bonus);
        }

        /// <summary>
        /// Heals 5 percent of HpMax, rounded up, once the HouraiJewelBranch bit is held. It checks
        /// HasTrait rather than TryGetActivatableTraitData and registers no activation, so reaching
        /// the trait's activation limit does not stop it.
        /// </summary>
        public int TryHealFiveChallengesTurnStart()
        {
            if (
                IsDead ||
                Stats.IsFullHp ||
                !Character.Data.HasTrait(CharacterTraitType.FiveChallenges) ||
                !HasFiveChallengesEffect(FiveChallengesEffect.HouraiJewelBranch))
            {
                return 0;
            }

            int rawHeal = Mathf.Max(
                1,
                Mathf.CeilToInt(Stats.HpMax * 0.05f));

            return Stats.Heal(rawHeal);
        }

        /// <summary>
        /// Gives 0.8 once BuddhaStoneBowl is held. Like the turn-start heal, it checks neither the
        /// activation limit nor the Enabled flag.
        /// </summary>
        public float GetFiveChallengesIncomingDamageRate()
        {
            if (!Character.Data.HasTrait(CharacterTraitType.FiveChallenges) ||
                !HasFiveChallengesEffect(FiveChallengesEffect.BuddhaStoneBowl))
            {
                return 1f;
            }

            return 1f - 0.20f;
        }

        /// <summary>
        /// FireRatRobe makes the character immune only to the Fire element.
        /// </summary>
        public bool IsFiveChallengesFireImmune(ElementType attackElement)
        {
            return
                Character.Data.HasTrait(CharacterTraitType.FiveChallenges) &&
                HasFiveChallengesEffect(FiveChallengesEffect.FireRatRobe) &&
                attackElement == ElementType.Fire;
        }

        /// <summary>
        /// Rolls once per instance. The flag is set before the roll, so a failed roll also ends the
        /// chance for this battle. A roll below 50 returns true and queues the message.
        /// </summary>
        public bool TryActivateSekkachiClock()
        {
            if (
                _sekkachiClockRollResolved ||
                IsDead ||
                !TryGetEquippedItemData(
                    Game.Item.EquipmentEffectType.SekkachiClock,
                    out Game.Item.ItemData item))
            {
                return false;
            }

            _sekkachiClockRollResolved = true;

            if (_traitRandom.Range(0, 100) >= 50)
            {
                return false;
            }

            QueueEquipmentActivation(
                item,
                "抽選に成功し、通常ターン前に先制行動する！",
                0);

            return true;
        }

        /// <summary>
        /// InstanceIDs of allies already healed by MukuNaruInori, compared by ordinal string
        /// equality.
        /// </summary>
        private readonly HashSet<string> _mukuNaruInoriUsedTargetIDs =
            new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// このインスタンスが参照する共有キャラクターデータ。
        /// </summary>
        public CharacterBattleData Character { get; }

        /// <summary>
        /// 戦闘中の所属を保存データへ滲ませないためにSkill側で別途もつ。
        /// </summary>
        public SkillBattleTeam Team { get; }

        /// <summary>
        /// Skill専用の状態異常領域。
        /// </summary>
        public StatusAilmentCollection StatusAilments { get; }
        /// <summary>
        /// Each read goes to Character at that moment; nothing is cached on this instance.
        /// </summary>
        public string InstanceID => Character.InstanceID;
        public string CharacterID => Character.CharacterID;
        public string Name => Character.Name;
        public ElementType Element => Character.Element;
        public CharacterBattleStats Stats => Character.Stats;
        
        /// <summary>
        /// Death is read from the shared Stats, so HP changes made elsewhere show here at once.
        /// </summary>
        public bool IsDead => Stats.IsDead;

        /// <summary>
        /// How many times this instance has registered each trait. TryGetActivatableTraitData
        /// compares this count with ActivationLimit.
        /// </summary>
        private readonly Dictionary<CharacterTraitType, int> _traitActivationCounts =
            new Dictionary<CharacterTraitType, int>();

        /// <summary>
        /// Trait and equipment activations wait here, in order, until the battle code drains them
        /// with the TryDequeue methods.
        /// </summary>
        private readonly Queue<CharacterTraitActivation> _pendingTraitActivations =
            new Queue<CharacterTraitActivation>();
        private readonly Queue<EquipmentActivation> _pendingEquipmentActivations =
            new Queue<EquipmentActivation>();

        private readonly CharacterTraitDataDatabase _traitDatabase;
        private readonly Game.Item.ItemDataDatabase _itemDatabase;
        /// <summary>
        /// Source of every trait and equipment roll; SetTraitRandom can replace it.
        /// </summary>
        private ISkillRandom _traitRandom;

        /// <summary>
        /// The character and both databases are required; each throws ArgumentNullException when
        /// null. The passive speed penalty is applied to the shared Stats here, once per
        /// construction, so two instances built over the same character apply it twice.
        /// </summary>
        public SkillBattleCharacter(
            CharacterBattleData character,
            SkillBattleTeam team,
            CharacterTraitDataDatabase traitDatabase,
            Game.Item.ItemDataDatabase itemDatabase)
        {
            Character =
                character ?? throw new ArgumentNullException(nameof(character));

            _traitDatabase =
                traitDatabase ?? throw new ArgumentNullException(nameof(traitDatabase));

            _itemDatabase =
                itemDatabase ?? throw new ArgumentNullException(nameof(itemDatabase));

            Team = team;

            StatusAilments = new StatusAilmentCollection();
            _traitRandom = UnitySkillRandom.Instance;

            ApplyPassiveTraitModifiers();
        }


        /// <summary>
        /// Null restores the default UnitySkillRandom instance, so _traitRandom stays non-null.
        /// </summary>
        public void SetTraitRandom(ISkillRandom traitRandom)
        {
            _traitRandom = traitRandom ?? UnitySkillRandom.Instance;
        }

        /// <summary>
        /// 変身系特性で参照する味方一覧を受け取る。
        /// </summary>
        public void SetBattleAllies(IReadOnlyList<SkillBattleCharacter> allies)
        {
            // Only TryActivateEightLeggedTransformation reads this list; until it is set, that
            // trait cannot fire.
            _battleAllies = allies;
        }
        /// <summary>
        /// Applies the Kuishinbo speed penalty. It reads the database directly instead of calling
        /// TryGetActivatableTraitData, so the penalty neither counts as an activation nor queues
        /// one. Example: speed 30 with a 10 percent penalty loses 3. Speed 4 would lose 0.4, which
        /// rounds to 0, so at least 1 is taken.
        /// </summary>
        private void ApplyPassiveTraitModifiers()
        {
            if (!Character.Data.HasTrait(CharacterTraitType.Kuishinbo))
            {
                return;
            }

            CharacterTraitData traitData =
                _traitDatabase.GetData(CharacterTraitType.Kuishinbo);

            if (traitData == null ||
                !traitData.Enabled ||
                traitData.SpeedPenaltyPercent <= 0)
            {
                return;
            }

            int currentSpeed = Stats.Speed;

            int delta = Mathf.RoundToInt(
                currentSpeed * traitData.SpeedPenaltyPercent / 100f);

            if (delta <= 0 && currentSpeed > 0)
            {
                delta = 1;
            }

            Stats.AddSpeed(-delta);
        }


        /// <summary>
        /// Undoes the last speed and dice changes recorded by the two Kibunya methods and zeroes
        /// the records. A second call finds zeros and changes nothing.
        /// </summary>
        public void ClearKibunyaPersistentModifiers()
        {
            if (_kibunyaSpeedDelta != 0)
            {
                Stats.AddSpeed(-_kibunyaSpeedDelta);
                _kibunyaSpeedDelta = 0;
            }

            if (_kibunyaDiceDelta != 0)
            {
                Stats.AddDiceModifier(-_kibunyaDiceDelta);
                _kibunyaDiceDelta = 0;
            }
        }

        /// <summary>
        /// Changes speed by a signed percent of the current speed and records the real change for
        /// ClearKibunyaPersistentModifiers. Example: speed 50 with -20 loses 10; speed 3 with 10
        /// rounds 0.3 to 0, so 1 is given. Each call replaces the record rather than adding to it,
        /// so the clear undoes only the latest call.
        /// </summary>
        public int ApplyKibunyaSpeedPercent(int signedPercent)
        {
            int baseSpeed = Stats.Speed;

            int rawDelta = Mathf.RoundToInt(
                baseSpeed *
                Mathf.Abs(signedPercent) /
                100f);

            if (rawDelta <= 0 && baseSpeed > 0 && signedPercent != 0)
            {
                rawDelta = 1;
            }

            int appliedDelta = signedPercent >= 0
                ? rawDelta
                : -rawDelta;

            Stats.AddSpeed(appliedDelta);

            _kibunyaSpeedDelta =
                Stats.Speed - baseSpeed;

            return _kibunyaSpeedDelta;
        }

        /// <summary>
        /// Same pattern for the dice modifier. The recorded delta is the change Stats shows, and a
        /// new call replaces it.
        /// </summary>
        public int ApplyKibunyaDiceAmount(int signedAmount)
        {
            int baseDiceModifier =
                Stats.DiceModifier;

            Stats.AddDiceModifier(signedAmount);

            _kibunyaDiceDelta =
                Stats.DiceModifier -
                baseDiceModifier;

            return _kibunyaDiceDelta;
        }
        /// <summary>
        /// Normal turns counted for Kakusei. The count rises only while the character is alive and
        /// has that trait.
        /// </summary>
        private int _normalTurnCount;
        /// <summary>
        /// Accumulated TousouHonnou bonus percent, never above the trait's maximum.
        /// </summary>
        private int _tousouHonnouBonusPercent;
        /// <summary>
        /// Consecutive damage skill uses, from 0 to 8.
        /// </summary>
        private int _yatsugashiraRengekiCount;
        private IReadOnlyList<SkillBattleCharacter> _battleAllies;

        /// <summary>
        /// Counts normal turns and fires Kakusei from the third turn on. Firing locks the dice to
        /// the rarity maximum and multiplies attack and speed by 1.5, and it registers the turn
        /// count. Later turns fire again while the activation limit allows. With ActivationLimit 0
        /// or less, the multipliers compound every turn.
        /// </summary>
        public bool RegisterNormalTurnAndTryActivateKakusei()
        {
            if (IsDead ||
                !Character.Data.HasTrait(CharacterTraitType.Kakusei))
            {
                return false;
            }

            _normalTurnCount++;

            if (_normalTurnCount < 3)
            {
                return false;
            }

            if (!TryGetActivatableTraitData(
                CharacterTraitType.Kakusei,
                out CharacterTraitData traitData))
            {
                return false;
            }

            Stats.LockDiceToRarityMaximum();
            Stats.MultiplyAttack(1.5f);
            Stats.MultiplySpeed(1.5f);

            RegisterTraitActivation(
                traitData,
                _normalTurnCount,
                InstanceID);

            return true;
        }

        /// <summary>
        /// Scales attack with missing HP, from the maximum at 0 HP down to 1 at full HP. Example: a
        /// maximum of 2.0 at HP rate 0.25 gives 1.75. Nothing is registered, so this does not use
        /// up the limit.
        /// </summary>
        public float GetLowHpAttackRate()
        {
            if (!TryGetActivatableTraitData(
                    CharacterTraitType.Inochishirazu,
                    out CharacterTraitData traitData) ||
                traitData.LowHpMaxAttackMultiplier <= 1f)
            {
                return 1f;
            }

            float t = Mathf.Clamp01(Stats.HpRate);

            return Mathf.Lerp(
                traitData.LowHpMaxAttackMultiplier,
                1f,
                t);
        }

        /// <summary>
        /// As soon as a living teammate other than this one has CharacterID "Tenki2", returns the
        /// trait's multiplier, or 1.50 when that value is not positive. Otherwise the result is 1.
        /// </summary>
        public float GetSisconAttackRate(
            IReadOnlyList<SkillBattleCharacter> characters)
        {
            if (!TryGetActivatableTraitData(
                    CharacterTraitType.Siscon,
                    out CharacterTraitData traitData) ||
                characters == null)
            {
                return 1f;
            }

            for (int i = 0; i < characters.Count; i++)
            {
                SkillBattleCharacter ally = characters[i];

                if (ally == null ||
                    ally.IsDead ||
                    ally.Team != Team ||
                    ReferenceEquals(this, ally) ||
                    !string.Equals(
                        ally.CharacterID,
                        "Tenki2",
                        StringComparison.Ordinal))
                {
                    continue;
                }

                return traitData.AttackMultiplier > 0f
                    ? traitData.AttackMultiplier
                    : 1.50f;
            }

            return 1f;
        }

        /// <summary>
        /// Returns the multiplier when any other living teammate's Name contains the substring "トリ"
        /// by ordinal match. Blank names are skipped.
        /// </summary>
        public float GetMoukinKenoAttackRate(
            IReadOnlyList<SkillBattleCharacter> characters)
        {
            if (characters == null ||
                !TryGetActivatableTraitData(
                    CharacterTraitType.MoukinKeno,
                    out CharacterTraitData traitData) ||
                traitData.AttackMultiplier <= 1f)
            {
                return 1f;
            }

            for (int i = 0; i < characters.Count; i++)
            {
                SkillBattleCharacter character = characters[i];

                if (character == null ||
                    ReferenceEquals(this, character) ||
                    character.Team != Team ||
                    character.IsDead)
                {
                    continue;
                }

                if (string.IsNullOrWhiteSpace(character.Name))
                {
                    continue;
                }

                if (character.Name.IndexOf(
                    "トリ",
                    StringComparison.Ordinal) >= 0)
                {
                    return traitData.AttackMultiplier;
                }
            }

            return 1f;
        }

        /// <summary>
        /// Adds 3 percent for each full 3 accumulated dice, and negative counts are treated as 0.
        /// Example: 10 dice give 10 / 3 = 3 steps, a rate of 1.09.
        /// </summary>
        public float GetMaryokuChikusekiMagicRate(
            int accumulatedDice)
        {
            if (!TryGetActivatableTraitData(
                    CharacterTraitType.MaryokuChikuseki,
                    out CharacterTraitData traitData))
            {
                return 1f;
            }

            int bonusCount = Mathf.Max(0, accumulatedDice) / 3;

            return 1f + bonusCount * 0.03f;
        }

        /// <summary>
        /// Rolls against TriggerChancePercent on every call. On success it registers the multiplier
        /// times 100 (1.5 gives 150) with an empty target and returns the multiplier.
        /// </summary>
        public float TryGetKyushoKanpaAttackRate()
        {
            if (!TryGetActivatableTraitData(
                    CharacterTraitType.KyushoKanpa,
                    out CharacterTraitData traitData) ||
                traitData.TriggerChancePercent <= 0 ||
                traitData.AttackMultiplier <= 1f)
            {
                return 1f;
            }

            if (_traitRandom.Range(0, 100) >=
                traitData.TriggerChancePercent)
            {
                return 1f;
            }
            RegisterTraitActivation(
                traitData,
                Mathf.RoundToInt(traitData.AttackMultiplier * 100),
                "");

            return traitData.AttackMultiplier;
        }

        /// <summary>
        /// Adds AllyAttackBonusPercent for each dead teammate other than this character, with no
        /// cap: two dead teammates at 15 give 1.30.
        /// </summary>
        public float GetGyakkyouDamashiiAttackRate(
            IReadOnlyList<SkillBattleCharacter> characters)
        {
            if (characters == null ||
                !TryGetActivatableTraitData(
                    CharacterTraitType.GyakkyouDamashii,
                    out CharacterTraitData traitData) ||
                traitData.AllyAttackBonusPercent <= 0)
            {
                return 1f;
            }

            int deadAllyCount = 0;

            for (int i = 0; i < characters.Count; i++)
            {
                SkillBattleCharacter ally =
                    characters[i];

                if (ally == null ||
                    ReferenceEquals(this, ally) ||
                    ally.Team != Team ||
                    !ally.IsDead)
                {
                    continue;
                }

                deadAllyCount++;
            }

            return 1f +
                   deadAllyCount *
                   traitData.AllyAttackBonusPercent /
                   100f;
        }

        /// <summary>
        /// Counts living team members, this character included; three or more give the multiplier.
        /// </summary>
        public float GetSanmiIttaiAttackRate(
            IReadOnlyList<SkillBattleCharacter> characters)
        {
            if (characters == null ||
                !TryGetActivatableTraitData(
                    CharacterTraitType.SanmiIttai,
                    out CharacterTraitData traitData) ||
                traitData.AttackMultiplier <= 1f)
            {
                return 1f;
            }

            int aliveAllyCount = 0;

            for (int i = 0; i < characters.Count; i++)
            {
                SkillBattleCharacter ally =
                    characters[i];

                if (ally == null ||
                    ally.Team != Team ||
                    ally.IsDead)
                {
                    continue;
                }

                aliveAllyCount++;
            }

            if (aliveAllyCount < 3)
            {
                return 1f;
            }

            return traitData.AttackMultiplier;
        }

        /// <summary>
        /// Gives the multiplier only when the list holds no other living teammate. This character's
        /// own state is not checked.
        /// </summary>
        public float GetKogunFuntoAttackRate(
            IReadOnlyList<SkillBattleCharacter> characters)
        {
            if (characters == null ||
                !TryGetActivatableTraitData(
                    CharacterTraitType.KogunFunto,
                    out CharacterTraitData traitData) ||
                traitData.AttackMultiplier <= 1f)
            {
                return 1f;
            }

            for (int i = 0; i < characters.Count; i++)
            {
                SkillBattleCharacter character =
                    characters[i];

                if (character == null ||
                    ReferenceEquals(this, character) ||
                    character.Team != Team ||
                    character.IsDead)
                {
                    continue;
                }

                return 1f;
            }

            return traitData.AttackMultiplier;
        }



        /// <summary>
        /// Counts living team members, this character included, and adds AllyAttackBonusPercent for
        /// each one up to the maximum. Four alive at 10 with a 30 cap gives min(40, 30), a rate of
        /// 1.3.
        /// </summary>
        public float GetGunrouAttackRate(
            IReadOnlyList<SkillBattleCharacter> characters)
        {
            if (characters == null ||
                !TryGetActivatableTraitData(
                    CharacterTraitType.Gunrou,
                    out CharacterTraitData traitData) ||
                traitData.AllyAttackBonusPercent <= 0 ||
                traitData.AllyAttackMaxBonusPercent <= 0)
            {
                return 1f;
            }

            int aliveAllyCount = 0;

            for (int i = 0; i < characters.Count; i++)
            {
                SkillBattleCharacter character =
                    characters[i];

                if (character == null ||
                    character.Team != Team ||
                    character.IsDead)
                {
                    continue;
                }

                aliveAllyCount++;
            }

            int bonusPercent = Mathf.Min(
                aliveAllyCount * traitData.AllyAttackBonusPercent,
                traitData.AllyAttackMaxBonusPercent);

            return 1f + bonusPercent / 100f;
        }

        /// <summary>
        /// There is no roll: every call within the limit registers and returns the multiplier, so
        /// each call uses one activation. The registered value is the bonus part as a percent; 1.8
        /// gives 80.
        /// </summary>
        public float TryGetShogekiHissatsuAttackRate()
        {
            if (!TryGetActivatableTraitData(
                    CharacterTraitType.ShogekiHissatsu,
                    out CharacterTraitData traitData) ||
                traitData.AttackMultiplier <= 1f)
            {
                return 1f;
            }

            RegisterTraitActivation(
                traitData,
                Mathf.RoundToInt(
                    (traitData.AttackMultiplier - 1f) * 100),
                InstanceID);

            return traitData.AttackMultiplier;
        }

        /// <summary>
        /// The two bonuses multiply together. JakushaGari applies when the target's HP rate is at
        /// or below CriticalHpPercent, and KaimakuZenryoku applies when the target is at full HP.
        /// </summary>
        public float GetTargetConditionalAttackRate(
            SkillBattleCharacter target)
        {
            if (target == null)
            {
                return 1f;
            }

            float multiplier = 1f;

            if (TryGetActivatableTraitData(
                    CharacterTraitType.JakushaGari,
                    out CharacterTraitData jakushaData) &&
                jakushaData.AttackMultiplier > 1f &&
                jakushaData.CriticalHpPercent > 0 &&
                target.Stats.HpRate
                <= jakushaData.CriticalHpPercent / 100f)
            {
                multiplier *= jakushaData.AttackMultiplier;
            }

            if (TryGetActivatableTraitData(
                    CharacterTraitType.KaimakuZenryoku,
                    out CharacterTraitData kaimakuData) &&
                kaimakuData.AttackMultiplier > 1f &&
                target.Stats.IsFullHp)
            {
                multiplier *= kaimakuData.AttackMultiplier;
            }

            return multiplier;
        }

        /// <summary>
        /// Multiplies together each reduction that applies. Only values strictly between 0 and 1
        /// count; values of 1 or more are ignored. Example: a physical hit with HaganeNoHifu 0.8
        /// and JusticeShield 0.9 gives 0.72, and BoueiHonnou 0.5 at low HP brings it to 0.36.
        /// </summary>
        public float GetIncomingDamageRate(
            AttackType attackType)
        {
            float multiplier = 1f;

            // Physical maps to HaganeNoHifu and Magic to MahouShouheki; any other attack type gets
            // neither.
            CharacterTraitType traitType =
                attackType == AttackType.Physical
                ? CharacterTraitType.HaganeNoHifu
                : attackType == AttackType.Magic
                ? CharacterTraitType.MahouShouheki
                : CharacterTraitType.None;

            if (traitType != CharacterTraitType.None &&
                TryGetActivatableTraitData(
                    traitType,
                    out CharacterTraitData defenseData) &&
                defenseData.AttackMultiplier > 0f &&
                defenseData.AttackMultiplier < 1f)
            {
                multiplier *= defenseData.AttackMultiplier;
            }

            if (attackType == AttackType.Physical &&
                TryGetActivatableTraitData(
                    CharacterTraitType.JusticeShield,
                    out CharacterTraitData justiceData) &&
                justiceData.AttackMultiplier > 0f &&
                justiceData.AttackMultiplier < 1f)
            {
                multiplier *= justiceData.AttackMultiplier;
            }

            if (TryGetActivatableTraitData(
                    CharacterTraitType.BoueiHonnou,
                    out CharacterTraitData honnouData) &&
                honnouData.CriticalHpPercent > 0 &&
                honnouData.AttackMultiplier > 0f &&
                honnouData.AttackMultiplier < 1f &&
                Stats.HpRate
                <= honnouData.CriticalHpPercent / 100f)
            {
                multiplier *= honnouData.AttackMultiplier;
            }

            return multiplier;
        }

        /// <summary>
        /// The multiplier applies while the HP rate is at or below CriticalHpPercent.
        /// </summary>
        public float GetMaryokuBousouMagicRate()
        {
            if (!TryGetActivatableTraitData(
                    CharacterTraitType.MaryokuBousou,
                    out CharacterTraitData traitData) ||
                traitData.CriticalHpPercent <= 0 ||
                traitData.AttackMultiplier <= 1f ||
                Stats.HpRate
                > traitData.CriticalHpPercent / 100f)
            {
                return 1f;
            }

            return traitData.AttackMultiplier;
        }

        /// <summary>
        /// The trait's AttackMultiplier serves as the heal multiplier; a value of 1 or below means
        /// no change.
        /// </summary>
        public float GetIyashiNoTeHealRate()
        {
            if (!TryGetActivatableTraitData(
                    CharacterTraitType.IyashiNoTe,
                    out CharacterTraitData traitData) ||
                traitData.AttackMultiplier <= 1f)
            {
                return 1f;
            }

            return traitData.AttackMultiplier;
        }

        /// <summary>
        /// Heals TurnHealHpPercent of HpMax, rounded up and at least 1, on each call while HP is
        /// not full. An activation is registered only if HP rose.
        /// </summary>
        public int TryActivateSaiseitai()
        {
            if (IsDead ||
                Stats.IsFullHp ||
                !TryGetActivatableTraitData(
                    CharacterTraitType.Saiseitai,
                    out CharacterTraitData traitData) ||
                traitData.TurnHealHpPercent <= 0)
            {
                return 0;
            }

            int rawHeal = Mathf.Max(
                1,
                Mathf.CeilToInt(
                    Stats.HpMax *
                    traitData.TurnHealHpPercent /
                    100f));

            int healedValue = Stats.Heal(rawHeal);

            if (healedValue <= 0)
            {
                return 0;
            }

            RegisterTraitActivation(
                traitData,
                healedValue,
                InstanceID);

            return healedValue;
        }

        /// <summary>
        /// Same heal as Saiseitai, but only while the HP rate is at or below CriticalHpPercent.
        /// </summary>
        public int TryActivateSaiseikaku()
        {
            if (IsDead ||
                Stats.IsFullHp ||
                !TryGetActivatableTraitData(
                    CharacterTraitType.Saiseikaku,
                    out CharacterTraitData traitData) ||
                traitData.CriticalHpPercent <= 0 ||
                traitData.TurnHealHpPercent <= 0 ||
                Stats.HpRate
                > traitData.CriticalHpPercent / 100f)
            {
                return 0;
            }

            int rawHeal = Mathf.Max(
                1,
                Mathf.CeilToInt(
                    Stats.HpMax *
                    traitData.TurnHealHpPercent /
                    100f));

            int healedValue = Stats.Heal(rawHeal);

            if (healedValue <= 0)
            {
                return 0;
            }

            RegisterTraitActivation(
                traitData,
                healedValue,
                InstanceID);

            return healedValue;
        }

        /// <summary>
        /// Heals AllyHealHpPercent of the damage dealt, rounded up. When CriticalHpPercent is
        /// positive, it serves as a cap in percent of HpMax. Example: 90 damage at 30 gives 27, but
        /// with HpMax 200 and a cap of 10 the heal is 20.
        /// </summary>
        public int TryActivateKyuketsu(int actualDamage)
        {
            if (actualDamage <= 0 ||
                IsDead ||
                Stats.IsFullHp ||
                !TryGetActivatableTraitData(
                    CharacterTraitType.Kyuketsu,
                    out CharacterTraitData traitData) ||
                traitData.AllyHealHpPercent <= 0)
            {
                return 0;
            }

            int rawHeal = Mathf.Max(
                1,
                Mathf.CeilToInt(
                    actualDamage *
                    traitData.AllyHealHpPercent /
                    100f));

            if (traitData.CriticalHpPercent > 0)
            {
                int capHeal = Mathf.Max(
                    1,
                    Mathf.CeilToInt(
                        Stats.HpMax *
                        traitData.CriticalHpPercent /
                        100f));

                rawHeal = Mathf.Min(rawHeal, capHeal);
            }

            int healedValue = Stats.Heal(rawHeal);

            if (healedValue <= 0)
            {
                return 0;
            }

            RegisterTraitActivation(
                traitData,
                healedValue,
                InstanceID);

            return healedValue;
        }

        /// <summary>
        /// Heals TurnHealHpPercent of HpMax after an enemy falls, and registers the defeated
        /// enemy's InstanceID as the target.
        /// </summary>
        public int TryActivateShouriNoBishu(
            SkillBattleCharacter defeatedEnemy)
        {
            if (defeatedEnemy == null ||
                defeatedEnemy.Team == Team ||
                IsDead ||
                Stats.IsFullHp ||
                !TryGetActivatableTraitData(
                    CharacterTraitType.ShouriNoBishu,
                    out CharacterTraitData traitData) ||
                traitData.TurnHealHpPercent <= 0)
            {
                return 0;
            }

            int rawHeal = Mathf.Max(
                1,
                Mathf.CeilToInt(
                    Stats.HpMax *
                    traitData.TurnHealHpPercent /
                    100f));

            int healedValue = Stats.Heal(rawHeal);

            if (healedValue <= 0)
            {
                return 0;
            }

            RegisterTraitActivation(
                traitData,
                healedValue,
                defeatedEnemy.InstanceID);

            return healedValue;
        }

        /// <summary>
        /// Adds AllyAttackBonusPercent to the stored bonus, up to the maximum, and returns the
        /// gain; the registered value is the new total. Example: 10 per call with a 30 cap gives
        /// 10, 10, 10, then 0 with nothing registered.
        /// </summary>
        public int TryActivateTousouHonnou()
        {
            if (IsDead ||
                !TryGetActivatableTraitData(
                    CharacterTraitType.TousouHonnou,
                    out CharacterTraitData traitData) ||
                traitData.AllyAttackBonusPercent <= 0 ||
                traitData.AllyAttackMaxBonusPercent <= 0)
            {
                return 0;
            }

            int previousValue =
                _tousouHonnouBonusPercent;

            _tousouHonnouBonusPercent =
                Mathf.Clamp(
                    previousValue +
                    traitData.AllyAttackBonusPercent,
                    0,
                    traitData.AllyAttackMaxBonusPercent);

            int appliedGain =
                _tousouHonnouBonusPercent -
                previousValue;

            if (appliedGain <= 0)
            {
                return 0;
            }

            RegisterTraitActivation(
                traitData,
                _tousouHonnouBonusPercent,
                InstanceID);

            return appliedGain;
        }

        /// <summary>
        /// Reads only the stored percent and does not check the trait, so the bonus still holds
        /// after the limit is reached; 30 gives 1.3.
        /// </summary>
        public float GetTousouHonnouAttackRate()
        {
            return 1f +
                   Mathf.Max(0, _tousouHonnouBonusPercent) /
                   100f;
        }

        /// <summary>
        /// A non-damage action resets the streak, even when the character is dead or lacks the
        /// trait. Each damage use adds 1, up to 8, and registers the new count against the given
        /// target.
        /// </summary>
        public int UpdateYatsugashiraRengeki(
            bool usedDamageSkill,
            string targetInstanceID)
        {
            if (!usedDamageSkill)
            {
                _yatsugashiraRengekiCount = 0;
                return 0;
            }

            if (IsDead ||
                !TryGetActivatableTraitData(
                    CharacterTraitType.YatsugashiraRengeki,
                    out CharacterTraitData traitData))
            {
                return 0;
            }

            _yatsugashiraRengekiCount =
                Mathf.Min(
                    8,
                    _yatsugashiraRengekiCount + 1);

            RegisterTraitActivation(
                traitData,
                _yatsugashiraRengekiCount,
                targetInstanceID);

            return _yatsugashiraRengekiCount;
        }

        /// <summary>
        /// After an enemy attack, a roll below TriggerChancePercent returns true; the caller
        /// applies the effect.
        /// </summary>
        public bool TryActivateKouunTaishitsu(
            SkillBattleCharacter attacker)
        {
            if (attacker == null ||
                ReferenceEquals(this, attacker) ||
                attacker.Team == Team ||
                IsDead ||
                !TryGetActivatableTraitData(
                    CharacterTraitType.KouunTaishitsu,
                    out CharacterTraitData traitData) ||
                traitData.TriggerChancePercent <= 0)
            {
                return false;
            }

            if (_traitRandom.Range(0, 100) >=
                traitData.TriggerChancePercent)
            {
                return false;
            }

            RegisterTraitActivation(
                traitData,
                0,
                attacker.InstanceID);

            return true;
        }

        /// <summary>
        /// Only one charge can be waiting at a time. ConsumeHankotsushinAttackRate does not check
        /// the limit again, and a waiting charge is dropped if the trait has since become disabled.
        /// </summary>
        public bool TryPrepareHankotsushin(
            SkillBattleCharacter attacker)
        {
            if (_hankotsushinReady ||
                attacker == null ||
                ReferenceEquals(this, attacker) ||
                attacker.Team == Team ||
                IsDead ||
                !TryGetActivatableTraitData(
                    CharacterTraitType.Hankotsushin,
                    out CharacterTraitData traitData) ||
                traitData.AttackMultiplier <= 1f)
            {
                return false;
            }

            _hankotsushinReady = true;

            RegisterTraitActivation(
                traitData,
                Mathf.RoundToInt(
                    (traitData.AttackMultiplier - 1f) * 100),
                attacker.InstanceID);

            return true;
        }

        /// <summary>
        /// With ActivationLimit 1, TryPrepareHankotsushin has already registered the one allowed
        /// activation, so TryGetActivatableTraitData would refuse here. Reading the database
        /// directly lets the waiting charge pay out.
        /// </summary>
        public float ConsumeHankotsushinAttackRate()
        {
            if (!_hankotsushinReady)
            {
                return 1f;
            }

            // The charge is cleared first, so it is spent even when the check below returns 1.
            _hankotsushinReady = false;

            CharacterTraitData traitData =
                Character.Data.HasTrait(CharacterTraitType.Hankotsushin)
                ? _traitDatabase.GetData(CharacterTraitType.Hankotsushin)
                : null;

            if (traitData == null ||
                !traitData.Enabled ||
                traitData.AttackMultiplier <= 1f)
            {
                return 1f;
            }

            return traitData.AttackMultiplier;
        }

        /// <summary>
        /// This character's own death is not checked; only the attacker must be alive. On success
        /// the attacker gets SuperPoison with the value 3 and this character as the source.
        /// </summary>
        public bool TryActivateKansen(
            SkillBattleCharacter attacker)
        {
            if (attacker == null ||
                attacker.IsDead ||
                ReferenceEquals(this, attacker) ||
                Team == attacker.Team ||
                !TryGetActivatableTraitData(
                    CharacterTraitType.Kansen,
                    out CharacterTraitData traitData) ||
                traitData.TriggerChancePercent <= 0)
            {
                return false;
            }

            if (_traitRandom.Range(0, 100) >=
                traitData.TriggerChancePercent)
            {
                return false;
            }

            attacker.StatusAilments.Apply(
                StatusAilmentType.SuperPoison,
                3,
                InstanceID);

            RegisterTraitActivation(
                traitData,
                3,
                attacker.InstanceID);

            return true;
        }

        /// <summary>
        /// The chance-based path for Mittsukubi. TryRegisterMittsukubiActivationFromCommand
        /// registers the same activation without a roll.
        /// </summary>
        public bool TryActivateMittsukubi(
            SkillData skill)
        {
            if (!CanActivateMittsukubi(skill) ||
                !TryGetActivatableTraitData(
                    CharacterTraitType.Mittsukubi,
                    out CharacterTraitData traitData) ||
                traitData.TriggerChancePercent <= 0)
            {
                return false;
            }

            if (_traitRandom.Range(0, 100) >=
                traitData.TriggerChancePercent)
            {
                return false;
            }

            RegisterTraitActivation(
                traitData,
                1,
                InstanceID);

            return true;
        }

        /// <summary>
        /// Registers Mittsukubi without a roll. It still requires CanActivateMittsukubi and the
        /// activation limit.
        /// </summary>
        public bool TryRegisterMittsukubiActivationFromCommand(
            SkillData skill)
        {
            if (!CanActivateMittsukubi(skill) ||
                !TryGetActivatableTraitData(
                    CharacterTraitType.Mittsukubi,
                    out CharacterTraitData traitData))
            {
                return false;
            }

            RegisterTraitActivation(
                traitData,
                1,
                InstanceID);

            return true;
        }

        /// <summary>
        /// Only enemy-targeted damage skills that are not already All (Single or Random) qualify,
        /// and only while the character is not confused.
        /// </summary>
        private bool CanActivateMittsukubi(
            SkillData skill)
        {
            return
                skill != null &&
                !IsDead &&
                !StatusAilments.Has(StatusAilmentType.Confusion) &&
                skill.TargetTeam ==
                SkillTargetTeam.Enemy &&
                skill.TargetRule !=
                SkillTargetRule.All &&
                skill.HasEffect(
                    SkillEffectType.Damage);
        }

        /// <summary>
        /// Looks up the single item ID in the shared save data and matches that item's one
        /// EquipmentEffect exactly, so each query is true for at most one effect type at a time. A
        /// blank ID or a missing entry gives false with a null output.
        /// </summary>
        private bool TryGetEquippedItemData(
            Game.Item.EquipmentEffectType requiredEffect,
            out Game.Item.ItemData itemData)
        {
            itemData = null;

            string equippedItemID =
                Character.SaveData.EquippedItemID;

            if (string.IsNullOrWhiteSpace(equippedItemID))
            {
                return false;
            }

            if (!_itemDatabase.TryGetData(
                equippedItemID,
                out Game.Item.ItemData data) ||
                data == null)
            {
                return false;
            }

            if (data.EquipmentEffect != requiredEffect)
            {
                return false;
            }

            itemData = data;
            return true;
        }

        /// <summary>
        /// Heals 20 percent of HpMax while the HealOnMiss20Percent item is worn. It queues the
        /// healed amount with an empty message, writing to the queue directly rather than through
        /// QueueEquipmentActivation.
        /// </summary>
        public int TryActivateMissKakushi()
        {
            if (IsDead ||
                Stats.IsFullHp ||
                !TryGetEquippedItemData(
                    Game.Item.EquipmentEffectType.HealOnMiss20Percent,
                    out Game.Item.ItemData item))
            {
                return 0;
            }

            int rawHeal = Mathf.Max(
                1,
                Mathf.CeilToInt(Stats.HpMax * 0.20f));

            int healedValue = Stats.Heal(rawHeal);

            if (healedValue <= 0)
            {
                return 0;
            }

            _pendingEquipmentActivations.Enqueue(
                new EquipmentActivation(
                    item.ID,
                    item.Name,
                    healedValue,
                    ""));

            return healedValue;
        }

        /// <summary>
        /// Negative damage counts as 0. A lethal hit, one of at least the current HP, is checked
        /// against three survival effects in a fixed order: Kyuushiniisshou, then the
        /// once-per-instance SurviveAtOneHpOnce item, then a SuperGaman roll. The first that
        /// applies deals Hp - 1 instead, leaving 1 HP, and the later ones are not tried, so the
        /// item stays unused while Kyuushiniisshou can fire. Only when none applies does the full
        /// hit land and the death triggers run.
        /// </summary>
        public int TakeDamage(
            int value)
        {
            value = Math.Max(0, value);

            if (value > 0 &&
                !IsDead &&
                value >= Stats.Hp &&
                TryGetActivatableTraitData(
                    CharacterTraitType.Kyuushiniisshou,
                    out CharacterTraitData kyuushiniisshouData))
            {
                // Example: 25 HP against 40 damage deals 24.
                int survivorHp = Math.Max(
                    0,
                    Stats.Hp - 1);

                int damageValue = Stats.TakeDamage(survivorHp);

                RegisterTraitActivation(
                    kyuushiniisshouData,
                    1,
                    InstanceID);

                return damageValue;
            }

            if (value > 0 &&
                !IsDead &&
                value >= Stats.Hp &&
                !_dokonjyoOmamoriUsed &&
                TryGetEquippedItemData(
                    Game.Item.EquipmentEffectType.SurviveAtOneHpOnce,
                    out Game.Item.ItemData omamoriData))
            {

                int survivorHp = Math.Max(
                    0,
                    Stats.Hp - 1);

                int damageValue = Stats.TakeDamage(survivorHp);

                _dokonjyoOmamoriUsed = true;

                _pendingEquipmentActivations.Enqueue(
                    new EquipmentActivation(
                        omamoriData.ID,
                        omamoriData.Name,
                        0,
                        ""));

                return damageValue;
            }

            // The roll happens only after the other conditions pass, so non-lethal hits use no
            // random value.
            if (value > 0 &&
                !IsDead &&
                value >= Stats.Hp &&
                TryGetActivatableTraitData(
                    CharacterTraitType.SuperGaman,
                    out CharacterTraitData superGamanData) &&
                superGamanData.TriggerChancePercent > 0 &&

                    _traitRandom.Range(0, 100) <
                    superGamanData.TriggerChancePercent)
            {
                int survivorHp = Math.Max(
                    0,
                    Stats.Hp - 1);

                int damageValue = Stats.TakeDamage(survivorHp);

                RegisterTraitActivation(
                    superGamanData,
                    1,
                    InstanceID);

                return damageValue;
            }

            int actualDamage = Stats.TakeDamage(value);

            // Daibakuhatsu is tried first, then the transformation. Revenge runs only when the
            // transformation did not succeed, so both revivals never happen on one death.
            if (actualDamage > 0 && IsDead)
            {
                TryActivateDaibakuhatsu();

                if (!TryActivateEightLeggedTransformation())
                {
                    TryActivateRevenge();
                }
            }

            return actualDamage;
        }



        /// <summary>
        /// Shared check for every trait: the character must have the trait, its data must exist and
        /// be enabled, and a positive ActivationLimit must not yet be reached; a limit of 0 or less
        /// means unlimited. The output is null whenever the result is false. The check itself does
        /// not count as an activation.
        /// </summary>
        public bool TryGetActivatableTraitData(
            CharacterTraitType traitType,
            out CharacterTraitData traitData)
        {
            traitData = null;

            if (!Character.Data.HasTrait(traitType))
            {
                return false;
            }

            traitData = _traitDatabase.GetData(traitType);

            if (traitData == null || !traitData.Enabled)
            {
                traitData = null;
                return false;
            }

            int activationCount =
                GetActivationCount(traitType);

            if (traitData.ActivationLimit > 0 &&
                activationCount >= traitData.ActivationLimit)
            {
                traitData = null;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Every successful trait use ends here. It raises this instance's count for the trait,
        /// which later TryGetActivatableTraitData calls compare with the limit, and queues the
        /// record. A null traitData throws.
        /// </summary>
        public void RegisterTraitActivation(
            CharacterTraitData traitData,
            int value,
            string targetInstanceID = "")
        {
            if (traitData == null)
            {
                throw new ArgumentNullException(
                    nameof(traitData));
            }

            CharacterTraitType traitType = traitData.TraitType;

            _traitActivationCounts[traitType] =
                GetActivationCount(traitType) + 1;

            _pendingTraitActivations.Enqueue(
                new CharacterTraitActivation(
                    traitData,
                    value,
                    targetInstanceID));
        }

        /// <summary>
        /// Returns activations oldest first; false with a null output means the queue is empty.
        /// </summary>
        public bool TryDequeueTraitActivation(
            out CharacterTraitActivation activation)
        {
            if (_pendingTraitActivations.Count <= 0)
            {
                activation = null;
                return false;
            }

            activation = _pendingTraitActivations.Dequeue();
            return true;
        }
        /// <summary>
        /// Same as TryDequeueTraitActivation, for equipment activations.
        /// </summary>
        public bool TryDequeueEquipmentActivation(out EquipmentActivation activation)
        {
            if (_pendingEquipmentActivations.Count <= 0)
            {
                activation = null;
                return false;
            }

            activation = _pendingEquipmentActivations.Dequeue();
            return true;
        }

        /// <summary>
        /// Computes and queues the blast value, at least 1: PhysicalAttack 60 with a multiplier of
        /// 1.5 queues 90. This method itself changes no HP; the value is only passed on in the
        /// queued activation.
        /// </summary>
        private bool TryActivateDaibakuhatsu()
        {
            if (!IsDead ||
                !TryGetActivatableTraitData(
                    CharacterTraitType.Daibakuhatsu,
                    out CharacterTraitData traitData) ||
                traitData.DeathExplosionAttackMultiplier <= 0f)
            {
                return false;
            }

            int damageValue = Mathf.Max(
                1,
                Mathf.RoundToInt(
                    Stats.PhysicalAttack *
                    traitData.DeathExplosionAttackMultiplier));

            RegisterTraitActivation(traitData, damageValue, InstanceID);
            return true;
        }

        /// <summary>
        /// Revives at the trait's HP rate and clears ailments if the trait data says so. A revive
        /// that restores nothing counts as a failure and registers nothing.
        /// </summary>
        private bool TryActivateRevenge()
        {
            if (!IsDead ||
                !TryGetActivatableTraitData(
                    CharacterTraitType.Revenge,
                    out CharacterTraitData traitData) ||
                traitData.ReviveHpRate <= 0f)
            {
                return false;
            }

            int restoredHp = Stats.ReviveByRate(traitData.ReviveHpRate);

            if (restoredHp <= 0)
            {
                return false;
            }

            if (traitData.ClearStatusAilments)
            {
                StatusAilments.Clear();
            }

            RegisterTraitActivation(traitData, restoredHp, InstanceID);
            return true;
        }

        /// <summary>
        /// Picks a random living character other than this one from the list given to
        /// SetBattleAllies, transforms into it and revives. The list is not filtered by team here.
        /// If the revive restores nothing, it returns false after the transformation has already
        /// happened, and TakeDamage then tries Revenge.
        /// </summary>
        private bool TryActivateEightLeggedTransformation()
        {
            if (!IsDead ||
                _battleAllies == null ||
                !TryGetActivatableTraitData(
                    CharacterTraitType.EightLeggedTransformation,
                    out CharacterTraitData traitData))
            {
                return false;
            }

            List<SkillBattleCharacter> eligibleMaterials =
                new List<SkillBattleCharacter>();

            for (int i = 0; i < _battleAllies.Count; i++)
            {
                SkillBattleCharacter ally = _battleAllies[i];

                if (ally == null ||
                    ReferenceEquals(this, ally) ||
                    ally.IsDead)
                {
                    continue;
                }

                eligibleMaterials.Add(ally);
            }

            if (eligibleMaterials.Count <= 0)
            {
                return false;
            }

            SkillBattleCharacter material =
                eligibleMaterials[_traitRandom.Range(0, eligibleMaterials.Count)];

            Character.TransformInto(material.Character);

            int restoredHp = Stats.Revive(100);

            if (restoredHp <= 0)
            {
                return false;
            }

            StatusAilments.Clear();

            RegisterTraitActivation(
                traitData,
                restoredHp,
                material.InstanceID);

            return true;
        }

        /// <summary>
        /// A trait that was never registered counts as 0.
        /// </summary>
        private int GetActivationCount(
            CharacterTraitType traitType)
        {
            return
                _traitActivationCounts.TryGetValue(traitType, out int count)
                ? count
                : 0;
        }
        /// <summary>
        /// Set when the SurviveAtOneHpOnce item saves the character, so the item works once per
        /// instance.
        /// </summary>
        private bool _dokonjyoOmamoriUsed;
        /// <summary>
        /// Set by TryPrepareHankotsushin and cleared by ConsumeHankotsushinAttackRate.
        /// </summary>
        private bool _hankotsushinReady;
        /// <summary>
        /// Last changes made by the Kibunya methods, kept so ClearKibunyaPersistentModifiers can
        /// undo them.
        /// </summary>
        private int _kibunyaSpeedDelta;
        private int _kibunyaDiceDelta;
    }
}
