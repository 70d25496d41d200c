using Microsoft.Maui.Controls;

namespace PdfBatchEditor.Views;

public partial class RedactView : ContentView
{
}
