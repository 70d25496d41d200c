#if ANDROID || WINDOWS || MACCATALYST || IOS
using PdfBatchEditor.ViewModels;

namespace PdfBatchEditor.Views;

public partial class QrCodeView : ContentView
{
	public QrCodeView()
	{
		InitializeComponent();
	}
}
#endif
