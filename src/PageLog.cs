/*
 * A conversation page that shows output in a PageLogContent rich text box and offers no input box.
 */
using System;
using System.Windows.Controls;

namespace monochrome;

public class PageLog : PageConversation
{
    public PageLog(WeakReference<MainWindow> w) : base(w)
    {
    }

    /// <summary>
    /// The as-cast yields null when there is no current view or it is of another type.
    /// </summary>
    private PageLogContent LogView => CurrentView as PageLogContent;

    protected override RichTextBox ElemContent => LogView?.IRCContent;
    protected override TextBox ElemInput => null;

    protected override UserControl PrepareViewInternal()
    {
        return new PageLogContent();
    }
}
