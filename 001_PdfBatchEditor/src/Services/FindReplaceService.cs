using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using Seltevan.PdfEditor;
using Seltevan.PdfOcr.Apple;
using PdfBatchEditor.Models;

namespace PdfBatchEditor.Services;

/// <summary>
/// Text and image find/replace over PDF files, the batch merge, and the output-path rules the other
/// services share.
/// </summary>
public class FindReplaceService
{
    private readonly IMessageService _messages;

    /// <summary>
    /// A vector graphic to replace, matched by its drawing signature.
    /// </summary>
    public record VectorReplacementPlanItem(byte[] ReplacementData, string GraphicSignature, ImageScaleMode FitMode);

    public FindReplaceService(IMessageService messages)
    {
        _messages = messages;
    }

    /// <summary>
    /// Overwrite writes over the input, AddSuffix writes name+suffix next to it, SaveToFolder writes
    /// the same name into the folder (below the file's folder relative to sourceRoot when subfolders
    /// are preserved).
    /// </summary>
    public static string ResolveOutputPath(string inputPath, OutputMode mode, string suffix, string folder, bool preserveSubfolders, string sourceRoot)
    {
        switch (mode)
        {
            case OutputMode.Overwrite:
                return inputPath;
            case OutputMode.SaveToFolder:
                var dir = folder;
                if (preserveSubfolders && !string.IsNullOrEmpty(sourceRoot))
                {
                    var rel = Path.GetRelativePath(sourceRoot, Path.GetDirectoryName(inputPath) ?? string.Empty);
                    if (rel != "." && !rel.StartsWith("..") && !Path.IsPathRooted(rel))
                        dir = Path.Combine(folder, rel);
                }
                return Path.Combine(dir, Path.GetFileName(inputPath));
            default:
                return Path.Combine(Path.GetDirectoryName(inputPath) ?? string.Empty,
                    Path.GetFileNameWithoutExtension(inputPath) + suffix + Path.GetExtension(inputPath));
        }
    }

    public static int[]? ParsePageRange(string? range) => QrCodeSettings.ParsePageRange(range);

    /// <summary>
    /// Replaces the pairs' matches in the text of each file and writes it to its output path. With
    /// includeOutlined the matches OCR finds in what is drawn as shapes (or images) are covered and
    /// the replacement is written over them; they count as OutlinedReplacements.
    /// </summary>
    public async Task<FindReplaceResult?> ExecuteAsync(
        List<PdfFileItem> files,
        List<FindReplacePair> validPairs,
        OutputMode outputMode,
        string outputSuffix,
        string outputFolder,
        bool preserveSubfolders,
        bool requiresWatermark,
        string watermarkText,
        IProgress<FindReplaceProgress> progress,
        CancellationToken ct,
        bool includeOutlined = false)
    {
        var sw = Stopwatch.StartNew();
        var result = new FindReplaceResult();

        var (probeOk, _, _) = WriteAccessProbe.ProbeOutputDirs(
            files, outputMode, outputSuffix, outputFolder, preserveSubfolders, _messages, "Find & Replace");
        if (!probeOk)
        {
            result.FilesFailed = files.Count;
            result.Elapsed = sw.Elapsed;
            return result;
        }

        var rules = validPairs.Select(ToRule).ToList();
        for (int i = 0; i < files.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var file = files[i];
            progress.Report(new FindReplaceProgress
            {
                CurrentFileIndex = i,
                TotalFiles = files.Count,
                CurrentFileName = file.Name,
                StatusMessage = $"Replacing in {file.Name} ({i + 1}/{files.Count})"
            });

            var fileResult = new FileReplaceResult { FileName = file.Name, InputPath = file.FullPath };
            result.FileResults.Add(fileResult);
            try
            {
                var source = await File.ReadAllBytesAsync(file.FullPath, ct);
                var outlined = includeOutlined ? await FindOutlinedAsync(source, rules, ct) : [];
                var replaced = await Task.Run(() => PdfTextReplacer.Replace(source, rules), ct);
                fileResult.OutlinedReplacements = outlined.Count;
                fileResult.Replacements = replaced.Counts.Sum() + outlined.Count;
                fileResult.PagesModified = replaced.PagesModified;

                // A file without a single match is left unwritten when a pair asks for that.
                if (fileResult.Replacements == 0 && validPairs.Any(p => p.SkipIfNoMatch))
                {
                    fileResult.Skipped = true;
                    fileResult.Success = true;
                    result.FilesSkipped++;
                    continue;
                }

                var outputPath = ResolveOutputPath(file.FullPath, outputMode, outputSuffix, outputFolder, preserveSubfolders, file.SourceRoot);
                var dir = Path.GetDirectoryName(outputPath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);
                await File.WriteAllBytesAsync(outputPath, outlined.Count == 0 ? replaced.Data
                    : PdfTextReplacer.DrawOver(replaced.Data, outlined.Select(o => (o.Page, o.X, o.Y, o.Width, o.Height, o.Text))), ct);
                if (requiresWatermark && !string.IsNullOrEmpty(watermarkText))
                    await WatermarkService.ApplyTrialWatermarkAsync(outputPath, watermarkText);

                fileResult.OutputPath = outputPath;
                fileResult.Success = true;
                result.FilesProcessed++;
                result.TotalReplacements += fileResult.Replacements;
                result.TotalPagesModified += fileResult.PagesModified;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                fileResult.Error = ExceptionFormatting.FormatShort(ex);
                result.FilesFailed++;
                _messages.AddError(ExceptionFormatting.FormatFileError(file.Name, ex));
            }
        }

        sw.Stop();
        result.Elapsed = sw.Elapsed;
        progress.Report(new FindReplaceProgress { CurrentFileIndex = files.Count, TotalFiles = files.Count, StatusMessage = "Done" });
        return result;
    }

