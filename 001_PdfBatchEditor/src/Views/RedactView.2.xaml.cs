using ClosedXML.Excel;

namespace PdfBatchEditor.Views;

public partial class RedactView : ContentView
{
    /// <summary>
    /// Sets no BindingContext, so all bindings rely on the one inherited from its parent.
    /// </summary>
    public RedactView()
    {
        InitializeComponent();
    }
}
