/*
 * Wraps an owned character's save record and its fixed character data for one battle, after
 * checking that both refer to the same character ID, and builds battle stats once from the save
 * record. Level and instance ID always read through the save record. Name, element and skills
 * follow the current Data, which TransformInto can switch to another character's without touching
 * SaveData or replacing the Stats object.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Game.Character
{
    /// <summary>
    /// 戦闘中に使用するキャラクターデータです。
    /// 保存用データを参照しつつ、戦闘中のみ状態変化を受け取ります。
    /// </summary>
    public sealed class CharacterBattleData
    {
        public OwnedCharacterSaveData SaveData { get; }

        /// <summary>
        /// 通常時は所持キャラのワザを参照します。
        /// 変化戦闘中だけ、変化先キャラのワザへ入れ替わります。
        /// </summary>
        public CharacterData Data { get; private set; }

        public CharacterBattleStats Stats { get; }

        /// <summary>
        /// Null until TransformInto runs; while it is null, SkillIDs falls back to the save
        /// record's list.
        /// </summary>
        private IReadOnlyList<string> _battleSkillIDs;

        public string InstanceID => SaveData.InstanceID;
        public string CharacterID => Data.ID;
        public string Name => Data.Name;
        public int Level => SaveData.Stats.Level;

        public ElementType Element => Data.Element;

        public int DiceCount => Stats.DiceCount;

        public IReadOnlyList<string> SkillIDs =>
            _battleSkillIDs ?? SaveData.SkillIDs;

        /// <summary>
        /// 戦闘開始時に、保存用キャラデータから作成します。
        /// </summary>
        public CharacterBattleData(
            OwnedCharacterSaveData saveData,
            CharacterData data)
        {
            SaveData = saveData ??
                throw new ArgumentNullException(nameof(saveData));

            Data = data ??
                throw new ArgumentNullException(nameof(data));

            // The comparison is ordinal, so IDs that differ only in case or surrounding spaces are
            // rejected.
            if (!string.Equals(
                saveData.CharacterID,
                data.ID,
                StringComparison.Ordinal))
            {
                throw new ArgumentException(
                    "Character ID mismatch. " +
                    "SaveData: " + saveData.CharacterID +
                    ", Data: " + data.ID,
                    nameof(data));
            }

            // Created once here; TransformInto only copies form values into this same instance, so
            // Stats stays tied to this character.
            Stats = saveData.CreateBattleStats();
            
            Debug.Log(
                $"[CharacterBattleData] {Name} SkillIDs count: {saveData.SkillIDs.Count}");
        }

        /// <summary>
        /// 変化戦闘中、キャラ見た目・ワザ・属性だけを
        /// 変化先キャラへ入れ替えます。
        ///
        /// Stats と SaveData は作り替えません。
        /// ここを作り替えてしまうと、
        /// 実戦結果の CharacterSaveData へ
        /// ワザやステータスが戻せなくなります。
        /// </summary>
        public void TransformInto(
            CharacterBattleData target)
        {
            if (target == null)
            {
                throw new ArgumentNullException(
                    nameof(target));
            }

            Data = target.Data;
            // Takes target.SkillIDs, which is the target's own override if the target was itself
            // transformed, and otherwise its save record's list.
            _battleSkillIDs = target.SkillIDs;

            // 原本側のステータスを残したまま、
            // 現在のサイコロ数だけ変化先へ切り替える。
            Stats.CopyFormFrom(target.Stats);
        }
    }
}
