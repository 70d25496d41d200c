/*
 * Declares a sealed nested state class inside this MAUI view, given only an empty public
 * constructor here.
 */
using Microsoft.Maui.Controls;

namespace PdfBatchEditor.Views
{
    public partial class MetadataView : ContentView
    {
        public sealed partial class MetadataState
        {
            public MetadataState()
            {
            }
        }
    }
}
