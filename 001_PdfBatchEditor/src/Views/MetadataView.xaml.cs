using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Maui.Core;
using Seltevan.PdfEditor.Builders;
using Seltevan.PdfEditor.DTOs.Internal;
using PdfBatchEditor.Services;
using PdfBatchEditor.ViewModels;

namespace PdfBatchEditor.Views;

/// <summary>
/// Vista para editar metadatos PDF (autor, título, tema, palabras clave ISO 32000-2).
/// </summary>
public partial class MetadataView : ContentView
{
}
