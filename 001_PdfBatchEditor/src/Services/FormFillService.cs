using Seltevan.PdfEditor;
using PdfBatchEditor.Models;

namespace PdfBatchEditor.Services;

/// <summary>
/// Stateless apart from the message sink; every fill method reports per-file problems through it
/// and through the returned result rather than throwing, except on cancellation.
/// </summary>
public class FormFillService
{
    private readonly IMessageService _messages;

    public FormFillService(IMessageService messages)
    {
        _messages = messages;
    }

    /// <summary>
    /// Reads the fillable fields of a PDF and maps them into <see cref="FormField"/>s
    /// for on-screen editing.
    /// </summary>
    /// <remarks>
    /// <paramref name="splitDuplicateWidgets"/> decides whether widgets that share a field
    /// name are listed as one field or as one field per widget.
    /// </remarks>
    public async Task<(List<FormField> Fields, string? Error)> GetFieldsAsync(string filePath,
        bool splitDuplicateWidgets, CancellationToken ct)
    {
        // Allocated before the try so a failure still returns whatever fields were read so far
        // alongside the error text.
        var fields = new List<FormField>();
        try
        {
            var pdfBytes = await ReadFileBytesSharedAsync(filePath, ct);
            var seltevanFields = PdfFormFiller.GetFields(pdfBytes, splitDuplicateWidgets);

            // Ids start at 1 and follow the order the fields come back from the reader, so they
            // are only stable for one read of one file.
            int id = 1;
            foreach (var f in seltevanFields)
            {
                fields.Add(new FormField
                {
                    Id = id++,
                    Name = f.Name,
                    DisplayName = f.DisplayName ?? f.Name,
                    FieldType = f.Type.ToString(),
                    CurrentValue = f.Value ?? string.Empty,
                    Options = f.Options ?? new List<string>(),
                    HasDuplicateWidgets = f.HasDuplicateWidgets,
                });
            }
            return (fields, null);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { return (fields, ExceptionFormatting.FormatShort(ex)); }
    }

    /// <summary>
    /// Fills one template form per input file. Every input file is expected to share
    /// the same field layout; each yields its own output document. Performs a write
    /// probe before any work so sandbox / permission failures surface as one clean
    /// pre-flight message instead of "Failed to create directory" / "Access to the
    /// path is denied" once per file.
    /// </summary>
    /// <param name="fileNamePattern">Optional "save as" filename pattern. Tokens are resolved
    /// against the form fields themselves (see <see cref="OutputNaming"/>), e.g.
    /// <c>{first_name}_{last_name}</c>. Takes precedence over the per-field filename convention.</param>
    public async Task<FormFillResult> FillSingleAsync(
        List<PdfFileItem> files,
        IReadOnlyList<FormField> fields,
        bool flatten,
        bool splitDuplicateWidgets,
        PdfFormFieldAlignment textAlignment,
        OutputMode outputMode,
        string suffix,
        string folder,
        bool preserveSubfolders,
        bool applyWatermark,
        string watermarkText,
        IProgress<FormProgress> progress,
        CancellationToken ct,
        string? fileNamePattern = null)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var result = new FormFillResult();

        var fillOptions = new PdfFormFillOptions
        {
            TextAlignment = textAlignment,
            SplitDuplicateWidgets = splitDuplicateWidgets,
        };

        // Build field map once: exclude signature fields — they are placed as images, not
        // set as text values. Checkbox fields need their value normalized to match kid /AP.
        var fieldValues = new Dictionary<string, string>();
        foreach (var f in fields.Where(f => !f.IsSignature && !string.IsNullOrEmpty(f.Value)))
        {
            var value = f.Value!;
            if (f.IsCheckBox)
                value = NormalizeCheckboxValue(value, f.CheckedValue);
            fieldValues[f.Name] = value;
        }

        // Collect signature image placements once. Each signature field's value is the path
        // to a PNG/JPEG on disk; the image is placed into every file.
        var signatureFields = fields.Where(f => f.IsSignature && !string.IsNullOrWhiteSpace(f.Value))
            .Select(f => (f.Name, f.Value!))
            .ToList();

        // Pre-flight writability probe — abort the whole run with one clean message if any
        // resolved output folder isn't writable (sandbox / read-only share / etc.).
        var (writable, badPath, errMsg) = WriteAccessProbe.ProbeOutputDirs(
            files, outputMode, suffix, folder, preserveSubfolders, _messages, "Form fill");
        if (!writable)
        {
            result.FilesFailed = files.Count;
            result.FileErrors.Add((badPath, errMsg!));
            sw.Stop();
            result.Elapsed = sw.Elapsed;
            progress.Report(new FormProgress { TotalFiles = files.Count, StatusMessage = "Aborted" });
            return result;
        }

        // Resolve the "save as" filename plan once, from the shared field values.
        List<OutputNaming.NameSegment>? namePlan = null;
        string[] nameCols = Array.Empty<string>();
        if (!string.IsNullOrWhiteSpace(fileNamePattern))
        {
            var headers = new[] { "name" }
                .Concat(fields.Select(f => f.DisplayName))
                .Concat(fields.Select(f => f.Name)).ToArray();
            namePlan = OutputNaming.BuildNamePlan(fileNamePattern!, headers, out var unresolved);
            foreach (var tok in unresolved)
                _messages.AddWarning($"Filename pattern token \"{{{tok}}}\" doesn't match any field — it will be left blank.");
            var values = fields.Select(f => f.Value ?? string.Empty).ToArray();
            // Laid out to line up index for index with the headers array: slot 0 is the file name,
            // then each field value twice, once under its display name and once under its field
            // name. With fields A and B this gives headers [name, dispA, dispB, A, B] and values
            // [file, a, b, a, b].
            nameCols = new[] { string.Empty }.Concat(values).Concat(values).ToArray();
        }

        // Tracks names already handed out in this run so two files whose pattern yields the same
        // name get base, base_2, base_3 instead of overwriting each other.
        var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        for (int i = 0; i < files.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var file = files[i];

            progress.Report(new FormProgress
            {
                CurrentFileIndex = i,
                TotalFiles = files.Count,
                CurrentFileName = file.Name,
                StatusMessage = $"Filling {file.Name} ({i + 1}/{files.Count})",
            });

            try
            {
                // Resolve output path first so the directory given by the convention
                // can be created before we touch the template.
                var outputPath = FindReplaceService.ResolveOutputPath(
                    file.FullPath, outputMode, suffix, folder, preserveSubfolders, file.SourceRoot);

                // "Save as" pattern overrides the output filename (the saved copy — active by
                // itself; the copy vs. in-place choice still comes from the output settings).
                if (namePlan != null)
                {
                    // Slot 0 is the only per-file value; the field values are the same for every
                    // file.
                    nameCols[0] = Path.GetFileNameWithoutExtension(file.Name);
                    var (built, usable) = OutputNaming.BuildNameFromPlan(namePlan, nameCols, i + 1);
                    if (usable)
                    {
                        var dir = Path.GetDirectoryName(outputPath) ?? ".";
                        var baseName = OutputNaming.SanitizeFileName(built);
                        var name = baseName;
                        int n = 2;
                        // Also skips a name that would land on the input file itself, so a pattern
                        // can never overwrite the source it is reading.
                        while (!usedNames.Add(name)
                               || string.Equals(Path.Combine(dir, name + ".pdf"), file.FullPath, StringComparison.OrdinalIgnoreCase))
                            name = $"{baseName}_{n++}";
                        outputPath = Path.Combine(dir, name + ".pdf");
                    }
                }

                // Created only now because the pattern may have changed the file name; the
                // directory comes from the resolved output path.
                var outputDir = Path.GetDirectoryName(outputPath);
                if (!string.IsNullOrEmpty(outputDir) && !Directory.Exists(outputDir))
                    Directory.CreateDirectory(outputDir);

                var pdfBytes = await ReadFileBytesSharedAsync(file.FullPath, ct);

                int signaturesPlaced = 0;
                if (signatureFields.Count > 0)
                    (pdfBytes, signaturesPlaced) = ApplySignatureImages(pdfBytes, signatureFields, file.Name);

                var filled = PdfFormFiller.Fill(pdfBytes, fieldValues, fillOptions);

                // With split mode on, flatten is skipped silently even when requested.
                if (flatten && !splitDuplicateWidgets)
                    // Flatten is unsafe alongside split mode: widgets sharing a name
                    // post-split carry different values; flatten would bake them all
                    // into content streams and then collapse the duplicates away,
                    // silently losing most of the visible fill.
                    filled = PdfFormFiller.Flatten(filled);

                // The watermark runs after the write because it works on the saved file, not on
                // the byte array.
                await File.WriteAllBytesAsync(outputPath, filled, ct);

                if (applyWatermark && !string.IsNullOrEmpty(watermarkText))
                    await ApplyWatermarkAsync(outputPath, watermarkText);

                result.FilesProcessed++;
                // Counts every non-empty text value plus the signatures actually placed, not the
                // fields the library changed.
                result.FieldsFilled += fieldValues.Count + signaturesPlaced;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                result.FilesFailed++;

                // If this failure is a cloud-sandbox output-access denial, replace the
                // raw "Access to path is denied" with actionable guidance.
                var outPathForError = FindReplaceService.ResolveOutputPath(
                    file.FullPath, outputMode, suffix, folder, preserveSubfolders, file.SourceRoot);
                var sandboxHint = ExceptionFormatting.FormatSandboxError(ex, outPathForError);
                var errorMsg = sandboxHint != null
                    ? ExceptionFormatting.FormatShort(ex) + " — " + sandboxHint
                    : ExceptionFormatting.FormatShort(ex);
                result.FileErrors.Add((file.Name, errorMsg));
                _messages.AddError($"{file.Name}: {errorMsg}");
            }
        }

        sw.Stop();
        result.Elapsed = sw.Elapsed;

        progress.Report(new FormProgress
        {
            CurrentFileIndex = files.Count,
            TotalFiles = files.Count,
            StatusMessage = "Done",
        });

        return result;
    }

