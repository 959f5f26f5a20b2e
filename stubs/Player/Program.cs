// A plain stand-in for the Unity player: starts the game through the stand-in engine's player loop and takes
// one command a line from standard input: wait S, key NAME, hold NAME S, mouse DX DY, screen, quit, or an
// automation handler and its argument. Between lines the game's time stands still; at the end of input the player quits.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Waterline;

public static class Player
{
    static readonly Dictionary<string, Func<string, string>> handlers = new Dictionary<string, Func<string, string>>();

    static Player()
    {
        Add(typeof(DebugHooks), "");
        Add(typeof(EndingTester), "");
        Add(typeof(ReelCapture), "reel");
        Add(typeof(KillFx), "", "DoorCheck", "Stains");
        Add(typeof(Loc), "", "Debug_");
        handlers["reelstart"] = a => ReelCapture.I ? ReelCapture.I.Begin(a) : "no reel capture";
    }

    // The automation handlers: public static string X(string), by their lower-case name less a trailing '_'.
    static void Add(Type type, string prefix, params string[] only)
    {
        foreach (var m in type.GetMethods(BindingFlags.Public | BindingFlags.Static))
            if (m.ReturnType == typeof(string) && m.GetParameters().Select(p => p.ParameterType).SequenceEqual(new[] { typeof(string) }) && (only.Length == 0 || only.Contains(m.Name)))
                handlers[prefix + m.Name.ToLowerInvariant().TrimEnd('_')] = a => (string)m.Invoke(null, new object[] { a });
    }

    public static void Main()
    {
        Start();
        string line;
        while (!PlayerLoop.Quit && (line = Console.ReadLine()) != null)
        {
            if (line.Trim() == "quit") break;
            string said = Do(line);
            if (said != null) Console.WriteLine(said);
        }
        PlayerPrefs.Save();   // saved prefs outlive the run, whether the game quit or the input ended
    }

    public static void Start() => PlayerLoop.Boot(typeof(GameDirector).Assembly);

    // Runs one typed command and gives back what it prints, or null for none.
    public static string Do(string line)
    {
        line = line.Trim();
        if (line.Length == 0) return null;
        int sp = line.IndexOf(' ');
        string name = (sp < 0 ? line : line.Substring(0, sp)).ToLowerInvariant(), arg = sp < 0 ? "" : line.Substring(sp + 1);
        string[] words = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        float Number(int i) => float.Parse(words[i], CultureInfo.InvariantCulture);
        try
        {
            if (name == "wait") PlayerLoop.Run(float.Parse(arg, CultureInfo.InvariantCulture));
            else if (name == "key" || name == "hold")
            {
                var key = words.Length > 0 ? Keyboard.Named(words[0]) : null;
                if (key == null) return "unknown key: " + arg;
                if (name == "key") { key.Press(); PlayerLoop.Frame(); }
                else { key.Hold(true); PlayerLoop.Run(Number(1)); key.Hold(false); }
            }
            else if (name == "mouse") { Mouse.current.delta.Move(new Vector2(Number(0), Number(1))); PlayerLoop.Frame(); }
            else if (name == "screen") return ScreenText();
            else if (handlers.TryGetValue(name, out var h)) return h(arg);
            else return "unknown command: " + name;
            return null;
        }
        catch (Exception e) { return "error: " + (e is TargetInvocationException t ? t.InnerException : e).Message; }
    }

    // What the screen would show: the text of every active, enabled UI Text and TextMesh, in hierarchy order, then
    // the labels that the last frame's OnGUI pass drew.
    static string ScreenText()
    {
        var lines = new List<string>();
        foreach (var c in UnityEngine.Object.FindObjectsByType<Component>(FindObjectsSortMode.None))
        {
            string text = c is Text t && t.enabled ? t.text : c is TextMesh m && (!m.GetComponent<Renderer>() || m.GetComponent<Renderer>().enabled) ? m.text : null;
            text = Regex.Replace(text ?? "", "<[^>]*>", "").Trim();
            if (text.Length > 0) lines.Add(text);
        }
        lines.AddRange(GUI.Labels);
        return string.Join("\n", lines);
    }
}
