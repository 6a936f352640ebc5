// The player's commands (shared/DESIGN.md, "The start"); the tests drive the game through them too.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Execute reads one command line and acts on it, and both Find and the screen listing see only the
/// objects that Visible gives.
/// </summary>
public static class Player
{
    /// <summary>
    /// The stand-in's start, then the first scene: the bootstrap alone, or the named view.
    /// </summary>
    public static void Start(string sceneView = null)
    {
        StandInPlayer.Boot();
        if (sceneView != null)
        {
            UnityEngine.Object.Instantiate(Resources.Load<GameObject>(sceneView));
        }
        else
        {
            new GameObject("GameAppBootstrap", typeof(Game.App.GameAppBootstrap));
        }
        StandInPlayer.SceneLoaded();
        // The first screen is up after a few frames, as in a Unity player.
        StandInPlayer.Run(0.1f);
    }

    public static void Execute(string line, TextWriter output)
    {
        // Splits into the command word and everything after it, so "type Name hello world" keeps
        // "Name hello world" as the argument.
        string[] parts = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        // A blank line does nothing and runs no frame.
        if (parts.Length == 0) return;
        string arg = parts.Length > 1 ? parts[1] : "";
        // Commands that return show state or wait; the ones that break change input and then run
        // one frame so the game reacts.
        switch (parts[0])
        {
            case "screen": PrintScreen(output); return;
            case "log": foreach (string entry in StandInPlayer.TakeLog()) output.WriteLine(entry); return;
            case "wait": StandInPlayer.Run(Number(arg)); return;
            // The argument must be a KeyCode name such as F5, or Enum.Parse throws
            // ArgumentException.
            case "key": StandInPlayer.PressKey(Enum.Parse<KeyCode>(arg)); break;
            case "click":
                // Moves the pointer far outside the window before clicking, so the click lands
                // away from any UI.
                StandInPlayer.MousePosition = new Vector3(-10000f, -10000f, 0f);
                StandInPlayer.Click();
                break;
            case "tap": Act(arg, output, PointerInput.Click); break;
            case "press": Act(arg, output, PointerInput.Down); break;
            case "release": Act(arg, output, PointerInput.Up); break;
            case "type":
                string[] typed = arg.Split(' ', 2);
                // The first word is the target and the rest, spaces included, is the text; with no
                // text, "" is typed.
                Act(typed[0], output, go => PointerInput.Type(go, typed.Length > 1 ? typed[1] : ""));
                break;
            case "drag":
                string[] dragged = arg.Split(' ');
                // "drag Name 10 -5" drags by (10, -5); missing numbers throw
                // IndexOutOfRangeException.
                Act(dragged[0], output, go => PointerInput.Drag(go, new Vector2(Number(dragged[1]), Number(dragged[2]))));
                break;
            case "scroll":
                string[] scrolled = arg.Split(' ');
                // Scrolls on the vertical axis only.
                Act(scrolled[0], output, go => PointerInput.Scroll(go, new Vector2(0f, Number(scrolled[1]))));
                break;
            case "slide":
                string[] slid = arg.Split(' ', 2);
                // Sets the value directly, so the target must have a Slider.
                Act(slid[0], output, go => go.GetComponent<Slider>().value = Number(slid[1]));
                break;
            // An unknown command prints "? " and the word, and runs no frame.
            default: output.WriteLine($"? {parts[0]}"); return;
        }
        StandInPlayer.Frame();
    }

    /// <summary>
    /// Invariant culture, so "0.5" parses on any system locale; text that is not a number throws
    /// FormatException.
    /// </summary>
    private static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

    private static void Act(string target, TextWriter output, Action<GameObject> action)
    {
        GameObject go = Find(target);
        // A missing target prints a line, yet Execute still runs its frame.
        if (go == null) output.WriteLine($"not found: {target}");
        else action(go);
    }