    /// <summary>
    /// One base form + a CSV of data rows → N filled documents. Every row contributes
    /// values for the same set of mapped fields; the file name comes from one CSV column
    /// (or defaults to a row number). Single write-access pre-flight up front — same
    /// pattern as <see cref="FillSingleAsync"/> so sandbox failures surface as one clean
    /// message instead of one per row.
    /// </summary>
    public async Task<FormFillResult> FillBatchAsync(
        PdfFileItem templateFile,
        string csvPath,
        IReadOnlyList<FormField> fields,
        bool flatten,
        bool splitDuplicateWidgets,
        PdfFormFieldAlignment textAlignment,
        string outputFolder,
        string outputSuffix,
        string fileNameColumn,
        string? fileNamePattern,
        bool applyWatermark,
        string watermarkText,
        IProgress<FormProgress> progress,
        CancellationToken ct)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var result = new FormFillResult();

        var fillOptions = new PdfFormFillOptions
        {
            TextAlignment = textAlignment,
            SplitDuplicateWidgets = splitDuplicateWidgets,
        };

        try
        {
            // The folder is created before the probe, so the probe tests the real folder and not
            // its parent.
            if (!Directory.Exists(outputFolder))
                Directory.CreateDirectory(outputFolder);

            // Single write-access pre-flight — same rationale as FillSingleAsync.
            var (writable, badPath, errMsg) = WriteAccessProbe.ProbeOutputDirs(
                new[] { outputFolder }, _messages, "Batch fill");
            if (!writable)
            {
                // Batch mode counts one failure for the whole run, not one per row, since no rows
                // have been read yet.
                result.FilesFailed = 1;
                result.FileErrors.Add((badPath, errMsg!));
                sw.Stop();
                result.Elapsed = sw.Elapsed;
                progress.Report(new FormProgress { StatusMessage = "Aborted" });
                return result;
            }

            // Read the data file; first non-blank, non-comment row is the header.
            var rows = await TabularDataReader.ReadRowsAsync(csvPath, ct);
            var audit = new BatchDataAudit { DataSourcePath = csvPath, TotalRawRows = rows.Count };
            result.BatchAudit = audit;

            // 1-indexed line number of the header (= index of first non-blank row, +1),
            // so we know exactly which file line the data rows start counting from.
            int headerIndex = -1;
            // Row numbers are 1-based file line numbers (i + 1); blank and comment lines before
            // the header are audited too.
            for (int i = 0; i < rows.Count; i++)
            {
                var rawRow = rows[i];
                if (rawRow.Length == 0)
                {
                    audit.BlankRowsSkipped++;
                    audit.BlankLineNumbers.Add(i + 1);
                    continue;
                }
                // A row counts as a comment only when its first cell starts with '#' after leading
                // whitespace.
                if (rawRow[0].TrimStart().StartsWith('#'))
                {
                    audit.CommentRowsSkipped++;
                    audit.CommentLineNumbers.Add(i + 1);
                    continue;
                }
                // Catches rows that have cells but all of them whitespace, such as a line of bare
                // commas.
                if (!rawRow.Any(f => !string.IsNullOrWhiteSpace(f)))
                {
                    audit.BlankRowsSkipped++;
                    audit.BlankLineNumbers.Add(i + 1);
                    continue;
                }
                headerIndex = i;
                break;
            }
            if (headerIndex < 0)
            {
                _messages.AddWarning("Data file is empty or has no data rows.");
                return result;
            }

            // Header cells are trimmed here, and both column lookups below compare against these
            // trimmed names case-insensitively.
            var headers = rows[headerIndex].Select(h => h.Trim()).ToArray();
            audit.HeaderLineNumber = headerIndex + 1;
            // Blank header cells are kept in the headers array so column indexes still match, but
            // are left out of the audit.
            audit.Headers.AddRange(headers.Where(h => !string.IsNullOrWhiteSpace(h)));

            // Record which form fields are mapped to a column and which are not.
            var mappedFieldList = fields.Where(f => !string.IsNullOrEmpty(f.MappedColumn)).ToList();
            foreach (var f in mappedFieldList)
                audit.MappedFields.Add((f.Name, f.MappedColumn!));
            foreach (var f in fields.Where(f => string.IsNullOrEmpty(f.MappedColumn)))
                audit.UnmappedFormFields.Add(f.Name);

            // Headers that were not consumed by any mapping — usually a typo in the CSV
            // or a column the user forgot to map. Surfaced as a pre-flight warning.
            var headerSet = new HashSet<string>(audit.Headers, StringComparer.OrdinalIgnoreCase);
            var mappedColumnsSet = new HashSet<string>(
                mappedFieldList.Select(f => f.MappedColumn!), StringComparer.OrdinalIgnoreCase);
            foreach (var h in audit.Headers)
                if (!mappedColumnsSet.Contains(h))
                    audit.UnusedCsvColumns.Add(h);
            foreach (var f in mappedFieldList)
                if (!headerSet.Contains(f.MappedColumn!))
                    audit.MissingCsvColumns.Add(f.MappedColumn!);

            // Collect the data rows after the header with their 1-indexed file line numbers,
            // skipping blank and comment rows.
            var indexedDataRows = new List<(int LineNumber, string[] Row)>();
            // Same skip rules as the header search, so line numbers in the audit always refer to
            // the raw file lines.
            for (int i = headerIndex + 1; i < rows.Count; i++)
            {
                var rawRow = rows[i];
                if (rawRow.Length == 0)
                {
                    audit.BlankRowsSkipped++;
                    audit.BlankLineNumbers.Add(i + 1);
                    continue;
                }
                if (rawRow[0].TrimStart().StartsWith('#'))
                {
                    audit.CommentRowsSkipped++;
                    audit.CommentLineNumbers.Add(i + 1);
                    continue;
                }
                if (!rawRow.Any(f => !string.IsNullOrWhiteSpace(f)))
                {
                    audit.BlankRowsSkipped++;
                    audit.BlankLineNumbers.Add(i + 1);
                    continue;
                }
                if (RowHasEmbeddedNewline(rawRow))
                    audit.RowsWithEmbeddedNewlines.Add(i + 1);
                indexedDataRows.Add((i + 1, rawRow));
            }
            audit.DataRowsProcessed = indexedDataRows.Count;
            if (indexedDataRows.Count == 0)
            {
                _messages.AddWarning("Data file has no data rows.");
                return result;
            }

            var templateBytes = await ReadFileBytesSharedAsync(templateFile.FullPath, ct);
            var dataRowCount = indexedDataRows.Count;

            // Resolve each mapped form-field's CSV-column index once up front. Pre-resolved
            // so the row-fill loop reads directly from the row's string[].
            var fieldColIndex = mappedFieldList.Select(f =>
                (Field: f, ColIndex: Array.FindIndex(headers, h =>
                    h.Equals(f.MappedColumn, StringComparison.OrdinalIgnoreCase)))).ToList();

            // Resolve the per-row "name column" once so the file-name picking doesn't add per-row
            // work either. Index of -1 means "fall back to row number".
            int nameColIdx = string.IsNullOrWhiteSpace(fileNameColumn)
                ? -1
                : Array.FindIndex(headers, h => h.Equals(fileNameColumn, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrWhiteSpace(fileNameColumn) && nameColIdx < 0)
                _messages.AddWarning($"Filename column \"{fileNameColumn}\" was not found in the data file — falling back to row numbering.");

            // "Save as" filename pattern over the CSV columns (overrides the name-column convention).
            List<OutputNaming.NameSegment>? namePlan = null;
            if (!string.IsNullOrWhiteSpace(fileNamePattern))
            {
                namePlan = OutputNaming.BuildNamePlan(fileNamePattern!, headers, out var unresolved);
                foreach (var tok in unresolved)
                    _messages.AddWarning($"Filename pattern token \"{{{tok}}}\" doesn't match any column — it will be left blank.");
            }

            var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // row is 1-based; it feeds the file name, progress text and error labels, and row - 1
            // indexes the data list.
            for (int row = 1; row <= dataRowCount; row++)
            {
                ct.ThrowIfCancellationRequested();
                progress.Report(new FormProgress
                {
                    CurrentFileIndex = row - 1,
                    TotalFiles = dataRowCount,
                    StatusMessage = $"Generating document {row}/{dataRowCount}",
                });

                var (csvLineNumber, dataRow) = indexedDataRows[row - 1];

                // Per-row field values and signature placements — built by reading directly
                // from the row's CSV values via the pre-resolved column index.
                var fieldValues = new Dictionary<string, string>();
                var rowSignatures = new List<(string FieldName, string ImagePath)>();
                bool anyMappedValueInRow = false;
                foreach (var (f, colIdx) in fieldColIndex)
                {
                    // A missing column (-1) or a short row leaves the field out of the fill rather
                    // than clearing it.
                    if (colIdx < 0 || colIdx >= dataRow.Length) continue;
                    var value = dataRow[colIdx].Trim();
                    if (!string.IsNullOrEmpty(value))
                        anyMappedValueInRow = true;

                    if (f.IsSignature)
                    {
                        // Signature fields hold an image path rather than text content —
                        // collected for placement below, excluded from fieldValues so the
                        // form-filler doesn't try to write the path string as a field value.
                        if (!string.IsNullOrEmpty(value))
                            rowSignatures.Add((f.Name, value));
                        continue;
                    }

                    if (f.IsCheckBox)
                        value = NormalizeCheckboxValue(value, f.CheckedValue);
                    // Empty cells are still written, so an empty mapped cell clears the field; for
                    // a checkbox it becomes "Off".
                    fieldValues[f.Name] = value;
                }
                // Only flagged when at least one field is mapped; with no mappings every row would
                // otherwise be reported.
                if (!anyMappedValueInRow && fieldColIndex.Count > 0)
                    audit.RowsWithNoMappedValues.Add(csvLineNumber);

                try
                {
                    // Starts from the shared template bytes each row; the fill calls return new
                    // arrays and assign them to this variable only.
                    var filledBytes = templateBytes;
                    int signaturesPlaced = 0;
                    if (rowSignatures.Count > 0)
                        (filledBytes, signaturesPlaced) = ApplySignatureImages(
                            filledBytes, rowSignatures, $"Row {row} (CSV line {csvLineNumber})");

                    filledBytes = PdfFormFiller.Fill(filledBytes, fieldValues, fillOptions);

                    if (flatten && !splitDuplicateWidgets)
                        // See FillSingleAsync — flatten can't compose with split mode.
                        filledBytes = PdfFormFiller.Flatten(filledBytes);

                    var suffix = string.IsNullOrEmpty(outputSuffix) ? "" : outputSuffix;
                    // Default name: template name, suffix, then row number, e.g. form.pdf with
                    // suffix "_out" at row 3 gives form_out_3.
                    var baseName = $"{Path.GetFileNameWithoutExtension(templateFile.Name)}{suffix}_{row}";
                    if (namePlan != null)
                    {
                        var (built, usable) = OutputNaming.BuildNameFromPlan(namePlan, dataRow, row);
                        // The pattern wins over the name column; when it can't build a name, the
                        // default row-numbered name stays.
                        if (usable) baseName = OutputNaming.SanitizeFileName(built) + suffix;
                    }
                    else if (nameColIdx >= 0 && nameColIdx < dataRow.Length)
                    {
                        var customName = dataRow[nameColIdx].Trim();
                        if (!string.IsNullOrEmpty(customName))
                            baseName = OutputNaming.SanitizeFileName(customName) + suffix;
                    }

                    var safeName = baseName;
                    int c = 2;
                    // Unlike single-file mode there is no check against the template path, since
                    // all outputs go into the output folder.
                    while (!usedNames.Add(safeName))
                        safeName = $"{baseName}_{c++}";
                    var outputPath = Path.Combine(outputFolder, safeName + ".pdf");

                    await File.WriteAllBytesAsync(outputPath, filledBytes, ct);

                    if (applyWatermark && !string.IsNullOrEmpty(watermarkText))
                        await ApplyWatermarkAsync(outputPath, watermarkText);

                    result.FilesProcessed++;
                    result.FieldsFilled += fieldValues.Count + signaturesPlaced;
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    result.FilesFailed++;
                    // Rebuilt with the default row-numbered name even when a pattern or name
                    // column was used.
                    var attemptedPath = Path.Combine(
                        outputFolder,
                        $"{Path.GetFileNameWithoutExtension(templateFile.Name)}{outputSuffix ?? string.Empty}_{row}.pdf");
                    var sandboxHint = ExceptionFormatting.FormatSandboxError(ex, attemptedPath);
                    var errorMsg = sandboxHint != null
                        ? ExceptionFormatting.FormatShort(ex) + " — " + sandboxHint
                        : ExceptionFormatting.FormatShort(ex);
                    result.FileErrors.Add(($"Row {row} (CSV line {csvLineNumber})", errorMsg));
                    _messages.AddError($"Row {row} (CSV line {csvLineNumber}): {errorMsg}");
                }
            }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            result.FilesFailed++;
            var batchErr = ExceptionFormatting.FormatShort(ex);
            result.FileErrors.Add(("Batch fill", batchErr));
            _messages.AddError($"Batch fill: {batchErr}");
        }

        sw.Stop();
        result.Elapsed = sw.Elapsed;

        progress.Report(new FormProgress
        {
            CurrentFileIndex = 0,
            TotalFiles = 0,
            StatusMessage = "Done",
        });

        return result;
    }

