/*
 * Code-behind for a user control whose constructor only loads its XAML layout.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace monochrome;

public partial class PageConversationContent : UserControl
{
    public PageConversationContent()
    {
        InitializeComponent();
    }
}
