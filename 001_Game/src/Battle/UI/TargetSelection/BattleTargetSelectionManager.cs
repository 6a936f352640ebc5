/*
 * Places one clickable marker over each distinct target character and then either waits for the
 * player to click one or shows the targets briefly and removes them. An integer presentation id is
 * increased on every ClearImmediate, and each coroutine and marker click carries the id it started
 * with. Starting a new presentation, or disabling or destroying the component, therefore makes
 * older waits end early and older clicks be ignored. BeginPresentation builds the marker list,
 * HandleMarkerClicked records the choice, and ClosePresentationTask hides every marker, waits for
 * each hide callback and then destroys them. BattleTargetSelectionMarker wraps the button and an
 * optional scale effect and passes a click on only while it is interactable.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Game.Battle.Skill;
using SimpleGameFramework;
using UnityEngine;
using UnityEngine.UI;

namespace Game.Battle.UI.TargetSelection
{
    /// <summary>
    /// バトルターゲット選択演出を管理する。
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class BattleTargetSelectionManager : MonoBehaviour
    {
        [Header("Prefab")]
        [Tooltip("World Space CanvasとButtonを内包したターゲット演出Prefab。")]
        [SerializeField] private BattleTargetSelectionMarker _targetMarkerPrefab;

        [Header("Placement")]
        [Tooltip("キャラクターPrefabまたは配置Rootから見たローカル位置。")]
        [SerializeField] private Vector3 _markerLocalPosition = new Vector3(0f, 1.2f, -0.2f);
        [SerializeField] private Vector3 _markerLocalEulerAngles = Vector3.zero;

        [Header("Timing")]
        [Tooltip("自動対象を表示してから閉じるまでの秒数。")]
        [SerializeField, Min(0f)] private float _automaticDisplaySeconds = 0.45f;
        [Tooltip("Playerが対象をクリックした後、対象表示を残す秒数。")]
        [SerializeField, Min(0f)] private float _selectedDisplaySeconds = 0.15f;

        [Header("Sound")]
        [Tooltip("Playerが対象をクリックした時に鳴らすSE。")]
        [SerializeField] private AudioClip _targetClickSe;

        /// <summary>
        /// Holds the markers of the current presentation only; BeginPresentation rebuilds it, and
        /// ClearImmediate or a finished close empties it.
        /// </summary>
        private readonly List<MarkerEntry> _entries = new List<MarkerEntry>();
        /// <summary>
        /// Set by the first accepted click; a non-null value ends the wait in
        /// SelectSingleTargetTask and makes HandleMarkerClicked reject any further click.
        /// </summary>
        private SkillBattleCharacter _selectedTarget;
        /// <summary>
        /// Generation counter: coroutines and click callbacks capture its value and compare it
        /// later to find out whether a newer presentation or a clear has replaced theirs.
        /// </summary>
        private int _presentationId;

        /// <summary>
        /// Destroys the markers and invalidates the running presentation when the component is
        /// disabled.
        /// </summary>
        private void OnDisable()
        {
            ClearImmediate();
        }

        private void OnDestroy()
        {
            ClearImmediate();
        }

        /// <summary>
        /// The completed callback receives null when no marker could be created or when the
        /// presentation was replaced before a click. Otherwise it receives the clicked character
        /// before the short linger and close, so the caller learns the choice without waiting for
        /// the markers to hide.
        /// </summary>
        public System.Collections.IEnumerator SelectSingleTargetTask(
            IReadOnlyList<SkillBattleCharacter> candidates,
            Func<SkillBattleCharacter, Transform> markerRootResolver,
            Action<SkillBattleCharacter> completed)
        {
            var currentPresentationId = BeginPresentation(candidates, markerRootResolver, true);
            if (_entries.Count == 0)
            {
                completed?.Invoke(null);
                yield break;
            }

            // Polls once per frame until a click arrives or a new presentation or clear changes
            // the id.
            while (currentPresentationId == _presentationId && _selectedTarget == null)
            {
                yield return null;
            }

            if (currentPresentationId != _presentationId)
            {
                completed?.Invoke(null);
                yield break;
            }

            completed?.Invoke(_selectedTarget);

            if (_selectedDisplaySeconds > 0f)
            {
                yield return new WaitForSeconds(_selectedDisplaySeconds);
            }

            yield return ClosePresentationTask(currentPresentationId);
        }

        /// <summary>
        /// Non-interactive variant: the markers appear, stay for _automaticDisplaySeconds (0.45 by
        /// default) and then close; it returns at once when no marker could be placed.
        /// </summary>
        public System.Collections.IEnumerator ShowTargetsTask(
            IReadOnlyList<SkillBattleCharacter> targets,
            Func<SkillBattleCharacter, Transform> markerRootResolver)
        {
            var currentPresentationId = BeginPresentation(targets, markerRootResolver, false);
            if (_entries.Count <= 0)
            {
                yield break;
            }

            if (_automaticDisplaySeconds > 0f)
            {
                yield return new WaitForSeconds(_automaticDisplaySeconds);
            }

            yield return ClosePresentationTask(currentPresentationId);
        }

        /// <summary>
        /// Increasing the id first invalidates every captured id, so pending clicks and running
        /// waits from the old presentation are ignored. The markers are destroyed directly, without
        /// playing their hide animation.
        /// </summary>
        public void ClearImmediate()
        {
            _presentationId++;
            _selectedTarget = null;
            for (var i = 0; i < _entries.Count; i++)
            {
                var marker = _entries[i].Marker;
                if (marker != null)
                {
                    Destroy(marker.gameObject);
                }
            }
            _entries.Clear();
        }

        /// <summary>
        /// Always clears first and returns the new id even when it builds nothing, so callers check
        /// _entries.Count for the empty case. Null targets, blank InstanceIDs and repeated
        /// InstanceIDs are skipped, so a list [A, A, B] yields two markers; a character whose root
        /// resolves to null is logged and skipped.
        /// </summary>
        private int BeginPresentation(
            IReadOnlyList<SkillBattleCharacter> targets,
            Func<SkillBattleCharacter, Transform> markerRootResolver,
            bool interactable)
        {
            ClearImmediate();
            var currentPresentationId = _presentationId;
            if (_targetMarkerPrefab == null || targets == null || markerRootResolver == null)
            {
                return currentPresentationId;
            }

            var processedInstanceIds = new HashSet<string>();
            for (var index = 0; index < targets.Count; index++)
            {
                var target = targets[index];
                if (target == null || string.IsNullOrWhiteSpace(target.InstanceID)
                    || !processedInstanceIds.Add(target.InstanceID))
                {
                    continue;
                }

                var markerRoot = markerRootResolver(target);
                if (markerRoot == null)
                {
                    Debug.LogWarning($"Target marker root was not found. InstanceID: {target.InstanceID}", this);
                    continue;
                }

                var marker = Instantiate(_targetMarkerPrefab, markerRoot, false);
                marker.transform.localPosition = _markerLocalPosition;
                marker.transform.localRotation = Quaternion.Euler(_markerLocalEulerAngles);

                var entry = new MarkerEntry { Target = target, Marker = marker };
                _entries.Add(entry);
                // The lambda captures this presentation's id and its target, which lets
                // HandleMarkerClicked reject clicks that come from markers of an older
                // presentation.
                marker.Initialize(() => HandleMarkerClicked(currentPresentationId, target), interactable);
            }

            return currentPresentationId;
        }

        /// <summary>
        /// Accepts only the first click of the current presentation and then disables every marker,
        /// so a second target cannot be picked.
        /// </summary>
        private void HandleMarkerClicked(int presentationId, SkillBattleCharacter target)
        {
            if (presentationId != _presentationId || _selectedTarget != null || target == null)
            {
                return;
            }

            _selectedTarget = target;
            for (var i = 0; i < _entries.Count; i++)
            {
                _entries[i].Marker?.SetInteractable(false);
            }
            PlayTargetClickSe();
        }

        /// <summary>
        /// Hides each live marker and counts down through the hide callbacks; a marker without a
        /// scale effect calls back at once, so remaining can already be zero before the loop. If
        /// the id changes during the wait, ClearImmediate has already destroyed the markers, and
        /// this coroutine leaves the list alone.
        /// </summary>
        private System.Collections.IEnumerator ClosePresentationTask(int presentationId)
        {
            if (presentationId != _presentationId)
            {
                yield break;
            }

            var remaining = 0;
            for (var index = 0; index < _entries.Count; index++)
            {
                var marker = _entries[index].Marker;
                if (marker == null)
                {
                    continue;
                }

                remaining++;
                marker.Hide(() => remaining--);
            }

            while (presentationId == _presentationId && remaining > 0)
            {
                yield return null;
            }

            if (presentationId != _presentationId)
            {
                yield break;
            }

            for (var index = 0; index < _entries.Count; index++)
            {
                var marker = _entries[index].Marker;
                if (marker != null)
                {
                    Destroy(marker.gameObject);
                }
            }

            _entries.Clear();
            _selectedTarget = null;
        }

        /// <summary>
        /// Does nothing when no clip is assigned or GameSystem.Instance is null.
        /// </summary>
        private void PlayTargetClickSe()
        {
            if (_targetClickSe == null || GameSystem.Instance == null)
            {
                return;
            }

            GameSystem.Instance.Sound.PlaySe(_targetClickSe, 0.2f);
        }

        /// <summary>
        /// Pairs each character with the marker spawned for it.
        /// </summary>
        private sealed class MarkerEntry
        {
            public SkillBattleCharacter Target;
            public BattleTargetSelectionMarker Marker;
        }
    }

    /// <summary>
    /// World Spaceに配置されたターゲット選択用Button。
    ///
    /// 最小構成:
    ///   BattleTargetSelectionMarker
    ///   └─ Canvas（RenderMode: World Space、CanvasScaler不要）
    ///      └─ TargetButton（Image + Button）
    ///         └─ Target_image（任意）
    /// Prefab化し、BattleTargetSelectionManager._targetMarkerPrefabに登録する。
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class BattleTargetSelectionMarker : MonoBehaviour
    {
        [Header("Reference")]
        [Tooltip("クリック判定に使用するButton。World Space Canvas内へ配置する。")]
        [SerializeField] private Button _button;
        [Tooltip("任意。設定すると表示・非表示時にScale演出を再生する。")]
        [SerializeField] private ScaleShowHideEffect _scaleShowHideEffect;

        private Action _clicked;

        /// <summary>
        /// Unity calls Reset in the editor when the component is added or reset; it fills the
        /// references from this object, including child buttons that are inactive.
        /// </summary>
        private void Reset()
        {
            _button = GetComponentInChildren<Button>(true);
            _scaleShowHideEffect = GetComponent<ScaleShowHideEffect>();
        }

        /// <summary>
        /// The listener is added once here and removed in OnDestroy; Initialize only replaces the
        /// callback, so calling it again does not add more listeners.
        /// </summary>
        private void Awake()
        {
            if (_button != null)
            {
                _button.onClick.AddListener(HandleClicked);
            }
        }

        private void OnDestroy()
        {
            if (_button != null)
            {
                _button.onClick.RemoveListener(HandleClicked);
            }
            _clicked = null;
        }

        /// <summary>
        /// Stores the click callback, sets whether the button can be clicked and then shows the
        /// marker; the manager calls this right after creating the marker.
        /// </summary>
        public void Initialize(Action clicked, bool interactable)
        {
            _clicked = clicked;
            SetInteractable(interactable);
            Show();
        }

        public void SetInteractable(bool interactable)
        {
            if (_button != null)
            {
                _button.interactable = interactable;
            }
        }

        public void Show()
        {
            if (_scaleShowHideEffect != null)
            {
                _scaleShowHideEffect.Show();
                return;
            }
            gameObject.SetActive(true);
        }

        /// <summary>
        /// Disables clicks first, so a click during the hide animation is dropped. The animated
        /// path is used only while the object is active in the hierarchy; otherwise the object is
        /// deactivated and completed runs at once, which lets ClosePresentationTask count down
        /// immediately.
        /// </summary>
        public void Hide(Action completed = null)
        {
            SetInteractable(false);
            if (_scaleShowHideEffect != null && gameObject.activeInHierarchy)
            {
                _scaleShowHideEffect.Hide(completed);
                return;
            }

            gameObject.SetActive(false);
            completed?.Invoke();
        }

        /// <summary>
        /// Drops the click when the button is not interactable, so a disabled marker never reaches
        /// the manager's callback.
        /// </summary>
        private void HandleClicked()
        {
            if (_button != null && !_button.interactable)
            {
                return;
            }
            _clicked?.Invoke();
        }
    }
}
