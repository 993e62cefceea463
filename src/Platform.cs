using System.Windows;
using System.Windows.Media;

namespace monochrome;

public partial class Platform
{
    /// <summary>
    /// Depth-first search of the visual tree below o for the first element of type T.
    /// </summary>
    public static T? FindVisualChild<T>(DependencyObject o) where T : DependencyObject
    {
        int count = VisualTreeHelper.GetChildrenCount(o);
        for (int i = 0; i < count; i++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(o, i);
            if (child is T found)
                return found;
            T? deeper = FindVisualChild<T>(child);
            if (deeper != null)
                return deeper;
        }
        return null;
    }
}
