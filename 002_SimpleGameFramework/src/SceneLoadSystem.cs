/*
 * Loads Unity scenes by name, either at once through SceneManager or as a coroutine on this
 * component. The coroutine reports normalized progress each frame and then signals completion.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SimpleGameFramework
{
    [DisallowMultipleComponent]
    public sealed class SceneLoadSystem : MonoBehaviour
    {
        public void Initialize()
        {
        }

        public void LoadScene(string sceneName, LoadSceneMode loadSceneMode = LoadSceneMode.Single)
        {
            if (string.IsNullOrWhiteSpace(sceneName))
            {
                throw new ArgumentException("A scene name is required.", nameof(sceneName));
            }

            SceneManager.LoadScene(sceneName, loadSceneMode);
        }

        public Coroutine LoadSceneAsync(
            string sceneName,
            Action<float> onProgress = null,
            Action onCompleted = null,
            LoadSceneMode loadSceneMode = LoadSceneMode.Single)
        {
            if (string.IsNullOrWhiteSpace(sceneName))
            {
                throw new ArgumentException("A scene name is required.", nameof(sceneName));
            }

            // The returned Coroutine can be passed to StopCoroutine to stop the progress and
            // completion callbacks.
            return StartCoroutine(LoadSceneRoutine(sceneName, onProgress, onCompleted, loadSceneMode));
        }

        private IEnumerator LoadSceneRoutine(
            string sceneName,
            Action<float> onProgress,
            Action onCompleted,
            LoadSceneMode loadSceneMode)
        {
            AsyncOperation operation = SceneManager.LoadSceneAsync(sceneName, loadSceneMode);

            while (!operation.isDone)
            {
                // Unity holds loading progress at 0.9 until activation, so dividing by 0.9 maps
                // loading onto 0 to 1: 0.45 reports 0.5, and 0.9 reports 1.
                float progress = Mathf.Clamp01(operation.progress / 0.9f);
                onProgress?.Invoke(progress);
                yield return null;
            }

            // The final 1 is sent even if the loop never ran, so callers always get full progress
            // before completion.
            onProgress?.Invoke(1f);
            onCompleted?.Invoke();
        }
    }
}