    /// <summary>
    /// Force OCR: the rules' matches in what the pages show with their text hidden (text drawn as
    /// shapes, or in images), read by OCR of each page, with the box (points from the page's
    /// lower-left corner) and the replacement text of each.
    /// </summary>
    private static async Task<List<(int Rule, int Page, double X, double Y, double Width, double Height, string Text)>> FindOutlinedAsync(
        byte[] pdf, List<PdfTextReplacement> rules, CancellationToken ct)
    {
        var found = new List<(int Rule, int Page, double X, double Y, double Width, double Height, string Text)>();
        var temp = Path.Combine(Path.GetTempPath(), $"pbe_ocr_{Guid.NewGuid():N}.pdf");
        try
        {
            await File.WriteAllBytesAsync(temp, PdfTextReplacer.HideText(pdf), ct);
            var rasterizer = new ApplePdfRasterizer();
            var recognizer = new OcrProviderTextRecognizer(new VisionOcrProvider(true, true));
            for (int page = 1, count = rasterizer.GetPageCount(temp); page <= count; page++)
            {
                var pageRules = Enumerable.Range(0, rules.Count).Where(r => rules[r].Pages is not { } pages || pages.Contains(page)).ToList();
                if (pageRules.Count == 0) continue;
                var image = await rasterizer.RasterizePageAsync(temp, page, 200, ct);
                var png = new MemoryStream();
                await image.ImageData.CopyToAsync(png, ct);
                var words = recognizer.Recognize(png.ToArray(), image.Width, image.Height, string.Empty, ct);
                double scale = 72.0 / image.DpiX, height = image.Height * 72.0 / image.DpiY;
                foreach (var line in words.GroupBy(w => w.LineIndex).Select(g => g.ToList()))
                {
                    // The line's words joined by spaces; a match's box runs from its first to its last
                    // character, each word's width shared evenly by its characters.
                    var text = new StringBuilder();
                    var starts = new List<int>();
                    foreach (var w in line)
                    {
                        if (text.Length > 0) text.Append(' ');
                        starts.Add(text.Length);
                        text.Append(w.Text);
                    }
                    foreach (var r in pageRules)
                        foreach (Match m in rules[r].Find.Matches(text.ToString()))
                        {
                            var hit = Enumerable.Range(0, line.Count).Where(i => starts[i] < m.Index + m.Length && starts[i] + line[i].Text.Length > m.Index).ToList();
                            if (m.Length == 0 || hit.Count == 0) continue;
                            var (a, b) = (line[hit[0]], line[hit[^1]]);
                            double left = a.X + a.Width * Math.Max(0, m.Index - starts[hit[0]]) / (double)a.Text.Length;
                            double right = b.X + b.Width * Math.Min(b.Text.Length, m.Index + m.Length - starts[hit[^1]]) / (double)b.Text.Length;
                            int top = hit.Min(i => line[i].Y), bottom = hit.Max(i => line[i].Y + line[i].Height);
                            // The ink's height gives the font size (capitals reach 0.73 of it, descenders 0.2
                            // below the baseline); the box runs from 0.2 below the baseline to 0.8 above.
                            bool descends = hit.Any(i => line[i].Text.IndexOfAny(['g', 'j', 'p', 'q', 'y']) >= 0);
                            double size = (bottom - top) * scale / (descends ? 0.93 : 0.73);
                            double baseline = height - bottom * scale + (descends ? 0.2 * size : 0);
                            found.Add((r, page, left * scale - 0.05 * size, baseline - 0.2 * size, (right - left) * scale + 0.1 * size, size,
                                rules[r].ReplacementIsPattern ? m.Result(rules[r].Replacement) : rules[r].Replacement));
                        }
                }
            }
        }
        finally
        {
            File.Delete(temp);
        }
        return found;
    }

