namespace PdfBatchEditor.Views;

public partial class WatermarkView : ContentView
{
}
