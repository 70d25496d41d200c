/*
 * Lets a MAUI view on Mac Catalyst accept files dragged in from outside the app. The extension
 * method waits until the view has a native UIView, then attaches a drop interaction whose delegate
 * is NativeDropHandler. On drop, the handler loads each item's URL asynchronously, filters paths
 * by extension, and passes the accepted paths to the callback once, on the main thread.
 */
using Foundation;
using ObjCRuntime;
using UIKit;

namespace PdfBatchEditor.Platforms.MacCatalyst;

public class NativeDropHandler : NSObject, IUIDropInteractionDelegate
{
    private readonly Action<string[]> _onFilesDropped;
    /// <summary>
    /// Null or empty means no filtering. Entries are compared with Path.GetExtension output, so
    /// they need the leading dot: ".pdf" matches "/docs/A.PDF".
    /// </summary>
    private readonly string[]? _allowedExtensions;

    public NativeDropHandler(Action<string[]> onFilesDropped, string[]? allowedExtensions = null)
    {
        _onFilesDropped = onFilesDropped;
        _allowedExtensions = allowedExtensions;
    }

    [Export("dropInteraction:canHandleSession:")]
    public bool CanHandleSession(UIDropInteraction interaction, IUIDropSession session)
        => session.CanLoadObjects(new Class(typeof(NSUrl)));

    [Export("dropInteraction:sessionDidUpdate:")]
    public UIDropProposal SessionDidUpdate(UIDropInteraction interaction, IUIDropSession session)
        => new UIDropProposal(UIDropOperation.Copy);

    [Export("dropInteraction:performDrop:")]
    public void PerformDrop(UIDropInteraction interaction, IUIDropSession session)
    {
        // Load callbacks may run on other threads, so every add to this list is locked.
        var paths = new List<string>();
        var itemCount = session.Items.Length;
        var processedCount = 0;

        foreach (var item in session.Items)
        {
            item.ItemProvider.LoadObject(new Class(typeof(NSUrl)), (data, error) =>
            {
                // A failed load or a non-URL result adds nothing but still falls through to the
                // counting step.
                if (data is NSUrl url)
                {
                    url.StartAccessingSecurityScopedResource();
                    var path = url.Path;
                    if (!string.IsNullOrEmpty(path))
                    {
                        if (_allowedExtensions is null || _allowedExtensions.Length == 0)
                        {
                            lock (paths) paths.Add(path);
                        }
                        else
                        {
                            var ext = Path.GetExtension(path).ToLowerInvariant();
                            if (_allowedExtensions.Any(e => e.Equals(ext, StringComparison.OrdinalIgnoreCase)))
                            {
                                lock (paths) paths.Add(path);
                            }
                        }
                    }
                }

                // Each callback is counted after its path is added, and only the callback that
                // brings the count up to the item count reports, so the handler runs once with
                // every accepted path, even when some items fail to load.
                var processed = Interlocked.Increment(ref processedCount);
                // With three items where one fails, the counts reach 1, 2, 3 and only the third
                // callback reports, with two paths.
                if (processed >= itemCount)
                {
                    // Data arrives on a background thread; hop back to the main thread before
                    // touching any UI (alert/confirm dialogs, ViewModel updates bound to UI).
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        // If every item was filtered out or failed, the callback is not invoked.
                        if (paths.Count > 0)
                        {
                            _onFilesDropped(paths.ToArray());
                        }
                    });
                }
            });
        }
    }
}

public static class NativeDropExtensions
{
    public static void AttachNativeDropHandler(this Microsoft.Maui.Controls.View view, Action<string[]> onFilesDropped, string[]? allowedExtensions = null)
    {
        view.HandlerChanged += (s, e) =>
        {
            if (view.Handler?.PlatformView is UIView uiView)
            {
                // A new interaction is added each time the handler changes to a UIView.
                var dropInteraction = new UIDropInteraction(new NativeDropHandler(onFilesDropped, allowedExtensions));
                uiView.AddInteraction(dropInteraction);
            }
        };
    }
}
