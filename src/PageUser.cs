/*
 * A conversation page for a private dialogue with one user, whose name is the page context and
 * follows that user's nick changes.
 */
using IRCUtils;
using System;

namespace monochrome;

public class PageUser : PageConversation
{
    public string UserName => Context;

    public PageUser(ServerConnection connection, string user, WeakReference<MainWindow> mainWindow) : base(mainWindow)
    {
        SetupContext(connection, user);
    }

    // PageConversation
    public override bool OnInput(string arg)
    {
        string username = UserName;
        // Returns false, leaving the input unsent, when the connection disallows input for this
        // user.
        if (!Connection.allowInput(username, this))
            return false;
        Connection.runContextCommandAliasable(username, Misc.ProcessOutgoing(arg), this);
        return true;
    }

    // IUserPageDelegate
    public override void HandleNickChange(string oldNick, string newNick, bool clash)
    {
        base.HandleNickChange(oldNick, newNick, clash);
        // On a clash, or when someone else changed nick, the page keeps its current name.
        if (!clash && Nicks.Equals(UserName, oldNick))
        {
            m_context = newNick;
            mainWindow?.PageContextChanged(this, newNick);
        }
    }
}
