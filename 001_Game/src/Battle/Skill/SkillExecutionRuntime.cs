/*
 * Holds per-execution state for a single skill use. Sets of ID pairs (defender|attacker, or
 * guardian|protected) let trait checks fire once even when the skill hits several targets. Attack
 * and heal multipliers are computed on first request and then reused. SkillExecutor creates one
 * instance per Execute call and passes it to every effect executor, so the marks and cached rates
 * span all repeated executions and targets of that skill.
 */
using System;
using System.Collections.Generic;
using Game.Character;

namespace Game.Battle.Skill
{
    public sealed class SkillExecutionRuntime
    {
        /// <summary>
        /// Each key joins two InstanceID values with a bar. Order matters, so A|B and B|A are
        /// separate entries.
        /// </summary>
        private readonly HashSet<string> _guardianActivationKeys =
            new HashSet<string>(StringComparer.Ordinal);

        private readonly HashSet<string> _numenumeActivationKeys =
            new HashSet<string>(StringComparer.Ordinal);

        private readonly HashSet<string> _kansenActivationKeys =
            new HashSet<string>(StringComparer.Ordinal);

        private readonly HashSet<string> _kouunTaishitsuCheckedKeys =
            new HashSet<string>(StringComparer.Ordinal);

        private readonly HashSet<string> _kouunTaishitsuEvadeKeys =
            new HashSet<string>(StringComparer.Ordinal);

        private readonly HashSet<string> _substituteDollCheckedKeys =
            new HashSet<string>(StringComparer.Ordinal);

        private readonly HashSet<string> _substituteDollNullifyKeys =
            new HashSet<string>(StringComparer.Ordinal);

        private bool _hasAttackRate;
        private float _attackRate;

        private bool _hasHealRate;
        private float _healRate;

        /// <summary>
        /// Returns true only on the first call for this pair, because HashSet.Add returns false for
        /// a key already present. A null character gives false.
        /// </summary>
        public bool TryMarkNumenumeActivation(
            SkillBattleCharacter defender,
            SkillBattleCharacter attacker)
        {
            if (defender == null || attacker == null)
                return false;

            // 同じ敵の同じスキル内で、対象が複数体でもヌエヌメを1回だけ判定する。
            string key = defender.InstanceID + "|" + attacker.InstanceID;
            return _numenumeActivationKeys.Add(key);
        }

        public bool TryMarkKansenActivation(
            SkillBattleCharacter defender,
            SkillBattleCharacter attacker)
        {
            if (defender == null || attacker == null)
                return false;

            // 同じ敵の同じスキル内で、対象が複数体でも感染を1回だけ判定する。
            string key = defender.InstanceID + "|" + attacker.InstanceID;
            return _kansenActivationKeys.Add(key);
        }

        /// <summary>
        /// Kept apart from the evade set: this one only records that the roll for the pair has been
        /// taken. MarkKouunTaishitsuEvade records a success, which IsKouunTaishitsuEvading then
        /// reports for the rest of the execution.
        /// </summary>
        public bool TryMarkKouunTaishitsuCheck(
            SkillBattleCharacter defender,
            SkillBattleCharacter attacker)
        {
            if (defender == null || attacker == null)
                return false;

            // 同じ敵の同じスキル内で、対象が複数体でも回避抽選は1回だけにする。
            string key = defender.InstanceID + "|" + attacker.InstanceID;
            return _kouunTaishitsuCheckedKeys.Add(key);
        }

        public void MarkKouunTaishitsuEvade(
            SkillBattleCharacter defender,
            SkillBattleCharacter attacker)
        {
            if (defender == null || attacker == null)
                return;

            string key = defender.InstanceID + "|" + attacker.InstanceID;
            _kouunTaishitsuEvadeKeys.Add(key);
        }

        public bool IsKouunTaishitsuEvading(
            SkillBattleCharacter defender,
            SkillBattleCharacter attacker)
        {
            if (defender == null || attacker == null)
                return false;

            string key = defender.InstanceID + "|" + attacker.InstanceID;
            return _kouunTaishitsuEvadeKeys.Contains(key);
        }

        // ---------------------------------------------------------
        // ガーディアン発動記録
        // ---------------------------------------------------------

