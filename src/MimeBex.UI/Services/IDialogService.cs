namespace MimeBex.UI.Services;

/// <summary>Modal messages and pickers. Each call waits until the player closes the dialog.</summary>
public interface IDialogService
{
    void ShowError(string message, string title = "Ошибка");

    void ShowInfo(string message, string title);

    /// <summary>A Yes/No question; true when the player answers Yes.</summary>
    bool Confirm(string message, string title);

    /// <summary>The chosen folder, or null when the picker was cancelled.</summary>
    string? PickFolder(string title, string initialPath);
}
