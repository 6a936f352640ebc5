/*
 * Serializable window state: the full-screen flag and the chosen preset index.
 */
using System;

namespace SimpleGameFramework
{
    [Serializable]
    public sealed class WindowSettingsSaveData
    {
        public bool IsFullScreen;
        public int PresetIndex = 1;
    }
}
