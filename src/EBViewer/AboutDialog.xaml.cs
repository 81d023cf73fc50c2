/*
 * Shows the About window and opens any hyperlink clicked inside it through the system shell.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Diagnostics;

namespace EBViewer
{
    public partial class AboutDialog : Window
    {
        public AboutDialog()
        {
            InitializeComponent();
        }

        private void RequestNavigate_url(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            // Hands the link's absolute URI to Process.Start so the shell opens it.
            Process.Start(e.Uri.AbsoluteUri);

        }
    }
}
