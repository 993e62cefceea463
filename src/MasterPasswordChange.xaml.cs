/*
 * A page that checks the old master password, requires the new one typed twice, stores it, and
 * then closes itself through the main window it holds only weakly.
 */
using System.Windows;
using System.Windows.Controls;

namespace monochrome
{
    /// <summary>
    /// Lets the user change the master password.
    /// </summary>
    public partial class MasterPasswordChange : UserControl
    {
        /// <summary>
        /// Held weakly, so both buttons close the page only if Getters.Get still yields a
        /// MainWindow.
        /// </summary>
        System.WeakReference<MainWindow> m_mainWindow;

        public MasterPasswordChange(System.WeakReference<MainWindow> mw)
        {
            m_mainWindow = mw;
            this.InitializeComponent();
        }

        void showMessage(string msg)
        {
            Header.Content = msg;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // With no master password set, the old-password box must be left empty to pass.
            string oldPass = PreferencesManager.MasterPassword ?? "";
            if (editOld.Password != oldPass)
            {
                // On either failure the page stays open and shows the message in its header.
                showMessage("Please enter correct old password.");
                return;
            }
            string newPass = editNew.Password;
            if (newPass != editAgain.Password)
            {
                showMessage("Please enter same new password twice.");
                return;
            }

            // Reached only after both checks pass.
            PreferencesManager.SetMasterPassword(newPass);

            if (Getters.Get<MainWindow>(m_mainWindow) is MainWindow mw)
            {
                mw.ClosePage(this);
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            if (Getters.Get<MainWindow>(m_mainWindow) is MainWindow mw)
            {
                mw.ClosePage(this);
            }
        }
    }
}
