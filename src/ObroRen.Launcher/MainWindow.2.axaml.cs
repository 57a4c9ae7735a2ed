using Avalonia.Controls;

namespace ValviRo.Launcher;

public sealed partial class MainWindow : Window
{
}
