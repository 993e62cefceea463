using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace monochrome;

/// <summary>
/// The one window: a tree of pages (each server page holds its channels, queries and transfers)
/// beside the view of the selected page.
/// </summary>
public partial class MainWindow : Window
{
    // Executed by the pages on Ctrl(+Shift)+PageUp/PageDown; they bubble up to the bindings below.
    public static RoutedCommand cmdWinUp = new(), cmdWinDown = new(), cmdWinPrevious = new(), cmdWinNext = new();

    public MainWindow()
    {
        InitializeComponent();
        Title = "Monochrome " + Platform.ID;
        m_self = new WeakReference<MainWindow>(this);
        PageTree.ItemsSource = m_tree;

        CommandBindings.Add(new CommandBinding(cmdWinUp, (s, e) => MoveElem(m_current, -1)));
        CommandBindings.Add(new CommandBinding(cmdWinDown, (s, e) => MoveElem(m_current, 1)));
        CommandBindings.Add(new CommandBinding(cmdWinPrevious, (s, e) => SwitchToPageDelta(-1)));
        CommandBindings.Add(new CommandBinding(cmdWinNext, (s, e) => SwitchToPageDelta(1)));

        double? left = Layout.Get("WindowLeft"), top = Layout.Get("WindowTop");
        double? width = Layout.Get("WindowWidth"), height = Layout.Get("WindowHeight");
        if (left != null && top != null && width != null && height != null)
        {
            var bounds = new Rect(left.Value, top.Value, width.Value, height.Value);
            // A place saved on a screen that is gone now would open the window out of sight.
            if (Shell.IsVisibleOnAnyScreen(bounds))
            {
                WindowStartupLocation = WindowStartupLocation.Manual;
                Left = bounds.Left;
                Top = bounds.Top;
                Width = bounds.Width;
                Height = bounds.Height;
            }
        }

        var prefs = PreferencesManager.Current;
        ApplyPreferences(prefs);
        PreferencesManager.Notify += ApplyPreferences;
        SystemEvents.SessionSwitch += SessionSwitch;

        var autoConnect = ServerConfigManager.AutoConnectSorted;
        foreach (var entry in autoConnect)
            AddServer(entry.Value, entry.Key);
        if (autoConnect.Count == 0)
        {
            string name = ServerConfigManager.DefaultServer();
            ServerParams? serverParams = null;
            try
            {
                serverParams = ServerConfigManager.GrabServerParamsByName(name);
            }
            catch
            {
            }
            if (serverParams != null)
                AddServer(serverParams, name);
            else
                AddChild(null, new WrapPage(new MessagePage("No server is configured.\r\n\r\n"
                    + "The preferences file is in " + PreferencesManager.AppPath)), "Monochrome");
        }

        if (prefs.useTriggerLog || prefs.useMessageLog)
        {
            m_log = new PageLog(m_self);
            AddChild(null, m_log, "Activity");
        }
    }

    //==================================================================
    // the page tree
    //==================================================================

    /// <summary>
    /// The channels to join get their pages at once, in the order of the preset.
    /// </summary>
    void AddServer(ServerParams serverParams, string name)
    {
        var page = new PageServer(serverParams, name, m_self);
        AddChild(null, page, name);
        page.Connection.PreopenChannels();
    }

    /// <summary>
    /// A page is found by itself or, for the UserControls wrapped in WrapPage, by the control.
    /// </summary>
    WindowTreeElem? FindElem(object page, IEnumerable<WindowTreeElem>? items = null)
    {
        foreach (var elem in items ?? m_tree)
        {
            if (elem.Content == page || (elem.Content is WrapPage wrap && wrap.Page == page))
                return elem;
            var found = FindElem(page, elem.Items);
            if (found != null)
                return found;
        }
        return null;
    }

    ObservableCollection<WindowTreeElem> Siblings(WindowTreeElem elem) => elem.Parent?.Items ?? m_tree;

    /// <summary>
    /// Every element in the order the tree shows them; window numbers count in this order.
    /// </summary>
    List<WindowTreeElem> Flatten(IEnumerable<WindowTreeElem>? items = null, List<WindowTreeElem>? result = null)
    {
        result ??= new List<WindowTreeElem>();
        foreach (var elem in items ?? m_tree)
        {
            result.Add(elem);
            Flatten(elem.Items, result);
        }
        return result;
    }

    /// <summary>
    /// With no known parent the page goes to the top level. The first page added is shown.
    /// </summary>
    public void AddChild(IPage? parent, IPage child, string title)
    {
        var elem = new WindowTreeElem { Name = title, Content = child, Foreground = PreferencesManager.Current.Foreground };
        var parentElem = parent == null ? null : FindElem(parent);
        if (parentElem != null)
            parentElem.AddChild(elem);
        else
            m_tree.Add(elem);
        if (m_current == null)
            SwitchToElem(elem);
    }

