/*
 * Lets the user choose a RAM amount and open the install folder. The constructor loads the saved
 * RAM from a JSON file under the roaming app-data folder, clamps it to the slider's range and
 * keeps the label in step with the slider. Saving writes the slider value back as a UserSettings
 * record and closes the window.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace ValviRo.Launcher;

public sealed partial class SettingsWindow : Window
{
    private readonly string _settingsPath;

    public SettingsWindow(int defaultRamMb, string installDirectory)
    {
        InitializeComponent();
        _settingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ObroRen", "launcher-settings.json");
        InstallPathBox.Text = installDirectory;
        RamSlider.Value = Math.Clamp(LoadRam(defaultRamMb), (int)RamSlider.Minimum, (int)RamSlider.Maximum);
        RamSlider.PropertyChanged += (_, args) =>
        {
            if (args.Property.Name == "Value")
            {
                UpdateRamLabel();
            }
        };
        UpdateRamLabel();
    }

    private int LoadRam(int fallback)
    {
        try
        {
            if (File.Exists(_settingsPath))
            {
                // A missing file, a null JSON result or any read or parse error falls back to the
                // caller's default.
                return JsonSerializer.Deserialize<UserSettings>(File.ReadAllText(_settingsPath))?.RamMb ?? fallback;
            }
        }
        catch
        {
        }

        return fallback;
    }

    private void UpdateRamLabel()
    {
        // Shows the megabyte value as whole gigabytes, so 6144 becomes "6 Go".
        RamValue.Text = $"{RamSlider.Value / 1024d:0} Go";
    }

    private void SaveSettings(object? sender, RoutedEventArgs e)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_settingsPath)!);
        File.WriteAllText(_settingsPath, JsonSerializer.Serialize(new UserSettings((int)RamSlider.Value), new JsonSerializerOptions { WriteIndented = true }));
        Close();
    }

    private void OpenInstallDirectory(object? sender, RoutedEventArgs e)
    {
        // Creating the folder first means there is always a folder to show, even before anything
        // is installed.
        Directory.CreateDirectory(InstallPathBox.Text!);
        // Picks the platform's folder opener; ArgumentList passes the path as one argument, even
        // if it contains spaces.
        var fileName = RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
            ? "explorer.exe"
            : RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? "open" : "xdg-open";
        var startInfo = new ProcessStartInfo(fileName) { UseShellExecute = false };
        startInfo.ArgumentList.Add(InstallPathBox.Text!);
        Process.Start(startInfo);
    }

    private void CloseWindow(object? sender, RoutedEventArgs e)
    {
        Close();
    }
}

public sealed record UserSettings(int RamMb);
