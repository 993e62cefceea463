/*
 * Acts as the page for one IRC network and as its connection's delegate: it creates the
 * ServerConnection in its constructor, passes typed input to it, and serves its requests by
 * opening query, channel and DCC pages as children of the main window. The main window reference
 * may yield null, so most window operations then do nothing or return false, while the two DCC
 * starters throw InvalidOperationException instead. Backlog for the network name is read before
 * the connection is set up.
 */
using IRCUtils;
using Microsoft.Win32;
using System;
using System.IO;
using System.Windows.Threading;

namespace monochrome;

// Represents a connection to an IRC server.
// Hosts all of the conversations with other users.
public class PageServer : PageConversation, IServerConnectionDelegate, IDisposable
{
    public string NetName => m_netName;

    public PageServer(ServerParams p, string netName, WeakReference<MainWindow> mainWindow) : base(mainWindow)
    {
        m_netName = netName;
        ReadBacklog(netName, null);
        SetupContext(new ServerConnection(this, this, p, netName), null);
    }

    // PageConversation
    public override bool OnInput(string arg)
    {
        // Input is processed and run as a possibly aliased command; unlike PageUser, it is never
        // refused here.
        Connection.runCommandAliasable(Misc.ProcessOutgoing(arg), this);
        return true;
    }

    // IServerConnectionDelegate (some implemented above)
    public void OnActivity()
    {
    }

    public IMessageWindow NewQueryWindow(string forUser)
    {
        // The new page shares this server's connection; if the main window is gone it is not added
        // but is still returned.
        var newWindow = new PageUser(Connection, forUser, mainWindowRef);
        mainWindow?.AddChild(this, newWindow, forUser);
        return newWindow;
    }

    public IChannelWindow NewChannelWindow(string forChannel, ChannelStatus status)
    {
        var newWindow = new PageChannel(Connection, mainWindowRef, status);
        mainWindow?.AddChild(this, newWindow, forChannel);
        return newWindow;
    }

    public bool SwitchToWindowIndex(int index) => mainWindow?.SwitchToPageIndex(index) ?? false;

    public void SwitchToWindowDelta(int delta) => mainWindow?.SwitchToPageDelta(delta);

    public void MoveWindowDelta(IMessageWindow window, int delta) => mainWindow?.MovePageDelta(window, delta);

    public bool MoveWindowTo(IMessageWindow window, int index) => mainWindow?.MovePageTo(window, index) ?? false;

    public bool CanExternalUpdatePreferences() => mainWindow?.CanExternalUpdatePreferences ?? false;
    public void ExternalUpdatePreferences(PreferencesData prefs)
    {
        // The request is dropped unless the main window exists and permits the change.
        if (CanExternalUpdatePreferences())
            PreferencesManager.Set(prefs);
    }

    public void LogActivity(string context, TextLine line, int level)
    {
        mainWindow?.LogActivity(m_netName, context, line, level);
    }

    public void OpenFileForDCCSend(Action<object, string> callMe, IMessageWindow context)
    {
        var dlg = new OpenFileDialog();
        // ShowDialog returns bool?, so comparing with true also rules out a null result.
        if (dlg.ShowDialog() == true)
        {
            // Failures in the callback are printed in the given window instead of propagating.
            try
            {
                string path = dlg.FileName;
                string fileName = Path.GetFileName(path);
                callMe(path, fileName);
            }
            catch (Exception ex)
            {
                context.PrintOutputV2(TextLine.Simple("Could not initiate DCC SEND: " + ex.Message));
            }
        }
    }

    public void BeginDCCSend(object pathObj, DCCDescription desc)
    {
        MainWindow mainWnd = mainWindow;
        // pathObj has to be a string path, such as the first argument OpenFileForDCCSend passes to
        // its callback.
        if (mainWnd == null || pathObj is not string strPath)
            throw new InvalidOperationException();
        // The stream is disposed if creating or adding the page fails; on success it stays open
        // for the DCCSendPage it was given to.
        var stream = File.OpenRead(strPath);
        try
        {
            var page = new DCCSendPage(this, stream, desc);
            mainWnd.AddChild(this, new WrapPage(page), "Sending File");
        }
        catch
        {
            stream.Dispose();
            throw;
        }
    }

    public void BeginDCCReceive(DCCDescription desc, ulong _fileSize, PreferencesData _prefs, bool _autoAcceptTrigger)
    {
        MainWindow mainWnd = mainWindow;
        if (mainWnd == null)
            throw new InvalidOperationException();
        // The size, preferences and auto-accept flag are passed through unchanged to the new page.
        var page = new DCCReceivePage(this, desc, _fileSize, _prefs, _autoAcceptTrigger);
        mainWnd.AddChild(this, new WrapPage(page), "Receiving File");
    }

    public void OnManualAway(bool isAway)
    {
        MainWindow mainWnd = mainWindow;
        if (mainWnd == null) return;
        mainWnd.UserAway = isAway;
    }

    /// <summary>
    /// Disposes the connection created in the constructor; the null-conditional call skips it when
    /// unset.
    /// </summary>
    void IDisposable.Dispose()
    {
        ((IDisposable)m_connection)?.Dispose();
    }

    string m_netName;
}
