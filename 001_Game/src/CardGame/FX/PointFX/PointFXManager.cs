/*
 * Spawns short-lived number pop-ups by copying a Text prefab under this object and placing each
 * copy at a world position. The last instance to wake becomes Instance. On destroy, an instance
 * clears Instance only if it is still the current one, so destroying an older instance does not
 * unset a newer one.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Game.CardGame.FX.PointFX
{
    /// <summary>
    /// バトル中のダメージ・回復量を、対象の位置へ一定時間表示する。
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class PointFXManager : MonoBehaviour
    {
        [SerializeField]
        private Text _pointPrefab;

        [SerializeField, Min(0f)]
        private float _lifetime = 1f;

        public static PointFXManager Instance { get; private set; }

        private void Awake()
        {
            Instance = this;
        }

        private void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }
        }

        /// <summary>
        /// Heal values show with a plus sign; the pop-up removes itself after the lifetime.
        /// </summary>
        public void Spawn(PointType pointType, int value, Vector3 position)
        {
            if (_pointPrefab == null)
            {
                return;
            }

            Text point = Instantiate(_pointPrefab, transform);
            point.transform.position = position;
            point.text = pointType == PointType.Heal ? "+" + value : value.ToString();
            point.gameObject.SetActive(true);
            // Destroy with a delay removes the copy after the lifetime, so spawned pop-ups need no
            // further tracking.
            Destroy(point.gameObject, _lifetime);
        }
    }
}
