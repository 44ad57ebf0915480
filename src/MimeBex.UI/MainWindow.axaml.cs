/*
 * Code-behind of the main window; InitializeComponent loads its XAML layout.
 */
using Avalonia.Controls;

namespace MimeBex.UI;

public sealed partial class MainWindow : Window
{
    public MainWindow() => InitializeComponent();
}
