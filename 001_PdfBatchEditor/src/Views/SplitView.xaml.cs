using PdfBatchEditor.ViewModels;

namespace PdfBatchEditor.Views
{
    public partial class SplitView : ContentView
    {
        /// <summary>
        /// Loads the layout from the paired markup file; needs no other setup.
        /// </summary>
        public SplitView()
        {
            InitializeComponent();
        }
    }
}
