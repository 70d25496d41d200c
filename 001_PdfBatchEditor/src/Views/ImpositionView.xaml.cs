namespace PdfBatchEditor.Views;

public partial class ImpositionView : ContentView
{
	/// <summary>
	/// Bindings resolve against an inherited BindingContext; none is set here.
	/// </summary>
	public ImpositionView()
	{
		// Must run first so the XAML tree exists before any member access.
		InitializeComponent();
	}
}
