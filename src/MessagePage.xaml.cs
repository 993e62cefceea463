/*
 * Shows a plain text message, styled with the font and colors from the current preferences.
 */
using System.Windows.Controls;

namespace monochrome
{
    /// <summary>
    /// Interaction logic for MessagePage.xaml
    /// </summary>
    public partial class MessagePage : UserControl
    {
        public MessagePage(string msg)
        {
            InitializeComponent();

            PreferencesData pd = PreferencesManager.Current;
            FontDesc fontDsc = pd.fontDesc;
            fontDsc.apply(MessageContent);
            MessageContent.Foreground = pd.Foreground;
            MessageContent.Background = pd.Background;

            MessageContent.Text = msg;
        }
    }
}
