using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using PdfBatchEditor.Helpers;
using PdfBatchEditor.Services;
using Seltevan.PdfEditor;
using Seltevan.PdfOcr;

namespace PdfBatchEditor.Views;

public partial class FormFillView : ContentView
{
    private sealed partial class co
    {
    }
}
