using IRCUtils;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace monochrome;

/// <summary>
/// A channel: the conversation, its topic and its user list.
/// </summary>
public class PageChannel : PageConversation, IChannelWindow
{
    public PageChannel(ServerConnection connection, WeakReference<MainWindow> mainWindow, ChannelStatus status) : base(mainWindow)
    {
        m_status = status;
        SetupContext(connection, status.ChannelName);
        // Detached in PageClosing; the status outlives the page.
        m_status.PropertyChanged += Status_PropertyChanged;
        m_status.UserPrefixChanged += Status_UserPrefixChanged;
    }

    public override void PageClosing()
    {
        m_status.PropertyChanged -= Status_PropertyChanged;
        m_status.UserPrefixChanged -= Status_UserPrefixChanged;
        base.PageClosing();
    }

    // PageConversation
    public override bool OnInput(string arg)
    {
        Connection.runChannelCommand(Misc.ProcessOutgoing(arg), Context, this);
        return true;
    }

    //==================================================================
    // view
    //==================================================================
    PageChannelContent? ChannelView => CurrentView as PageChannelContent;

    protected override RichTextBox? ElemContent => ChannelView?.IRCContent;
    protected override TextBox? ElemInput => ChannelView?.Input;
    protected override ListBox? ElemUserList => ChannelView?.UserList;
    protected override TextBox? ElemTopic => ChannelView?.Topic;
    protected override RowDefinition? ElemInputRow => ChannelView?.InputBoxRow;

    protected override UserControl PrepareViewInternal()
    {
        return new PageChannelContent(new WeakReference<PageChannel>(this));
    }

    protected override void OnViewLoaded()
    {
        base.OnViewLoaded();
        ShowTopic();
        ShowUsers();
    }