    /// <summary>
    /// Counts the matches of every pair in every file without writing anything; with includeOutlined
    /// also those OCR finds in text drawn as shapes.
    /// </summary>
    public async Task<PreviewResult> PreviewAsync(
        List<PdfFileItem> files,
        List<FindReplacePair> pairs,
        IProgress<FindReplaceProgress> progress,
        CancellationToken ct,
        bool includeOutlined = false)
    {
        var result = new PreviewResult();
        var rules = pairs.Select(ToRule).ToList();
        for (int i = 0; i < files.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var file = files[i];
            progress.Report(new FindReplaceProgress
            {
                CurrentFileIndex = i,
                TotalFiles = files.Count,
                CurrentFileName = file.Name,
                StatusMessage = $"Scanning {file.Name} ({i + 1}/{files.Count})"
            });
            try
            {
                var source = await File.ReadAllBytesAsync(file.FullPath, ct);
                var counted = await Task.Run(() => PdfTextReplacer.Replace(source, rules, countOnly: true), ct);
                var outlined = includeOutlined ? await FindOutlinedAsync(source, rules, ct) : [];
                var preview = new FilePreview { FileName = file.Name, TotalMatches = counted.Counts.Sum() + outlined.Count };
                for (int p = 0; p < pairs.Count; p++)
                {
                    var pairOutlined = outlined.Where(o => o.Rule == p).ToList();
                    preview.PairMatches.Add(new PairMatchCount
                    {
                        FindText = pairs[p].FindText,
                        MatchCount = counted.Counts[p] + pairOutlined.Count,
                        OutlinedMatchCount = pairOutlined.Count,
                        OutlinedPages = pairOutlined.Select(o => o.Page).Distinct().ToList(),
                    });
                }
                result.FileResults.Add(preview);
                result.TotalMatches += preview.TotalMatches;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                _messages.AddError(ExceptionFormatting.FormatFileError(file.Name, ex));
            }
        }
        progress.Report(new FindReplaceProgress { CurrentFileIndex = files.Count, TotalFiles = files.Count, StatusMessage = "Done" });
        return result;
    }

    /// <summary>
    /// Pipeline step: the text pairs applied to one file.
    /// </summary>
    public async Task ExecuteTextOnFileAsync(string currentInput, string tempOutput, IReadOnlyList<FindReplacePair> textPairs, CancellationToken ct, IProgress<FindReplaceProgress> progress)
    {
        progress.Report(new FindReplaceProgress { TotalFiles = 1, CurrentFileName = Path.GetFileName(currentInput), StatusMessage = "Replacing text..." });
        var source = await File.ReadAllBytesAsync(currentInput, ct);
        var replaced = await Task.Run(() => PdfTextReplacer.Replace(source, textPairs.Select(ToRule).ToList()), ct);
        await File.WriteAllBytesAsync(tempOutput, replaced.Data, ct);
    }

