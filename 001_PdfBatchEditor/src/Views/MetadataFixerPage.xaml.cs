/*
 * Code-behind for a modal page that converts the Subject metadata of each listed PDF to uppercase,
 * using the file list and output folder from the MetadataViewModel in its BindingContext. Only
 * failures are written into the view model's Results; successful files appear solely as a count in
 * the closing alert.
 */
using Seltevan.PdfEditor;
using Microsoft.Maui.Controls;
using PdfBatchEditor.Models;
using PdfBatchEditor.Services;
using PdfBatchEditor.ViewModels;

namespace PdfBatchEditor.Views;

public partial class MetadataFixerPage : ContentPage
{
    public MetadataFixerPage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Pops from the modal stack, so this closes the page only when it was shown modally.
    /// </summary>
    private async void OnClose(object sender, EventArgs e) => await Navigation.PopModalAsync();

    private async void OnFixUpperCaseSubject(object sender, EventArgs e)
    {
        // Both a missing or wrong-typed binding context and an empty file list lead to the same
        // alert.
        if (BindingContext is not MetadataViewModel vm || vm.ActiveFileCount == 0)
        {
            await DisplayAlertAsync("Error", "Please add PDF files first.", "OK");
            return;
        }

        vm.IsProcessing = true;
        // Allow UI to update before sync operation
        await Task.Yield();

        float fontSize = 10f;

        var (fixedResults, failedResults) = PdfMetadataFixer.FixSubjectUpperCaseWithFailures(vm.Files.Select(f => f.FullPath), vm.OutputFolder, fontSize);

        // Build results display from failures
        vm.Results.Clear();

        if (failedResults.Count > 0)
        {
            // Add failures as error entries
            foreach (var failure in failedResults)
            {
                // Known status strings get friendlier text, and any other status is shown as it
                // is.
                string failureReason = failure.Status switch
                {
                    "No Subject" => "No Subject metadata found",
                    "Already Uppercase" => "Subject already uppercase",
                    "Failed" => "Failed - Check PDF file",
                    _ => failure.Status
                };

                vm.Results.Add(new MetadataFileResult
                {
                    FileName = failure.FileName,
                    Success = false,
                    FieldsChanged = 0,
                    Error = failureReason,
                    Changes = new List<string>(),
                    Details = $"{failure.Path}\n✗ {failureReason}"
                });
            }
        }

        // Runs after every failure entry has been added and before IsProcessing is cleared.
        vm.UpdateCounts();
        vm.IsProcessing = false;

        int fixedCount = fixedResults.Count;
        int failedCount = failedResults.Count;

        // "file" gets an "s" whenever the fixed count isn't 1: 0 files, 1 file, 3 files.
        await DisplayAlertAsync(
            "Fix Complete",
            $"✓ Fixed {fixedCount} PDF file{(fixedCount != 1 ? "s" : "")}\nFailed: {failedCount}\n\nMetadata 'Subject' field converted to UPPERCASE.\n\nTap Results tab to see details.",
            "OK");
    }
}
