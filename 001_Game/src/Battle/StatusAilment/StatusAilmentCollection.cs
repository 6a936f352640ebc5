/*
 * Keeps one monster's active status ailments, at most one state per ailment type, and raises
 * Changed after each mutation so the HUD can refresh. Apply creates a fresh state object,
 * replacing any entry of the same type and displacing the opposite poison. At turn end the caller
 * passes a snapshot taken at turn start to ConsumeTurn, then calls RemoveExpired to drop and
 * collect states that reached zero. Listing methods return new lists sorted by enum value, so
 * callers may modify them without touching the collection.
 */
using System;
using System.Collections.Generic;

namespace Game.Battle.StatusAilment
{
    /// <summary>
    /// バトル参加モンスター1体内に保持する状態異常の集合。
    ///
    /// StatusAilmentType.None は状態異常なしを表すため、
    /// Dictionary には格納しない。Apply では例外で拒否し、Has では false を返し、
    /// GetStates/GetTypes の結果にも含めない。
    ///
    /// 毒属性はこの集合内で排他する。
    /// </summary>
    public sealed class StatusAilmentCollection
    {
        /// <summary>
        /// Keyed by type, so one monster holds at most one state per ailment; None is never stored
        /// here.
        /// </summary>
        private readonly Dictionary<StatusAilmentType, StatusAilmentState> _states =
            new Dictionary<StatusAilmentType, StatusAilmentState>();

        /// <summary>
        /// 状態異常の集合が変更された時に呼ばれます。状態異常HUD更新の通知元として使います。
        /// </summary>
        public event Action Changed;

        public int Count => _states.Count;

        public bool Has(StatusAilmentType type)
        {
            if (type == StatusAilmentType.None) return false;
            return _states.ContainsKey(type);
        }

        public bool TryGet(StatusAilmentType type, out StatusAilmentState state)
        {
            return _states.TryGetValue(type, out state);
        }

        /// <summary>
        /// 状態異常を付与する。同種が既にあれば残りターンを上書きし（短くなることもある）、
        /// 毒なら排他対象の反対毒を除去する。
        /// </summary>
        public StatusAilmentState Apply(StatusAilmentType type, int durationTurns, string sourceInstanceID = "")
        {
            if (type == StatusAilmentType.None)
            {
                throw new ArgumentException(
                    $"{nameof(StatusAilmentType.None)} cannot be applied as a status ailment.",
                    nameof(type));
            }

            // Zero or negative durations are rejected, so a fresh state never starts out already
            // expired.
            if (durationTurns <= 0)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(durationTurns),
                    durationTurns,
                    "Status ailment duration must be greater than zero.");
            }

            // For example, Apply(Poison, 3) followed by Apply(SuperPoison, 2) leaves only
            // SuperPoison with 2 turns. This removal raises no event of its own; the single
            // Changed below covers it.
            RemoveExclusivePoison(type);

