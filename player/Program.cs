// The Unity player's part: the stand-in's start, the first scene, then frames and the commands of shared/DESIGN.md.
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

Console.OutputEncoding = Encoding.UTF8;
StandInPlayer.Boot();
int sceneArg = Array.IndexOf(args, "--scene");
if (sceneArg >= 0 && sceneArg + 1 < args.Length)
{
    UnityEngine.Object.Instantiate(Resources.Load<GameObject>(args[sceneArg + 1]));
}
else
{
    new GameObject("GameAppBootstrap", typeof(Game.App.GameAppBootstrap));
}
StandInPlayer.SceneLoaded();
StandInPlayer.Frame();

string line;
while (!StandInPlayer.QuitRequested && (line = Console.ReadLine()) != null)
{
    string[] parts = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
    if (parts.Length == 0) continue;
    string arg = parts.Length > 1 ? parts[1] : "";
    switch (parts[0])
    {
        case "quit": return;
        case "screen": PrintScreen(); continue;
        case "log": foreach (string entry in StandInPlayer.TakeLog()) Console.WriteLine(entry); continue;
        case "wait": StandInPlayer.Run(float.Parse(arg, CultureInfo.InvariantCulture)); continue;
        case "key": StandInPlayer.PressKey(Enum.Parse<KeyCode>(arg)); break;
        case "click":
            StandInPlayer.MousePosition = new Vector3(-10000f, -10000f, 0f);
            StandInPlayer.Click();
            break;
        case "tap": Act(arg, go => PointerInput.Click(go)); break;
        case "press": Act(arg, go => PointerInput.Down(go)); break;
        case "release": Act(arg, go => PointerInput.Up(go)); break;
        case "type":
            string[] typed = arg.Split(' ', 2);
            Act(typed[0], go => PointerInput.Type(go, typed.Length > 1 ? typed[1] : ""));
            break;
        case "slide":
            string[] slid = arg.Split(' ', 2);
            Act(slid[0], go => go.GetComponent<Slider>().value = float.Parse(slid[1], CultureInfo.InvariantCulture));
            break;
        default: Console.WriteLine($"? {parts[0]}"); continue;
    }
    StandInPlayer.Frame();
}

static void Act(string target, Action<GameObject> action)
{
    GameObject go = Find(target);
    if (go == null) Console.WriteLine($"not found: {target}");
    else action(go);
}

// A path (whole or its end) of an active object, else the button whose text is the given text.
static GameObject Find(string target)
{
    GameObject[] active = StandInPlayer.Roots().Where(r => (r.hideFlags & HideFlags.HideInHierarchy) == 0)
        .SelectMany(r => r.GetComponentsInChildren<Transform>()).Select(t => t.gameObject).ToArray();
    return active.FirstOrDefault(g => Path(g) == target)
        ?? active.FirstOrDefault(g => Path(g).EndsWith("/" + target))
        ?? active.FirstOrDefault(g => g.GetComponent<IPointerClickHandler>() != null && TextOf(g, true) == target);
}

static void PrintScreen()
{
    foreach (GameObject root in StandInPlayer.Roots().Where(r => (r.hideFlags & HideFlags.HideInHierarchy) == 0))
    {
        foreach (Transform t in root.GetComponentsInChildren<Transform>())
        {
            GameObject go = t.gameObject;
            string text = TextOf(go, false);
            Selectable selectable = go.GetComponent<Selectable>();
            bool clickable = go.GetComponent<IPointerClickHandler>() != null;
            if (text == null && selectable == null && !clickable) continue;
            string mark = selectable != null && !selectable.IsInteractable() ? " [button: can't press]"
                : clickable ? " [button]" : selectable != null ? $" [{selectable.GetType().Name}]" : "";
            string value = go.GetComponent<Slider>() is Slider s ? $" = {s.value}" : "";
            Console.WriteLine($"{Path(go)}{mark}{value}{(text != null ? ": " + text : "")}");
        }
    }
}

static string TextOf(GameObject go, bool inChildren)
{
    Text text = inChildren ? go.GetComponentInChildren<Text>() : go.GetComponent<Text>();
    if (text != null) return text.text;
    TMPro.TMP_Text tmp = inChildren ? go.GetComponentInChildren<TMPro.TMP_Text>() : go.GetComponent<TMPro.TMP_Text>();
    if (tmp != null) return tmp.text;
    InputField input = go.GetComponent<InputField>();
    return input != null ? input.text : null;
}

static string Path(GameObject go) =>
    go.transform.parent == null ? go.name : Path(go.transform.parent.gameObject) + "/" + go.name;
