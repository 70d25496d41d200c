using Microsoft.Maui.Controls;

namespace PdfBatchEditor.Views
{
    public partial class MetadataView : ContentView
    {
        private sealed partial class CapturedState
        {
            /// <summary>
            /// Parameterless constructor with an empty body, so it sets no state.
            /// </summary>
            public CapturedState()
            {
            }
        }
    }
}
