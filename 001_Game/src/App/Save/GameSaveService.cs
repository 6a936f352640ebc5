/*
 * Keeps the player's game state for one save slot as a Unity component. It loads or builds a
 * GameSaveData, repairs and upgrades it, and answers queries and edits about characters,
 * formations, items, stages, discovery lists, fusion recipes and redeemed codes. Initialize must
 * run first: it sets the static data and creates the slot repository. It then either builds a new
 * save from InitialGameDataConfig, or normalizes a loaded save and runs the versioned migrations,
 * writing back only when something was created or migrated. Normalize fills missing lists, trims
 * and dedupes ID lists, caps online formations and releases equipment that the inventory no longer
 * covers, and it runs again inside every Save. Most public mutators change Current only in memory;
 * only EquipItem and UnequipItem call Save themselves.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Game.Battle.Skill;
using Game.Character;
using Game.Item;

namespace Game.App.Save
{
    [DisallowMultipleComponent]
    public sealed class GameSaveService : MonoBehaviour
    {
        /// <summary>
        /// Stamped on new saves and the target of the final migration step, so any loaded save
        /// below it ends at this value.
        /// </summary>
        private const int CurrentSaveVersion = 42;

        /// <summary>
        /// Set in the inspector and passed to LocalGameSaveRepository by Initialize.
        /// </summary>
        [SerializeField] private int _slotIndex;
        private IGameSaveRepository _repository;
        /// <summary>
        /// Replaced as a whole by Initialize; Normalize keeps the lists non-null, and the public
        /// methods read them without null checks.
        /// </summary>
        public GameSaveData Current { get; private set; }
        public GameStaticDataService StaticData { get; private set; }

        public void Initialize(GameStaticDataService staticData, InitialGameDataConfig initial)
        {
            // StaticData must be set before anything else, because CreateInitial, the migrations
            // and Normalize all read character, item, skill and fusion tables through it.
            StaticData = staticData ?? throw new ArgumentNullException(nameof(staticData));
            // Each call creates a new local repository, so a repository given to SetRepository
            // before Initialize is replaced here.
            _repository = new LocalGameSaveRepository(_slotIndex);
            // A failed load and a successful load that yields null both take the new-save path.
            if (!_repository.TryLoad(out var loaded) || loaded == null)
            {
                Current = CreateInitial(initial);
                Normalize();
                // A new save is written at once with the reason InitialData, so the next launch
                // loads it instead of building another one.
                Save("InitialData");
            }
            else
            {
                Current = loaded;
                // Normalizing before migrating lets every migration step rely on non-null lists, a
                // defined difficulty and at least one formation.
                Normalize();
                bool migratedFromOldSave = ApplyMigrations(initial);
                // A save already at CurrentSaveVersion reports no change, so loading an up-to-date
                // save does not write it back.
                if (migratedFromOldSave)
                {
                    Save("SaveMigration");
                }
            }
        }

        public void SetRepository(IGameSaveRepository repository)
        {
            // Leaves Current untouched; later Save calls go to the new repository.
            _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        }

        public bool Save(string reason = "")
        {
            // Each write normalizes first, so caller changes are deduped, capped and
            // equipment-checked before they reach storage.
            Normalize();
            // A repository must already be set by Initialize or SetRepository.
            bool ok = _repository.Save(Current);
            if (!ok)
            {
                // A failure is only logged with the caller's reason; Current stays as it is in
                // memory, and the caller decides what to do with false.
                Debug.LogError($"Game save failed. Reason: {reason}", this);
            }
            return ok;
        }

        private GameSaveData CreateInitial(InitialGameDataConfig config)
        {
            // New saves start at the latest version with the initial-items flag set, so
            // ApplyMigrations has nothing to do for them on the next load.
            var save = new GameSaveData { Version = CurrentSaveVersion, HasAppliedInitialItems = true };
            // With no config, the save gets no characters, items or unlocked stage, only an empty
            // first formation.
            if (config != null)
            {
                for (int i = 0; i < config.StarterCharacters.Count; i++)
                {
                    var starter = config.StarterCharacters[i];
                    // Starters use GetRequiredData, unlike the GetData lookups in the migrations,
                    // which skip characters that are not found.
                    var data = StaticData.Characters.GetRequiredData(starter.CharacterID);
                    var owned = CharacterStatsFactory.CreateOwnedCharacter(data, starter.PotentialRank, starter.SkillIDs);
                    save.OwnedCharacters.Add(owned);
                    // Starters count as both discovered and acquired; AddUnique keeps one entry
                    // per ID even when the same starter is owned twice.
                    AddUnique(save.UnlockedCharacterIDs, data.ID);
                    AddUnique(save.AcquiredCharacterIDs, data.ID);
                }
                AddInitialItems(save, config);
                // Each reel shuffle item is topped up to 10 after the starter items are added, so
                // a larger starter count is kept and a smaller one is raised.
                EnsureReelShuffleItems(save, 10);
                // EnsureStage creates the progress entry for the configured first stage if none
                // exists yet.
                var firstStage = EnsureStage(save, config.FirstUnlockedStageID);
                firstStage.IsUnlocked = true;
            }
            var formation = new BattleFormationSaveData { Name = "編成 1" };
            // The first formation takes the first three owned characters in starter order; with
            // fewer characters, the remaining slots stay empty.
            for (int i = 0; i < Math.Min(3, save.OwnedCharacters.Count); i++) formation.CharacterInstanceIDs.Add(save.OwnedCharacters[i].InstanceID);
            formation.NormalizeSlots(3);
            save.Formations.Add(formation);
            // This formation becomes active, so GetActiveFormation resolves to it on first play.
            save.ActiveFormationID = formation.ID;
            return save;
        }

        /// <summary>
        /// Steps run in ascending order, each guarded by the saved version and each raising it. A
        /// save at version 5 runs every step from 6 up to CurrentSaveVersion once; a save at or
        /// above the latest version runs none. The return value tells Initialize whether to write
        /// the upgraded save.
        /// </summary>
        private bool ApplyMigrations(InitialGameDataConfig initial)
        {
            bool changed = false;

            if (Current.Version < 2)
            {
                // Initial items are restored only when the flag is still unset and the inventory
                // is empty, so an old save that already holds items keeps its inventory.
                if (!Current.HasAppliedInitialItems)
                {
                    if (Current.Inventory.Count == 0)
                    {
                        AddInitialItems(Current, initial);
                        Debug.Log(
                            "Initial inventory was restored by save migration. " +
                            $"ItemTypes: {Current.Inventory.Count}",
                            this);
                    }

                    // The flag is set even when the inventory was not empty, so this restore is
                    // never tried again.
                    Current.HasAppliedInitialItems = true;
                }

                Current.Version = 2;
                changed = true;
            }

            if (Current.Version < 3)
            {
                // Grant-once steps add a single copy only when the player has none, so they never
                // stack onto existing items.
                if (GetItemCount("dogonjo_omamori") <= 0)
                {
                    AddItem(Current, "dogonjo_omamori", 1);
                }

                Current.Version = 3;
                changed = true;
            }

            if (Current.Version < 4)
            {
                if (GetItemCount("miss_kakushi") <= 0)
                {
                    AddItem(Current, "miss_kakushi", 1);
                }

                Current.Version = 4;
                changed = true;
            }

            if (Current.Version < 5)
            {
                // Each listed equipment ID is checked on its own, so only the missing pieces are
                // granted.
                for (int i = 0; i < EquipmentItemIDs.Version5GrantedEquipment.Length; i++)
                {
                    string itemID = EquipmentItemIDs.Version5GrantedEquipment[i];
                    if (GetItemCount(itemID) <= 0)
                    {
                        AddItem(Current, itemID, 1);
                    }
                }

                Current.Version = 5;
                changed = true;
            }

            if (Current.Version < 6)
            {
                if (GetItemCount("sekkachi_clock") <= 0)
                {
                    AddItem(Current, "sekkachi_clock", 1);
                }

                Current.Version = 6;
                changed = true;
            }
            if (Current.Version < 7)
            {
                // Ancestors are looked up from AcquiredCharacterIDs after discovery has been
                // normalized.
                RegisterEvolutionAncestorsForAcquiredCharacters();
                Current.Version = 7;
                changed = true;
            }

            if (Current.Version < 8)
            {
                // Two top-ups in sequence: a version 7 save first gets at least 1 of each shuffle
                // item and then at least 10 at the next step, while counts above 10 stay.
                EnsureReelShuffleItems(Current, 1);
                Current.Version = 8;
                changed = true;
            }
            if (Current.Version < 9)
            {
                EnsureReelShuffleItems(Current, 10);
                Current.Version = 9;
                changed = true;
            }
            if (Current.Version < 10)
            {
                // Resets stats from static data at the saved level and replaces every skill list
                // with the character's initial skills.
                SynchronizeOwnedCharactersFromStaticData();
                Current.Version = 10;
                changed = true;
            }

            if (Current.Version < 11)
            {
                // Every save below version 11 is set to Take, whatever difficulty it held.
                Current.BattleDifficulty = BattleDifficulty.Take;
                Current.Version = 11;
                changed = true;
            }

            if (Current.Version < 12)
            {
                // Saves below version 12 are treated as having already seen the first-play
                // prologue.
                Current.HasSeenFirstPlayPrologue = true;
                Current.Version = 12;
                changed = true;
            }

            // A save at version 12 goes straight to 14, and steps that only raise the number still
            // set changed, so the save is written.
            if (Current.Version < 14)
            {
                Current.Version = 14;
                changed = true;
            }

            if (Current.Version < 15)
            {
                Current.Version = 15;
                changed = true;
            }

            if (Current.Version < 16)
            {
                Current.Version = 16;
                changed = true;
            }

            if (Current.Version < 17)
            {
                // The same refresh runs at two thresholds, so a save below 17 refreshes Tensisan
                // twice in one load; the second pass starts again from level-one stats.
                RefreshOwnedCharacterStats("Tensisan");
                Current.Version = 17;
                changed = true;
            }
            if (Current.Version < 18)
            {
                RefreshOwnedCharacterStats("Tensisan");
                Current.Version = 18;
                changed = true;
            }

            if (Current.Version < 19)
            {
                Current.Version = 19;
                changed = true;
            }

            if (Current.Version < 20)
            {
                RefreshOwnedCharacterStats("Dimiko");
                Current.Version = 20;
                changed = true;
            }

            if (Current.Version < 21)
            {
                // Only characters whose whole skill list still matches the old layout are changed.
                RepairTerunInitialReelOverflow();
                Current.Version = 21;
                changed = true;
            }

            if (Current.Version < 22)
            {
                Current.Version = 22;
                changed = true;
            }

            if (Current.Version < 23)
            {
                // Clamps stats into the ranges for each character's level before the full refresh
                // at the next step.
                RepairOutOfRangeOwnedCharacterStats();
                Current.Version = 23;
                changed = true;
            }

            if (Current.Version < 24)
            {
                // Rebuilds every owned character from level-one stats with growth replayed.
                RefreshAllOwnedCharacterStats();
                Current.Version = 24;
                changed = true;
            }

            if (Current.Version < 25)
            {
                // Checks only evolution and transform results against their minimum growth.
                RepairUnderleveledEvolvedCharacterStats();
                Current.Version = 25;
                changed = true;
            }

            if (Current.Version < 26)
            {
                Current.Version = 26;
                changed = true;
            }

            if (Current.Version < 27)
            {
                RepairTeruteruInitialSkills();
                Current.Version = 27;
                changed = true;
            }

            if (Current.Version < 28) { RepairLowCapacityInitialSkills(); Current.Version = 28; changed = true; }

            if (Current.Version < 29)
            {
                NormalizeOwnedReelCapacitiesByRarity();
                Current.Version = 29;
                changed = true;
            }

            // The three Tori4 steps build on each other. The first fills an empty list, the second
            // rewrites three slots of one old layout, and the third swaps in the full new layout
            // for another old layout; each compares the entire list first.
            if (Current.Version < 30) { RepairTori4InitialSkills(); Current.Version = 30; changed = true; }
            if (Current.Version < 31) { UpgradeTori4InitialSkills(); Current.Version = 31; changed = true; }
            if (Current.Version < 32) { UpgradeTori4InitialSkillsForRaisedCapacity(); Current.Version = 32; changed = true; }
            // Only Dora's reel capacities are recomputed; the other stats stay.
            if (Current.Version < 33) { RefreshOwnedCharacterCapacities("Dora"); Current.Version = 33; changed = true; }
            if (Current.Version < 34) { Current.Version = 34; changed = true; }
            if (Current.Version < 35) { Current.Version = 35; changed = true; }
            if (Current.Version < 36) { RepairMaximumPotentialGrowth(); Current.Version = 36; changed = true; }
            if (Current.Version < 37) { RepairPotentialRatesAfterRandomGrowth(); Current.Version = 37; changed = true; }
            if (Current.Version < 38) { Current.Version = 38; changed = true; }
            if (Current.Version < 39)
            {
                // Steps 39 to 42 rebuild stats in stages: a full refresh, then primary stats from
                // replayed growth, then values evaluated from stored potential rates, and finally
                // rates ensured for every character.
                RefreshAllOwnedCharacterStats();
                Current.Version = 39;
                changed = true;
            }
            if (Current.Version < 40)
            {
                RefreshAllOwnedPrimaryStats();
                Current.Version = 40;
                changed = true;
            }
            if (Current.Version < 41)
            {
                RefreshAllOwnedCharacterStatsKeepingPotentialRates();
                Current.Version = 41;
                changed = true;
            }
            if (Current.Version < CurrentSaveVersion)
            {
                InitializeAllOwnedPotentialRates();
                Current.Version = CurrentSaveVersion;
                changed = true;
            }

            return changed;
        }

        /// <summary>
        /// Finds characters whose stats, minus the growth CharacterLevelUpCalculator reports for
        /// this instance through its level, are at or above a static maximum. Each such stat is
        /// lifted to the maximum of its range at that level; stats below their maximum and reel
        /// capacities stay.
        /// </summary>
        private void RepairMaximumPotentialGrowth()
        {
            if (Current?.OwnedCharacters == null || StaticData?.Characters == null) return;
            // Default level-up settings, the same ones every migration here uses.
            var settings = new CharacterLevelUpSettings();
            int repaired = 0;
            for (int i = 0; i < Current.OwnedCharacters.Count; i++)
            {
                var owned = Current.OwnedCharacters[i];
                var stats = owned?.Stats;
                var data = owned == null ? null : StaticData.Characters.GetData(owned.CharacterID);
                // Characters at level 1 or below are skipped because they carry no growth to
                // subtract.
                if (stats == null || data == null || stats.Level <= 1) continue;
                var growth = CharacterLevelUpCalculator.GetTotalGrowthThroughLevel(owned.InstanceID, stats.Level, settings);
                // Example: HpMax 150 at level 10 with 45 reported growth leaves a base of 105,
                // which counts as at maximum against a static Hp maximum of 100.
                bool hpAtMax = stats.HpMax - growth.HpMax >= data.Hp.Max;
                bool physicalAtMax = stats.PhysicalAttack - growth.PhysicalAttack >= data.PhysicalAttack.Max;
                bool magicAtMax = stats.MagicAttack - growth.MagicAttack >= data.MagicAttack.Max;
                bool speedAtMax = stats.Speed - growth.Speed >= data.Speed.Max;
                if (!hpAtMax && !physicalAtMax && !magicAtMax && !speedAtMax) continue;
                var hpRange = CharacterLevelUpCalculator.GetStatusRangeAtLevel(data.Hp, settings.HpGrowth, stats.Level);
                var physRange = CharacterLevelUpCalculator.GetStatusRangeAtLevel(data.PhysicalAttack, settings.PhysicalAttackGrowth, stats.Level);
                var magRange = CharacterLevelUpCalculator.GetStatusRangeAtLevel(data.MagicAttack, settings.MagicAttackGrowth, stats.Level);
                var spdRange = CharacterLevelUpCalculator.GetStatusRangeAtLevel(data.Speed, settings.SpeedGrowth, stats.Level);
                stats.SetStats(
                    hpAtMax ? hpRange.Max : stats.HpMax,
                    physicalAtMax ? physRange.Max : stats.PhysicalAttack,
                    magicAtMax ? magRange.Max : stats.MagicAttack,
                    speedAtMax ? spdRange.Max : stats.Speed,
                    stats.Reel1SlotCapacity,
                    stats.Reel2SlotCapacity,
                    stats.Reel3SlotCapacity,
                    stats.Reel4SlotCapacity);
                repaired++;
            }
            if (repaired > 0)
                Debug.Log($"Maximum-potential growth was repaired. Characters: {repaired}", this);
        }

        /// <summary>
        /// For every character above level 1, recomputes all four primary stats. Each comes from
        /// the rate its pre-growth base held inside the static range, evaluated over the range for
        /// the current level.
        /// </summary>
        private void RepairPotentialRatesAfterRandomGrowth()
        {
            if (Current?.OwnedCharacters == null || StaticData?.Characters == null) return;
            var settings = new CharacterLevelUpSettings();
            for (int i = 0; i < Current.OwnedCharacters.Count; i++)
            {
                var owned = Current.OwnedCharacters[i];
                var stats = owned?.Stats;
                var data = owned == null ? null : StaticData.Characters.GetData(owned.CharacterID);
                if (stats == null || data == null || stats.Level <= 1) continue;
                var growth = CharacterLevelUpCalculator.GetTotalGrowthThroughLevel(owned.InstanceID, stats.Level, settings);
                int hp = RestorePotentialValue(stats.HpMax, growth.HpMax, data.Hp, settings.HpGrowth, stats.Level);
                int physical = RestorePotentialValue(stats.PhysicalAttack, growth.PhysicalAttack, data.PhysicalAttack, settings.PhysicalAttackGrowth, stats.Level);
                int magic = RestorePotentialValue(stats.MagicAttack, growth.MagicAttack, data.MagicAttack, settings.MagicAttackGrowth, stats.Level);
                int speed = RestorePotentialValue(stats.Speed, growth.Speed, data.Speed, settings.SpeedGrowth, stats.Level);
                stats.SetStats(hp, physical, magic, speed,
                    stats.Reel1SlotCapacity, stats.Reel2SlotCapacity,
                    stats.Reel3SlotCapacity, stats.Reel4SlotCapacity);
            }
        }

        /// <summary>
        /// Turns a stat back into the potential rate it started with and evaluates that rate over
        /// the range for the given level. Example: static range 10 to 20, current 30 and old growth
        /// 15 give a base of 15 and a rate of 0.5 from InverseLerp; the result is the level range
        /// evaluated at 0.5.
        /// </summary>
        private static int RestorePotentialValue(int currentValue, int oldRandomGrowth, CharacterStatRange initialRange, CharacterGrowthRange growthRange, int level)
        {
            var ceiling = CharacterLevelUpCalculator.GetStatusRangeAtLevel(initialRange, growthRange, level);
            // A value at or above the level ceiling is pinned to that ceiling instead of being
            // recomputed.
            if (currentValue >= ceiling.Max) return ceiling.Max;
            // Clamping keeps the base inside the static range, so the rate lands between 0 and 1.
            int oldBase = UnityEngine.Mathf.Clamp(currentValue - oldRandomGrowth, initialRange.Min, initialRange.Max);
            // InverseLerp returns 0 when both bounds are equal; rate 1 is used for that case
            // instead.
            float rate = initialRange.Max == initialRange.Min ? 1f : UnityEngine.Mathf.InverseLerp(initialRange.Min, initialRange.Max, oldBase);
            return ceiling.Evaluate(rate);
        }

        private void RefreshOwnedCharacterCapacities(string characterID)
        {
            if (Current?.OwnedCharacters == null || StaticData?.Characters == null) return;
            // An ID missing from static data makes the whole step do nothing.
            var data = StaticData.Characters.GetData(characterID);
            if (data == null) return;
            for (int i = 0; i < Current.OwnedCharacters.Count; i++)
            {
                var owned = Current.OwnedCharacters[i];
                var stats = owned?.Stats;
                if (stats == null || !string.Equals(owned.CharacterID, characterID, StringComparison.Ordinal)) continue;
                // Only the four reel capacities are taken from newly created stats at the saved
                // rank, level and experience.
                var recalculatedStats = CharacterStatsFactory.CreateSaveStats(data, stats.PotentialRank, stats.Level, stats.Exp);
                stats.SetStats(
                    stats.HpMax, stats.PhysicalAttack, stats.MagicAttack, stats.Speed,
                    recalculatedStats.Reel1SlotCapacity, recalculatedStats.Reel2SlotCapacity,
                    recalculatedStats.Reel3SlotCapacity, recalculatedStats.Reel4SlotCapacity);
            }
        }

        /// <summary>
        /// Fills the fixed twelve-entry list only for Tori4 characters with no skills at all; any
        /// non-empty list is left alone.
        /// </summary>
        private void RepairTori4InitialSkills()
        {
            if (Current?.OwnedCharacters == null) return;
            var expected = new[] { "ミス", "ダイス+1", "見つめる", "切り裂く", "毒のツメ", "痺れるツメ", "ダイス-3", "見つめる", "切り裂く", "毒のツメ", "痺れるツメ", "痺れるツメ" };
            for (int i = 0; i < Current.OwnedCharacters.Count; i++)
            {
                var owned = Current.OwnedCharacters[i];
                if (owned == null || !string.Equals(owned.CharacterID, "Tori4", StringComparison.Ordinal) || owned.SkillCount != 0) continue;
                for (int j = 0; j < expected.Length; j++) owned.AddSkillID(expected[j]);
            }
        }

        /// <summary>
        /// Rewrites slots 4, 5 and 9 only when all twelve entries match the old layout, compared
        /// ordinally.
        /// </summary>
        private void UpgradeTori4InitialSkills()
        {
            if (Current?.OwnedCharacters == null) return;
            var oldSkills = new[] { "ミス", "ダイス-3", "ダイス-3", "見つめる", "切り裂く", "毒のツメ", "ミス", "ダイス+1", "ダイス-3", "見つめる", "毒のツメ", "痺れるツメ" };
            for (int i = 0; i < Current.OwnedCharacters.Count; i++)
            {
                var owned = Current.OwnedCharacters[i];
                if (owned == null || !string.Equals(owned.CharacterID, "Tori4", StringComparison.Ordinal) || owned.SkillCount != oldSkills.Length) continue;
                bool matches = true;
                for (int j = 0; j < oldSkills.Length; j++) if (!string.Equals(owned.GetSkillID(j), oldSkills[j], StringComparison.Ordinal)) { matches = false; break; }
                if (matches) { owned.SetSkillID(4, "毒のツメ"); owned.SetSkillID(5, "痺れるツメ"); owned.SetSkillID(9, "毒のツメ"); }
            }
        }

        private void UpgradeTori4InitialSkillsForRaisedCapacity()
        {
            // 意図的に別編集された所持キャラのスロットには触れない。
            if (Current?.OwnedCharacters == null) return;
            // Every one of the twelve slots is overwritten in order, but only after the whole list
            // has matched oldSkills.
            var oldSkills = new[] { "ミス", "ダイス-3", "ダイス-3", "見つめる", "毒のツメ", "痺れるツメ", "ミス", "ダイス+1", "ダイス-3", "毒のツメ", "毒のツメ", "痺れるツメ" };
            var newSkills = new[] { "ミス", "ダイス+1", "見つめる", "切り裂く", "毒のツメ", "痺れるツメ", "ダイス-3", "見つめる", "切り裂く", "毒のツメ", "痺れるツメ", "痺れるツメ" };
            for (int i = 0; i < Current.OwnedCharacters.Count; i++)
            {
                var owned = Current.OwnedCharacters[i];
                if (owned == null || !string.Equals(owned.CharacterID, "Tori4", StringComparison.Ordinal) || owned.SkillCount != oldSkills.Length) continue;
                bool matches = true;
                for (int j = 0; j < oldSkills.Length; j++)
                    if (!string.Equals(owned.GetSkillID(j), oldSkills[j], StringComparison.Ordinal)) { matches = false; break; }
                if (!matches) continue;
                for (int j = 0; j < newSkills.Length; j++) owned.SetSkillID(j, newSkills[j]);
            }
        }


        /// <summary>
        /// Zeroes the capacities of reels the character's rarity does not allow. Rarity value 0
        /// keeps only reel 1, 1 keeps reels 1 and 2, 2 keeps three reels, and 3 or more keeps all
        /// four; reel 1 and the primary stats stay.
        /// </summary>
        private void NormalizeOwnedReelCapacitiesByRarity()
        {
            if (Current?.OwnedCharacters == null || StaticData?.Characters == null) return;
            for (int i = 0; i < Current.OwnedCharacters.Count; i++)
            {
                var owned = Current.OwnedCharacters[i];
                var stats = owned?.Stats;
                var data = owned == null ? null : StaticData.Characters.GetData(owned.CharacterID);
                if (stats == null || data == null) continue;
                int r2 = (int)data.CharacterRarity >= 1 ? stats.Reel2SlotCapacity : 0;
                int r3 = (int)data.CharacterRarity >= 2 ? stats.Reel3SlotCapacity : 0;
                int r4 = (int)data.CharacterRarity >= 3 ? stats.Reel4SlotCapacity : 0;
                stats.SetStats(stats.HpMax, stats.PhysicalAttack, stats.MagicAttack, stats.Speed, stats.Reel1SlotCapacity, r2, r3, r4);
            }
        }

        /// <summary>
        /// Each character's old layout is one semicolon-separated string: Hapi's has 12 entries and
        /// Ningyou's 18.
        /// </summary>
        private void RepairLowCapacityInitialSkills()
        {
            RepairInitialSecondReelDice("Hapi", "ミス;ダイス-3;ためる;切り裂く;毒のツメ;羽を休める;ミス;ダイス+1;切り裂く;毒のツメ;痺れるツメ;とっしん");
            RepairInitialSecondReelDice("Ningyou", "ミス;ダイス-3;ファイア;ファイア;ためる;メガファイア;ミス;ダイス+1;ファイア;ファイア;プロミネンス;メガファイア;ミス;ためる;ファイア;メガファイア;プロミネンス;テラファイア");
        }

        /// <summary>
        /// For each owned instance of the character whose skill list matches the old layout entry
        /// for entry, slot 7 is replaced with a fixed skill ID.
        /// </summary>
        private void RepairInitialSecondReelDice(string characterID, string oldSkillList)
        {
            if (Current?.OwnedCharacters == null) return;
            // Splitting gives one entry per slot, so the count check below compares against the
            // number of entries in oldSkillList.
            var oldSkills = oldSkillList.Split(';');
            for (int i = 0; i < Current.OwnedCharacters.Count; i++)
            {
                var owned = Current.OwnedCharacters[i];
                if (owned == null || !string.Equals(owned.CharacterID, characterID, StringComparison.Ordinal)) continue;
                // 他の初期スロットも手動で変更されている可能性を避け、意図的に残された旧初期値だけを正す。
                if (owned.SkillCount != oldSkills.Length) continue;
                bool matches = true;
                for (int j = 0; j < oldSkills.Length; j++)
                    if (!string.Equals(owned.GetSkillID(j), oldSkills[j], StringComparison.Ordinal)) { matches = false; break; }
                if (matches) owned.SetSkillID(7, "ダイス-3");
            }
        }

        /// <summary>
        /// Reads the SkillIDs list directly instead of GetSkillID; only an exact six-entry match on
        /// Terun0.5 has slot 4 replaced.
        /// </summary>
        private void RepairTeruteruInitialSkills()
        {
            if (Current?.OwnedCharacters == null) return;
            var expected = new[] { "アクア", "アクア", "アクア", "水鉄砲", "癒しの雨", "アクア" };
            for (int i = 0; i < Current.OwnedCharacters.Count; i++)
            {
                var owned = Current.OwnedCharacters[i];
                if (owned == null || !string.Equals(owned.CharacterID, "Terun0.5", StringComparison.Ordinal)) continue;
                if (owned.SkillIDs.Count != expected.Length) continue;
                bool matches = true;
                for (int j = 0; j < expected.Length; j++) if (!string.Equals(owned.SkillIDs[j], expected[j], StringComparison.Ordinal)) { matches = false; break; }
                if (matches) owned.SetSkillID(4, "ミス");
            }
        }

        private void RepairUnderleveledEvolvedCharacterStats()
        {
            if (Current?.OwnedCharacters == null || StaticData?.Characters == null) return;

            // The set holds every character reached by evolution or by a transforming character
            // fusion. Only those characters are checked.
            var evolvedCharacterIDs = new HashSet<string>(StringComparer.Ordinal);
            var characters = StaticData.Characters.Datas;
            for (int i = 0; i < characters.Count; i++)
            {
                string nextID = characters[i]?.EvolutionCharacterID;
                if (!string.IsNullOrWhiteSpace(nextID)) evolvedCharacterIDs.Add(nextID);
            }
            if (StaticData.Fusions?.Datas != null)
            {
                for (int i = 0; i < StaticData.Fusions.Datas.Count; i++)
                {
                    var fusion = StaticData.Fusions.Datas[i];
                    if (fusion == null || !fusion.ResultIsCharacter) continue;
                    // A fusion counts only when it yields a character and GetTransformBase reports
                    // a valid base.
                    if (fusion.GetTransformBase().IsValid) evolvedCharacterIDs.Add(fusion.ResultID);
                }
            }

            var settings = new CharacterLevelUpSettings();
            for (int i = 0; i < Current.OwnedCharacters.Count; i++)
            {
                var owned = Current.OwnedCharacters[i];
                var stats = owned?.Stats;
                if (stats == null || !evolvedCharacterIDs.Contains(owned.CharacterID)) continue;
                var data = StaticData.Characters.GetData(owned.CharacterID);
                if (data == null) continue;

                // Math.Max stops a level of 0 or below from giving a negative count. Example:
                // level 5 means 4 growth steps, so an HpMin of 100 with a minimum HP growth of 3
                // sets a floor of 112, and HpMax 110 triggers a full refresh.
                int appliedGrowthTimes = Math.Max(0, stats.Level - 1);
                bool hpBelowMinimum = stats.HpMax < data.HpMin + settings.HpGrowth.Min * appliedGrowthTimes;
                bool physicalBelowMinimum = stats.PhysicalAttack < data.PhysicalAttackMin + settings.PhysicalAttackGrowth.Min * appliedGrowthTimes;
                bool magicBelowMinimum = stats.MagicAttack < data.MagicAttackMin + settings.MagicAttackGrowth.Min * appliedGrowthTimes;
                bool speedBelowMinimum = stats.Speed < data.SpeedMin + settings.SpeedGrowth.Min * appliedGrowthTimes;
                if (!hpBelowMinimum && !physicalBelowMinimum && !magicBelowMinimum && !speedBelowMinimum) continue;

                // One stat below its floor is enough to rebuild every stat of that instance.
                RefreshOwnedCharacterStatsInstance(owned, data, settings);
            }
        }

        /// <summary>
        /// Refreshes each distinct character ID once. RefreshOwnedCharacterStats already covers
        /// every instance of an ID, so the set stops those instances from being rebuilt again.
        /// </summary>
        private void RefreshAllOwnedCharacterStats()
        {
            if (Current?.OwnedCharacters == null) return;

            var done = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < Current.OwnedCharacters.Count; i++)
            {
                string characterID = Current.OwnedCharacters[i]?.CharacterID;
                if (string.IsNullOrWhiteSpace(characterID) || !done.Add(characterID)) continue;
                RefreshOwnedCharacterStats(characterID);
            }
        }

        private void RefreshAllOwnedPrimaryStats()
        {
            if (Current?.OwnedCharacters == null || StaticData?.Characters == null) return;
            var settings = new CharacterLevelUpSettings();
            for (int i = 0; i < Current.OwnedCharacters.Count; i++)
            {
                var owned = Current.OwnedCharacters[i];
                var stats = owned?.Stats;
                var data = owned == null ? null : StaticData.Characters.GetData(owned.CharacterID);
                if (stats == null || data == null) continue;
                // Growth is replayed on a temporary copy built from level 1; HP and attacks come
                // from that copy and Speed keeps its saved value. Whether levelOneStats picks up the
                // growth depends on the temporary copy holding the same stats object.
                var levelOneStats = CharacterStatsFactory.CreateSaveStats(data, stats.PotentialRank, 1, 0);
                CharacterLevelUpCalculator.ApplyGrowthThroughLevel(
                    new OwnedCharacterSaveData(owned.CharacterID, levelOneStats, owned.SkillIDs), data, stats.Level, settings);
                // Rarity is synced from static data as well, while reel capacities stay.
                stats.SetCharaRarity(data.CharacterRarity);
                stats.SetStats(levelOneStats.HpMax, levelOneStats.PhysicalAttack, levelOneStats.MagicAttack, stats.Speed,
                    stats.Reel1SlotCapacity, stats.Reel2SlotCapacity, stats.Reel3SlotCapacity, stats.Reel4SlotCapacity);
            }
        }

        /// <summary>
        /// Re-evaluates every character's primary stats from its stored potential rates over the
        /// ranges for its level, after those ranges are passed to EnsurePotentialRates. It also
        /// raises any reel capacity that is below the total cost of the skills on that reel.
        /// </summary>
        private void RefreshAllOwnedCharacterStatsKeepingPotentialRates()
        {
            if (Current?.OwnedCharacters == null || StaticData?.Characters == null) return;
            var settings = new CharacterLevelUpSettings();
            for (int i = 0; i < Current.OwnedCharacters.Count; i++)
            {
                var owned = Current.OwnedCharacters[i];
                var stats = owned?.Stats;
                var data = owned == null ? null : StaticData.Characters.GetData(owned.CharacterID);
                if (stats == null || data == null) continue;
                var hpRange = CharacterLevelUpCalculator.GetStatusRangeAtLevel(data.Hp, settings.HpGrowth, stats.Level);
                var physRange = CharacterLevelUpCalculator.GetStatusRangeAtLevel(data.PhysicalAttack, settings.PhysicalAttackGrowth, stats.Level);
                var magRange = CharacterLevelUpCalculator.GetStatusRangeAtLevel(data.MagicAttack, settings.MagicAttackGrowth, stats.Level);
                var spdRange = CharacterLevelUpCalculator.GetStatusRangeAtLevel(data.Speed, settings.SpeedGrowth, stats.Level);
                stats.EnsurePotentialRates(hpRange, physRange, magRange, spdRange);
                // Reel indexes 0 to 3 map to the four capacity fields.
                int required1 = GetCapacityRequiredByCurrentSkills(owned, 0);
                int required2 = GetCapacityRequiredByCurrentSkills(owned, 1);
                int required3 = GetCapacityRequiredByCurrentSkills(owned, 2);
                int required4 = GetCapacityRequiredByCurrentSkills(owned, 3);
                // Current skills remain an immutable lower bound.
                stats.SetStats(
                    hpRange.Evaluate(stats.HpPotentialRate),
                    physRange.Evaluate(stats.PhysicalPotentialRate),
                    magRange.Evaluate(stats.MagicPotentialRate),
                    spdRange.Evaluate(stats.SpeedPotentialRate),
                    Math.Max(stats.Reel1SlotCapacity, required1),
                    Math.Max(stats.Reel2SlotCapacity, required2),
                    Math.Max(stats.Reel3SlotCapacity, required3),
                    Math.Max(stats.Reel4SlotCapacity, required4));
            }
        }

        /// <summary>
        /// Only passes the ranges for each character's level to EnsurePotentialRates; no stat
        /// values are written here.
        /// </summary>
        private void InitializeAllOwnedPotentialRates()
        {
            if (Current?.OwnedCharacters == null || StaticData?.Characters == null) return;
            var settings = new CharacterLevelUpSettings();
            for (int i = 0; i < Current.OwnedCharacters.Count; i++)
            {
                var owned = Current.OwnedCharacters[i];
                var stats = owned?.Stats;
                var data = owned == null ? null : StaticData.Characters.GetData(owned.CharacterID);
                if (stats == null || data == null) continue;
                stats.EnsurePotentialRates(
                    CharacterLevelUpCalculator.GetStatusRangeAtLevel(data.Hp, settings.HpGrowth, stats.Level),
                    CharacterLevelUpCalculator.GetStatusRangeAtLevel(data.PhysicalAttack, settings.PhysicalAttackGrowth, stats.Level),
                    CharacterLevelUpCalculator.GetStatusRangeAtLevel(data.MagicAttack, settings.MagicAttackGrowth, stats.Level),
                    CharacterLevelUpCalculator.GetStatusRangeAtLevel(data.Speed, settings.SpeedGrowth, stats.Level));
            }
        }

        /// <summary>
        /// Sums the Cost of the skills in one reel's slots, from reelIndex times SlotsPerReel up to
        /// the next reel or to SkillCount, whichever is smaller. IDs missing from the skill table
        /// add nothing, and the sum is clamped into the global capacity bounds, so an empty reel
        /// still reports SlotCapacityMin.
        /// </summary>
        private int GetCapacityRequiredByCurrentSkills(OwnedCharacterSaveData owned, int reelIndex)
        {
            // Without a skill table the requirement is 0, so it never raises any capacity.
            if (owned == null || StaticData?.Skills == null) return 0;
            int start = reelIndex * CharacterSkillSlotService.SlotsPerReel;
            int end = Math.Min(start + CharacterSkillSlotService.SlotsPerReel, owned.SkillCount);
            int total = 0;
            for (int i = start; i < end; i++)
            {
                string skillID = owned.GetSkillID(i);
                SkillData skill = StaticData.Skills.GetData(skillID);
                if (skill != null) total += skill.Cost;
            }
            return Mathf.Clamp(total, CharacterStatsConstants.SlotCapacityMin, CharacterStatsConstants.SlotCapacityMax);
        }

        /// <summary>
        /// Clamps each primary stat into its range at the character's level and each reel capacity
        /// into the static bounds, and resyncs rarity. Example: HpMax 250 against a level range of
        /// 100 to 200 becomes 200. Only characters that change are written and counted.
        /// </summary>
        private bool RepairOutOfRangeOwnedCharacterStats()
        {
            if (Current?.OwnedCharacters == null || StaticData?.Characters == null) return false;

            var settings = new CharacterLevelUpSettings();
            int repaired = 0;
            for (int i = 0; i < Current.OwnedCharacters.Count; i++)
            {
                var owned = Current.OwnedCharacters[i];
                var stats = owned?.Stats;
                var data = owned == null ? null : StaticData.Characters.GetData(owned.CharacterID);
                if (stats == null || data == null) continue;

                CharacterStatRange hp = CharacterLevelUpCalculator.GetStatusRangeAtLevel(data.Hp, settings.HpGrowth, stats.Level);
                CharacterStatRange physical = CharacterLevelUpCalculator.GetStatusRangeAtLevel(data.PhysicalAttack, settings.PhysicalAttackGrowth, stats.Level);
                CharacterStatRange magic = CharacterLevelUpCalculator.GetStatusRangeAtLevel(data.MagicAttack, settings.MagicAttackGrowth, stats.Level);
                CharacterStatRange speed = CharacterLevelUpCalculator.GetStatusRangeAtLevel(data.Speed, settings.SpeedGrowth, stats.Level);

                int hpFixed = Mathf.Clamp(stats.HpMax, hp.Min, hp.Max);
                int physicalFixed = Mathf.Clamp(stats.PhysicalAttack, physical.Min, physical.Max);
                int magicFixed = Mathf.Clamp(stats.MagicAttack, magic.Min, magic.Max);
                int speedFixed = Mathf.Clamp(stats.Speed, speed.Min, speed.Max);
                int capacity1 = Mathf.Clamp(stats.Reel1SlotCapacity, data.Reel1SlotCapacityMin, data.Reel1SlotCapacityMax);
                int capacity2 = Mathf.Clamp(stats.Reel2SlotCapacity, data.Reel2SlotCapacityMin, data.Reel2SlotCapacityMax);
                int capacity3 = Mathf.Clamp(stats.Reel3SlotCapacity, data.Reel3SlotCapacityMin, data.Reel3SlotCapacityMax);
                int capacity4 = Mathf.Clamp(stats.Reel4SlotCapacity, data.Reel4SlotCapacityMin, data.Reel4SlotCapacityMax);
                bool rarityNeedsFix = stats.CharaRarity != data.CharacterRarity;

                if (hpFixed != stats.HpMax || physicalFixed != stats.PhysicalAttack ||
                    magicFixed != stats.MagicAttack || speedFixed != stats.Speed ||
                    capacity1 != stats.Reel1SlotCapacity || capacity2 != stats.Reel2SlotCapacity ||
                    capacity3 != stats.Reel3SlotCapacity || capacity4 != stats.Reel4SlotCapacity ||
                    rarityNeedsFix)
                {
                    stats.SetCharaRarity(data.CharacterRarity);
                    stats.SetStats(hpFixed, physicalFixed, magicFixed, speedFixed, capacity1, capacity2, capacity3, capacity4);
                    repaired++;
                }
            }

            if (repaired > 0)
                Debug.Log($"Repaired character stats from latest data. Count: {repaired}", this);
            return repaired > 0;
        }

        /// <summary>
        /// Replaces the last slot, index 11, for Terun instances whose twelve skills match the old
        /// layout; any other list is left as it is.
        /// </summary>
        private void RepairTerunInitialReelOverflow()
        {
            if (Current?.OwnedCharacters == null) return;

            var oldSkillIDs = new[] { "ミス", "アクア", "ダイス-3", "癒しの雨", "水鉄砲", "水鉄砲", "ミス", "アクア", "カミナリ", "癒しの雨", "水鉄砲", "台風一家" };
            for (int i = 0; i < Current.OwnedCharacters.Count; i++)
            {
                var owned = Current.OwnedCharacters[i];
                if (owned == null || !string.Equals(owned.CharacterID, "Terun", StringComparison.Ordinal)) continue;
                if (owned.SkillCount != oldSkillIDs.Length) continue;

                bool matches = true;
                for (int j = 0; j < oldSkillIDs.Length; j++)
                {
                    if (!string.Equals(owned.GetSkillID(j), oldSkillIDs[j], StringComparison.Ordinal))
                    {
                        matches = false;
                        break;
                    }
                }
                if (!matches) continue;

                owned.SetSkillID(11, "ダイス-3");
            }
        }

        /// <summary>
        /// Looks up static data once and rebuilds every owned instance of the ID; an ID missing
        /// from static data does nothing.
        /// </summary>
        private void RefreshOwnedCharacterStats(string characterID)
        {
            if (Current?.OwnedCharacters == null || StaticData?.Characters == null) return;
            var data = StaticData.Characters.GetData(characterID);
            if (data == null) return;

            var settings = new CharacterLevelUpSettings();
            for (int i = 0; i < Current.OwnedCharacters.Count; i++)
            {
                var owned = Current.OwnedCharacters[i];
                if (owned?.Stats == null || !string.Equals(owned.CharacterID, characterID, StringComparison.Ordinal)) continue;
                RefreshOwnedCharacterStatsInstance(owned, data, settings);
            }
        }

        /// <summary>
        /// Rebuilds one instance as if it had levelled up from 1. Stats are reset to level-one
        /// values for its potential rank, the level is set to 1, growth is replayed up to the saved
        /// level, and the saved experience is written back.
        /// </summary>
        private static void RefreshOwnedCharacterStatsInstance(
            OwnedCharacterSaveData owned,
            CharacterData data,
            CharacterLevelUpSettings settings)
        {
            var stats = owned?.Stats;
            if (stats == null || data == null || settings == null) return;

            // Level and experience are captured first because the reset below overwrites the
            // level.
            int level = stats.Level;
            int exp = stats.Exp;
            var initialStats = CharacterStatsFactory.CreateSaveStats(data, stats.PotentialRank, 1, 0);

            stats.SetCharaRarity(data.CharacterRarity);
            stats.SetStats(
                initialStats.HpMax,
                initialStats.PhysicalAttack,
                initialStats.MagicAttack,
                initialStats.Speed,
                initialStats.Reel1SlotCapacity,
                initialStats.Reel2SlotCapacity,
                initialStats.Reel3SlotCapacity,
                initialStats.Reel4SlotCapacity);
            // The level is reset to 1 so the replay starts from the level-one stats just written.
            stats.SetLevel(1);

            CharacterLevelUpCalculator.ApplyGrowthThroughLevel(owned, data, level, settings);
            // Experience is written back after the replay so it ends at the saved value.
            stats.SetExp(exp);
        }

        /// <summary>
        /// For each owned character found in static data, stats are rebuilt at the saved rank,
        /// level and experience, and rarity is synced. The skill list is replaced with the static
        /// initial skills, which drops any edits; unknown IDs are logged and kept unchanged.
        /// </summary>
        private void SynchronizeOwnedCharactersFromStaticData()
        {
            if (Current?.OwnedCharacters == null || StaticData?.Characters == null) return;
            int synchronized = 0;
            for (int i = 0; i < Current.OwnedCharacters.Count; i++)
            {
                var owned = Current.OwnedCharacters[i];
                if (owned == null || owned.Stats == null) continue;
                var data = StaticData.Characters.GetData(owned.CharacterID);
                if (data == null)
                {
                    Debug.LogWarning($"Save migration skipped unknown character: {owned.CharacterID}", this);
                    continue;
                }

                var baseStats = owned.Stats;
                var refreshed = CharacterStatsFactory.CreateSaveStats(
                    data,
                    baseStats.PotentialRank,
                    baseStats.Level,
                    baseStats.Exp);
                baseStats.SetCharaRarity(data.CharacterRarity);
                baseStats.SetStats(
                    refreshed.HpMax,
                    refreshed.PhysicalAttack,
                    refreshed.MagicAttack,
                    refreshed.Speed,
                    refreshed.Reel1SlotCapacity,
                    refreshed.Reel2SlotCapacity,
                    refreshed.Reel3SlotCapacity,
                    refreshed.Reel4SlotCapacity);
                owned.ClearSkillIDs();
                for (int j = 0; j < data.InitialSkillIDs.Count; j++) owned.AddSkillID(data.InitialSkillIDs[j]);
                synchronized++;
            }
            // The count is logged even when it is zero.
            Debug.Log($"Owned characters synchronized with current data. Count: {synchronized}", this);
        }

        /// <summary>
        /// Raises each reel shuffle item to at least minimumCount: an absent item is added, a
        /// higher count is kept, and nothing is lowered. Only the first matching inventory entry is
        /// checked.
        /// </summary>
        private static void EnsureReelShuffleItems(GameSaveData save, int minimumCount)
        {
            if (save == null || minimumCount <= 0) return;
            save.Inventory ??= new List<InventoryItemSaveData>();
            for (int i = 0; i < ReelSkillShuffleItemIDs.All.Length; i++)
            {
                string id = ReelSkillShuffleItemIDs.All[i];
                InventoryItemSaveData existing = null;
                for (int j = 0; j < save.Inventory.Count; j++)
                {
                    var entry = save.Inventory[j];
                    if (entry != null && string.Equals(entry.ItemID, id, StringComparison.Ordinal))
                    {
                        existing = entry;
                        break;
                    }
                }
                if (existing == null) AddItem(save, id, minimumCount);
                else if (existing.Count < minimumCount) existing.Count = minimumCount;
            }
        }

        /// <summary>
        /// Adds each starter item onto any existing count through AddItem, so running it on a
        /// non-empty inventory stacks; AddItem skips blank IDs and non-positive counts.
        /// </summary>
        private static void AddInitialItems(GameSaveData save, InitialGameDataConfig initial)
        {
            if (save == null || initial == null) return;
            for (int i = 0; i < initial.StarterItems.Count; i++)
            {
                var item = initial.StarterItems[i];
                if (item == null) continue;
                AddItem(save, item.ItemID, item.Count);
            }
        }

        /// <summary>
        /// Within one online formation, only the first slot of each CharacterID survives; slots
        /// with unknown or blank instance IDs are left as they are.
        /// </summary>
        private void RemoveDuplicateCharactersFromOnlineFormation(BattleFormationSaveData formation)
        {
            if (formation?.CharacterInstanceIDs == null) return;

            var usedCharacterIDs = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < formation.CharacterInstanceIDs.Count; i++)
            {
                string instanceID = formation.CharacterInstanceIDs[i];
                if (string.IsNullOrWhiteSpace(instanceID)) continue;

                var owned = FindOwned(instanceID);
                if (owned == null || string.IsNullOrWhiteSpace(owned.CharacterID)) continue;

                if (!usedCharacterIDs.Add(owned.CharacterID))
                {
                    // オンラインでは所持キャラの個体IDではなくキャラ種族を重複判定する。
                    formation.CharacterInstanceIDs[i] = "";
                }
            }
        }

        /// <summary>
        /// Brings Current into the shape the rest of the class assumes. That means a defined
        /// difficulty, non-null lists, one to three online formations with IDs and position-based
        /// names, and a valid active online formation. It also trims and dedupes ID lists, keeps
        /// discovery in step with ownership, drops blank inventory entries, checks equipment
        /// against inventory, and ensures at least one regular formation with an active ID.
        /// </summary>
        private void Normalize()
        {
            if (Current == null) Current = new GameSaveData();
            if (!Enum.IsDefined(typeof(BattleDifficulty), Current.BattleDifficulty))
                Current.BattleDifficulty = BattleDifficulty.Take;
            Current.OwnedCharacters ??= new List<OwnedCharacterSaveData>();
            Current.Formations ??= new List<BattleFormationSaveData>();
            if (Current.OnlineFormation == null)
                Current.OnlineFormation = new BattleFormationSaveData { ID = "online", Name = "オンライン編成" };

            // The single OnlineFormation always carries the fixed ID online and its fixed name,
            // even when it was loaded with other values.
            Current.OnlineFormation.ID = "online";
            Current.OnlineFormation.Name = "オンライン編成";
            Current.OnlineFormation.NormalizeSlots(3);
            Current.OnlineFormations ??= new List<BattleFormationSaveData>();
            Current.OnlineFormations.RemoveAll(formation => formation == null);
            // An empty list is seeded with that same OnlineFormation object, so both fields then
            // refer to one formation.
            if (Current.OnlineFormations.Count == 0)
                Current.OnlineFormations.Add(Current.OnlineFormation);

            // Formations after the first three are dropped by removing index 3 until three remain.
            while (Current.OnlineFormations.Count > 3)
                Current.OnlineFormations.RemoveAt(3);

            for (int i = 0; i < Current.OnlineFormations.Count; i++)
            {
                var formation = Current.OnlineFormations[i];
                // A blank ID gets a new GUID in N format: 32 hex digits with no hyphens.
                if (string.IsNullOrWhiteSpace(formation.ID))
                    formation.ID = Guid.NewGuid().ToString("N");
                // Names are renumbered by position on every normalize, so removing a formation
                // shifts the numbers of the ones after it.
                formation.Name = $"オンライン編成 {i + 1}";
                formation.NormalizeSlots(3);
                RemoveDuplicateCharactersFromOnlineFormation(formation);
            }
            // An active ID that is blank or matches none of the online formations falls back to
            // the first one.
            if (string.IsNullOrWhiteSpace(Current.ActiveOnlineFormationID) ||
                Current.OnlineFormations.Find(formation => formation.ID == Current.ActiveOnlineFormationID) == null)
            {
                Current.ActiveOnlineFormationID = Current.OnlineFormations[0].ID;
            }
            Current.Inventory ??= new List<InventoryItemSaveData>();
            Current.JapanMapProgress ??= new List<MapStageProgressSaveData>();
            Current.UnlockedCharacterIDs ??= new List<string>();
            Current.AcquiredCharacterIDs ??= new List<string>();
            Current.DefeatedCharacterIDs ??= new List<string>();
            Current.UnlockedFusionRecipeKeys ??= new List<string>();
            NormalizeIDList(Current.UnlockedFusionRecipeKeys);
            NormalizeIDList(Current.DefeatedCharacterIDs);
            Current.RedeemedAikotobaCodes ??= new List<string>();
            // Redeemed codes are deduped ignoring case, matching the case-insensitive lookup in
            // HasRedeemedAikotoba.
            NormalizeIDList(Current.RedeemedAikotobaCodes, StringComparer.OrdinalIgnoreCase);
            // Runs after the character lists exist, and also marks every owned character as
            // acquired and discovered.
            NormalizeCharacterDiscovery();
            // Blank inventory entries are removed before equipment is checked, so GetItemCount
            // sees only real items.
            Current.Inventory.RemoveAll(item => item == null || string.IsNullOrWhiteSpace(item.ItemID));
            NormalizeEquipmentAssignments();
            Current.Formations.RemoveAll(formation => formation == null);
            if (Current.Formations.Count == 0) Current.Formations.Add(new BattleFormationSaveData { Name = "編成 1" });
            for (int i = 0; i < Current.Formations.Count; i++) Current.Formations[i].NormalizeSlots(3);
            // Only a blank active ID is replaced; an ID that matches no formation is kept, and
            // GetActiveFormation falls back to the first formation for it.
            if (string.IsNullOrWhiteSpace(Current.ActiveFormationID)) Current.ActiveFormationID = Current.Formations[0].ID;
        }

        public OwnedCharacterSaveData FindOwned(string instanceID)
        {
            // Linear search by exact InstanceID; the first match wins, and null is returned when
            // none matches.
            for (int i = 0; i < Current.OwnedCharacters.Count; i++) if (Current.OwnedCharacters[i] != null && Current.OwnedCharacters[i].InstanceID == instanceID) return Current.OwnedCharacters[i];
            return null;
        }

        public BattleFormationSaveData GetActiveFormation()
        {
            // GetFormation searches online formations too, so an active ID equal to an online
            // formation's ID resolves to that formation.
            return GetFormation(Current.ActiveFormationID) ?? Current.Formations[0];
        }

        public BattleFormationSaveData GetFormation(string id)
        {
            // Online formations are searched first, so a regular formation sharing an ID with an
            // online one is never returned.
            for (int i = 0; i < Current.OnlineFormations.Count; i++) if (Current.OnlineFormations[i].ID == id) return Current.OnlineFormations[i];
            for (int i = 0; i < Current.Formations.Count; i++) if (Current.Formations[i].ID == id) return Current.Formations[i];
            return null;
        }

        public BattleFormationSaveData GetActiveOnlineFormation()
        {
            // Falls back to the first online formation; Normalize keeps at least one in the list.
            return GetFormation(Current.ActiveOnlineFormationID) ?? Current.OnlineFormations[0];
        }

        public BattleFormationSaveData AddOnlineFormation()
        {
            // Online formations are capped at three, so a fourth request gets null; the new
            // formation is not made active.
            if (Current.OnlineFormations.Count >= 3) return null;
            var formation = new BattleFormationSaveData
            {
                Name = $"オンライン編成 {Current.OnlineFormations.Count + 1}"
            };
            formation.NormalizeSlots(3);
            Current.OnlineFormations.Add(formation);
            return formation;
        }

        public BattleFormationSaveData AddFormation()
        {
            // Regular formations have no cap; the name counts up from the current number of
            // formations.
            var formation = new BattleFormationSaveData { Name = $"編成 {Current.Formations.Count + 1}" };
            formation.NormalizeSlots(3);
            Current.Formations.Add(formation);
            return formation;
        }

        /// <summary>
        /// Walks owned characters in list order and lets each keep an item only while the equipped
        /// count stays below the inventory count. Example: with two copies owned and three
        /// characters wearing the item, the third character's equipment is cleared. Unknown IDs and
        /// non-equipment items are cleared too.
        /// </summary>
        private void NormalizeEquipmentAssignments()
        {
            var usedByItem = new Dictionary<string, int>(StringComparer.Ordinal);
            for (int i = 0; i < Current.OwnedCharacters.Count; i++)
            {
                var owned = Current.OwnedCharacters[i];
                if (owned == null || !owned.HasEquipment) continue;
                string itemID = owned.EquippedItemID;
                var item = StaticData?.Items?.GetData(itemID);
                int total = GetItemCount(itemID);
                usedByItem.TryGetValue(itemID, out int used);
                if (item == null || !item.IsEquipment || used >= total)
                {
                    // マスターや所持数の変更で、既存の超過、非装備、重複装備を自動で返却する。
                    owned.ClearEquipment();
                    continue;
                }
                usedByItem[itemID] = used + 1;
            }
        }

        public int GetEquippedItemCount(string id)
        {
            // Counts owned characters whose EquippedItemID matches id ordinally; a blank id counts
            // as 0.
            if (string.IsNullOrWhiteSpace(id)) return 0;
            int count = 0;
            for (int i = 0; i < Current.OwnedCharacters.Count; i++)
            {
                var owned = Current.OwnedCharacters[i];
                if (owned != null && string.Equals(owned.EquippedItemID, id, StringComparison.Ordinal)) count++;
            }
            return count;
        }

        public int GetAvailableItemCount(string id)
        {
            // Floored at 0, so an inventory smaller than what is equipped reports none available.
            return Math.Max(0, GetItemCount(id) - GetEquippedItemCount(id));
        }

        /// <summary>
        /// Trims the ID and rejects unknown or non-equipment items. It returns true without saving
        /// when the character already wears that item, and equips only when an unequipped copy
        /// remains; a previous item is replaced without a separate unequip.
        /// </summary>
        public bool EquipItem(string characterInstanceID, string itemID)
        {
            var owned = FindOwned(characterInstanceID);
            if (owned == null || string.IsNullOrWhiteSpace(itemID)) return false;
            itemID = itemID.Trim();
            var item = StaticData?.Items?.GetData(itemID);
            if (item == null || !item.IsEquipment) return false;
            if (string.Equals(owned.EquippedItemID, itemID, StringComparison.Ordinal)) return true;

            // Checked after the same-item case, because a worn copy counts as unavailable.
            if (GetAvailableItemCount(itemID) <= 0) return false;
            owned.SetEquippedItemID(itemID);
            // Writes at once; a failed save is only logged and the method still returns true.
            Save("EquipItem");
            return true;
        }

        public bool UnequipItem(string characterInstanceID)
        {
            var owned = FindOwned(characterInstanceID);
            if (owned == null || !owned.HasEquipment) return false;
            owned.ClearEquipment();
            Save("UnequipItem");
            return true;
        }

        public int GetItemCount(string id)
        {
            // Returns the count of the first matching entry; AddItem merges into that same entry.
            for (int i = 0; i < Current.Inventory.Count; i++) if (Current.Inventory[i] != null && Current.Inventory[i].ItemID == id) return Current.Inventory[i].Count;
            return 0;
        }

        /// <summary>
        /// Adds to Current without saving.
        /// </summary>
        public void AddItem(string id, int count) => AddItem(Current, id, count);

        /// <summary>
        /// Takes count from the first matching entry whose unequipped copies cover it, without
        /// saving. Example: Count 3 with 2 equipped leaves 1 free, so consuming 2 returns false.
        /// </summary>
        public bool ConsumeItem(string id, int count)
        {
            for (int i = 0; i < Current.Inventory.Count; i++)
            {
                var item = Current.Inventory[i];
                if (item == null || item.ItemID != id) continue;
                if (item.Count - GetEquippedItemCount(id) < count) continue;
                item.Count -= count;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Merges into the first entry with the same ID or appends a new one; blank IDs and counts
        /// of zero or less are ignored.
        /// </summary>
        private static void AddItem(GameSaveData save, string id, int count)
        {
            if (save == null || string.IsNullOrWhiteSpace(id) || count <= 0) return;
            save.Inventory ??= new List<InventoryItemSaveData>();
            for (int i = 0; i < save.Inventory.Count; i++)
            {
                var item = save.Inventory[i];
                if (item != null && item.ItemID == id) { item.Count += count; return; }
            }
            save.Inventory.Add(new InventoryItemSaveData { ItemID = id, Count = count });
        }

        /// <summary>
        /// Reading progress for an unknown stage creates and stores an empty entry for it.
        /// </summary>
        public MapStageProgressSaveData GetStageProgress(string stageID) => EnsureStage(Current, stageID);

        /// <summary>
        /// Unlocks and clears the stage and unlocks each neighbor, creating entries as needed;
        /// nothing is saved here.
        /// </summary>
        public void MarkStageCleared(string stageID, IEnumerable<string> neighborIDs)
        {
            var progress = EnsureStage(Current, stageID);
            progress.IsUnlocked = true;
            progress.IsCleared = true;
            if (neighborIDs == null) return;
            foreach (var neighbor in neighborIDs) EnsureStage(Current, neighbor).IsUnlocked = true;
        }

        public void DiscoverCharacter(string characterID)
        {
            AddUnique(Current.UnlockedCharacterIDs, characterID);
        }

        public void RegisterCharacterAcquired(string characterID)
        {
            // Both lists ignore blank IDs and duplicates through AddUnique; nothing is saved here.
            AddUnique(Current.AcquiredCharacterIDs, characterID);

            // 所持した時点で、図鑑の「進行度　確認済み」に表す発見済み状態へ進める。
            AddUnique(Current.UnlockedCharacterIDs, characterID);
        }

        /// <summary>
        /// Exact ordinal match on the list; the argument is not trimmed here, though Normalize
        /// trims the stored IDs.
        /// </summary>
        public bool IsCharacterDiscovered(string characterID) => Current.UnlockedCharacterIDs.Contains(characterID);

        public bool IsCharacterAcquired(string characterID) => Current.AcquiredCharacterIDs.Contains(characterID);

        public void RegisterCharacterDefeated(string characterID)
        {
            AddUnique(Current.DefeatedCharacterIDs, characterID);

            // 未発見ボスを戦うことは無いが、旧セーブや例外フローでも図鑑の状態を一貫させる。
            AddUnique(Current.UnlockedCharacterIDs, characterID);
        }

        public bool IsCharacterDefeated(string characterID) => Current.DefeatedCharacterIDs.Contains(characterID);

        /// <summary>
        /// Unlocked and discovered are the same state; both go through the discovery list.
        /// </summary>
        public void UnlockCharacter(string characterID)
        {
            DiscoverCharacter(characterID);
        }

        public bool IsCharacterUnlocked(string characterID) => IsCharacterDiscovered(characterID);

        /// <summary>素材を消費せず、レシピの解禁だけを永続化する。</summary>
        public bool UnlockFusionRecipe(string recipeKey)
        {
            // Blank keys are refused and the key is trimmed; false also means it was already
            // unlocked. Nothing is saved here.
            if (string.IsNullOrWhiteSpace(recipeKey)) return false;
            recipeKey = recipeKey.Trim();
            if (Current.UnlockedFusionRecipeKeys.Contains(recipeKey)) return false;
            Current.UnlockedFusionRecipeKeys.Add(recipeKey);
            return true;
        }

        public bool IsFusionRecipeUnlocked(string recipeKey) =>
            !string.IsNullOrWhiteSpace(recipeKey) && Current.UnlockedFusionRecipeKeys.Contains(recipeKey.Trim());

        /// <summary>旧キャラクター解禁などの値を正規化し、所持状態をすべて発見済みへ反映します。</summary>
        private void NormalizeCharacterDiscovery()
        {
            // Both lists are trimmed and deduped before owned characters are added to them.
            NormalizeIDList(Current.UnlockedCharacterIDs);
            NormalizeIDList(Current.AcquiredCharacterIDs);

            // 既存セーブ互換。所持しているのに旧解禁リストへ保存されていない状態を補正する。
            for (int i = 0; i < Current.OwnedCharacters.Count; i++)
            {
                var owned = Current.OwnedCharacters[i];
                if (owned != null) RegisterCharacterAcquired(owned.CharacterID);
            }
        }

        /// <summary>
        /// 所持中の進化後キャラから、StaticData.Characters.Datas のEvolutionCharacterIDを
        /// 辿って所持済みの進化前キャラを登録する。
        /// </summary>
        private void RegisterEvolutionAncestorsForAcquiredCharacters()
        {
            // Normalizing first puts every owned character into AcquiredCharacterIDs before
            // ancestors are looked up.
            NormalizeCharacterDiscovery();
            if (StaticData?.Characters?.Datas == null) return;

            // pendingIDs grows while it is walked, so whole chains are followed: if B evolves into
            // C and A into B, owning C adds B, and then B adds A. The acquired check stops an ID
            // from being queued twice, which also ends any cycle.
            var pendingIDs = new List<string>(Current.AcquiredCharacterIDs);
            for (int i = 0; i < pendingIDs.Count; i++)
            {
                string currentID = pendingIDs[i];
                for (int j = 0; j < StaticData.Characters.Datas.Count; j++)
                {
                    var ancestor = StaticData.Characters.Datas[j];
                    if (ancestor == null) continue;
                    if (!string.Equals(ancestor.EvolutionCharacterID, currentID, StringComparison.Ordinal)) continue;
                    if (Current.AcquiredCharacterIDs.Contains(ancestor.ID)) continue;

                    RegisterCharacterAcquired(ancestor.ID);
                    pendingIDs.Add(ancestor.ID);
                }
            }
        }

        public bool HasRedeemedAikotoba(string code)
        {
            // The input is trimmed and matched ignoring case.
            if (string.IsNullOrWhiteSpace(code) || Current?.RedeemedAikotobaCodes == null) return false;
            string normalized = code.Trim();
            return Current.RedeemedAikotobaCodes.Exists(value =>
                string.Equals(value, normalized, StringComparison.OrdinalIgnoreCase));
        }

        public void MarkAikotobaRedeemed(string code)
        {
            // The trimmed form is stored, and a code already redeemed in any casing is not added
            // again; nothing is saved here.
            if (string.IsNullOrWhiteSpace(code) || HasRedeemedAikotoba(code)) return;
            Current.RedeemedAikotobaCodes.Add(code.Trim());
        }

        /// <summary>
        /// Trims every entry and drops blanks and duplicates under the given comparer, ordinal by
        /// default. Walking from the end keeps RemoveAt from shifting unvisited items and keeps the
        /// last occurrence. Example: ["a", " a ", "b"] becomes ["a", "b"], keeping the trimmed
        /// second entry.
        /// </summary>
        private static void NormalizeIDList(List<string> values, IEqualityComparer<string> comparer = null)
        {
            if (values == null)
            {
                return;
            }

            var seen = new HashSet<string>(comparer ?? StringComparer.Ordinal);
            for (int i = values.Count - 1; i >= 0; i--)
            {
                string value = values[i]?.Trim();
                if (string.IsNullOrWhiteSpace(value) || !seen.Add(value))
                {
                    values.RemoveAt(i);
                    continue;
                }

                values[i] = value;
            }
        }private static MapStageProgressSaveData EnsureStage(GameSaveData save, string id)
        {
            // Finds the progress entry by StageID or appends a new one, so the returned object is
            // always the one stored in the list.
            save.JapanMapProgress ??= new List<MapStageProgressSaveData>();
            for (int i = 0; i < save.JapanMapProgress.Count; i++) if (save.JapanMapProgress[i] != null && save.JapanMapProgress[i].StageID == id) return save.JapanMapProgress[i];
            var created = new MapStageProgressSaveData { StageID = id };
            save.JapanMapProgress.Add(created);
            return created;
        }

        private static void AddUnique(List<string> values, string value)
        {
            // Ordinal, case-sensitive check; blank values are ignored.
            if (!string.IsNullOrWhiteSpace(value) && !values.Contains(value)) values.Add(value);
        }
    }
}
