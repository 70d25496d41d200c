using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace PdfBatchEditor.Models;

/// <summary>
/// One row of the dashboard's folder tree: a folder with children, or a file leaf holding its
/// PdfFileItem. Ticking a node selects or clears its file.
/// </summary>
public partial class FileTreeNode : ObservableObject
{
    public string DisplayName { get; set; } = string.Empty;
    public bool IsFolder { get; set; }
    public int Depth { get; set; }
    public PdfFileItem? File { get; set; }
    public ObservableCollection<FileTreeNode> Children { get; } = [];

    [ObservableProperty] private bool _isExpanded = true;
    [ObservableProperty] private bool _isChecked = true;

    /// <summary>
    /// A tick on a folder goes down to everything below it.
    /// </summary>
    partial void OnIsCheckedChanged(bool value)
    {
        if (File is not null)
            File.IsSelected = value;
        foreach (var child in Children)
            child.IsChecked = value;
    }

    /// <summary>
    /// Ticks or clears this node and everything below it, and so the files it holds.
    /// </summary>
    public void SetAllChecked(bool value)
    {
        IsChecked = value;
        foreach (var child in Children)
            child.SetAllChecked(value);
    }
}
