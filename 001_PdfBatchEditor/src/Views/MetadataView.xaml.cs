using CommunityToolkit.Maui.Views;
using System.Text.Json;
using ClosedXML.Excel;
using Microsoft.Maui.Storage;
using PdfBatchEditor.Models;
using PdfBatchEditor.Services;
using Microsoft.Maui.ApplicationModel;

namespace PdfBatchEditor.Views;

public partial class MetadataView : ContentView
{
	/// <summary>
	/// Code-behind for the metadata view whose layout comes from the separate markup file.
	/// </summary>
	public MetadataView()
	{
		// Builds the controls declared in markup; named elements are null before this call.
		InitializeComponent();
	}

	private async void OnFixSubjectClicked(object? sender, EventArgs e)
	{
		// The fixer writes PDFs, so it opens only where the licence lets a job run.
		if (!ServiceHelper.Get<LicenseGuard>().CanProcess()) return;
		await Navigation.PushModalAsync(new MetadataFixerPage { BindingContext = BindingContext });
	}
}
