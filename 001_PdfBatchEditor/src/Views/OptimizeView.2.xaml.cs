using PdfBatchEditor.ViewModels;

namespace PdfBatchEditor.Views;

public partial class OptimizeView : ContentView
{

}
