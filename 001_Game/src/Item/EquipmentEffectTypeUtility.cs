/*
 * Converts equipment effect IDs from master data into EquipmentEffectType values. Input is
 * trimmed, hyphens become underscores and letters are lowercased before an exact match against the
 * constants, so " Reverse-Clock " resolves like "reverse_clock". Anything blank or unmatched
 * yields None, which ItemData treats as not equipment.
 */
using System;

namespace Game.Item
{
    /// <summary>
    /// マスターデータ上の装備効果IDをenumへ変換するユーティリティです。
    /// </summary>
    public static class EquipmentEffectTypeUtility
    {
        /// <summary>
        /// These are the lowercase, underscore forms that Parse compares against after normalizing;
        /// a constant containing uppercase letters or hyphens could never match.
        /// </summary>
        public const string SurviveAtOneHpOnceID = "survive_one_hp_once";
        public const string HealOnMiss20PercentID = "heal_on_miss_20";

        /// <summary>
        /// Each of these IDs is spelled the same as the matching item ID in EquipmentItemIDs.
        /// </summary>
        public const string ReverseClockID = "reverse_clock";
        public const string SubstituteDollID = "substitute_doll";
        public const string BloodstainedRingID = "bloodstained_ring";
        public const string RampageDiceID = "rampage_dice";

        public const string CrackedGrimoireID = "cracked_grimoire";
        public const string ProvocationMaskID = "provocation_mask";
        public const string RetaliationNotebookID = "retaliation_notebook";
        public const string RescueWhistleID = "rescue_whistle";
        public const string MimicMirrorID = "mimic_mirror";
        public const string DudBombID = "dud_bomb";
        public const string GamblerCoinID = "gambler_coin";
        public const string PoisonEatingPotID = "poison_eating_pot";
        public const string EchoBellID = "echo_bell";
        public const string EmptyCrownID = "empty_crown";
        public const string GekirinNecklaceID = "gekirin_necklace";
        public const string FrugalWalletID = "frugal_wallet";
        public const string CursedBandageID = "cursed_bandage";
        public const string BalanceEarringID = "balance_earring";
        public const string SleeplessPillowID = "sleepless_pillow";
        public const string LastTrumpID = "last_trump";
        public const string SekkachiClockID = "sekkachi_clock";

        /// <summary>
        /// 装備効果IDをEquipmentEffectTypeへ変換します。
        /// 未使用・不明値はNoneにして、既存装備への副作用を防ぎます。
        /// </summary>
        public static EquipmentEffectType Parse(string value)
        {
            // Null, empty and whitespace-only input returns None before any string work.
            if (string.IsNullOrWhiteSpace(value))
            {
                return EquipmentEffectType.None;
            }

            // Example: "Heal-On-Miss-20" becomes "heal_on_miss_20" and maps to
            // HealOnMiss20Percent, while "ReverseClock" becomes "reverseclock" and matches
            // nothing.
            string normalized = value
                .Trim()
                .Replace("-", "_")
                .ToLowerInvariant();

            // A C# string switch compares ordinally, so after normalization the match is exact.
            switch (normalized)
            {
                // Only the first two effects also accept forms without underscores; each later
                // effect accepts just its one constant.
                case SurviveAtOneHpOnceID:
                case "surviveatonehponce":
                    return EquipmentEffectType.SurviveAtOneHpOnce;

                case HealOnMiss20PercentID:
                // The short spelling and the percent-suffixed spelling map to the same effect.
                case "healonmiss20":
                case "healonmiss20percent":
                    return EquipmentEffectType.HealOnMiss20Percent;
                case ReverseClockID:
                    return EquipmentEffectType.ReverseClock;
                case SubstituteDollID:
                    return EquipmentEffectType.SubstituteDoll;
                case BloodstainedRingID:
                    return EquipmentEffectType.BloodstainedRing;
                case RampageDiceID:
                    return EquipmentEffectType.RampageDice;
                case CrackedGrimoireID:
                    return EquipmentEffectType.CrackedGrimoire;
                case ProvocationMaskID:
                    return EquipmentEffectType.ProvocationMask;
                case RetaliationNotebookID:
                    return EquipmentEffectType.RetaliationNotebook;
                case RescueWhistleID:
                    return EquipmentEffectType.RescueWhistle;
                case MimicMirrorID:
                    return EquipmentEffectType.MimicMirror;
                case DudBombID:
                    return EquipmentEffectType.DudBomb;
                case GamblerCoinID:
                    return EquipmentEffectType.GamblerCoin;
                case PoisonEatingPotID:
                    return EquipmentEffectType.PoisonEatingPot;
                case EchoBellID:
                    return EquipmentEffectType.EchoBell;
                case EmptyCrownID:
                    return EquipmentEffectType.EmptyCrown;
                case GekirinNecklaceID:
                    return EquipmentEffectType.GekirinNecklace;
                case FrugalWalletID:
                    return EquipmentEffectType.FrugalWallet;
                case CursedBandageID:
                    return EquipmentEffectType.CursedBandage;
                case BalanceEarringID:
                    return EquipmentEffectType.BalanceEarring;
                case SleeplessPillowID:
                    return EquipmentEffectType.SleeplessPillow;
                case LastTrumpID:
                    return EquipmentEffectType.LastTrump;
                case SekkachiClockID:
                    return EquipmentEffectType.SekkachiClock;

                // Unknown IDs fall through to None, so a typo in master data leaves the item as
                // non-equipment rather than throwing.
                default:
                    return EquipmentEffectType.None;
            }
        }
    }
}
