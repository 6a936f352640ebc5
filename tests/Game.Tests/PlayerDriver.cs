// Drives the game as a player does: starts it on a fresh data folder, runs player commands, reads the top screen.
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Game.App;
using Game.App.Navigation;
using Game.App.Save;
using Game.Battle;
using Game.Character;
using UnityEngine;
using UnityEngine.UI;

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

        public static GameRuntimeContext Ctx => GameRuntimeContext.Instance;
        public static GameSaveService Save => Ctx.Save;
        public static GameStaticDataService Data => Ctx.StaticData;
        public static BattleSceneController BattleScene => UnityEngine.Object.FindObjectOfType<BattleSceneController>();

        public static OwnedCharacterSaveData Owned(string characterID) => Save.Current.OwnedCharacters.First(c => c.CharacterID == characterID);

        public static bool CanPress(string label) => Player.Find(label).GetComponent<Button>().interactable;

        /// <summary>The labels of the shown list rows, in order.</summary>
        public static string[] Rows(string shown, string list = "List") =>
            Regex.Matches(shown, list + "/Content/Item\\(Clone\\)/Text: (.*)").Select(m => m.Groups[1].Value).ToArray();

        /// <summary>Title, then Home, then the given Home buttons; returns what the last screen shows.</summary>
        public string FromHome(params string[] taps)
        {
            Run("tap タップしてスタート", "wait 0.5");
            foreach (string tap in taps) Run("tap " + tap);
            return Run("screen");
        }

        /// <summary>Quits and starts again on the same data folder (the next start).</summary>
        public void Restart(string sceneView = null)
        {
            StandInPlayer.Quit();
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
