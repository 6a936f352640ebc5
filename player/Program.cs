// The Unity player's part: the stand-in's start, the first scene, then frames and the commands of shared/DESIGN.md.
using System;
using System.Text;
using UnityEngine;

Console.OutputEncoding = Encoding.UTF8;
int sceneArg = Array.IndexOf(args, "--scene");
Player.Start(sceneArg >= 0 && sceneArg + 1 < args.Length ? args[sceneArg + 1] : null);
string line;
while (!StandInPlayer.QuitRequested && (line = Console.ReadLine()) != null && line.Trim() != "quit")
{
    Player.Execute(line, Console.Out);
}
StandInPlayer.Quit();