    /// <summary>
    /// Pipeline step: the image replacements (image bytes, occurrence indices, fit) and the vector
    /// graphics of the plan (matched by signature) applied to one file.
    /// </summary>
    public async Task ExecuteImageOnFileAsync(string currentInput, string tempOutput, List<(byte[] bytes, int[] indices, ImageScaleMode fitMode)> replacements, CancellationToken ct, List<VectorReplacementPlanItem>? vectorPlan)
    {
        var source = await File.ReadAllBytesAsync(currentInput, ct);
        var replaced = await Task.Run(() => PdfImages.Replace(source, replacements, vectorPlan?.Select(v => (v.ReplacementData, v.GraphicSignature, v.FitMode))), ct);
        await File.WriteAllBytesAsync(tempOutput, replaced, ct);
    }

    /// <summary>
    /// The unique images across the files (equal stored streams are one image), with the files,
    /// occurrence indices and pages each appears at; with includeVector also the vector drawings (equal
    /// content is one drawing), only the compact ones that look like logos when logosOnly.
    /// </summary>
    public async Task<List<ImageFindItem>> ScanImagesAsync(
        List<PdfFileItem> files,
        IProgress<FindReplaceProgress> progress,
        CancellationToken ct,
        bool includeVector,
        bool logosOnly)
    {
        var byHash = new Dictionary<string, ImageFindItem>();
        for (int i = 0; i < files.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var file = files[i];
            progress.Report(new FindReplaceProgress
            {
                CurrentFileIndex = i,
                TotalFiles = files.Count,
                CurrentFileName = file.Name,
                StatusMessage = $"Scanning {file.Name} ({i + 1}/{files.Count})"
            });
            try
            {
                var source = await File.ReadAllBytesAsync(file.FullPath, ct);
                var images = await Task.Run(() => PdfImages.List(source), ct);
                foreach (var group in images.GroupBy(img => img.Hash))
                {
                    var first = group.First();
                    if (!byHash.TryGetValue(group.Key, out var item))
                    {
                        item = new ImageFindItem
                        {
                            Id = byHash.Count + 1,
                            Width = first.Width,
                            Height = first.Height,
                            BitsPerComponent = first.BitsPerComponent,
                            SizeKb = (first.Length + 1023) / 1024,
                            Format = first.Filter,
                            ColorSpace = first.ColorSpace,
                            ThumbnailData = first.Data,
                        };
                        item.Label = item.AutoLabel;
                        byHash[group.Key] = item;
                    }
                    item.TotalOccurrences += group.Count();
                    item.FoundInFiles.Add(file.Name);
                    item.FileImageIndices[file.FullPath] = group.Select(img => img.Index).ToArray();
                    item.FilePages[file.FullPath] = group.Select(img => img.Page).ToArray();
                }
                if (!includeVector)
                    continue;
                foreach (var group in (await Task.Run(() => PdfImages.ListVector(source), ct)).GroupBy(v => v.Signature))
                {
                    var first = group.First();
                    double small = Math.Min(first.Width, first.Height), large = Math.Max(first.Width, first.Height);
                    var kind = small < 3 ? "Rule" : large <= 250 && large <= 4 * small ? "Logo" : "Drawing";
                    if (logosOnly && kind != "Logo")
                        continue;
                    if (!byHash.TryGetValue("vector:" + group.Key, out var item))
                    {
                        item = new ImageFindItem
                        {
                            Id = byHash.Count + 1,
                            Kind = ImageItemKind.Vector,
                            Width = (int)Math.Round(first.Width),
                            Height = (int)Math.Round(first.Height),
                            GraphicSignature = group.Key,
                            VectorKind = kind,
                        };
                        item.Label = item.AutoLabel;
                        byHash["vector:" + group.Key] = item;
                    }
                    item.TotalOccurrences += group.Count();
                    item.FoundInFiles.Add(file.Name);
                    item.FileGraphicPages[file.FullPath] = group.Select(v => v.Page).ToArray();
                }
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                _messages.AddError(ExceptionFormatting.FormatFileError(file.Name, ex));
            }
        }
        progress.Report(new FindReplaceProgress { CurrentFileIndex = files.Count, TotalFiles = files.Count, StatusMessage = "Done" });
        return byHash.Values.ToList();
    }

