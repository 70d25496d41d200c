/*
 * Defines the fixed navigation entries, each pairing a string Id with an icon glyph and a display
 * label. The required init-only properties force all three to be set when an item is created and
 * keep them unchanged afterwards. All holds the 18 main entries in display order, while LogCenter
 * is a separate item outside that array.
 */
namespace PdfBatchEditor.Models;

public class NavItem
{
    public required string Id { get; init; }
    public required string Icon { get; init; }
    public required string Label { get; init; }

    /// <summary>
    /// Every Id is distinct across All and LogCenter, but the forms and rename entries share the
    /// same icon, so only the Id tells them apart.
    /// </summary>
    public static readonly NavItem[] All =
    [
        new() { Id = "dashboard", Icon = "📊", Label = "Dashboard" },
        new() { Id = "findrep", Icon = "🔍", Label = "Find & Replace" },
        new() { Id = "merge", Icon = "📎", Label = "Merge" },
        new() { Id = "imposition", Icon = "▦", Label = "Print Layout" },
        new() { Id = "split", Icon = "✂️", Label = "Split" },
        new() { Id = "redact", Icon = "⊟", Label = "Redact" },
        new() { Id = "forms", Icon = "📝", Label = "Form Fill" },
        new() { Id = "sign", Icon = "✍️", Label = "Sign" },
        new() { Id = "security", Icon = "🔒", Label = "Security" },
        new() { Id = "optimize", Icon = "⚡", Label = "Optimize" },
        new() { Id = "pdfa", Icon = "✅", Label = "PDF/A" },
        new() { Id = "ocr", Icon = "🔎", Label = "Make Searchable" },
        new() { Id = "rename", Icon = "📝", Label = "Rename" },
        new() { Id = "bates", Icon = "🔤", Label = "Bates Numbering" },
        new() { Id = "watermark", Icon = "💧", Label = "Watermark" },
        new() { Id = "qrcodes", Icon = "▣", Label = "QR Codes" },
        new() { Id = "metadata", Icon = "ℹ️", Label = "Metadata Scrub" },
        new() { Id = "batch", Icon = "🚀", Label = "Batch Pipeline" },
    ];

    public static readonly NavItem LogCenter = new() { Id = "logs", Icon = "📋", Label = "Log Center" };
}