    /// <summary>
    /// Place signature images into named AcroForm fields of the supplied PDF bytes.
    /// Returns the (possibly updated) bytes and the count of placements actually
    /// performed. Missing/unreadable files are surfaced as warnings rather than
    /// failing the whole file — the rest of the fill must still complete.
    /// </summary>
    private (byte[] Bytes, int Placed) ApplySignatureImages(
        byte[] pdfBytes,
        IReadOnlyList<(string FieldName, string ImagePath)> signatures,
        string contextName)
    {
        int placed = 0;
        foreach (var (fieldName, imagePath) in signatures)
        {
            // Paths come from user values or data cells, so surrounding whitespace is trimmed
            // before the extension and existence checks.
            var trimmed = imagePath.Trim();
            if (string.IsNullOrEmpty(trimmed)) continue;

            var ext = Path.GetExtension(trimmed);
            if (!ext.Equals(".png", StringComparison.OrdinalIgnoreCase)
                && !ext.Equals(".jpg", StringComparison.OrdinalIgnoreCase)
                && !ext.Equals(".jpeg", StringComparison.OrdinalIgnoreCase))
            {
                _messages.AddWarning($"{contextName}: signature image for \"{fieldName}\" must be a .png or .jpg file: {trimmed}");
                continue;
            }
            if (!File.Exists(trimmed))
            {
                _messages.AddWarning($"{contextName}: signature image for \"{fieldName}\" not found: {trimmed}");
                continue;
            }
            try
            {
                var image = File.ReadAllBytes(trimmed);
                // Each placement works on the bytes from the previous one, so several signatures
                // pile up in order.
                pdfBytes = PdfSignatureImage.Fill(pdfBytes, image, new PdfSignatureImageOptions { FieldName = fieldName });
                placed++;
            }
            catch (Exception ex)
            {
                _messages.AddWarning($"{contextName}: could not place signature image into \"{fieldName}\": {ExceptionFormatting.FormatShort(ex)}");
            }
        }
        return (pdfBytes, placed);
    }

