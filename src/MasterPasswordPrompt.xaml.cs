/*
 * Unlocks preferences with the typed master password; on success it opens the main window and
 * closes itself, otherwise it shows the error text and stays open for another try.
 */
using System.Windows;

namespace monochrome
{
    /// <summary>
    /// Interaction logic for MasterPasswordPrompt.xaml
    /// </summary>
    public partial class MasterPasswordPrompt : Window
    {
        public MasterPasswordPrompt()
        {
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            bool success = PreferencesManager.SupplyMasterPassword(editPassword.Password);
            if (success)
            {
                MainWindow main = new MainWindow();
                // The new window becomes the application's main window and is shown before this
                // prompt closes.
                Application.Current.MainWindow = main;
                main.Show();
                Close();
            }
            else
            {
                ErrorText.Visibility = Visibility.Visible;
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Puts the cursor in the password box so the user can type at once.
            editPassword.Focus();
        }
    }
}
