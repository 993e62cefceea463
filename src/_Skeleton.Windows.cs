// TEMPORARY SKELETON (owned by the windows helper): replace with real code, then delete.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using IRCUtils;

namespace monochrome
{
	public partial class MainWindow : Window
	{
		public static RoutedCommand cmdWinUp = new(), cmdWinDown = new(), cmdWinPrevious = new(), cmdWinNext = new();
		public MainWindow() => throw new NotImplementedException();
		public void ClosePage(object page) => throw new NotImplementedException();
		public void FlashPage(object page, int level) => throw new NotImplementedException();
		public void SwitchToPage(object page) => throw new NotImplementedException();
		public void AddChild(IPage? parent, IPage child, string title) => throw new NotImplementedException();
		public void OnOwnActivity() => throw new NotImplementedException();
		public bool ReadOnlyMode => throw new NotImplementedException();
		public bool UserAway { set => throw new NotImplementedException(); }
		public bool CanExternalUpdatePreferences => throw new NotImplementedException();
		public bool SwitchToPageIndex(int i) => throw new NotImplementedException();
		public void SwitchToPageDelta(int d) => throw new NotImplementedException();
		public void MovePageDelta(IMessageWindow w, int d) => throw new NotImplementedException();
		public bool MovePageTo(IMessageWindow w, int i) => throw new NotImplementedException();
		public void LogActivity(string netName, string? context, TextLine line, int level) => throw new NotImplementedException();
		public void PageContextChanged(IPage page, string newContext) => throw new NotImplementedException();
		public List<IPage> AllPages => throw new NotImplementedException();
	}

	public class PageChannel : PageConversation, IChannelWindow
	{
		public PageChannel(ServerConnection conn, WeakReference<MainWindow> mw, ChannelStatus status) : base(mw) => throw new NotImplementedException();
		public void HandleMode(IRCEvent ev, ServerModeSpecs specs) => throw new NotImplementedException();
		public void OnBanList(char mode, LinkedList<BanDescription> list) => throw new NotImplementedException();
		public void UserJoined(string userSource, bool isSelf) => throw new NotImplementedException();
		public void UserParted(string nick, bool isSelf) => throw new NotImplementedException();
		public void UserQuit(string userSource) => throw new NotImplementedException();
		internal void GridViewColumnHeader_Click(object s, RoutedEventArgs e) => throw new NotImplementedException();
		internal void UserListItem_MouseDoubleClick(object s, MouseButtonEventArgs e) => throw new NotImplementedException();
		internal void UserListContextMenu_Opened(object s, RoutedEventArgs e) => throw new NotImplementedException();
		internal void UserMenuCommand(object s, string cmd) => throw new NotImplementedException();
		internal void UserMenu_CTCP(object s, string cmd, string param) => throw new NotImplementedException();
		internal void UserMenu_Ping(object s) => throw new NotImplementedException();
		internal void UserMenu_SendFile(object s) => throw new NotImplementedException();
		internal void Topic_KeyDown(object s, KeyEventArgs e) => throw new NotImplementedException();
		internal void ListClosed(char mode, PageModeList list) => throw new NotImplementedException();
		internal void RemoveBans(char mode, BanDescription[] entries) => throw new NotImplementedException();
	}

	public class App : Application
	{
		[STAThread]
		public static void Main() => throw new NotImplementedException();
	}
}
