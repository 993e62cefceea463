/*
 * Forwards XAML events from the channel view to the owning PageChannel, which is held through a
 * weak reference, and drops each event when Owner is null. It also restores and saves the user
 * list layout through Layout. The splitter width lives in one static field shared by every
 * instance and is read from Layout only while that field is unset. Per-column widths are keyed by
 * each header's string Tag.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace monochrome
{
    /// <summary>
    /// Content of a PageChannel that is to be used with WPF.
    /// This object can be created by MainWindow.CreateChannelContent.
    /// </summary>
    public partial class PageChannelContent : UserControl
    {
        /// <summary>
        /// Construct instance with the hosting PageChannel specified.
        /// </summary>
        public PageChannelContent(WeakReference<PageChannel> owner)
        {
            this.m_owner = owner;
            // ApplyLayout reads named XAML elements, so it must run after InitializeComponent.
            this.InitializeComponent();
            ApplyLayout();
        }

        private WeakReference<PageChannel> m_owner;
        public PageChannel? Owner { get { return Getters.Get(m_owner); } }

        // Forward from XAML
        private void GridViewColumnHeader_Click(object sender, RoutedEventArgs e)
        { this.Owner?.GridViewColumnHeader_Click(sender, e); }
        private void Item_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        { this.Owner?.UserListItem_MouseDoubleClick(sender, e); }
        private void ContextMenu_Opened(object sender, RoutedEventArgs e)
        { this.Owner?.UserListContextMenu_Opened(sender, e); }

        /// <summary>
        /// Menu handlers pass the command text as it stands; CTCP requests go out with an empty
        /// argument.
        /// </summary>
        private void UserMenu_Query(object sender, RoutedEventArgs e)	{ this.Owner?.UserMenuCommand(sender, @"/query" ); }
		private void UserMenu_Whois(object sender, RoutedEventArgs e)	{ this.Owner?.UserMenuCommand(sender, @"/whois" ); }
		private void UserMenu_Time(object sender, RoutedEventArgs e)	{ this.Owner?.UserMenu_CTCP(sender, @"TIME", @""); }
		private void UserMenu_Client(object sender, RoutedEventArgs e)	{ this.Owner?.UserMenu_CTCP(sender, @"VERSION", @""); }
		private void UserMenu_Ping(object sender, RoutedEventArgs e)	{ this.Owner?.UserMenu_Ping(sender); }
		private void UserMenu_SendFile(object sender, RoutedEventArgs e){ this.Owner?.UserMenu_SendFile(sender); }
		private void UserMenu_Voice(object sender, RoutedEventArgs e)	{ this.Owner?.UserMenuCommand(sender, @"/voice" ); }
		private void UserMenu_DeVoice(object sender, RoutedEventArgs e)	{ this.Owner?.UserMenuCommand(sender, @"/devoice" ); }
		private void UserMenu_Op(object sender, RoutedEventArgs e)		{ this.Owner?.UserMenuCommand(sender, @"/op" ); }
		private void UserMenu_DeOp(object sender, RoutedEventArgs e)	{ this.Owner?.UserMenuCommand(sender, @"/deop" ); }
		private void UserMenu_Kick(object sender, RoutedEventArgs e)	{ this.Owner?.UserMenuCommand(sender, @"/kick" ); }
		private void UserMenu_KickBan(object sender, RoutedEventArgs e)	{ this.Owner?.UserMenuCommand(sender, @"/kickban" ); }
		private void Topic_KeyDown(object sender, KeyEventArgs e)	{ this.Owner?.Topic_KeyDown(sender, e); }

        // Layout stuff
        private GridViewColumn[] allColumns { get { return new[] { ColumnUserPrefix, ColumnUserNick, ColumnUserHost }; } }
        /// <summary>
        /// Shared by all instances. It stays null until a saved value is found or
        /// UserList_SizeChanged first runs.
        /// </summary>
        private static GridLength? g_userListWidth;

        private void ApplyLayout()
        {
            // First establish column widths
            if (!g_userListWidth.HasValue)
            {
                // First time initialization
                double? w = Layout.Get(@"UserList");
                // When nothing is saved the field stays null, so the next instance that is
                // constructed looks it up again.
                if (w.HasValue)
                    g_userListWidth = new GridLength(w.Value);
            }

            if (g_userListWidth.HasValue)
                UserListColumn.Width = g_userListWidth.Value;

            // Change column widths
            foreach (GridViewColumn vc in this.allColumns)
            {
                // Columns whose header has no string Tag keep their XAML width. For a tag "X", the
                // key is "UserListColumn-X".
                if (vc.Header is GridViewColumnHeader header && (header.Tag is string columnName))
                {
                    double? width = Layout.Get(@"UserListColumn-" + columnName);
                    if (width.HasValue)
                        vc.Width = width.Value;
                }
            }
        }

        public void UserList_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            var columnWidth = UserListColumn.Width;
            // The splitter width has not changed, so the static field and Layout are left as they
            // are.
            if (columnWidth == g_userListWidth)
                return;   // Shows better performance in Debug build. / 2015-08-03

            g_userListWidth = columnWidth;
            // Every new width updates the shared field, but only Pixel widths are written to
            // Layout; Star and Auto widths are not saved.
            if (columnWidth.GridUnitType == GridUnitType.Pixel)
                Layout.Set(@"UserList", columnWidth.Value);
        }

        public void GridViewColumnHeader_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // A previous size of 0x0 marks the first layout pass. Skipping it keeps that first
            // measurement from overwriting the saved width.
            if (e.PreviousSize == new Size(0, 0))
                return;

            if (sender is GridViewColumnHeader header && (header.Tag is string columnName))
            {
                // The saved value is the column's Width, not the header's new rendered size.
                double width = header.Column.Width;
                Layout.Set(@"UserListColumn-" + columnName, width);
            }
        }
    }
}
