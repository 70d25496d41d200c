using System.Runtime.CompilerServices;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;

namespace PdfBatchEditor.Views;

public partial class WatermarkView : ContentView {
	public WatermarkView() {
		InitializeComponent();
		// Must follow InitializeComponent, which loads the XAML and assigns the ResultsList field
		// used here.
		ResultsList.ItemTemplate = CreateResultItemTemplate();
	}
}