    /// <summary>
    /// Closes the page's children first. The element leaves the tree before the page is told, so
    /// a page that closes itself again on the way (a server page does, through its connection)
    /// finds nothing to do.
    /// </summary>
    public void ClosePage(object page)
    {
        var elem = FindElem(page);
        if (elem == null)
            return;
        foreach (var child in new List<WindowTreeElem>(elem.Items))
            ClosePage(child.Content);

        // The successor is shown while the element is still in the tree: removing a selected
        // element lets the tree select, and so show, another page by itself.
        var siblings = Siblings(elem);
        int index = siblings.IndexOf(elem);
        if (elem == m_current)
            SwitchToElem(index + 1 < siblings.Count ? siblings[index + 1] : index > 0 ? siblings[index - 1] : elem.Parent);
        if (elem == m_current)
            ShowElem(null);
        siblings.Remove(elem);

        if (elem.Content == m_log)
            m_log = null;
        (elem.Content as PageConversation)?.PageClosing();
        (elem.Content as IDisposable)?.Dispose();
    }

    public void SwitchToPage(object page) => SwitchToElem(FindElem(page));

    public bool SwitchToPageIndex(int index)
    {
        var all = Flatten();
        if (index < 0 || index >= all.Count)
            return false;
        SwitchToElem(all[index]);
        return true;
    }

    /// <summary>
    /// Wraps around at either end.
    /// </summary>
    public void SwitchToPageDelta(int delta)
    {
        var all = Flatten();
        if (all.Count == 0)
            return;
        int index = (m_current == null ? 0 : all.IndexOf(m_current)) + delta;
        SwitchToElem(all[((index % all.Count) + all.Count) % all.Count]);
    }

    /// <summary>
    /// Pages move among their siblings only: a channel stays under its server.
    /// </summary>
    public void MovePageDelta(IMessageWindow window, int delta) => MoveElem(FindElem(window), delta);

    public bool MovePageTo(IMessageWindow window, int index)
    {
        var elem = FindElem(window);
        if (elem == null)
            return false;
        var siblings = Siblings(elem);
        if (index < 0 || index >= siblings.Count)
            return false;
        siblings.Move(siblings.IndexOf(elem), index);
        return true;
    }

    void MoveElem(WindowTreeElem? elem, int delta)
    {
        if (elem == null)
            return;
        var siblings = Siblings(elem);
        int index = siblings.IndexOf(elem);
        siblings.Move(index, Math.Clamp(index + delta, 0, siblings.Count - 1));
    }

    public void PageContextChanged(IPage page, string newContext) => FindElem(page)?.Rename(newContext);

    void SwitchToElem(WindowTreeElem? elem)
    {
        if (elem == null)
            return;
        elem.Select();
        ShowElem(elem);
    }

