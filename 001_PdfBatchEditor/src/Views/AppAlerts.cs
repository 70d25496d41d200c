using PdfBatchEditor.Services;

namespace PdfBatchEditor.Views;

public enum AppAlertKind { Caution, Success }

/// <summary>
/// Alerts on the app's main page; short notices go to the app's message list.
/// </summary>
public static class AppAlerts
{
    private static Page MainPage => Application.Current!.Windows[0].Page!;

    /// <summary>True for <paramref name="okText"/>, null for <paramref name="secondaryText"/>, false for Cancel.</summary>
    public static async Task<bool?> ConfirmAsync(string message, string title, AppAlertKind kind, string okText = "OK",
        bool showSecondary = false, string? secondaryText = null)
    {
        if (!showSecondary)
            return await MainPage.DisplayAlertAsync(title, message, okText, "Cancel");
        var choice = await MainPage.DisplayActionSheetAsync($"{title}: {message}", "Cancel", null, okText, secondaryText);
        return choice == okText ? true : choice == secondaryText ? null : false;
    }

    public static Task ErrorAsync(string message) => MainPage.DisplayAlertAsync("Error", message, "OK");

    public static Task ToastAsync(string message, Color color, AppAlertKind kind)
    {
        ServiceHelper.Get<IMessageService>().AddInfo(message);
        return Task.CompletedTask;
    }
}

/// <summary>Shows which template file is in use, in the app's message list.</summary>
public static class AppStatusBar
{
    public static void EmphasizePath(string path) => ServiceHelper.Get<IMessageService>().AddInfo($"Rename template: {path}");
}
