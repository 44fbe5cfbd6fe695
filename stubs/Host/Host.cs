// Stand-in for the host program that the plug-in is loaded into. It does the loader's part (config
// folder, creates the plug-in, sends Awake and OnDestroy), the engine's frame loop (keys, Update, OnGUI),
// the game's part (builds a cluster, enters it, one game tick a frame) and the player's, one command a
// line from standard input.
using System;
using System.Globalization;
using System.IO;
using BepInEx;
using DarkFogDirector;
using UnityEngine;

public sealed class Host
{
    private readonly DarkFogDirectorPlugin _plugin;
    // The cluster that star and hive lines build and that game enters.
    private SpaceSector _cluster;

    public Host(string configFolder)
    {
        Paths.ConfigPath = Path.GetFullPath(configFolder);
        Directory.CreateDirectory(Paths.ConfigPath);
        // The plug-in is created with new and sent Awake by hand; under Unity a MonoBehaviour
        // comes from AddComponent, which calls Awake itself.
        _plugin = new DarkFogDirectorPlugin();
        _plugin.SendMessage("Awake");
    }

    public static int Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.Error.WriteLine("usage: Host <config folder>   (commands on standard input)");
            return 2;
        }
        var host = new Host(args[0]);
        string line;
        while ((line = Console.ReadLine()) != null && host.Run(line)) { }
        host.Quit();
        return 0;
    }

    public void Quit()
    {
        _plugin.SendMessage("OnDestroy");
    }

    /// <summary>Runs one command line; false on quit.</summary>
    public bool Run(string line)
    {
        string[] parts = line.Trim().Split(' ', 2);
        string rest = parts.Length > 1 ? parts[1].Trim() : "";
        string[] args = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        try
        {
            switch (parts[0])
            {
                case "":
                case "#":
                    break;
                case "star":
                    AddStar(args[0], Enum.Parse<EStarType>(args[1], true), args.Length > 2 ? Number(args[2]) : 3);
                    break;
                case "hive":
                    StarData star = FindStar(args[0]);
                    _cluster.AddHive(star, Number(args[1])).Realize(args.Length > 2 ? Number(args[2]) : 1);
                    break;
                case "game":
                    GameMain.data = new GameData { spaceSector = _cluster ?? new SpaceSector() };
                    _cluster = null;
                    Console.WriteLine($"[host] in game: {GameMain.data.spaceSector.galaxy.stars.Length} stars");
                    break;
                case "lang":
                    Localization.CurrentLanguageLCID = Number(args[0]);
                    break;
                case "press":
                    HostFrame.Keys.Add(Enum.Parse<KeyCode>(args[0], true));
                    Frame();
                    break;
                case "click":
                    HostFrame.Click = rest;
                    Frame();
                    break;
                case "type":
                    HostFrame.Text = rest;
                    Frame();
                    break;
                case "drag":
                    HostFrame.Drag = new Vector2(Number(args[0]), Number(args[1]));
                    Frame();
                    break;
                case "dblclick":
                    HostFrame.DoubleClick = true;
                    Frame();
                    break;
                case "frames":
                    for (int n = Number(args[0]); n > 0; n--) Frame();
                    break;
                case "show":
                    foreach (string drawn in HostFrame.Drawn) Console.WriteLine("  | " + drawn);
                    break;
                case "quit":
                    return false;
                default:
                    Console.WriteLine("[host] unknown command: " + line);
                    break;
            }
        }
        catch (Exception ex) when (ex is IndexOutOfRangeException || ex is FormatException
            || ex is ArgumentException || ex is NullReferenceException)
        {
            Console.WriteLine("[host] cannot run: " + line);
        }
        return true;
    }

    /// <summary>One engine frame: the pending keys and clicks, Update, OnGUI, then one game tick.</summary>
    public void Frame()
    {
        HostFrame.Drawn.Clear();
        _plugin.SendMessage("Update");
        // OnGUI is sent once a frame here, whereas Unity calls it once for each GUI event, with at
        // least a layout pass and a repaint pass every frame.
        _plugin.SendMessage("OnGUI");
        GameMain.data?.spaceSector?.GameTick();
        if (HostFrame.Click != null) Console.WriteLine("[host] no control starts with: " + HostFrame.Click);
        HostFrame.EndFrame();
    }

    private void AddStar(string name, EStarType type, int maxHives)
    {
        if (_cluster == null) _cluster = new SpaceSector();
        int index = _cluster.galaxy.stars.Length;
        Array.Resize(ref _cluster.galaxy.stars, index + 1);
        Array.Resize(ref _cluster.dfHives, index + 1);
        _cluster.galaxy.stars[index] = new StarData { index = index, name = name, type = type, maxHiveCount = maxHives };
    }

    private StarData FindStar(string nameOrIndex)
    {
        foreach (StarData star in _cluster.galaxy.stars)
            if (star.name == nameOrIndex || star.index.ToString(CultureInfo.InvariantCulture) == nameOrIndex) return star;
        throw new ArgumentException("no star " + nameOrIndex);
    }

    private static int Number(string text)
    {
        return int.Parse(text, CultureInfo.InvariantCulture);
    }
}
