// Stand-in for the game's settings: registered settings by id (name), and the settings menu that spawns one row
// per setting of the selected tab.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public class Setting
{
    public enum SettingCategory { Gameplay, Graphics, Audio, Controls, Mods }
    public SettingCategory category;
    public string name, displayName, description;
    public Action<Setting> onChanged;
    public virtual string ValueText => "";
}

public class SettingBool : Setting
{
    public bool value;
    public override string ValueText => value ? "On" : "Off";
    public void SetValue(bool v) { value = v; onChanged?.Invoke(this); }
}

public class SettingDropdown : Setting
{
    public int value;
    public List<string> options = new List<string>();
    public override string ValueText => value >= 0 && value < options.Count ? options[value] : value.ToString();
    public void SetValue(int v) { value = v; onChanged?.Invoke(this); }
}

public static class Settings
{
    // In menu-row order.
    public static readonly List<Setting> settings = new List<Setting>();

    // Adds a setting, or replaces the one registered under the same name.
    public static void Add(Setting setting)
    {
        int index = settings.FindIndex(s => s.name == setting.name);
        if (index >= 0) settings[index] = setting;
        else settings.Add(setting);
    }

    public static T Get<T>(string id) where T : Setting => settings.Find(s => s.name == id) as T;

    public static IEnumerable<Setting> GetAllSettings() => settings;
}

public class SettingsMenu : MonoBehaviour
{
    public RectTransform content;
    private List<GameObject> spawnedSettings = new List<GameObject>();
    const float RowHeight = 30f;

    public void SelectTab(Setting.SettingCategory category)
    {
        foreach (GameObject row in spawnedSettings) Destroy(row);
        spawnedSettings.Clear();
        foreach (Setting setting in Settings.GetAllSettings())
        {
            if (setting.category != category) continue;
            var row = new GameObject(setting.name, typeof(RectTransform)).GetComponent<RectTransform>();
            row.SetParent(content, false);
            row.sizeDelta = new Vector2(400f, RowHeight);
            row.anchoredPosition = new Vector2(0f, -RowHeight * spawnedSettings.Count);
            var label = new GameObject("Label", typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
            label.transform.SetParent(row, false);
            label.text = (setting.displayName ?? setting.name) + ": " + setting.ValueText;
            spawnedSettings.Add(row.gameObject);
        }
        content.sizeDelta = new Vector2(400f, RowHeight * spawnedSettings.Count);
    }

    public void Close() => gameObject.SetActive(false);
}