    /// <summary>
    /// Writes each file with its queued image and vector graphic replacements. A file the text stage already wrote
    /// (textOutputMap: input → output) is worked on in that output.
    /// </summary>
    public async Task<ImageReplaceResult?> ReplaceImagesAsync(
        List<ImageFindItem> imageQueue,
        OutputMode outputMode,
        string outputSuffix,
        string outputFolder,
        bool preserveSubfolders,
        bool requiresWatermark,
        string watermarkText,
        IProgress<FindReplaceProgress> progress,
        CancellationToken ct,
        Dictionary<string, string>? textOutputMap,
        string? manifestRoot)
    {
        var sw = Stopwatch.StartNew();
        var result = new ImageReplaceResult();
        var plan = new Dictionary<string, List<(byte[] bytes, int[] indices, ImageScaleMode fitMode)>>(StringComparer.OrdinalIgnoreCase);
        var vectorPlan = new Dictionary<string, List<(VectorReplacementPlanItem Item, int Occurrences)>>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in imageQueue.Where(i => !string.IsNullOrEmpty(i.ReplacementImagePath)))
        {
            var bytes = await File.ReadAllBytesAsync(item.ReplacementImagePath!, ct);
            foreach (var (path, indices) in item.FileImageIndices)
            {
                if (!plan.TryGetValue(path, out var list))
                    plan[path] = list = [];
                list.Add((bytes, indices, PipelineService.MapFitMode(item.FitMode)));
            }
            foreach (var (path, pages) in item.FileGraphicPages)
            {
                if (!vectorPlan.TryGetValue(path, out var list))
                    vectorPlan[path] = list = [];
                list.Add((new VectorReplacementPlanItem(bytes, item.GraphicSignature, PipelineService.MapFitMode(item.FitMode)), pages.Length));
            }
        }

        int index = 0;
        var paths = plan.Keys.Union(vectorPlan.Keys, StringComparer.OrdinalIgnoreCase).ToList();
        foreach (var path in paths)
        {
            var replacements = plan.GetValueOrDefault(path) ?? [];
            var vectors = vectorPlan.GetValueOrDefault(path) ?? [];
            ct.ThrowIfCancellationRequested();
            progress.Report(new FindReplaceProgress
            {
                CurrentFileIndex = index,
                TotalFiles = paths.Count,
                CurrentFileName = Path.GetFileName(path),
                StatusMessage = $"Replacing images in {Path.GetFileName(path)} ({index + 1}/{paths.Count})"
            });
            index++;
            try
            {
                // The text stage's output already carries the trial watermark.
                bool fromText = textOutputMap != null && textOutputMap.ContainsKey(path);
                var input = fromText ? textOutputMap![path] : path;
                var outputPath = fromText ? input : ResolveOutputPath(path, outputMode, outputSuffix, outputFolder, preserveSubfolders, manifestRoot ?? string.Empty);
                var dir = Path.GetDirectoryName(outputPath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                var source = await File.ReadAllBytesAsync(input, ct);
                var replaced = await Task.Run(() => PdfImages.Replace(source, replacements,
                    vectors.Select(v => (v.Item.ReplacementData, v.Item.GraphicSignature, v.Item.FitMode))), ct);
                await File.WriteAllBytesAsync(outputPath, replaced, ct);
                if (!fromText && requiresWatermark && !string.IsNullOrEmpty(watermarkText))
                    await WatermarkService.ApplyTrialWatermarkAsync(outputPath, watermarkText);

                result.FilesProcessed++;
                result.TotalReplacements += replacements.Sum(r => r.indices.Length) + vectors.Sum(v => v.Occurrences);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                result.FilesFailed++;
                _messages.AddError(ExceptionFormatting.FormatFileError(Path.GetFileName(path), ex));
            }
        }

        sw.Stop();
        result.Elapsed = sw.Elapsed;
        progress.Report(new FindReplaceProgress { CurrentFileIndex = paths.Count, TotalFiles = paths.Count, StatusMessage = "Done" });
        return result;
    }

