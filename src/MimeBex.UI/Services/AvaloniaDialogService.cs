/*
 * Shows message boxes and a folder picker as modal windows over the owner, and hands the answer
 * straight back to the caller. Show builds a small window in code with either an OK button or
 * Yes/No buttons. Each button stores its value in a captured local and closes the window. Wait
 * keeps the caller on the UI thread, still processing events, until ShowDialog's task completes.
 * PickFolder waits the same way on the storage provider, first for the start folder and then for
 * the picker.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;

namespace MimeBex.UI.Services;

/// <summary>
/// Modal dialogs over the main window. The view model calls them synchronously, so each one waits
/// in a nested dispatcher frame until the dialog closes.
/// </summary>
public sealed class AvaloniaDialogService(Window owner) : IDialogService
{
    public void ShowError(string message, string title = "Ошибка") => Show(message, title, question: false);

    public void ShowInfo(string message, string title) => Show(message, title, question: false);

    public bool Confirm(string message, string title) => Show(message, title, question: true);

    public string? PickFolder(string title, string initialPath)
    {
        var storage = owner.StorageProvider;
        // The start folder is looked up only for a path that exists; otherwise the picker opens at
        // its own default location.
        var start = Directory.Exists(initialPath) ? Wait(storage.TryGetFolderFromPathAsync(initialPath)) : null;
        var picked = Wait(storage.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = title, SuggestedStartLocation = start }));
        // A cancelled picker returns an empty list, which gives null; a picked folder with no
        // local path also gives null.
        return picked.Count > 0 ? picked[0].TryGetLocalPath() : null;
    }

    private bool Show(string message, string title, bool question)
    {
        // If the window is closed through its title bar, no button runs, so Confirm returns false.
        var answer = false;
        var dialog = new Window
        {
            Title = title,
            SizeToContent = SizeToContent.WidthAndHeight,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        // A question gets Да→true and Нет→false; any other message gets a single OK→true.
        foreach (var (text, value) in question ? new[] { ("Да", true), ("Нет", false) } : [("OK", true)])
        {
            var button = new Button { Content = text, MinWidth = 80, HorizontalContentAlignment = HorizontalAlignment.Center };
            button.Click += (_, _) =>
            {
                answer = value;
                dialog.Close();
            };
            buttons.Children.Add(button);
        }
        dialog.Content = new StackPanel
        {
            Margin = new Thickness(20),
            Spacing = 16,
            Children = { new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, MaxWidth = 460 }, buttons }
        };
        Wait(dialog.ShowDialog<object?>(owner));
        return answer;
    }

    private static T Wait<T>(Task<T> task)
    {
        var frame = new DispatcherFrame();
        // The continuation runs on the thread pool and posts back to the UI thread to end the
        // frame. It also fires for a task that is already complete, so the pushed frame exits at
        // once.
        task.ContinueWith(_ => Dispatcher.UIThread.Post(() => frame.Continue = false), TaskScheduler.Default);
        Dispatcher.UIThread.PushFrame(frame);
        // The frame has ended, so the task is done. GetResult returns its value or rethrows its
        // exception unwrapped.
        return task.GetAwaiter().GetResult();
    }
}
