/*
 * Plays one clip when the object starts, sent as music or as a sound effect depending on IsBgm.
 * The clip is a random pick from the list when the list has entries, and otherwise the single
 * clip.
 */
using SimpleGameFramework;
using UnityEngine;

namespace Common
{
    public class PlayAudioOnStart : MonoBehaviour
    {
        public bool IsBgm;
        [SerializeField] AudioClip _audioClip;
        [SerializeField] AudioClip[] _randomAudioClips;

        void Start()
        {
            AudioClip clip = null;
            if (_randomAudioClips == null || _randomAudioClips.Length == 0)
            {
                clip = _audioClip;
            }
            else
            {
                clip = _randomAudioClips.GetRandomElement();
            }

            if (IsBgm)
            {
                GameSystem.Instance.Sound.PlayBgm(clip, true, 1f);
            }
            else
            {
                GameSystem.Instance.Sound.PlaySe(clip, 0.2f);
            }
        }
    }
}
