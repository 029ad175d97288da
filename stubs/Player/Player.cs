// Stand-in for the Unity player: does the host's part for TowerTime's client on the UnityEngine
// stand-in. Starts the scene as Unity does (the client's [RuntimeInitializeOnLoadMethod(AfterSceneLoad)]
// methods), runs frames and takes typed commands, one a line (Usage). Tests drive the same start
// in-process through Start and Execute (or Run).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine;

namespace TowerTime.Player
{
    public static class TowerTimePlayer
    {
        public const string Usage =
@"TowerTime player. Start: dotnet run --project stubs/Player -- [--data DIR] [--resources DIR] [--pref KEY=VALUE]... [--fps N]
  --data DIR         the saves and PlayerPrefs.txt folder (Application.persistentDataPath); default $TOWERTIME_DATA
  --resources DIR    the client's Resources folder; default 001_TowerTimeClient/Resources found above the program
  --pref KEY=VALUE   a string PlayerPref set before the start, e.g. --pref tt_cloud_url=http://127.0.0.1:8080
Commands, one a line (points are screen pixels from the top-left, as `screen` prints rects):
  screen               the IMGUI text of the last frame (#N, kind, text, rect) and the sprites shown
  press TEXT | #N      press a button by its text (whole, else its start; any case) or number
  type N TEXT          set text field N (0 = first field; #N = control number; ""CURRENT"" = by its text)
  key KEY [FRAMES]     hold a key (Space, Escape, A, D, W, S, arrows, Equals, Minus...) for FRAMES frames (1)
  mouse X Y            move the mouse
  down [B] | up [B]    press / release mouse button B (0 left, 1 right, 2 middle)
  click X Y            move, press and release the left button (presses an IMGUI button there)
  scroll DY            mouse wheel, DY notches (positive zooms in)
  frames N | seconds S let N frames or S seconds of game time pass
  wait                 run frames until no web request is in flight (at most 15 s)
  background | foreground   the app loses / regains focus (OnApplicationFocus, OnApplicationPause)
  quit                 quit through Application.wantsToQuit
Input commands run one frame; a line starting with # is a comment.";

        public static int Main(string[] args)
        {
            string data = null, resources = null;
            var prefs = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                string Arg() => i + 1 < args.Length ? args[++i] : throw new ArgumentException(args[i] + " needs a value");
                switch (args[i])
                {
                    case "--data": data = Arg(); break;
                    case "--resources": resources = Arg(); break;
                    case "--pref": prefs.Add(Arg()); break;
                    case "--fps": StandIn.FramesPerSecond = int.Parse(Arg()); break;
                    default: Console.WriteLine(Usage); return args[i] == "--help" || args[i] == "help" ? 0 : 2;
                }
            }
            Start(data, resources, Console.Error, prefs.ToArray());
            Run(Console.In, Console.Out);
            return 0;
        }

        /// <summary>Starts the client afresh in this process and runs its first frame.</summary>
        public static void Start(string dataDir, string resourcesDir = null, TextWriter log = null, params string[] prefs)
        {
            StandIn.Reset();
            StandIn.DataPath = dataDir;
            StandIn.ResourcesPath = resourcesDir;
            StandIn.Log = log ?? Console.Error;
            foreach (var p in prefs)
            {
                int eq = p.IndexOf('=');
                PlayerPrefs.SetString(p.Substring(0, eq), p.Substring(eq + 1));
            }
            if (prefs.Length > 0) PlayerPrefs.Save();
            var afterSceneLoad = Assembly.Load("TowerTime.Client").GetTypes()
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                .Where(m => m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>()?.loadType == RuntimeInitializeLoadType.AfterSceneLoad)
                .ToList();
            StandIn.StartScene(() => { foreach (var m in afterSceneLoad) m.Invoke(null, null); });
            StandIn.Frame();
        }

        /// <summary>Runs commands until the input ends or the application quits.</summary>
        public static void Run(TextReader input, TextWriter output)
        {
            string line;
            while (!StandIn.HasQuit && (line = input.ReadLine()) != null) Execute(line, output);
        }

        /// <summary>Runs one command; false once the application has quit.</summary>
        public static bool Execute(string line, TextWriter o)
        {
            var parts = line.Trim().Split(' ', 2);
            string cmd = parts[0].ToLowerInvariant(), rest = parts.Length > 1 ? parts[1].Trim() : "";
            var num = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            try
            {
                switch (cmd)
                {
                    case "": break;
                    case "help": o.WriteLine(Usage); break;
                    case "screen": PrintScreen(o); break;
                    case "press": Press(rest, o); break;
                    case "type": Type(rest, o); break;
                    case "key":
                        var key = Enum.Parse<KeyCode>(num[0], true);
                        StandIn.SetKey(key, true);
                        Frames(num.Length > 1 ? int.Parse(num[1]) : 1, o);
                        StandIn.SetKey(key, false);
                        break;
                    case "mouse": Mouse(num); Frames(1, o); break;
                    case "down": StandIn.SetMouseButton(num.Length > 0 ? int.Parse(num[0]) : 0, true); Frames(1, o); break;
                    case "up": StandIn.SetMouseButton(num.Length > 0 ? int.Parse(num[0]) : 0, false); Frames(1, o); break;
                    case "click":
                        Mouse(num);
                        StandIn.SetMouseButton(0, true); Frames(1, o);
                        StandIn.SetMouseButton(0, false); Frames(1, o);
                        break;
                    case "scroll": StandIn.Scroll(float.Parse(rest)); Frames(1, o); break;
                    case "frames": Frames(int.Parse(rest), o); break;
                    case "seconds": Frames((int)Math.Round(float.Parse(rest) * StandIn.FramesPerSecond), o); break;
                    case "wait": Wait(o); break;
                    case "background": StandIn.SetFocus(false); break;
                    case "foreground": StandIn.SetFocus(true); break;
                    case "quit": o.WriteLine(StandIn.Quit() ? "quit" : "quit cancelled (wantsToQuit said no)"); break;
                    default:
                        if (!cmd.StartsWith("#")) o.WriteLine($"unknown command '{cmd}' (help lists them)");
                        break;
                }
            }
            catch (Exception e) { o.WriteLine($"error: {e.Message}"); }
            return !StandIn.HasQuit;
        }

        static void Frames(int n, TextWriter o)
        {
            for (int i = 0; i < n && !StandIn.HasQuit; i++)
            {
                StandIn.Frame();
                if (StandIn.HasQuit) o.WriteLine("the application quit");
            }
        }

        static void Mouse(string[] xy) => StandIn.SetMouse(float.Parse(xy[0]), UnityEngine.Screen.height - float.Parse(xy[1]));

        static void Wait(TextWriter o)
        {
            var clock = Stopwatch.StartNew();
            int idle = 0, frames = 0;
            while (idle < 3 && clock.Elapsed.TotalSeconds < 15 && !StandIn.HasQuit)
            {
                Frames(1, o); frames++;
                if (StandIn.WebRequestsInFlight == 0) idle++;
                else { idle = 0; Thread.Sleep(2); }
            }
            o.WriteLine(idle >= 3 ? $"idle after {frames} frames" : $"still waiting after {frames} frames");
        }

        static GuiControl Find(string spec, Func<GuiControl, bool> kind)
        {
            var all = StandIn.Controls;
            if (spec.StartsWith("#") && int.TryParse(spec.Substring(1), out int n))
                return n >= 0 && n < all.Count && kind(all[n]) ? all[n] : null;
            var candidates = all.Where(c => kind(c) && c.Text.Length > 0).ToList();
            return candidates.FirstOrDefault(c => c.Text.Equals(spec, StringComparison.OrdinalIgnoreCase))
                ?? candidates.FirstOrDefault(c => c.Text.StartsWith(spec, StringComparison.OrdinalIgnoreCase));
        }

        static void Press(string spec, TextWriter o)
        {
            var c = Find(spec, c => c.Kind == "button");
            if (c == null) { o.WriteLine($"no button '{spec}' on screen"); return; }
            if (!c.Enabled) { o.WriteLine($"'{c.Text}' is disabled"); return; }
            StandIn.Press(c);
            Frames(1, o);
            o.WriteLine(StandIn.ActionTaken ? $"pressed '{c.Text}'" : $"'{c.Text}' was not drawn again");
        }

        static bool IsField(GuiControl c) => c.Kind == "field" || c.Kind == "password";

        static void Type(string rest, TextWriter o)
        {
            GuiControl f;
            string text;
            if (rest.StartsWith("\""))
            {
                int end = rest.IndexOf('"', 1);
                string current = rest.Substring(1, end - 1);
                f = StandIn.Controls.FirstOrDefault(c => IsField(c) && c.Text == current);
                text = rest.Substring(end + 1).TrimStart();
            }
            else
            {
                var p = rest.Split(' ', 2);
                text = p.Length > 1 ? p[1] : "";
                f = p[0].StartsWith("#") ? Find(p[0], IsField) : StandIn.Controls.Where(IsField).ElementAtOrDefault(int.Parse(p[0]));
            }
            if (f == null) { o.WriteLine("no such text field on screen"); return; }
            if (!f.Enabled) { o.WriteLine("that field is disabled"); return; }
            StandIn.Type(f, text);
            Frames(1, o);
            if (!StandIn.ActionTaken) o.WriteLine("the field was not drawn again");
        }

        static void PrintScreen(TextWriter o)
        {
            var cam = Camera.main;
            o.WriteLine($"-- frame {UnityEngine.Time.frameCount}, {UnityEngine.Time.time:0.0} s, screen {UnityEngine.Screen.width}x{UnityEngine.Screen.height}"
                + (cam != null ? $", camera at {cam.transform.position.x:0.#},{cam.transform.position.y:0.#} size {cam.orthographicSize:0.#}" : ""));
            var all = StandIn.Controls;
            int field = 0;
            for (int i = 0; i < all.Count; i++)
            {
                var c = all[i];
                string kind = IsField(c) ? $"{c.Kind} {field++}" : c.Kind;
                string text = IsField(c) ? $"\"{c.Text}\"" : c.Text;
                if (c.Text.Length > 0 || IsField(c)) o.WriteLine($"#{i} {kind}{(c.Enabled ? "" : " [disabled]")}: {text}  @{c.Rect}");
            }
            var shown = StandIn.ShownSprites()
                .GroupBy(r => r.sprite.name.Length > 0 ? r.sprite.name : "~" + r.gameObject.name.TrimEnd("0123456789".ToCharArray()))
                .OrderBy(g => g.Key, StringComparer.Ordinal).ToList();
            o.WriteLine($"-- sprites: {shown.Sum(g => g.Count())} shown" + (shown.Count > 0 ? ": " + string.Join(", ", shown.Select(g => $"{g.Key} x{g.Count()}")) : ""));
            if (StandIn.SoundsPlayed.Count > 0)
            {
                o.WriteLine("-- sounds: " + string.Join(", ", StandIn.SoundsPlayed.Select(kv => $"{kv.Key} x{kv.Value}")));
                StandIn.SoundsPlayed.Clear();
            }
        }
    }
}
