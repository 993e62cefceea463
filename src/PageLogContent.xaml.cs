/*
 * Code-behind for the view PageLog creates; it only loads its XAML layout.
 */
using System.Windows.Controls;

namespace monochrome;

public partial class PageLogContent : UserControl
{
    public PageLogContent()
    {
        InitializeComponent();
    }
}
