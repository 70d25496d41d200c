/*
 * Hosts the Rename screen's template editor, working on a single observable collection of rename
 * patterns that is shared with the view model and read back from the list view in every handler.
 * Patterns are added from the entry form, loaded from a picked JSON file, saved in one of three
 * ways, or cleared through a confirmation or a messenger reset. After each of these changes,
 * OnPreview refreshes the enabled-pattern list, the hit-count label, the selection summary and the
 * rename button, then broadcasts a preview-changed message. File operations log through the
 * runtime manager and report failures in an error alert.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Messaging;
using PdfBatchEditor.Models;
using PdfBatchEditor.Services;
using PdfBatchEditor.ViewModels;

namespace PdfBatchEditor.Views;

public partial class RenameTemplatePage : ContentPage
{
    /// <summary>
    /// Builds the view over the Rename screen's pattern collection and subscribes to reset messages.
    /// </summary>
    public RenameTemplatePage(RenameViewModel vm)
    {
        InitializeComponent();
        BindingContext = vm;

        // The view model's collection becomes the list's source, so later casts of ItemsSource
        // reach that same instance; if the source is ever something else, the null-conditional
        // Clear and Add calls do nothing.
        PatternsList.ItemsSource = vm.Patterns;

        // The weak registration lets the page be collected without unregistering.
        WeakReferenceMessenger.Default.Register<AppMessage<string>>(this, (r, m) =>
        {
            // A full reset also clears the preview, but UpdatePreview alone does not refresh the
            // selection summary or the rename button.
            if (m.Value == Messages.ResetRename)
            {
                (PatternsList.ItemsSource as ObservableCollection<RenamePattern>)?.Clear();
                UpdatePreview();
            }
            // This request clears the patterns without refreshing any preview or selection UI.
            if (m.Value == Messages.RequestRenameReset)
            {
                (PatternsList.ItemsSource as ObservableCollection<RenamePattern>)?.Clear();
            }
        });
    }

    private void UpdateSelectionUi()
    {
        // Only enabled patterns appear in the selection summary. A missing or differently typed
        // source gives an empty list, which shows the empty hint.
        var selected = (PatternsList.ItemsSource as ObservableCollection<RenamePattern>)?
            .Where(p => p.IsEnabled)
            .ToList() ?? new List<RenamePattern>();

        SelectedRenameList.ItemsSource = selected;
        EmptyRenameHint.IsVisible = selected.Count == 0;
    }

    private async void OnLoad(object s, EventArgs e)
    {
        try
        {
            // The file type is declared per platform: a uniform type identifier on Apple
            // platforms, a MIME type on Android and an extension on Windows.
            var pick = await FilePicker.PickAsync(new PickOptions
            {
                PickerTitle = "Load Rename Template",
                FileTypes = new FilePickerFileType(new Dictionary<DevicePlatform, IEnumerable<string>>
                {
                    { DevicePlatform.iOS, new[] { "public.json" } },
                    { DevicePlatform.Android, new[] { "application/json" } },
                    { DevicePlatform.WinUI, new[] { ".json" } },
                    { DevicePlatform.MacCatalyst, new[] { "public.json" } },
                })
            });

            // A null result means the picker was dismissed, so nothing is changed or logged.
            if (pick == null) return;

            var templateManager = ServiceHelper.Get<TemplateManager>();
            var runtime = ServiceHelper.Get<AppRuntimeManager>();

            // Loading replaces the patterns instead of merging them. Parsing runs before the
            // Clear, so if it throws, the current patterns stay and the catch reports the error.
            var loaded = templateManager.LoadRenamePatterns(pick.FullPath);
            (PatternsList.ItemsSource as ObservableCollection<RenamePattern>)?.Clear();
            foreach (var p in loaded)
            {
                (PatternsList.ItemsSource as ObservableCollection<RenamePattern>)?.Add(p);
            }

            await runtime.LogEntryAsync(new LogEntry
            {
                Timestamp = DateTime.UtcNow,
                Level = LogLevel.Info,
                Source = "RenameView",
                Category = Category.FileIo,
                Message = "Rename template opened from Rename tab",
                Exception = null
            });

            // Stored rename templates are checked for a name containing ".local." in any letter
            // case. A match adds only a debug log entry and does not change which file was opened.
            var localMatches = templateManager.GetMatches(null, "RenamePatterns");

            var fileName = Path.GetFileName(pick.FullPath);

            if (localMatches.Any(m =>
                m.Contains(".local.", StringComparison.OrdinalIgnoreCase)))
            {
                fileName = Path.GetFileName(pick.FullPath);
                await runtime.LogEntryAsync(new LogEntry
                {
                    Timestamp = DateTime.UtcNow,
                    Level = LogLevel.Debug,
                    Source = "RenameView",
                    Category = Category.FileIo,
                    Message = "Rename Template Local Match Found at " + fileName,
                    Exception = null
                });
            }

            // Other listeners learn the opened file's bare name, not its full path.
            WeakReferenceMessenger.Default.Send(
                new AppMessage<string>(Messages.RenameTemplateOpenedBy, fileName));

            AppStatusBar.EmphasizePath(fileName);

            // The preview is refreshed only after a successful load.
            OnPreview(s, e);
        }
        catch (Exception ex)
        {
            await AppAlerts.ErrorAsync(ex.Message);

            await ServiceHelper.Get<AppRuntimeManager>().LogEntryAsync(new LogEntry
            {
                Timestamp = DateTime.UtcNow,
                Level = LogLevel.Error,
                Source = "RenameView",
                Category = Category.FileIo,
                Message = "Rename template load failed",
                Exception = ex
            });
        }
    }
    private async void OnSaveAs(object s, EventArgs e)
    {
        try
        {
            // The nullable result picks the branch below: true overwrites the current template,
            // null saves and quits the app, and any other value leads to a Save As prompt.
            var confirm = await AppAlerts.ConfirmAsync(
                "Overwrite existing Rename template?\n\nCancel to Save As new. Ignore to commit to startup template & close app. Continue to overwrite current file.",
                title: "Confirm",
                kind: AppAlertKind.Caution,
                okText: "Overwrite",
                showSecondary: true,
                secondaryText: "Close App");
            // The list flashes in the accent colour and returns to a 15% tint two seconds later.
            // The continuation runs on the captured UI context because it sets a view property,
            // and it is not awaited, so the save goes ahead at once.
            PatternsList.BackgroundColor = Primary;
            var highlightReset = Task.Delay(2000).ContinueWith(_ => PatternsList.BackgroundColor = WithAlpha(Primary, (float)0.15), TaskScheduler.FromCurrentSynchronizationContext());

            var templateManager = ServiceHelper.Get<TemplateManager>();
            // A detached empty collection stands in when the list has no observable source, so
            // saving would write zero patterns.
            var patterns = (PatternsList.ItemsSource as ObservableCollection<RenamePattern>) ?? new ObservableCollection<RenamePattern>();

            if (confirm == true)
            {
                await templateManager.SaveCurrentRenamePatternsAsync(patterns);
                await ServiceHelper.Get<AppRuntimeManager>().LogEntryAsync(new LogEntry
                {
                    Timestamp = DateTime.UtcNow,
                    Level = LogLevel.Info,
                    Source = "RenameView",
                    Category = Category.FileIo,
                    Message = "Rename template overwritten",
                    Exception = null
                });
            }
            else if (confirm == null)
            {
                // This path saves through the same call as the overwrite branch. It then shows a
                // toast, waits two seconds and a modal alert before quitting.
                await templateManager.SaveCurrentRenamePatternsAsync(patterns);
                await AppAlerts.ToastAsync("Rename template saved.", Primary, AppAlertKind.Success);
                await Task.Delay(2000);
                // The app quits once the alert is dismissed, so nothing after this branch runs on
                // the close path.
                await DisplayAlertAsync("Saved", "Startup template updated. Application will now close.", "OK");
                Application.Current.Quit();
            }
            else
            {
                var saveAs = await DisplayPromptAsync("New Template", "Enter file name:", "Save", "Cancel", "my_template", 100);
                // A cancelled or blank name returns early, which skips the status message and the
                // preview refresh below.
                if (string.IsNullOrWhiteSpace(saveAs)) return;

                var path = templateManager.SaveRenamePatternsAs(saveAs, patterns);

                AppAlerts.ToastAsync(saveAs+".json stored as new order template.", Primary, AppAlertKind.Success);
                // The status bar shows a shortened path built from the storage folder name and the
                // entered name, without the extension.
                AppStatusBar.EmphasizePath($"...{TemplateStorage.FolderName}/{saveAs}");

                await ServiceHelper.Get<AppRuntimeManager>().LogEntryAsync(new LogEntry
                {
                    Timestamp = DateTime.UtcNow,
                    Level = LogLevel.Info,
                    Source = "RenameView",
                    Category = Category.FileIo,
                    Message = "Rename template saved as",
                    Exception = null
                });
            }
            // The count includes disabled patterns; for example, five patterns with two disabled
            // are reported as 5 rule(s).
            WeakReferenceMessenger.Default.Send(new AppMessage<string>(Messages.StatusChanged, $"Renamed using {patterns.Count} rule(s)"));
            WeakReferenceMessenger.Default.Send(new AppMessage<string>("RenameOpenedTemplate", ""));

            OnPreview(s, e);
        }
        catch (Exception ex)
        {
            await AppAlerts.ErrorAsync(ex.Message);
            await ServiceHelper.Get<AppRuntimeManager>().LogEntryAsync(new LogEntry
            {
                Timestamp = DateTime.UtcNow,
                Level = LogLevel.Error,
                Source = "RenameView",
                Category = Category.FileIo,
                Message = "Rename template save failed",
                Exception = ex
            });
        }
    }
    /// <summary>
    /// The refresh order is preview text and hit counts, then the selection summary, then the
    /// rename gate. OnSelectionChanged rebuilds the selection summary a second time.
    /// </summary>
    private void OnPreview(object? sender, EventArgs e)
    {
        UpdatePreview();
        UpdateSelectionUi();
        UpdateRenameGate();
        OnSelectionChanged(sender!, new EventArgs());

        // The "Rename" payload tells listeners which screen's preview data changed.
        WeakReferenceMessenger.Default.Send(new AppMessage<string>(Messages.PreviewDataChanged, "Rename"));
    }

    private void UpdatePreview()
    {
        try
        {
            var patterns = (PatternsList.ItemsSource as ObservableCollection<RenamePattern>) ?? new ObservableCollection<RenamePattern>();
            var service = ServiceHelper.Get<RenameService>();
            // The loop below reads patterns[i] for each preview row, so it relies on PreviewList
            // returning at most one row per pattern, in the same order. An extra row throws, and
            // the outer catch ends the whole refresh.
            var preview = service.PreviewList(patterns);
            var list = (PatternsList.ItemsSource as ObservableCollection<RenamePattern>)?.Where(p => p.IsEnabled).ToList();

            // The preview list is bound to the enabled pattern objects themselves, not to the
            // formatted preview strings.
            PreviewList.ItemsSource = list;

            var rows = new System.Collections.Generic.List<string>();
            for (int i = 0; i < preview.Count; i++)
            {
                var pat = patterns[i];
                // Each preview row is split on the arrow separator; a row without one gives an
                // empty replacement.
                var parts = preview[i].Split(" → ");
                var original = parts.Length > 0 ? parts[0] : "";
                var replacement = parts.Length > 1 ? parts[1] : "";

                var flags = new List<string>();
                if (pat.RemoveSeparators) flags.Add("RemoveSep");
                if (pat.ToUpper) flags.Add("ToUpper");
                if (pat.ToLower) flags.Add("ToLower");
                if (pat.Capitalize) flags.Add("Capitalize");

                // Active case and separator options are appended in brackets, for example "a → b
                // [RemoveSep, ToUpper]".
                var flagsText = flags.Count > 0 ? $" [{string.Join(", ", flags)}]" : string.Empty;
                rows.Add($"{original} → {replacement}{flagsText}");
            }

            // The rename button is enabled only when CannotRename reports false.
            RenameButton.IsEnabled = !CannotRename();

            // Update match counts per enabled pattern based on current editor text
            try
            {
                var currentInput = PreviewSourceEditor.Text ?? string.Empty;
                var analyzer = ServiceHelper.Get<PromptAnalyzer>();
                // The hit analysis runs over the editor's current text, with null treated as
                // empty.
                var analyze = analyzer.Analyze(currentInput, patterns, 5);

                // Build map from pattern instance to its "# N" label
                var labels = new Dictionary<RenamePattern, string>();
                // Labels are numbered by position in the full list, disabled patterns included, so
                // the third pattern is always "# 3".
                for (int i = 0; i < patterns.Count; i++)
                {
                    labels[patterns[i]] = $"# {i + 1}";
                }

                for (int i = 0; i < preview.Count; i++)
                {
                    HitCountsLabel.Text = string.Empty;
                }

                foreach (var pat in patterns)
                {
                    if (!pat.IsEnabled)
                        continue;

                    // Only enabled patterns with at least one hit are listed. For example, if
                    // patterns 1 and 3 have 2 and 4 hits, the label becomes "# 1 [2 matched] # 3
                    // [4 matched]", and TrimStart removes the leading space of the first append.
                    if (analyze.PatternHits.TryGetValue(pat, out var hits) && hits.Count > 0)
                    {
                        HitCountsLabel.Text = $"{HitCountsLabel.Text} {labels[pat]} [{hits.Count} matched]".TrimStart();
                    }
                }

            }
            catch
            {
                // Best-effort only - ignore any analysis failures in UI
            }
        }
        catch
        {
            // swallow preview errors
        }
    }

    private async void OnAdd(object s, EventArgs e)
    {
        // The new pattern copies the form as it is now; the form is not cleared afterwards, so the
        // same values can be added again.
        var pat = new RenamePattern { FindText = FindEntry.Text ?? string.Empty, IsRegex = FindRegexSwitch.IsToggled, ReplaceText = ReplaceEntry.Text ?? string.Empty, IsReplaceRegex = ReplaceRegexSwitch.IsToggled, RemoveSeparators = RemoveSepSwitch.IsToggled, ToUpper = UpperSwitch.IsToggled, ToLower = LowerSwitch.IsToggled, Capitalize = CaptSwitch.IsToggled };
        var pats = (PatternsList.ItemsSource as ObservableCollection<RenamePattern>) ?? new ObservableCollection<RenamePattern>();
        pats.Add(pat);
        // Assigning the source again matters only when a new collection was created because the
        // list had none.
        PatternsList.ItemsSource = pats;
        OnPreview(s, e);

        await ServiceHelper.Get<AppRuntimeManager>().LogEntryAsync(new LogEntry
        {
            Timestamp = DateTime.UtcNow,
            Level = LogLevel.Debug,
            Source = "RenameView",
            Category = Category.Ui,
            Message = "Rename pattern added",
            Exception = null
        });
    }

    private async void OnNew(object s, EventArgs e)
    {
        try
        {
            var confirm = await AppAlerts.ConfirmAsync(
                "Really reset all patterns?",
                title: "Confirm",
                kind: AppAlertKind.Caution);

            // Only an explicit confirmation resets anything; any other result leaves the patterns
            // and form untouched.
            if (confirm == true)
            {
                PatternsList.BackgroundColor = Primary;
                var highlightReset = Task.Delay(2000).ContinueWith(_ => PatternsList.BackgroundColor = WithAlpha(Primary, (float)0.15), TaskScheduler.FromCurrentSynchronizationContext());
                // Only the find and replace fields and their regex switches are reset; the
                // separator and case switches keep their state.
                FindEntry.Text = string.Empty;
                FindRegexSwitch.IsToggled = false;
                ReplaceEntry.Text = string.Empty;
                ReplaceRegexSwitch.IsToggled = false;
                PreviewList.ItemsSource = null;
                (PatternsList.ItemsSource as ObservableCollection<RenamePattern>)?.Clear();
                // Just the selection summary is refreshed here, not the rename button or the hit
                // counts.
                UpdateSelectionUi();
                await ServiceHelper.Get<AppRuntimeManager>().LogEntryAsync(new LogEntry
                {
                    Timestamp = DateTime.UtcNow,
                    Level = LogLevel.Warning,
                    Source = "RenameView",
                    Category = Category.Validation,
                    Message = "Rename patterns reset",
                    Exception = null
                });
            }
        }
        catch (Exception ex)
        {
            await ServiceHelper.Get<AppRuntimeManager>().LogEntryAsync(new LogEntry
            {
                Timestamp = DateTime.UtcNow,
                Level = LogLevel.Error,
                Source = "RenameView",
                Category = Category.Validation,
                Message = "Rename patterns reset failed",
                Exception = ex
            });
        }
    }

    private void OnCopyPreview(object? sender, EventArgs e)
    {
        try
        {
            var content = PreviewSourceEditor.Text ?? string.Empty;
            // The copied text is the preview source editor's content, not the generated rename
            // rows.
            Clipboard.SetTextAsync(content);
        }
        catch
        {

        }
    }

    private async void OnClose(object? sender, EventArgs e) => await Navigation.PopModalAsync();

    /// <summary>
    /// The accent colour is looked up in the application resources on each access.
    /// </summary>
    private static Color Primary => (Color)Application.Current!.Resources["AccentColor"];

    private static Color WithAlpha(Color color, float alpha) => color.WithAlpha(alpha);

    /// <summary>True when the Rename screen cannot rename yet (see <see cref="RenameViewModel.CanRename"/>).</summary>
    private bool CannotRename() => BindingContext is not RenameViewModel { CanRename: true };

    /// <summary>
    /// The same gate is also applied inside UpdatePreview, so both paths leave the button state in
    /// agreement with the view model.
    /// </summary>
    private void UpdateRenameGate() => RenameButton.IsEnabled = !CannotRename();

    private void OnSelectionChanged(object? sender, EventArgs e) => UpdateSelectionUi();
}