    /// <summary>
    /// A path (whole or its end) of an active object, else the button whose text is the given text.
    /// </summary>
    public static GameObject Find(string target)
    {
        // Tries three passes in order: the exact full path, then any path ending in "/" plus the
        // target, then a click handler whose text, its own or a child's, equals the target; in
        // each pass the first object in Visible's order wins.
        GameObject[] active = Visible().Select(t => t.gameObject).ToArray();
        return active.FirstOrDefault(g => PathOf(g) == target)
            ?? active.FirstOrDefault(g => PathOf(g).EndsWith("/" + target))
            ?? active.FirstOrDefault(g => g.GetComponent<IPointerClickHandler>() != null && TextOf(g, true) == target);
    }

    private static void PrintScreen(TextWriter output)
    {
        Camera camera = Camera.main;
        // Invariant formatting, so the rect's decimals use dots.
        string view = camera != null ? FormattableString.Invariant($", camera rect {camera.rect}") : "";
        output.WriteLine($"window {Screen.width}x{Screen.height}{(Screen.fullScreen ? " fullscreen" : "")}{view}");
        foreach (Transform t in Visible())
        {
            GameObject go = t.gameObject;
            string text = TextOf(go, false);
            Selectable selectable = go.GetComponent<Selectable>();
            bool clickable = go.GetComponent<IPointerClickHandler>() != null;
            // An object with a playing clip is listed even when the test below skips it.
            if (go.GetComponent<AudioSource>() is AudioSource audio && StandInPlayer.Heard(audio) is AudioClip heard)
            {
                output.WriteLine($"{PathOf(go)} [playing {heard.name}]");
            }
            // Objects with no text, Selectable or click handler are left out.
            if (text == null && selectable == null && !clickable) continue;
            // A Selectable that can't be used is marked first, even when it also handles clicks;
            // after that comes a click handler, then the Selectable's type name such as Slider or
            // Toggle.
            string mark = selectable != null && !selectable.IsInteractable() ? " [button: can't press]"
                : clickable ? " [button]" : selectable != null ? $" [{selectable.GetType().Name}]" : "";
            string value = go.GetComponent<Slider>() is Slider s ? $" = {s.value.ToString(CultureInfo.InvariantCulture)}" : "";
            output.WriteLine($"{PathOf(go)}{mark}{value}{(text != null ? ": " + text : "")}");
        }
    }

    /// <summary>
    /// A root that is hidden or inactive drops its whole tree; GetComponentsInChildren without
    /// includeInactive also skips inactive children, and faded ones are removed last.
    /// </summary>
    private static Transform[] Visible() => StandInPlayer.Roots()
        .Where(r => (r.hideFlags & HideFlags.HideInHierarchy) == 0 && r.activeSelf)
        .SelectMany(r => r.GetComponentsInChildren<Transform>()).Where(t => !Faded(t)).ToArray();

    // Under a CanvasGroup at alpha 0 nothing is seen.
    private static bool Faded(Transform t) =>
        t != null && ((t.GetComponent<CanvasGroup>() is CanvasGroup group && group.alpha <= 0f) || Faded(t.parent));

    /// <summary>
    /// Tries a legacy Text, then a TMP_Text, then an InputField on the object itself, and gives
    /// null when none is found.
    /// </summary>
    private static string TextOf(GameObject go, bool inChildren)
    {
        Text text = inChildren ? go.GetComponentInChildren<Text>() : go.GetComponent<Text>();
        if (text != null) return text.text;
        TMPro.TMP_Text tmp = inChildren ? go.GetComponentInChildren<TMPro.TMP_Text>() : go.GetComponent<TMPro.TMP_Text>();
        if (tmp != null) return tmp.text;
        InputField input = go.GetComponent<InputField>();
        return input != null ? input.text : null;
    }

    /// <summary>
    /// Joins names from the root down with '/'; objects with the same names share a path, so Find
    /// takes the first.
    /// </summary>
    private static string PathOf(GameObject go) =>
        go.transform.parent == null ? go.name : PathOf(go.transform.parent.gameObject) + "/" + go.name;
}
