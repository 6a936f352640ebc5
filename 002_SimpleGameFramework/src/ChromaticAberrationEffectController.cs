/*
 * Tweens a private intensity value toward the end or start setting over the set number of seconds,
 * and gives a coroutine that can be yielded until the tween finishes.
 */
using System.Collections;
using DG.Tweening;
using UnityEngine;

namespace SimpleGameFramework
{
    /// <summary>
    /// 色収差の強さを、開始値と終了値の間で指定秒数かけて変化させる。
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class ChromaticAberrationEffectController : MonoBehaviour
    {
        [SerializeField, Range(0f, 1f)]
        private float _startIntensity;

        [SerializeField, Range(0f, 1f)]
        private float _endIntensity = 1f;

        [SerializeField, Min(0f)]
        private float _duration = 0.3f;

        private float _intensity;

        public IEnumerator FadeToEndTask() => FadeTask(_endIntensity);

        public IEnumerator FadeToStartTask() => FadeTask(_startIntensity);

        private IEnumerator FadeTask(float target)
        {
            // The tween starts from whatever the intensity holds now, so a fade begun mid-way goes
            // on from there.
            yield return DOTween.To(() => _intensity, value => _intensity = value, target, _duration).WaitForCompletion();
        }
    }
}
