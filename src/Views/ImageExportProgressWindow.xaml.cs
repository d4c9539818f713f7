using System.Windows;
using SEOTool.Models;

namespace SEOTool.Views
{
    /// <summary>
    /// Modal window showing image export progress (status text, progress bar, current item).
    /// </summary>
    public partial class ImageExportProgressWindow : Window
    {
        public ImageExportProgressWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Null status text and whitespace-only item names are shown as blank. WPF coerces Percent
        /// into the bar's Minimum–Maximum range.
        /// </summary>
        public void Apply(ImageExportProgress progress)
        {
            ExportProgressBar.Value = progress.Percent;
            StatusText.Text = progress.StatusText ?? "";
            CurrentItemText.Text = string.IsNullOrWhiteSpace(progress.CurrentItem) ? "" : progress.CurrentItem;
        }
    }
}
