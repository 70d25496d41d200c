/*
 * Extends the find-and-replace view with a settable collection of PDF file items.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using Seltevan.PdfEditor;
using Microsoft.Maui.Controls;
using PdfBatchEditor.Models;
using PdfBatchEditor.Services;

namespace PdfBatchEditor.Views;

public partial class FindReplaceView : ContentView, INotifyPropertyChanged
{
    /// <summary>
    /// Null until assigned; the collection notifies listeners when items are added or removed.
    /// </summary>
    public ObservableCollection<PdfFileItem>? Files { get; set; }
}