    /// <summary>
    /// Writes every image of the files that is stored as JPEG or 8-bit Flate (as PNG) into the
    /// folder, named after the file, page and occurrence; returns how many were written.
    /// </summary>
    public async Task<int> ExtractImagesAsync(List<PdfFileItem> files, string folder, IProgress<FindReplaceProgress> progress, CancellationToken ct)
    {
        int written = 0;
        for (int i = 0; i < files.Count; i++)
        {
            var file = files[i];
            progress.Report(new FindReplaceProgress
            {
                CurrentFileIndex = i,
                TotalFiles = files.Count,
                CurrentFileName = file.Name,
                StatusMessage = $"Extracting from {file.Name} ({i + 1}/{files.Count})"
            });
            var source = await File.ReadAllBytesAsync(file.FullPath, ct);
            foreach (var img in await Task.Run(() => PdfImages.List(source), ct))
            {
                if (img.Data is null) continue;
                var name = $"{Path.GetFileNameWithoutExtension(file.Name)}_p{img.Page}_{img.Index + 1}{img.Extension}";
                await File.WriteAllBytesAsync(Path.Combine(folder, name), img.Data, ct);
                written++;
            }
        }
        progress.Report(new FindReplaceProgress { CurrentFileIndex = files.Count, TotalFiles = files.Count, StatusMessage = "Done" });
        return written;
    }

    /// <summary>
    /// Mail merge: one PDF per data row of the CSV/XLSX, made from the template with every "{Column}"
    /// in the pairs taken from that row. Files are named by the pattern, else by the name column,
    /// else by row number.
    /// </summary>
    public async Task<FindReplaceResult?> ExecuteBatchMergeAsync(
        PdfFileItem template,
        string mergeDataPath,
        List<FindReplacePair> validPairs,
        string outputFolder,
        string? nameColumn,
        string mergeFileNamePattern,
        bool requiresWatermark,
        string watermarkText,
        IProgress<FindReplaceProgress> progress,
        CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        var result = new FindReplaceResult();

        // Comment rows (first cell starting with '#') and blank rows are skipped; the first other
        // row is the header, as the view model reads the file.
        var rows = (await TabularDataReader.ReadRowsAsync(mergeDataPath, ct))
            .Where(r => r.Length > 0 && !r[0].TrimStart().StartsWith('#') && !r.All(string.IsNullOrWhiteSpace))
            .ToList();
        if (rows.Count == 0)
            return result;
        var headers = rows[0].Select(h => h.Trim()).ToArray();
        var dataRows = rows.Skip(1).ToList();

        List<OutputNaming.NameSegment>? namePlan = null;
        if (!string.IsNullOrWhiteSpace(mergeFileNamePattern))
        {
            namePlan = OutputNaming.BuildNamePlan(mergeFileNamePattern, headers, out var unknown);
            if (unknown.Count > 0)
                _messages.AddWarning($"File name pattern: no column named {string.Join(", ", unknown)}.");
        }
        int nameIndex = nameColumn is null ? -1 : Array.FindIndex(headers, h => h.Equals(nameColumn, StringComparison.OrdinalIgnoreCase));

        Directory.CreateDirectory(outputFolder);
        var templateBytes = await File.ReadAllBytesAsync(template.FullPath, ct);
        var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < dataRows.Count; i++)
        {
            ct.ThrowIfCancellationRequested();
            var cols = dataRows[i];
            int rowNumber = i + 1;
            progress.Report(new FindReplaceProgress
            {
                CurrentFileIndex = i,
                TotalFiles = dataRows.Count,
                CurrentFileName = template.Name,
                StatusMessage = $"Generating document {rowNumber}/{dataRows.Count}"
            });

            string name = namePlan is not null && OutputNaming.BuildNameFromPlan(namePlan, cols, rowNumber) is (var planned, true)
                ? planned
                : nameIndex >= 0 && nameIndex < cols.Length && !string.IsNullOrWhiteSpace(cols[nameIndex])
                    ? cols[nameIndex]
                    : $"{Path.GetFileNameWithoutExtension(template.Name)}_{rowNumber}";
            name = OutputNaming.SanitizeFileName(name);
            var unique = name;
            for (int n = 2; !usedNames.Add(unique); n++)
                unique = $"{name}_{n}";
            var outputPath = Path.Combine(outputFolder, unique + ".pdf");

            var fileResult = new FileReplaceResult { FileName = unique + ".pdf", InputPath = template.FullPath };
            result.FileResults.Add(fileResult);
            try
            {
                var rowPairs = validPairs.Select(p => new FindReplacePair
                {
                    FindText = FillColumns(p.FindText, headers, cols),
                    ReplaceText = FillColumns(p.ReplaceText, headers, cols),
                    IsRegex = p.IsRegex,
                    IsReplaceRegex = p.IsReplaceRegex,
                    IsCaseSensitive = p.IsCaseSensitive,
                    IsWholeWord = p.IsWholeWord,
                    TextFitting = p.TextFitting,
                    PageRange = p.PageRange,
                    FontColor = p.FontColor,
                    HighlightColor = p.HighlightColor,
                    IsBold = p.IsBold,
                    IsUnderline = p.IsUnderline,
                    IsStrikethrough = p.IsStrikethrough,
                }).ToList();
                var replaced = await Task.Run(() => PdfTextReplacer.Replace(templateBytes, rowPairs.Select(ToRule).ToList()), ct);
                fileResult.Replacements = replaced.Counts.Sum();
                fileResult.PagesModified = replaced.PagesModified;
                if (fileResult.Replacements == 0 && validPairs.Any(p => p.SkipIfNoMatch))
                {
                    fileResult.Skipped = true;
                    fileResult.Success = true;
                    result.FilesSkipped++;
                    continue;
                }

                await File.WriteAllBytesAsync(outputPath, replaced.Data, ct);
                if (requiresWatermark && !string.IsNullOrEmpty(watermarkText))
                    await WatermarkService.ApplyTrialWatermarkAsync(outputPath, watermarkText);

                fileResult.OutputPath = outputPath;
                fileResult.Success = true;
                result.FilesProcessed++;
                result.TotalReplacements += fileResult.Replacements;
                result.TotalPagesModified += fileResult.PagesModified;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                fileResult.Error = ExceptionFormatting.FormatShort(ex);
                result.FilesFailed++;
                _messages.AddError(ExceptionFormatting.FormatFileError(fileResult.FileName, ex));
            }
        }

