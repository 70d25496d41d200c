/*
 * Reads a CSV or XLSX file into rows of string fields, choosing the parser only by whether the
 * name ends in .xlsx. CSV text is read whole and run through a quote-aware parser that handles
 * quoted commas, doubled quotes, line breaks inside quotes and a leading BOM. Workbooks are read
 * from their first worksheet, limited to its used range. The class also supplies the per-platform
 * file-picker filter for these two formats.
 */
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using ClosedXML.Excel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;

namespace PdfBatchEditor.Services;

public static class TabularDataReader
{
    private const char Bom = '\uFEFF';
    private const char ReverseBom = '\uFFFE';

    /// <summary>
    /// Each platform names the same two formats in its own way: file extensions on WinUI, type
    /// identifiers on Apple platforms and MIME types on Android.
    /// </summary>
    public static FilePickerFileType CsvOrXlsxFileType { get; } = new(new Dictionary<DevicePlatform, IEnumerable<string>>
    {
        { DevicePlatform.WinUI, new[] { ".csv", ".xlsx" } },
        { DevicePlatform.MacCatalyst, new[] { "public.comma-separated-values-text", "org.openxmlformats.spreadsheetml.sheet" } },
        { DevicePlatform.macOS, new[] { "public.comma-separated-values-text", "org.openxmlformats.spreadsheetml.sheet" } },
        { DevicePlatform.iOS, new[] { "public.comma-separated-values-text", "org.openxmlformats.spreadsheetml.sheet" } },
        { DevicePlatform.Android, new[] { "text/csv", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet" } }
    });

    /// <summary>
    /// Only .xlsx, compared without regard to case, selects the Excel reader; every other name is
    /// parsed as CSV.
    /// </summary>
    public static bool IsExcel(string fileName) =>
        Path.GetExtension(fileName).Equals(".xlsx", StringComparison.OrdinalIgnoreCase);

    public static async Task<List<string[]>> ReadRowsAsync(Stream stream, string fileName, CancellationToken ct = default)
    {
        if (IsExcel(fileName))
            return await Task.Run(() => ReadExcel(stream), ct).ConfigureAwait(false);

        return await ReadCsvAsync(stream, ct).ConfigureAwait(false);
    }

    /// <summary>Reads CSV/XLSX from a path using shared read/write file access.</summary>
    public static async Task<List<string[]>> ReadRowsAsync(string path, CancellationToken ct = default)
    {
        // Shared read/write access allows reading a file that another handle has open for writing.
        await using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        return await ReadRowsAsync(fs, path, ct).ConfigureAwait(false);
    }

    private static async Task<List<string[]>> ReadCsvAsync(Stream stream, CancellationToken ct)
    {
        using var reader = new StreamReader(stream);
        var text = await reader.ReadToEndAsync(ct).ConfigureAwait(false);
        return ParseCsv(text);
    }

    /// <summary>Parses one CSV line into its fields.</summary>
    public static string[] ParseCsvLine(string line)
    {
        var fields = new List<string>();
        var sb = new StringBuilder();
        bool inQuotes = false;
        for (int i = 0; i < line.Length; i++)
        {
            char ch = line[i];
            if (inQuotes)
            {
                if (ch == '"')
                {
                    if (i + 1 < line.Length && line[i + 1] == '"')
                    {
                        sb.Append('"');
                        i++;
                    }
                    else
                        inQuotes = false;
                }
                else
                    sb.Append(ch);
            }
            else if (ch == '"')
            {
                inQuotes = true;
            }
            else if (ch == ',')
            {
                fields.Add(sb.ToString());
                sb.Clear();
            }
            else
                sb.Append(ch);
        }
        fields.Add(sb.ToString());
        return fields.ToArray();
    }

    /// <summary>Full CSV document parser (quotes, commas, newlines inside quotes, BOM).</summary>
    internal static List<string[]> ParseCsv(string text)
    {
        var rows = new List<string[]>();
        if (string.IsNullOrEmpty(text))
            return rows;

        // A BOM character still at the start of the text would otherwise become part of the first
        // field.
        if (text[0] == Bom || text[0] == ReverseBom)
            text = text.Substring(1);

        var fields = new List<string>();
        var sb = new StringBuilder();
        bool inQuotes = false;

        // EndField and EndRow share the fields list and builder with the loop below, so a row's
        // fields build up until a line break flushes them.
        void EndField()
        {
            fields.Add(sb.ToString());
            sb.Clear();
        }

        void EndRow()
        {
            EndField();
            rows.Add(fields.ToArray());
            fields.Clear();
        }

        for (int i = 0; i < text.Length; i++)
        {
            char ch = text[i];

            if (inQuotes)
            {
                if (ch == '"')
                {
                    if (i + 1 < text.Length && text[i + 1] == '"')
                    {
                        sb.Append('"');
                        i++;
                    }
                    else
                        inQuotes = false;
                }
                else
                    sb.Append(ch);
                continue;
            }

            switch (ch)
            {
                case '"':
                    inQuotes = true;
                    break;
                case ',':
                    EndField();
                    break;
                // \r, \n and \r\n each end a row, and \r\n counts only once. A blank line in the
                // middle yields a row holding one empty field.
                case '\r':
                    EndRow();
                    if (i + 1 < text.Length && text[i + 1] == '\n')
                        i++;
                    break;
                case '\n':
                    EndRow();
                    break;
                default:
                    sb.Append(ch);
                    break;
            }
        }

        // A final row is added only if something is pending, so a trailing line break does not add
        // an empty last row.
        if (sb.Length > 0 || fields.Count > 0)
            EndRow();

        return rows;
    }

    private static List<string[]> ReadExcel(Stream stream)
    {
        Stream toRead;
        // A seekable stream is rewound to the start. Any other stream is copied into memory and
        // rewound, so the workbook always reads from position zero.
        if (stream.CanSeek)
        {
            stream.Position = 0;
            toRead = stream;
        }
        else
        {
            var ms = new MemoryStream();
            stream.CopyTo(ms);
            ms.Position = 0;
            toRead = ms;
        }

        using var workbook = new XLWorkbook(toRead);
        var sheet = workbook.Worksheets.FirstOrDefault();
        var rows = new List<string[]>();
        if (sheet == null)
            return rows;

        // A missing worksheet or a sheet with no used range returns no rows.
        var range = sheet.RangeUsed();
        if (range == null)
            return rows;

        // Every row array has one entry per column of the used range, and index 0 is that range's
        // first column, not necessarily column A. Empty cells become empty strings, and other
        // cells give their formatted display text.
        int colCount = range.ColumnCount();
        foreach (var row in range.Rows())
        {
            var arr = new string[colCount];
            for (int c = 0; c < colCount; c++)
            {
                var cell = row.Cell(c + 1);
                arr[c] = cell.IsEmpty() ? string.Empty : cell.GetFormattedString();
            }
            rows.Add(arr);
        }

        return rows;
    }
}
