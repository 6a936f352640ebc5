/*
 * Spawns a sprite-only GameObject under a parent, using a sprite loaded from Resources. It can
 * schedule the object's destruction after a lifetime and grows it from zero to its given scale
 * over a short pop-in. Spawn loads the sprite, builds and places the object, adds this component,
 * and hands off to Initialize, which adds the SpriteRenderer and starts PopInTask. PopInTask reads
 * the scale set in Spawn as its target, so the scale must be assigned before Initialize runs.
 */
using System.Collections;
using UnityEngine;

namespace Game.Battle
{
    [DisallowMultipleComponent]
    public sealed class BattleDroppedItemView : MonoBehaviour
    {
        private SpriteRenderer _spriteRenderer;

        public static BattleDroppedItemView Spawn(
            Transform parent,
            string imagePath,
            Vector3 localPosition,
            Vector3 localScale,
            int sortingOrder,
            float lifetime,
            float popInSeconds = 0.15f)
        {
            // A null parent or blank path returns null without logging; a missing sprite logs a
            // warning and also returns null, so callers must handle a null result.
            if (parent == null || string.IsNullOrWhiteSpace(imagePath))
            {
                return null;
            }

            Sprite sprite = Resources.Load<Sprite>(imagePath.Trim());

            if (sprite == null)
            {
                Debug.LogWarning("Dropped item sprite was not found. ImagePath: " + imagePath);
                return null;
            }

            GameObject instance = new GameObject("DroppedItemView");
            instance.transform.SetParent(parent, false);
            instance.transform.localPosition = localPosition;
            instance.transform.localScale = localScale;

            BattleDroppedItemView view = instance.AddComponent<BattleDroppedItemView>();
            view.Initialize(sprite, sortingOrder, popInSeconds);

            // A lifetime of zero or less schedules nothing, so the object lives until something
            // else destroys it.
            if (lifetime > 0f)
            {
                Object.Destroy(instance, lifetime);
            }

            return view;
        }

        private void Initialize(Sprite sprite, int sortingOrder, float popInSeconds)
        {
            _spriteRenderer = gameObject.AddComponent<SpriteRenderer>();
            _spriteRenderer.sprite = sprite;
            _spriteRenderer.sortingOrder = sortingOrder;

            if (popInSeconds > 0f)
            {
                StartCoroutine(PopInTask(popInSeconds));
            }
        }

        private IEnumerator PopInTask(float duration)
        {
            Vector3 targetScale = transform.localScale;
            float elapsed = 0f;
            transform.localScale = Vector3.zero;

            while (elapsed < duration)
            {
                elapsed += Time.deltaTime;
                float rate = Mathf.Clamp01(elapsed / duration);
                // Eases out along a quarter sine: at rate 0.5 the factor is sin(π/4) ≈ 0.71, so
                // the item is already at 71% size halfway through.
                float scale = Mathf.Sin(rate * Mathf.PI * 0.5f);
                transform.localScale = targetScale * scale;
                yield return null;
            }

            // Sets the exact target scale once more after the loop.
            transform.localScale = targetScale;
        }
    }
}