        sw.Stop();
        result.Elapsed = sw.Elapsed;
        progress.Report(new FindReplaceProgress { CurrentFileIndex = dataRows.Count, TotalFiles = dataRows.Count, StatusMessage = "Done" });
        return result;
    }

    // "{Column}" becomes the row's value of that column (header names match case-insensitively);
    // an unknown column is left as written.
    private static string FillColumns(string text, string[] headers, string[] cols) =>
        Regex.Replace(text, @"\{([^{}]+)\}", m =>
        {
            int idx = Array.FindIndex(headers, h => h.Equals(m.Groups[1].Value.Trim(), StringComparison.OrdinalIgnoreCase));
            return idx < 0 ? m.Value : idx < cols.Length ? cols[idx].Trim() : string.Empty;
        });

    private static PdfTextReplacement ToRule(FindReplacePair pair)
    {
        var pattern = pair.IsRegex ? pair.FindText : Regex.Escape(pair.FindText);
        if (pair.IsWholeWord)
            pattern = $@"(?<!\w)(?:{pattern})(?!\w)";
        return new PdfTextReplacement
        {
            Find = new Regex(pattern, pair.IsCaseSensitive ? RegexOptions.None : RegexOptions.IgnoreCase),
            Replacement = pair.ReplaceText,
            ReplacementIsPattern = pair.IsReplaceRegex,
            Fit = pair.TextFitting switch
            {
                TextFitting.PreserveWidth => PdfTextFit.PreserveWidth,
                TextFitting.FitToPage => PdfTextFit.FitToPage,
                TextFitting.None => PdfTextFit.None,
                _ => PdfTextFit.Adaptive,
            },
            Pages = ParsePageRange(pair.PageRange),
            Color = Color.TryParse(pair.FontColor, out var color) ? [color.Red, color.Green, color.Blue] : null,
            Bold = pair.IsBold,
            Underline = pair.IsUnderline,
            Strikethrough = pair.IsStrikethrough,
            Highlight = Color.TryParse(pair.HighlightColor, out var highlight) ? [highlight.Red, highlight.Green, highlight.Blue] : null,
        };
    }
}
