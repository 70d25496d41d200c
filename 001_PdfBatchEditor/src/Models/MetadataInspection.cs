using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;

namespace PdfBatchEditor.Models;

/// <summary>
/// One PDF's document information-dictionary fields, editable per file.
/// </summary>
public partial class MetadataInspection : ObservableObject
{
    public string FileName { get; set; } = string.Empty;
    public string FullPath { get; set; } = string.Empty;
    /// <summary>
    /// Non-empty when this file couldn't be read at all (encrypted, corrupt, etc.).
    /// </summary>
    public string LoadError { get; set; } = string.Empty;

    public bool HasXmp { get; set; }
    public bool HasGps { get; set; }
    public bool HasEmbeddedFiles { get; set; }
    public bool HasDigitalSignature { get; set; }
    /// <summary>
    /// /AcroForm present.
    /// </summary>
    public bool HasAcroForm { get; set; }

    [ObservableProperty] string? _title;
    [ObservableProperty] string? _author;
    [ObservableProperty] string? _subject;
    [ObservableProperty] string? _keywords;
    [ObservableProperty] string? _producer;
    [ObservableProperty] string? _creator;
    [ObservableProperty] DateTime? _creationDate;
    [ObservableProperty] DateTime? _modificationDate;

    /// <summary>
    /// Used when a date is set from code; typed text may be in any form DateTime.TryParse accepts.
    /// </summary>
    public const string DateTextFormat = "yyyy-MM-dd HH:mm:ss";

    public string? XmpXml { get; set; }
    public Dictionary<string, string> Custom { get; set; } = new();

    /// <summary>
    /// Editable as text. Empty string means "no date", matching what an absent /CreationDate shows as.
    /// </summary>
    public string CreationDateText
    {
        get => _creationDateText;
        set
        {
            // Unchanged text is neither parsed again nor re-notified.
            if (_creationDateText == value) return;
            _creationDateText = value;
            OnPropertyChanged();
            // Blank or whitespace-only text clears the date.
            if (string.IsNullOrWhiteSpace(value))
            {
                SetDate(v => CreationDate = v, null);
                return;
            }
            // Text that doesn't parse stays as typed, and the date keeps its last valid value
            // until the text parses. Parsing follows the current culture.
            if (DateTime.TryParse(value, out var parsed))
                // Guarded so OnCreationDateChanged doesn't write text back over what is
                // still being typed.
                SetDate(v => CreationDate = v, parsed);
        }
    }

    public string ModificationDateText
    {
        get => _modificationDateText;
        set
        {
            if (_modificationDateText == value) return;
            _modificationDateText = value;
            OnPropertyChanged();
            if (string.IsNullOrWhiteSpace(value))
            {
                SetDate(v => ModificationDate = v, null);
                return;
            }
            if (DateTime.TryParse(value, out var parsed))
                SetDate(v => ModificationDate = v, parsed);
        }
    }

    /// <summary>
    /// True while a text setter assigns a date, so the date-changed hooks leave the typed text
    /// alone.
    /// </summary>
    private bool _syncingFromText;
    private string _creationDateText = string.Empty;
    private string _modificationDateText = string.Empty;

    private void SetDate(Action<DateTime?> assign, DateTime? value)
    {
        _syncingFromText = true;
        // The finally resets the flag even if a change handler throws; otherwise later date
        // changes would stop updating the text.
        try { assign(value); } finally { _syncingFromText = false; }
    }

    partial void OnCreationDateChanged(DateTime? value)
    {
        if (_syncingFromText) return;
        // Writes the backing field, not the text property, so the formatted value isn't parsed
        // again and fed back into the date.
        _creationDateText = value?.ToString(DateTextFormat) ?? string.Empty;
        OnPropertyChanged(nameof(CreationDateText));
    }

    partial void OnModificationDateChanged(DateTime? value)
    {
        if (_syncingFromText) return;
        _modificationDateText = value?.ToString(DateTextFormat) ?? string.Empty;
        OnPropertyChanged(nameof(ModificationDateText));
    }

    public bool HasInfoDict { get; set; } = true;

    /// <summary>
    /// One-line summary for a collapsed row — only flagged fields shown, so a clean file reads
    /// "(clean)" rather than six blank lines.
    /// </summary>
    public string Summary
    {
        get
        {
            var parts = new List<string>();
            // Only Author, Title, Producer and the four flags count. A file with just Subject,
            // Keywords, Creator, dates or an AcroForm still reads "(clean)".
            if (!string.IsNullOrWhiteSpace(Author)) parts.Add($"Author: {Author}");
            if (!string.IsNullOrWhiteSpace(Title)) parts.Add($"Title: {Title}");
            if (!string.IsNullOrWhiteSpace(Producer)) parts.Add($"Producer: {Producer}");
            if (HasXmp) parts.Add("XMP");
            if (HasGps) parts.Add("GPS");
            if (HasDigitalSignature) parts.Add("Signed");
            if (HasEmbeddedFiles) parts.Add("Embedded files");
            return parts.Count > 0 ? string.Join(" • ", parts) : "(clean)";
        }
    }
}
