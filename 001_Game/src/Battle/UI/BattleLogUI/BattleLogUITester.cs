/*
 * Inspector buttons drive BattleLogUI.Instance during testing. SendLog posts the editable text and
 * type, SendRandomLog copies a random preset into those fields and then sends it, and ClearAllLogs
 * clears every row. Each action finds the UI through TryGetBattleLogUI, which logs an error and
 * stops when Instance is null.
 */
using System;
using SimpleGameFramework;
using UnityEngine;

namespace Game.Battle.UI.BattleLogUI
{
    /// <summary>
    /// バトルログUIの動作確認用テスター。
    /// Inspectorのボタンは、ゲーム操作ではなくテストのためのもの。
    /// </summary>
    public sealed class BattleLogUITester : MonoBehaviour
    {
        /// <summary>
        /// A serializable text and type pair; the constructor only seeds the default candidate
        /// array below.
        /// </summary>
        [Serializable]
        public sealed class RandomLogSetting
        {
            [SerializeField]
            [TextArea]
            private string _text;

            [SerializeField]
            private BattleLogType _type;

            public string Text => _text;
            public BattleLogType Type => _type;

            public RandomLogSetting(string text, BattleLogType type)
            {
                _text = text;
                _type = type;
            }
        }

        [Header("自由入力テスト")]
        [SerializeField]
        [TextArea]
        private string _text = "スライムに100ダメージ！";

        [SerializeField]
        private BattleLogType _type = BattleLogType.Damage;

        /// <summary>
        /// These are defaults only, and entries edited in the Inspector replace them.
        /// </summary>
        [Header("ランダム送信用の候補")]
        [SerializeField]
        private RandomLogSetting[] _randomLogSettings = new RandomLogSetting[]
        {
            new RandomLogSetting("勇者の攻撃！", BattleLogType.Normal),
            new RandomLogSetting("スライムに100ダメージ！", BattleLogType.Damage),
            new RandomLogSetting("HPが50回復した！", BattleLogType.Heal),
            new RandomLogSetting("クリティカルダメージ！", BattleLogType.Critical),
            new RandomLogSetting("スライムを倒した！", BattleLogType.Die),
            new RandomLogSetting("敵が出現した。", BattleLogType.System),
        };

        [Header("Inspector ボタン")]
        [Button("SendLog", "自由入力ログを送信")]
        public bool SendLogButton;

        [Button("SendRandomLog", "ランダムログを送信")]
        public bool SendRandomLogButton;

        [Button("ClearAllLogs", "ログを全削除")]
        public bool ClearAllLogsButton;

        private void SendLog()
        {
            if (!TryGetBattleLogUI(out var battleLogUI))
            {
                return;
            }

            battleLogUI.AddLog(_text, _type);
        }

        private void SendRandomLog()
        {
            if (_randomLogSettings == null || _randomLogSettings.Length == 0)
            {
                Debug.LogWarning("BattleLogUITester: ランダム送信用の候補が設定されていません。", this);
                return;
            }

            // The int overload of Range excludes its maximum, so the index runs from 0 to Length -
            // 1.
            int index = UnityEngine.Random.Range(0, _randomLogSettings.Length);
            var setting = _randomLogSettings[index];

            // An Inspector array can hold null entries, and these are warned about and skipped.
            if (setting == null)
            {
                Debug.LogWarning("BattleLogUITester: 選択されたランダム候補が null です。", this);
                return;
            }

            // The chosen entry overwrites the free-input fields, so it stays visible there and is
            // what SendLog posts.
            _text = setting.Text;
            _type = setting.Type;

            SendLog();
        }

        private void ClearAllLogs()
        {
            if (!TryGetBattleLogUI(out var battleLogUI))
            {
                return;
            }

            battleLogUI.ClearAllLogs();
        }

        /// <summary>
        /// Shared by both actions so that a missing UI produces one error message and no exception.
        /// </summary>
        private bool TryGetBattleLogUI(out BattleLogUI battleLogUI)
        {
            battleLogUI = BattleLogUI.Instance;

            if (battleLogUI != null)
            {
                return true;
            }

            Debug.LogError("BattleLogUITester: BattleLogUI.Instance が見つかりません。", this);
            return false;
        }
    }
}