    /// <summary>
    /// Open <paramref name="path"/> for shared read, so the file can still be read while
    /// other processes hold it open for reading or writing.
    /// </summary>
    private static async Task<byte[]> ReadFileBytesSharedAsync(string path, CancellationToken ct)
    {
        // FileShare.ReadWrite lets the file be read even while another program has it open for
        // writing.
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        // Sized from the length at open time; ReadExactlyAsync throws if the file shrinks before
        // it is fully read.
        var buffer = new byte[fs.Length];
        await fs.ReadExactlyAsync(buffer, ct);
        return buffer;
    }

    private static bool RowHasEmbeddedNewline(string[] row)
    {
        // Linefeed / CR inside any cell are valid CSV (RFC 4180 quoted fields) but typically
        // an accident in a spreadsheet. Detect cheaply so the user sees what was preserved.
        for (int c = 0; c < row.Length; c++)
        {
            var v = row[c];
            for (int i = 0; i < v.Length; i++)
                if (v[i] == '\r' || v[i] == '\n') return true;
        }
        return false;
    }

    /// <summary>
    /// The value CSV users see often says "Yes" / "True" / "1" / "On" — but the form needs the
    /// checkbox's export value, which can be a custom name the AcroForm author picked
    /// ("Approved", "Male", "Q3", etc.) and isn't reliably "On".
    /// Affirmative input maps to the field's checked value; anything else maps to "Off".
    /// </summary>
    private static string NormalizeCheckboxValue(string value, string? checkedValue)
    {
        value = value.Trim();

        // Match against the field's actual export value first — this is what kid /AP carries
        // as the /N dictionary key.
        if (!string.IsNullOrEmpty(checkedValue) && value.Equals(checkedValue, StringComparison.OrdinalIgnoreCase))
            return checkedValue!;

        // Common affirmative spellings the user might have typed.
        bool affirmative = value.Equals("Yes", StringComparison.OrdinalIgnoreCase)
            || value.Equals("On", StringComparison.OrdinalIgnoreCase)
            || value.Equals("True", StringComparison.OrdinalIgnoreCase)
            || value.Equals("Checked", StringComparison.OrdinalIgnoreCase)
            || value == "1";

        // When the field has no checked value, affirmative input returns null instead of a name.
        return affirmative ? checkedValue! : "Off";
    }

    /// <summary>Bake the watermark text onto a filled output PDF.
    /// Writes through a temp file and copies back so the source isn't overwritten mid-stream.</summary>
    private static async Task ApplyWatermarkAsync(string filePath, string watermarkText)
    {
        var options = TrialWatermark.Options();
        // Random name in the system temp folder so parallel runs never share a temp file.
        var temp = Path.Combine(Path.GetTempPath(), $"pbe_wm_{Guid.NewGuid():N}.pdf");
        try
        {
            await PdfWatermark.AddTextAsync(filePath, temp, watermarkText, options, CancellationToken.None);
            // The copy overwrites the output only after the watermark file has been fully written.
            File.Copy(temp, filePath, overwrite: true);
        }
        finally
        {
            // Runs on success and on failure, so no temp file is left behind.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }
}
