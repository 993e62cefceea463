/*
 * Shows the entries of one channel list mode as BanDescription items in a list box, lets the user
 * ask the channel to remove entries through a menu handler, and updates the list when the server
 * reports additions or removals. The channel is held weakly, so each call to it goes through
 * Getters.Get and is skipped when that yields null. Font and colors follow PreferencesManager,
 * subscribed in the constructor and unsubscribed in Dispose, which also tells the channel that
 * this list closed.
 */
using IRCUtils;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace monochrome;

public partial class PageModeList : UserControl, IDisposable
{
    public char Mode => m_mode;

    public PageModeList(WeakReference<PageChannel> channel, char mode)
    {
        m_channel = channel;
        m_mode = mode;
        InitializeComponent();

        PreferencesManager.Notify += ApplySettings;
        // Applies the current preferences at once instead of waiting for a Notify event.
        ApplySettings(PreferencesManager.Current);
    }

    void IDisposable.Dispose()
    {
        Getters.Get(m_channel)?.ListClosed(m_mode, this);
        PreferencesManager.Notify -= ApplySettings;
    }

    /// <summary>
    /// Appends to whatever items are already present; nothing is cleared first.
    /// </summary>
    public void SetList(IEnumerable<BanDescription> lst)
    {
        foreach (var e in lst)
            List.Items.Add(e);
    }

    void ApplySettings(PreferencesData arg)
    {
        arg.listFontDesc.apply(List);
        var c = arg.colorText;
        // An empty preference color falls back to the default UI color, here and for the
        // background below.
        if (c.IsEmpty) c = UIColors.ForeColor;
        List.Foreground = c.MediaBrush;
        c = arg.colorBackground;
        if (c.IsEmpty) c = UIColors.BackColor;
        List.Background = c.MediaBrush;
    }

    BanDescription[] ItemsForMenu(object sender)
    {
        // find appropriate items to remove
        var menuItem = sender as FrameworkElement;
        if (menuItem?.DataContext is BanDescription clickedEntry)
        {
            // A menu opened on an entry outside the selection acts on that entry alone.
            if (!List.SelectedItems.Contains(clickedEntry))
                return [clickedEntry]; // don't be too "smart"
        }
        // accumulate list
        var elements = new List<BanDescription>();
        foreach (object selected in List.SelectedItems)
        {
            if (selected is BanDescription asEntry)
                elements.Add(asEntry);
        }
        return elements.ToArray();
    }

    void OnMenuRemove(object sender, RoutedEventArgs e)
    {
        var elements = ItemsForMenu(sender);
        // With nothing selected the channel is not called.
        if (elements.Length == 0) return;
        Getters.Get(m_channel)?.RemoveBans(m_mode, elements);
    }

    // When result comes back from IRC server:
    public void OnAdded(BanDescription entry)
    {
        List.Items.Add(entry);
    }

    /// <summary>
    /// Removes every entry whose Mask is in masks; the loop runs from the end so RemoveAt does not
    /// shift indices still to be visited.
    /// </summary>
    public void OnRemoved(HashSet<string> masks)
    {
        // remove the obsolete items
        for (int i = List.Items.Count - 1; i >= 0; i--)
        {
            object e = List.Items[i];
            if (e is BanDescription asEntry)
            {
                if (masks.Contains(asEntry.Mask))
                    List.Items.RemoveAt(i);
            }
        }
    }

    readonly WeakReference<PageChannel> m_channel;
    readonly char m_mode;
}
