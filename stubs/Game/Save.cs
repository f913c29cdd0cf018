// Stand-in for the game's run saving: one run's SaveInfo kept in memory, or in a file when savePath is set.
using System.Globalization;
using System.IO;
using System.Text;

public class SaveInfo
{
    public int biome, character;
    public float totalTraveled;
    public bool cheatedSave;
    public string preset = "normal";
}

public static class SaveSystem
{
    public static bool loadedRun;
    public static string savePath;
    static string memory;

    public static bool HasSave() => savePath != null ? File.Exists(savePath) : memory != null;

    public static void SaveGame()
    {
        WorldGeneration world = WorldGeneration.world;
        bool cheated = ConsoleScript.cheatsUsed;
        SaveInfo info = new SaveInfo();
        info.biome = world.biomeDepth;
        info.totalTraveled = world.totalTraveled;
        info.character = PreRunScript.SelectedCharacter;
        info.preset = WorldGeneration.runSettings != null ? WorldGeneration.runSettings.presetName : "normal";
        info.cheatedSave = cheated;
        var text = new StringBuilder();
        text.Append("biome=").Append(info.biome).Append('\n');
        text.Append("character=").Append(info.character).Append('\n');
        text.Append("totalTraveled=").Append(info.totalTraveled.ToString(CultureInfo.InvariantCulture)).Append('\n');
        text.Append("cheatedSave=").Append(info.cheatedSave).Append('\n');
        text.Append("preset=").Append(info.preset).Append('\n');
        if (savePath != null) File.WriteAllText(savePath, text.ToString());
        else memory = text.ToString();
    }

    // Reads the saved run into the current world; false when there is none.
    public static bool TryLoadGame()
    {
        string text = savePath != null ? (File.Exists(savePath) ? File.ReadAllText(savePath) : null) : memory;
        if (text == null) return false;
        var info = new SaveInfo();
        foreach (string line in text.Split('\n'))
        {
            int eq = line.IndexOf('=');
            if (eq < 0) continue;
            string key = line.Substring(0, eq), value = line.Substring(eq + 1);
            if (key == "biome") info.biome = int.Parse(value, CultureInfo.InvariantCulture);
            else if (key == "character") info.character = int.Parse(value, CultureInfo.InvariantCulture);
            else if (key == "totalTraveled") info.totalTraveled = float.Parse(value, CultureInfo.InvariantCulture);
            else if (key == "cheatedSave") info.cheatedSave = bool.Parse(value);
            else if (key == "preset") info.preset = value;
        }
        loadedRun = true;
        ConsoleScript.cheatsUsed = info.cheatedSave;
        PreRunScript.SelectedCharacter = info.character;
        RunSettings preset = RunSettings.presets.Find(p => p.presetName == info.preset);
        if (preset != null) WorldGeneration.runSettings = preset;
        WorldGeneration world = WorldGeneration.world;
        if (world != null)
        {
            world.biomeDepth = info.biome;
            world.totalTraveled = info.totalTraveled;
            if (world.body != null) world.body.charType = info.character;
        }
        return true;
    }
}