    void Status_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == "Topic")
            ShowTopic();
        else if (e.PropertyName == "UserNicks")
            ShowUsers();
    }

    void Status_UserPrefixChanged(string nick, string prefix)
    {
        // The prefix is shown in the row and may be a sort key, so the rows are built again.
        ShowUsers();
    }

    //==================================================================
    // topic
    //==================================================================
    void ShowTopic()
    {
        var topic = ElemTopic;
        if (topic != null)
            topic.Text = m_status.Topic;
    }

    /// <summary>
    /// Enter sends the edited topic when we may set it; otherwise the box goes back to the
    /// channel's topic.
    /// </summary>
    internal void Topic_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Return || sender is not TextBox box)
            return;
        e.Handled = true;
        if (m_status.CanSetTopic)
            Connection.runCommand("/TOPIC " + Context + " " + box.Text, this);
        else
            ShowTopic();
    }

    //==================================================================
    // user list
    //==================================================================

    /// <summary>
    /// Builds the rows again in the order of m_sort, keeping the selected nicks selected.
    /// </summary>
    void ShowUsers()
    {
        var list = ChannelView?.UserList;
        if (list == null)
            return;
        var selected = SelectedNicks();
        var prefs = PreferencesManager.Current;
        var rows = new List<ChannelUserData>();
        m_rows.Clear();
        foreach (var nick in m_status.UserNicksSortedBy(m_sort, m_userHosts))
        {
            var row = new ChannelUserData
            {
                Nick = nick,
                Prefix = m_status.PrefixOfNick(nick),
                UserHost = Getters.Get(m_userHosts, nick),
                Away = m_away.Contains(nick),
                BrushNormal = prefs.Foreground,
                BrushAway = SystemColors.GrayTextBrush,
            };
            m_rows[nick] = row;
            rows.Add(row);
        }
        list.ItemsSource = rows;
        foreach (var nick in selected)
            if (m_rows.TryGetValue(nick, out var row))
                list.SelectedItem = row;
    }

    string[] SelectedNicks()
    {
        return ChannelView?.UserList.SelectedItems.OfType<ChannelUserData>().Select(row => row.Nick).ToArray() ?? [];
    }

    /// <summary>
    /// A header click makes its column the first sort key, or turns its direction when it already
    /// is.
    /// </summary>
    internal void GridViewColumnHeader_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not GridViewColumnHeader { Tag: string column })
            return;
        m_sort.Add(column switch
        {
            "Prefix" => NickSortCriteria.tagPrefix,
            "Host" => NickSortCriteria.tagUserHost,
            _ => NickSortCriteria.tagNick,
        });
        ShowUsers();
    }

    internal void UserListItem_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is ListViewItem { DataContext: ChannelUserData row })
            Connection.openQuery(row.Nick, true);
    }

    /// <summary>
    /// The menu acts on the selected nicks, so it stays shut when none is selected.
    /// </summary>
    internal void UserListContextMenu_Opened(object sender, RoutedEventArgs e)
    {
        if (sender is ContextMenu menu && SelectedNicks().Length == 0)
            menu.IsOpen = false;
    }

    /// <summary>
    /// One command per nick: /kick, /kickban and /whois take a single nick.
    /// </summary>
    internal void UserMenuCommand(object sender, string command)
    {
        foreach (var nick in SelectedNicks())
            Connection.runChannelCommand(command + " " + nick, Context, this);
    }

    internal void UserMenu_CTCP(object sender, string command, string param)
    {
        foreach (var nick in SelectedNicks())
            Connection.runCTCP(nick, command, param);
    }

    internal void UserMenu_Ping(object sender)
    {
        foreach (var nick in SelectedNicks())
            Connection.runPING(nick);
    }

    internal void UserMenu_SendFile(object sender)
    {
        Connection.runSendFile(string.Join(" ", SelectedNicks()), this);
    }

    //==================================================================
    // IChannelWindow and user updates
    //==================================================================

    /// <summary>
    /// The connection has already added the nick to the channel status.
    /// </summary>
    public void UserJoined(string userSource, bool isSelf)
    {
        var nick = Nicks.Extract(userSource);
        var userHost = Nicks.ExtractUserHost(userSource);
        if (userHost != "")
            m_userHosts[nick] = userHost;
        ShowUsers();
    }

    public void UserParted(string nick, bool isSelf)
    {
        // After our own part the channel status empties itself, and with it the list.
        if (isSelf)
        {
            m_userHosts.Clear();
            m_away.Clear();
        }
        Forget(nick);
    }

    /// <summary>
    /// Every channel page hears of every quit; only the pages that list the nick change.
    /// </summary>
    public void UserQuit(string userSource)
    {
        Forget(Nicks.Extract(userSource));
    }

    void Forget(string nick)
    {
        m_userHosts.Remove(nick);
        m_away.Remove(nick);
        if (m_rows.ContainsKey(nick))
            ShowUsers();
    }

    public override void HandleNickChange(string oldNick, string newNick, bool clash)
    {
        base.HandleNickChange(oldNick, newNick, clash);
        if (m_userHosts.Remove(oldNick, out var userHost))
            m_userHosts[newNick] = userHost;
        if (m_away.Remove(oldNick))
            m_away.Add(newNick);
        if (m_rows.ContainsKey(oldNick))
            ShowUsers();
    }

    public override void SetUserAway(string nick, bool isAway, string? reasonOptional)
    {
        if (!m_status.HaveNick(nick))
            return;
        if (isAway)
            m_away.Add(nick);
        else
            m_away.Remove(nick);
        if (m_rows.TryGetValue(nick, out var row))
            row.setAway(isAway);
    }

    /// <summary>
    /// Hosts are kept only for the channel's users; a joining user brings its own.
    /// </summary>
    public override void UserHostHint(string nick, string userHost)
    {
        if (!m_status.HaveNick(nick))
            return;
        m_userHosts[nick] = userHost;
        if (m_rows.TryGetValue(nick, out var row))
        {
            row.UserHost = userHost;
            row.NotifyPropertyChanged("UserHost");
        }
    }

    //==================================================================
    // mode lists (bans, exceptions, ...)
    //==================================================================

    /// <summary>
    /// A list that is already open for the mode is replaced by the new one.
    /// </summary>
    public void OnBanList(char mode, LinkedList<BanDescription> list)
    {
        var mainWnd = mainWindow;
        if (mainWnd == null)
            return;
        if (m_modeLists.TryGetValue(mode, out var open))
            mainWnd.ClosePage(open);
        var page = new PageModeList(new WeakReference<PageChannel>(this), mode);
        page.SetList(list);
        m_modeLists[mode] = page;
        mainWnd.AddChild(this, new WrapPage(page), Context + " +" + mode);
        mainWnd.SwitchToPage(page);
    }

    /// <summary>
    /// The channel status has taken the change already; here an open list follows its mode.
    /// </summary>
    public void HandleMode(IRCEvent ev, ServerModeSpecs specs)
    {
        if (m_modeLists.Count == 0)
            return;
        foreach (var mode in Modes.Parse(ev, specs))
        {
            if (mode.param == null || !m_modeLists.TryGetValue(mode.action, out var list))
                continue;
            if (mode.sign)
                list.OnAdded(new BanDescription { Mask = mode.param, ByWhom = ev.Source, Date = DateTime.UtcNow });
            else
                list.OnRemoved(new HashSet<string> { mode.param });
        }
    }

    internal void ListClosed(char mode, PageModeList list)
    {
        if (m_modeLists.TryGetValue(mode, out var open) && open == list)
            m_modeLists.Remove(mode);
    }

    internal void RemoveBans(char mode, BanDescription[] entries)
    {
        Connection.addModeCommands(Context, entries.Select(entry => "-" + mode + " " + entry.Mask), this);
    }

    readonly ChannelStatus m_status;
    readonly NickSortCriteria m_sort = new();
    // Keyed like the channel status, by the network's nick equality.
    readonly Dictionary<string, string> m_userHosts = new(Nicks.Comparer);
    readonly HashSet<string> m_away = new(Nicks.Comparer);
    readonly Dictionary<string, ChannelUserData> m_rows = new(Nicks.Comparer);
    readonly Dictionary<char, PageModeList> m_modeLists = new();
}