    void PageTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        ShowElem(e.NewValue as WindowTreeElem);
    }

    /// <summary>
    /// The page that is left gets its view back to recycle; the new one builds a view and loses
    /// its flashing.
    /// </summary>
    void ShowElem(WindowTreeElem? elem)
    {
        if (elem == m_current)
            return;
        if (m_current != null && PageHost.Content is UserControl view)
        {
            PageHost.Content = null;
            m_current.Content.RecycleView(view);
        }
        m_current = elem;
        if (elem == null)
            return;
        elem.FlashLevel = 0;
        Recolor(elem, PreferencesManager.Current);
        PageHost.Content = elem.Content.PrepareView();
        // Focus is set once the new view is loaded.
        var page = elem.Content;
        Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
        {
            if (page is PageConversation conversation)
                conversation.SetDefaultFocus();
            else if (page is WrapPage { Page: PageClosing closing })
                closing.SetDefaultFocus();
        });
    }

    //==================================================================
    // flashing and activity
    //==================================================================

    /// <summary>
    /// Levels: 1 quiet, 2 normal, 3 highlight or trigger. An item keeps its highest level until it
    /// is shown or OnOwnActivity clears it; the page in view flashes only while the window is not
    /// active.
    /// </summary>
    public void FlashPage(object page, int level)
    {
        var elem = FindElem(page);
        if (elem == null)
            return;
        var prefs = PreferencesManager.Current;
        if (level >= 3 && prefs.flashOnTrigger && !IsActive)
            Platform.FlashWindow(this);
        if ((elem == m_current && IsActive) || level <= elem.FlashLevel)
            return;
        elem.FlashLevel = level;
        Recolor(elem, prefs);
    }

    static void Recolor(WindowTreeElem elem, PreferencesData prefs)
    {
        if (elem.FlashLevel == 0)
        {
            elem.Recolor(prefs.Foreground);
            return;
        }
        ColorDesc color = elem.FlashLevel switch
        {
            1 => prefs.colorChanHighlight1,
            2 => prefs.colorChanHighlight2,
            _ => prefs.colorChanHighlight3,
        };
        // Without a colour of its own, a level blends the text colour toward the accent colour.
        if (color.IsEmpty)
            color = ColorDesc.Blend(prefs.ForeColor, UIColors.Selection, Math.Min(elem.FlashLevel, 3) / 3.0);
        elem.Recolor(color.MediaBrush);
    }

    /// <summary>
    /// Called after the user sent a line: every flashing item is cleared.
    /// </summary>
    public void OnOwnActivity()
    {
        var prefs = PreferencesManager.Current;
        foreach (var elem in Flatten())
        {
            if (elem.FlashLevel != 0)
            {
                elem.FlashLevel = 0;
                Recolor(elem, prefs);
            }
        }
        // The line that just set away (/away) is activity as well; it must not end that away.
        if (prefs.unAwayOnActivity && !m_awayJustSet)
        {
            m_autoAway = false;
            UserAway = false;
        }
        m_awayJustSet = false;
    }

    /// <summary>
    /// The activity log gets trigger lines (level 3) with useTriggerLog and every message (level
    /// 2 and up) with useMessageLog.
    /// </summary>
    public void LogActivity(string netName, string? context, TextLine line, int level)
    {
        if (m_log == null)
            return;
        var prefs = PreferencesManager.Current;
        if ((level >= 3 && prefs.useTriggerLog) || (level >= 2 && prefs.useMessageLog))
            m_log.PrintOutputV2(TextLine.ContextPrefix(netName) + TextLine.ContextPrefix(context) + line);
    }

    //==================================================================
    // away and read-only
    //==================================================================

    public bool UserAway
    {
        set
        {
            ServerConnection.IsAway = value;
            m_awayJustSet = value;
        }
    }

    /// <summary>
    /// Away set here on minimize or lock ends when the window comes back; an away the user set
    /// stays.
    /// </summary>
    void SetAutoAway(bool away)
    {
        if (away)
        {
            if (ServerConnection.IsAway)
                return;
            m_autoAway = true;
            UserAway = true;
        }
        else if (m_autoAway)
        {
            m_autoAway = false;
            UserAway = false;
        }
    }

    protected override void OnStateChanged(EventArgs e)
    {
        base.OnStateChanged(e);
        if (WindowState != WindowState.Minimized)
            SetAutoAway(false);
        else if (PreferencesManager.Current.awayOnMinimize)
            SetAutoAway(true);
    }

    void SessionSwitch(object sender, SessionSwitchEventArgs e)
    {
        // SystemEvents may call from another thread.
        Dispatcher.BeginInvoke(() =>
        {
            if (e.Reason == SessionSwitchReason.SessionUnlock)
                SetAutoAway(false);
            else if (e.Reason == SessionSwitchReason.SessionLock && PreferencesManager.Current.awayOnLock)
                SetAutoAway(true);
        });
    }

    /// <summary>
    /// With autoReadOnly, the pages send nothing while the client has set the user away on its own.
    /// </summary>
    public bool ReadOnlyMode => PreferencesManager.Current.autoReadOnly && m_autoAway;

    /// <summary>
    /// False once the window has closed, so the connections leave the preferences alone.
    /// </summary>
    public bool CanExternalUpdatePreferences => !m_closed;

    //==================================================================
    // preferences, menu, closing
    //==================================================================

    void ApplyPreferences(PreferencesData prefs)
    {
        prefs.listFontDesc.apply(PageTree);
        PageTree.Background = prefs.Background;
        foreach (var elem in Flatten())
            Recolor(elem, prefs);
    }

    void MasterPassword_Click(object sender, RoutedEventArgs e)
    {
        var page = new MasterPasswordChange(m_self);
        AddChild(null, new WrapPage(page), "Master Password");
        SwitchToPage(page);
    }

    PageClosing CreateClosingPage()
    {
        var page = new PageClosing { m_window = m_self };
        AddChild(null, new WrapPage(page), "Close");
        SwitchToPage(page);
        return page;
    }

    /// <summary>
    /// The first request only shows PageClosing. While that page is open, closing goes through:
    /// its Close button calls Close() again.
    /// </summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        if (m_closingPage == null || FindElem(m_closingPage) == null)
        {
            e.Cancel = true;
            m_closingPage = CreateClosingPage();
            return;
        }
        Rect bounds = RestoreBounds;
        Layout.Set("WindowLeft", bounds.Left);
        Layout.Set("WindowTop", bounds.Top);
        Layout.Set("WindowWidth", bounds.Width);
        Layout.Set("WindowHeight", bounds.Height);
    }

    /// <summary>
    /// Closing every page ends the connections (each quits its server).
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        m_closed = true;
        PreferencesManager.Notify -= ApplyPreferences;
        SystemEvents.SessionSwitch -= SessionSwitch;
        foreach (var elem in new List<WindowTreeElem>(m_tree))
            ClosePage(elem.Content);
        Layout.Commit();
        base.OnClosed(e);
    }

    readonly WeakReference<MainWindow> m_self;
    readonly ObservableCollection<WindowTreeElem> m_tree = new();
    WindowTreeElem? m_current;
    PageLog? m_log;
    PageClosing? m_closingPage;
    bool m_autoAway;
    bool m_awayJustSet;
    bool m_closed;
}
