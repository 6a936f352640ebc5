/*
 * Recolors a list of Graphic components to match a status enum value. The color comes from an
 * Inspector list of status/color pairs. Awake applies the initial status; SetColor and ChangeColor
 * simply forward to SetStatus. When no pair matches, the status is still recorded, a warning is
 * logged, and the graphics keep their current colors.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace SimpleGameFramework
{
    [DisallowMultipleComponent]
    public sealed class UIStatusColorController : MonoBehaviour
    {
        [Header("Targets")]
        [Tooltip("色を一括変更するText、Imageなどを登録")]
        [SerializeField]
        private List<Graphic> _targets = new List<Graphic>();

        [Header("Initial")]
        [SerializeField]
        private UIStatusColorType _initialStatusType;

        [Header("Patterns")]
        [SerializeField]
        private List<ColorPattern> _patterns = new List<ColorPattern>();

        [Header("Runtime Test")]
        [SerializeField]
        private UIStatusColorType _testStatusType;

        /// <summary>
        /// The Button attribute names TestApply, which applies _testStatusType so a status can be
        /// tried from the Inspector.
        /// </summary>
        [Button("TestApply", "指定状態の色を適用")]
        public bool TestApplyButton;

        public UIStatusColorType CurrentStatusType
        {
            get;
            private set;
        }

        private void Awake()
        {
            SetStatus(_initialStatusType);
        }

        public void SetStatus(UIStatusColorType statusType)
        {
            // The status is stored before the lookup, so CurrentStatusType can report a status
            // whose color was never applied.
            CurrentStatusType = statusType;

            if (!TryGetColor(statusType, out Color color))
            {
                Debug.LogWarning(
                    $"UI status color is not registered: {statusType}",
                    this
                );

                return;
            }

            foreach (Graphic target in _targets)
            {
                // Unassigned or destroyed entries in the target list are skipped rather than
                // throwing.
                if (target == null)
                {
                    continue;
                }

                target.color = color;
            }
        }

        public void SetColor(UIStatusColorType statusType) =>
            SetStatus(statusType);

        public void ChangeColor(UIStatusColorType statusType) =>
            SetStatus(statusType);

        private bool TryGetColor(
            UIStatusColorType statusType,
            out Color color)
        {
            // Linear search that returns the first matching pair, so when a status appears twice
            // only the earlier entry is used.
            foreach (ColorPattern pattern in _patterns)
            {
                if (pattern.StatusType != statusType)
                {
                    continue;
                }

                color = pattern.Color;
                return true;
            }

            // White only satisfies the out parameter. Callers see false and do not apply it.
            color = Color.white;
            return false;
        }

        private void TestApply() =>
            SetStatus(_testStatusType);

        /// <summary>
        /// Serializable status/color pair edited in the Inspector. Its read-only properties keep
        /// runtime code from changing the pattern.
        /// </summary>
        [System.Serializable]
        private sealed class ColorPattern
        {
            [SerializeField]
            private UIStatusColorType _statusType;

            [SerializeField]
            private Color _color = Color.white;

            public UIStatusColorType StatusType =>
                _statusType;

            public Color Color =>
                _color;
        }
    }
}
