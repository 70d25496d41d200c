/*
 * Declares ProcessingState, a sealed class nested in OptimizeView, with a public parameterless
 * constructor whose body is empty.
 */
using PdfBatchEditor.Services;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Seltevan.PdfOcr;
using Application = Microsoft.Maui.Controls.Application;

namespace PdfBatchEditor.Views;

public partial class OptimizeView : ContentView {
  private sealed partial class ProcessingState {
    public ProcessingState() {
    }
  }
}