        public bool TryMarkGuardianActivation(
            SkillBattleCharacter guardian,
            SkillBattleCharacter protectedTarget)
        {
            if (guardian == null || protectedTarget == null)
                return false;

            // 同じスキル内での重複発動を防ぐ
            string key = guardian.InstanceID + "|" + protectedTarget.InstanceID;
            return _guardianActivationKeys.Add(key);
        }

        /// <summary>
        /// Same two-set pattern as KouunTaishitsu: the check mark records that the roll was made,
        /// and the nullify mark records that it succeeded.
        /// </summary>
        public bool TryMarkSubstituteDollCheck(
            SkillBattleCharacter defender,
            SkillBattleCharacter attacker)
        {
            if (defender == null || attacker == null)
                return false;

            // 同一スキルの複数ターゲットでも、身代わり人形の判定は1回だけ行う。
            string key = defender.InstanceID + "|" + attacker.InstanceID;
            return _substituteDollCheckedKeys.Add(key);
        }

        public void MarkSubstituteDollNullify(
            SkillBattleCharacter defender,
            SkillBattleCharacter attacker)
        {
            if (defender == null || attacker == null)
                return;

            string key = defender.InstanceID + "|" + attacker.InstanceID;
            _substituteDollNullifyKeys.Add(key);
        }

        public bool IsSubstituteDollNullifying(
            SkillBattleCharacter defender,
            SkillBattleCharacter attacker)
        {
            if (defender == null || attacker == null)
                return false;

            string key = defender.InstanceID + "|" + attacker.InstanceID;
            return _substituteDollNullifyKeys.Contains(key);
        }

        /// <summary>
        /// Computed once per runtime and cached, so the consumable multipliers are consumed only on
        /// the first call and every later damage calculation in the skill reuses the value. The
        /// cache is read before the null check, so a later call with a null context still returns
        /// the cached rate.
        /// </summary>
        public float GetAttackRate(SkillExecutionContext context)
        {
            if (_hasAttackRate)
                return _attackRate;

            if (context == null)
                throw new ArgumentNullException(nameof(context));

            SkillBattleCharacter user = context.User;
            IReadOnlyList<SkillBattleCharacter> characters = context.Characters;

            float consumableAttackRate = 1.0f;

            // With IgnoreConsumableAttackRates set, none of these six calls is made and their
            // combined factor stays 1.
            if (!context.IgnoreConsumableAttackRates)
            {
                consumableAttackRate =
                    user.Stats.ConsumeNextAttackRate() *
                    user.TryGetKyushoKanpaAttackRate() *
                    user.TryGetShogekiHissatsuAttackRate() *
                    user.ConsumeHankotsushinAttackRate() *
                    user.ConsumeSeikouNoHaneAttackRate() *
                    user.ConsumeEquipmentAttackRate();
            }

            _hasAttackRate = true;

            // Factors stack by multiplication. Example: a consumable product of 1.5, a turn rate
            // of 1.2 and every other factor at 1 give 1.8, which context.DamageMultiplier then
            // scales.
            _attackRate =
                consumableAttackRate *
                user.Stats.TurnAttackRate *
                user.Stats.BattleAttackRate *
                user.GetLowHpAttackRate() *
                user.GetSisconAttackRate(characters) *
                user.GetMoukinKenoAttackRate(characters) *
                user.GetGyakkyouDamashiiAttackRate(characters) *
                user.GetSanmiIttaiAttackRate(characters) *
                user.GetKogunFuntoAttackRate(characters) *
                user.GetGunrouAttackRate(characters) *
                user.GetTousouHonnouAttackRate() *
                user.GetPersistentEquipmentAttackRate(characters) *
                context.DamageMultiplier;

            return _attackRate;
        }

        /// <summary>
        /// Cached like the attack rate, so ConsumeNextHealRate runs once per skill use. There is no
        /// flag to skip consumption here.
        /// </summary>
        public float GetHealRate(
            SkillBattleCharacter user)
        {
            if (_hasHealRate)
                return _healRate;

            _hasHealRate = true;
            _healRate =
                user.Stats.ConsumeNextHealRate() *
                user.GetIyashiNoTeHealRate();

            return _healRate;
        }
    }
}
