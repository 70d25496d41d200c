using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace PdfBatchEditor.ViewModels;

/// <summary>
/// StubViewModel -- generic placeholder for cards without a dedicated ViewModel.
/// </summary>
public partial class StubViewModel : ObservableObject
{
    [ObservableProperty]
    private string _title = string.Empty;

    [ObservableProperty]
    private string _icon = string.Empty;

    public StubViewModel(string title, string icon)
    {
        _title = title;
        _icon = icon;
    }
}
