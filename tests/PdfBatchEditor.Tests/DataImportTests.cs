/*
 * Reads a CSV with TabularDataReader, then names outputs from the rows with OutputNaming in two
 * steps: a plan is built once from the header row, then it is resolved for each data row.
 */
using PdfBatchEditor.Services;

namespace PdfBatchEditor.Tests;

public class DataImportTests
{
    [Fact]
    public async Task Csv_rows_are_read_and_named_through_the_output_pattern()
    {
        var csv = Path.Combine(Directory.CreateTempSubdirectory().FullName, "rows.csv");
        // The text starts with a byte-order mark. One field holds a quoted comma, one holds
        // doubled quotes, and one holds a quoted line break.
        await File.WriteAllTextAsync(csv, "\uFEFFName,City\n\"Smith, J\",Berlin\n\"Quote \"\"Q\"\"\",\"Multi\nLine\"\n");

        var rows = await TabularDataReader.ReadRowsAsync(csv);

        // Three rows: the header plus two data rows. The quoted line break stays inside its field
        // and does not start a new row.
        Assert.Equal(3, rows.Count);
        Assert.Equal(new[] { "Smith, J", "Berlin" }, rows[1]);
        Assert.Equal(new[] { "Quote \"Q\"", "Multi\nLine" }, rows[2]);

        // "{ name }" matches the Name header despite the spaces and lower case, and {row} is
        // accepted. Only {Missing} is reported as unknown.
        var plan = OutputNaming.BuildNamePlan("Report_{ name }_{row}_{Missing}", rows[0], out var unknown);
        Assert.Equal(new[] { "Missing" }, unknown);
        // Resolved with row 1 and index 1; resolved is still true although {Missing} has no
        // column, and only the start of the name is checked.
        var (name, resolved) = OutputNaming.BuildNameFromPlan(plan, rows[1], 1);
        Assert.True(resolved);
        Assert.StartsWith("Report_Smith", name);
    }
}
