using System.Windows;
using System.Windows.Controls;
using SimHub.Plugins.Styles;
using SimHub.Logging;

namespace FenviFen
{
    public partial class FenviFenControl : UserControl
    {
        private const string FeedbackUrl = "https://vendor.example/pages/fenvifen";

        public FenviFenControl()
        {
            InitializeComponent();

            // SHPluginPropertyPage scrolls itself as you drag, so fix the footer strip in place
            // (translated by the ancestor ScrollViewer's offset) instead of letting it ride along.
            this.Loaded += OnLoaded;
        }
    }
}
