/*
 * Holds the app-wide config, static data, save and screen-flow services on one Unity component and
 * publishes it through the static Instance. Instance stays null until Initialize succeeds, and
 * OnDestroy clears it only if it still points to this component.
 */
using System;
using Game.App.Navigation;
using Game.App.Save;
using UnityEngine;

namespace Game.App
{
    [DisallowMultipleComponent]
    public sealed class GameRuntimeContext : MonoBehaviour
    {
        public static GameRuntimeContext Instance { get; private set; }

        public GameAppConfig Config { get; private set; }
        public GameStaticDataService StaticData { get; private set; }
        public GameSaveService Save { get; private set; }
        public ScreenFlowController Flow { get; private set; }

        public void Initialize(
            GameAppConfig config,
            GameStaticDataService staticData,
            GameSaveService save,
            ScreenFlowController flow)
        {
            if (config == null)
                throw new ArgumentNullException(nameof(config));
            Config = config;
            StaticData = staticData ?? throw new ArgumentNullException(nameof(staticData));
            if (save == null)
                throw new ArgumentNullException(nameof(save));
            Save = save;
            if (flow == null)
                throw new ArgumentNullException(nameof(flow));
            Flow = flow;
            // Set last, so Instance is never published while a service is missing; a throw above
            // leaves any earlier Instance untouched.
            Instance = this;
        }

        private void OnDestroy()
        {
            if (Instance == this)
                Instance = null;
        }
    }
}
