/*
 * Each MetadataView gets one MetadataState, created with the view and never reassigned.
 */
#nullable disable
using PdfBatchEditor.Models;
using PdfBatchEditor.Services;
namespace PdfBatchEditor.Views;
public partial class MetadataView : ContentView {
    public MetadataState State { get; } = new();
}