            // A new object is always stored, even for a reapplied type, which is what lets
            // ConsumeTurn tell reapplied states apart by reference.
            var state = new StatusAilmentState(type, durationTurns, sourceInstanceID);
            _states[type] = state;
            Changed?.Invoke();
            return state;
        }

        public bool Remove(StatusAilmentType type, out StatusAilmentState removedState)
        {
            // Only a real removal raises Changed; a missing type, including None, returns false
            // silently.
            if (!_states.TryGetValue(type, out removedState)) return false;
            _states.Remove(type);
            Changed?.Invoke();
            return true;
        }

        public bool Remove(StatusAilmentType type)
        {
            return Remove(type, out _);
        }

        /// <summary>
        /// 残り0の状態異常を集合から除去して返す。
        /// 除去順は State.Type と同じ enum 昇順。
        /// </summary>
        public List<StatusAilmentState> RemoveExpired()
        {
            var removed = new List<StatusAilmentState>();

            // Matches are collected first and removed afterwards, because removing from a
            // Dictionary while enumerating it throws.
            foreach (var pair in _states)
            {
                if (pair.Value.RemainingTurns <= 0)
                {
                    removed.Add(pair.Value);
                }
            }

            // Returning early avoids raising Changed when nothing expired.
            if (removed.Count <= 0)
            {
                return removed;
            }

            removed.Sort(CompareStateType);
            for (var i = 0; i < removed.Count; i++)
            {
                _states.Remove(removed[i].Type);
            }

            Changed?.Invoke();
            return removed;
        }

        /// <summary>
        /// UI表示用の状態リスト。StatusAilmentType の enum 昇順。
        /// </summary>
        public List<StatusAilmentState> GetStates()
        {
            // Copies the values, so sorting or editing the result leaves the stored entries
            // untouched.
            var states = new List<StatusAilmentState>(_states.Values);
            states.Sort(CompareStateType);
            return states;
        }

        /// <summary>
        /// HUD用の種別リスト。StatusAilmentType.None は含めず、enum 昇順で返す。
        /// </summary>
        public List<StatusAilmentType> GetTypes()
        {
            var states = GetStates();
            var types = new List<StatusAilmentType>(states.Count);
            for (var i = 0; i < states.Count; i++)
            {
                types.Add(states[i].Type);
            }

            return types;
        }

        /// <summary>
        /// ターンの終了時に呼ぶ。ターン開始時に存在していた状態異常
        /// （付与されたターンでは消費しない） だけ残りターンを 1減らす。
        /// </summary>
        public void ConsumeTurn(IReadOnlyList<StatusAilmentState> turnStartStates)
        {
            // A null or empty snapshot means nothing existed at turn start, so nothing is consumed
            // and no event fires.
            if (turnStartStates == null || turnStartStates.Count <= 0) return;

            bool changed = false;
            for (var i = 0; i < turnStartStates.Count; i++)
            {
                var turnStartState = turnStartStates[i];
                if (turnStartState == null) continue;
                if (!_states.TryGetValue(turnStartState.Type, out var current)) continue;
                // A state applied or reapplied during this turn is a different object from the
                // snapshot entry, so it is skipped and keeps its full duration. Removed types are
                // skipped by the lookup above.
                if (!ReferenceEquals(turnStartState, current)) continue;

                var beforeRemaining = current.RemainingTurns;
                current.ConsumeTurn();
                // Changed fires only when some remaining count actually moved, not merely because
                // a state was visited.
                if (beforeRemaining != current.RemainingTurns)
                {
                    changed = true;
                }
            }

            if (changed)
            {
                Changed?.Invoke();
            }
        }

        /// <summary>
        /// 状態異常を全て除去する（変更があった場合のみ通知）。
        /// </summary>
        public void Clear()
        {
            // An empty collection raises no event.
            if (_states.Count <= 0) return;
            _states.Clear();
            Changed?.Invoke();
        }

        /// <summary>
        /// 毒の排他制御。通常毒を付与する時は猛毒を除去し、
        /// 猛毒を付与する時は通常毒を除去する。
        /// </summary>
        private void RemoveExclusivePoison(StatusAilmentType applyingType)
        {
            StatusAilmentType exclusivePoison = applyingType switch
            {
                StatusAilmentType.Poison => StatusAilmentType.SuperPoison,
                StatusAilmentType.SuperPoison => StatusAilmentType.Poison,
                _ => StatusAilmentType.None,
            };

            // Types other than the two poisons have no exclusive partner, so nothing is removed.
            if (exclusivePoison == StatusAilmentType.None) return;
            _states.Remove(exclusivePoison);
        }

        private static int CompareStateType(StatusAilmentState a, StatusAilmentState b)
        {
            // Sorting compares the enum values, so ties cannot occur because each type appears at
            // most once.
            return a.Type.CompareTo(b.Type);
        }
    }
}
