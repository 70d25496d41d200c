using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;

namespace PdfBatchEditor.Services;

/// <summary>
/// Helps the user grant macOS Files &amp; Folders access when a write under a protected
/// home folder (Desktop, Documents, Downloads) is blocked, by offering to open the
/// Privacy &amp; Security settings.
/// </summary>
public static class TccPromptHelper
{
    private const string PrivacyFilesAndFoldersUrl =
        "x-apple.systempreferences:com.apple.preference.security?Privacy_FilesAndFolders";

    /// <summary>
    /// Best-effort: warns the user that we hit a protected folder. Safe to call from any
    /// context (background thread or main thread). No-op off Mac Catalyst. Presentation is
    /// scheduled on the main thread so the UI <c>DisplayAlert</c> always runs on the UI thread.
    /// </summary>
    public static void MaybePromptOpenPrivacySettings(string? path, string? detail, IMessageService? messages = null)
    {
        // This only applies to macOS folder privacy; on other platforms nothing happens.
        if (!OperatingSystem.IsMacCatalyst())
            return;

        var folderName = ClassifyProtectedFolder(path);
        if (folderName == null)
            return;

        if (messages != null)
        {
            // The warning text is posted to the message log at once on the calling thread, before
            // the dialog.
            messages.AddWarning(
                $"macOS is blocking writes to your {folderName} folder. " +
                $"Open System Settings → Privacy & Security → Files & Folders and enable the \"{folderName}\" toggle for PDF Batch Editor.");
        }

        var title = $"Allow access to {folderName}?";
        var body = $"macOS is blocking writes to your {folderName} folder.\n\n" +
                   $"Open System Settings → Privacy & Security → Files & Folders, " +
                   $"and enable the \"{folderName}\" toggle for PDF Batch Editor. " +
                   $"Then run the operation again.";

        // The dialog is queued without waiting, so the caller goes on right away.
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            try
            {
                var page = ResolveActivePage();
                // With no page to show a dialog, the Settings pane opens directly and no
                // confirmation is asked.
                if (page == null)
                {
                    await Launcher.Default.OpenAsync(new Uri(PrivacyFilesAndFoldersUrl));
                    return;
                }

                var open = await page.DisplayAlert(
                    title,
                    body,
                    "Open Privacy Settings",
                    "Cancel");
                if (open)
                    await Launcher.Default.OpenAsync(new Uri(PrivacyFilesAndFoldersUrl));
            }
            catch (Exception ex)
            {
                // If the UI host is gone (process teardown, etc.) still try the OS route.
                _ = ex;
                try { await Launcher.Default.OpenAsync(new Uri(PrivacyFilesAndFoldersUrl)); }
                catch (Exception) { }
            }
        });
    }

    private static Page? ResolveActivePage()
    {
        var app = Application.Current;
        if (app == null)
            return null;

        try
        {
            // Prefer any open window — avoids MainPage being null on early layout or edge cases.
            var windows = app.Windows;
            if (windows != null && windows.Count > 0)
            {
                foreach (var window in windows)
                {
                    if (window?.Page != null)
                        return window.Page;
                }
            }
        }
        catch (Exception)
        {
            // ignored
        }

        // MainPage is used only when no window has a page or reading the window list throws.
        return app.MainPage;
    }

    /// <summary>
    /// Returns the user-facing folder label (Downloads, Documents, Desktop) when the path
    /// is rooted directly under one of those protected home folders, or <c>null</c> if it
    /// is not (or we cannot resolve the home dir).
    /// </summary>
    private static string? ClassifyProtectedFolder(string? path)
    {
        if (string.IsNullOrEmpty(path))
            return null;

        string? home;
        try
        {
            home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        }
        catch
        {
            return null;
        }

        if (string.IsNullOrEmpty(home))
            return null;

        string full;
        try
        {
            full = Path.GetFullPath(path);
        }
        catch
        {
            return null;
        }

        // Only Desktop, Documents and Downloads trigger the prompt; other home folders return
        // null.
        if (IsUnder(full, home, "Desktop"))   return "Desktop";
        if (IsUnder(full, home, "Documents")) return "Documents";
        if (IsUnder(full, home, "Downloads")) return "Downloads";
        return null;
    }

    private static bool IsUnder(string fullPath, string home, string folderName)
    {
        var protectedRoot = Path.Combine(home, folderName);
        // The separator is added so that "Desktop2" is not treated as lying under "Desktop". Case
        // is ignored to match the default macOS file system.
        return fullPath.Equals(protectedRoot, StringComparison.OrdinalIgnoreCase) ||
               fullPath.StartsWith(protectedRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }
}
