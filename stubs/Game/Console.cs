// Stand-in for the game's developer console: named commands with argument autofill lists, run from a typed line.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Command
{
    public string name, description;
    public bool cheat;
    public Action<string[]> action;
    public Dictionary<int, List<string>> argAutofill = new Dictionary<int, List<string>>();

    public Command(string name, string description, Action<string[]> action, bool cheat = false)
    {
        this.name = name; this.description = description; this.action = action; this.cheat = cheat;
    }
}

public class ConsoleScript : MonoBehaviour
{
    public static ConsoleScript instance;
    public static readonly List<Command> commands = new List<Command>();
    public static bool cheatsUsed;
    public readonly List<string> log = new List<string>();

    void Awake() => instance = this;

    void Start()
    {
        instance = this;
        RegisterAllCommands();
    }

    public void RegisterAllCommands()
    {
        commands.Clear();
        commands.Add(new Command("help", "Lists the commands.", args =>
        {
            foreach (Command command in commands) LogToConsole(command.name + " - " + command.description);
        }));
        var skip = new Command("skiplayer", "Goes to the next layer, or to the given one.", SkipLayer, true);
        var layers = new List<string>();
        for (int i = 0; i < 12; i++) layers.Add(i + " - " + Locale.GetOther("layertitle" + (i + 1)));
        skip.argAutofill[0] = layers;
        commands.Add(skip);
    }

    static void SkipLayer(string[] args)
    {
        WorldGeneration world = WorldGeneration.world;
        if (world == null) throw new Exception("No world is loaded.");
        int depth = world.biomeDepth + 1;
        if (args.Length > 1 && !int.TryParse(args[1], out depth)) throw new Exception($"\"{args[1]}\" is not a number.");
        world.biomeDepth = depth - 1;
        world.StartCoroutine(world.RegenerateWorld(false));
    }

    public static Command SearchExact(string name) => commands.Find(c => string.Equals(c.name, name, StringComparison.OrdinalIgnoreCase));

    public void LogToConsole(string text) => log.Add(text);

    // Runs a typed line: the first word names the command, the whole split line is its args.
    public void Submit(string line)
    {
        LogToConsole("> " + line);
        string[] args = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        Command command = args.Length > 0 ? SearchExact(args[0]) : null;
        if (command == null) { LogToConsole("Unknown command."); return; }
        if (command.cheat) cheatsUsed = true;
        try { command.action(args); }
        catch (Exception e) { LogToConsole(e.Message); }
    }
}
