/*
 * Serializable set of sound categories: Master, then Bgm, Se, Voice and Bgs.
 */
using System;

namespace SimpleGameFramework
{
    /// <summary>
    /// サウンドの種類
    /// </summary>
    [Serializable]
    public enum SoundType
    {
        Master, 
        Bgm,   
        Se,  
        Voice, 
        Bgs, 
    }
}
