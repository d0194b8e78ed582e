/*
 * Persists user preferences as indented JSON in a per-user local application data folder. Load
 * falls back to defaults when the file is absent, unreadable or malformed. Save creates the folder
 * and overwrites the file, and its I/O errors are not caught here.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace M_Transparent;

internal sealed class AppSettings
{
    private static readonly string SettingsDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppMetadata.AppName);
    private static readonly string SettingsPath = Path.Combine(SettingsDirectory, "settings.json");

    /// <summary>
    /// Nullable, so a file without this value deserializes to null rather than zero.
    /// </summary>
    public int? WindowMode { get; set; }
    /// <summary>
    /// Properties missing from the JSON keep these initializer values, because the deserializer
    /// only sets the properties it finds.
    /// </summary>
    public int OpacityPercent { get; set; } = 80;
    public bool AllWindows { get; set; } = true;
    public bool StartWithWindows { get; set; }
    public bool FolderTransparencyEnabled { get; set; }
    public int FolderOpacityPercent { get; set; } = 69;
    public bool TaskbarTransparencyEnabled { get; set; }
    public int TaskbarOpacityPercent { get; set; } = 69;
    public bool AutomaticUpdateChecks { get; set; } = true;
    public bool DarkMode { get; set; }
    public List<SelectedProgramSetting> SelectedPrograms { get; set; } = new();

    public static AppSettings Load()
    {
        // Any read or parse failure is swallowed and yields a fresh instance with the property
        // defaults.
        try
        {
            if (File.Exists(SettingsPath))
            {
                // A file holding the JSON literal null deserializes to null, which is replaced by
                // defaults.
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsPath)) ?? new AppSettings();
            }
        }
        catch
        {
        }

        return new AppSettings();
    }

    public void Save()
    {
        Directory.CreateDirectory(SettingsDirectory);
        var options = new JsonSerializerOptions { WriteIndented = true };
        File.WriteAllText(SettingsPath, JsonSerializer.Serialize(this, options));
    }
}

internal sealed class SelectedProgramSetting
{
    public string ProcessName { get; set; } = string.Empty;
    public int OpacityPercent { get; set; } = 69;
}
