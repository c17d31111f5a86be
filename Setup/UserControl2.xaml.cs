/*
 * Folder-selection page of the wizard: it proposes a default folder under Program Files and lets
 * the user browse for another. MainWindow reads the result through GetInstallationFolder.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Setup
{
    /// <summary>
    /// Interaction logic for UserControl2.xaml
    /// </summary>
    public partial class UserControl2 : UserControl
    {
        public UserControl2()
        {
            InitializeComponent();

            string programFilesFolder = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);

            // The default lies under the Program Files folder of the running process.
            txtFPath.Text = $@"{programFilesFolder}\Jonas Software Applications\FieldTime";
        }

        private void btnBrowse_Click(object sender, RoutedEventArgs e)
        {
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                dialog.SelectedPath = txtFPath.Text;
                // Browsing is limited to the Program Files tree, with the current text
                // preselected.
                dialog.RootFolder = Environment.SpecialFolder.ProgramFiles;
                dialog.ShowDialog();
                // Copied back whatever the dialog returns; on cancel this is normally the
                // preselected path.
                txtFPath.Text = dialog.SelectedPath;
            }
        }

        public string GetInstallationFolder()
        {
            // Returns the raw text box contents without checking them.
            return txtFPath.Text;
        }
    }
}
