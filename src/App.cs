using System;
using System.Windows;

namespace monochrome;

/// <summary>
/// The entry point. A preferences file that opens without a password (or no file yet) starts the
/// main window; an encrypted one asks for the master password first, and the prompt opens the main
/// window once the password is right.
/// </summary>
public class App : Application
{
    [STAThread]
    public static void Main()
    {
        var app = new App();
        Window first = PreferencesManager.SupplyMasterPassword("") ? new MainWindow() : new MasterPasswordPrompt();
        app.Run(first);
    }
}
