using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using ValviRo.Launcher.Services;

namespace ValviRo.Launcher;

public sealed partial class UpdateWindow : Window
{
    private readonly LauncherUpdateService _updates;
    private readonly Func<Window> _next;
    private readonly CancellationTokenSource _lifetime = new();

    public UpdateWindow(LauncherUpdateService updates, Func<Window> next)
    {
        InitializeComponent();
        _updates = updates;
        _next = next;
        Opened += async (_, _) => await CheckAsync();
        Closed += (_, _) => _lifetime.Cancel();
    }

    private async Task CheckAsync()
    {
        try
        {
            var update = await _updates.CheckAsync(_lifetime.Token);
            if (update is not null)
            {
                UpdateStatusText.Text = $"Téléchargement de la mise à jour {update.Version}…";
                UpdateProgress.IsIndeterminate = false;
                var installerPath = await _updates.DownloadAsync(update, new Progress<double>(value => UpdateProgress.Value = value), _lifetime.Token);
                UpdateStatusText.Text = "Installation de la mise à jour…";
                LauncherUpdateService.StartInstaller(installerPath);
                Close();
                return;
            }
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
            return;
        }
        catch
        {
            /* Sans mise à jour disponible, le launcher s'ouvre normalement. */
        }

        var next = _next();
        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.MainWindow = next;
        next.Show();
        Close();
    }
}
