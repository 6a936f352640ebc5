// Drives the game as a player does: starts it on a fresh data folder, runs player commands, reads the top screen.
using System;
using System.IO;
using System.Linq;
using Game.App.Navigation;
using UnityEngine;

namespace Game.Tests
{
    internal sealed class PlayerDriver : IDisposable
    {
        private readonly TempDataDir _data = new TempDataDir();

        /// <summary>Starts the game (the bootstrap, or the named view) and lets its start settle.</summary>
        public PlayerDriver(string sceneView = null)
        {
            Start(sceneView);
        }

        /// <summary>The GAME_DATA_DIR folder the save lands in.</summary>
        public string DataPath => _data.Path;

        /// <summary>The open screen on top (the only active one), or null.</summary>
        public string Screen => UnityEngine.Object.FindObjectsOfType<UIScreenBase>().LastOrDefault()?.name;

        /// <summary>Quits and starts again on the same data folder (the next start).</summary>
        public void Restart(string sceneView = null)
        {
            StandInPlayer.Reset();
            Start(sceneView);
        }

        /// <summary>Runs the commands, one a line, and returns what they printed.</summary>
        public string Run(params string[] commands)
        {
            var output = new StringWriter();
            foreach (string command in commands)
            {
                Player.Execute(command, output);
            }
            return output.ToString();
        }

        public void Dispose() => _data.Dispose();

        private void Start(string sceneView)
        {
            Player.Start(sceneView);
            Run("wait 0.5");
        }
    }
}
