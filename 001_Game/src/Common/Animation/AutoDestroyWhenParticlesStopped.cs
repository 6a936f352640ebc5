/*
 * Destroys its GameObject once every particle system under it has finished, including children
 * that were inactive at Awake. A coroutine started in OnEnable polls once per frame.
 */
using System.Collections;
using UnityEngine;

namespace Common.Animation
{
    public class AutoDestroyWhenParticlesStopped : MonoBehaviour
    {
        private ParticleSystem[] _particleSystems;
        private bool _initialized;

        private void Awake()
        {
            _particleSystems = GetComponentsInChildren<ParticleSystem>(true);
            // With no particle systems the coroutine is never started, so the object is left
            // alive.
            _initialized = _particleSystems != null && _particleSystems.Length > 0;
        }

        private void OnEnable()
        {
            if (!_initialized)
            {
                return;
            }

            StartCoroutine(CheckParticlesRoutine());
        }

        private IEnumerator CheckParticlesRoutine()
        {
            yield return null;

            while (true)
            {
                bool anyAlive = false;

                foreach (var ps in _particleSystems)
                {
                    // Systems destroyed elsewhere count as finished; if all of them are gone, the
                    // object is destroyed on that pass.
                    if (ps == null)
                    {
                        continue;
                    }

                    // IsAlive(true) also counts the system's child systems.
                    if (ps.IsAlive(true))
                    {
                        anyAlive = true;
                        break;
                    }
                }

                if (!anyAlive)
                {
                    Destroy(gameObject);
                    yield break;
                }

                yield return null;
            }
        }
    }
}
