/*
 * Manages one IRC server connection. User input from windows is parsed by runContextCommand,
 * runChannelCommand and runCommand, turned into IRCCommand objects or raw strings, and queued
 * through addCommand. Floodable commands pass through a per-session flood queue that a 100 ms
 * timer drains. WorkerProc opens the stream, registers, sends queued items, and reads lines on a
 * concurrent reader. Incoming lines are parsed into IRCEvent values and dispatched by
 * processThisEvent, which updates per-channel ChannelStatus entries, the IRCWindows map and the
 * per-session m_instanceData. A static list of connections shares one global away state, and
 * m_instanceData is replaced on every disconnect so per-session timers and queues can tell they
 * are stale.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using monochrome.MonoSys;
using monochrome.IRCScripts;
using IRCUtils;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Diagnostics;
using System.Security.Cryptography;

namespace monochrome
{
    /// <summary>
    /// A connection joins the static g_connections list in its constructor and leaves it in
    /// Dispose. IsClosing is derived from m_abortHandler: it becomes true once RequestClose cancels
    /// that source or Dispose sets it to null, and every loop started here checks it to stop.
    /// </summary>
    public class ServerConnection : IDisposable
    {
        /// <summary>
        /// The returned source refers to this connection only through a WeakReference, so an
        /// autocomplete source that outlives the connection does not keep it alive. The context
        /// string is stored alongside it for later lookups.
        /// </summary>
        public IAutoCompleteSource AutoComplete(string context)
        {
            return new AutoCompleteSource
            {
                m_connection = new WeakReference<ServerConnection>(this),
                m_context = context,
            };
        }

        /// <summary>
        /// An empty message is treated as null, which means "not away". IsAway is assigned only
        /// when the message itself changes. A new message while already away is sent to every
        /// connection.
        /// </summary>
        private static void SetAwayWithMessage(string message)
        {
            if (message == "")
                message = null;
            if (g_awayMessage != message)
            {
                g_awayMessage = message;
                // Worked cases. Away with "lunch", then "/away meeting": g_isAway is true and the
                // message is non-null, so every connection re-sends AWAY with the new text. Away,
                // then "/away": the message becomes null and IsAway is set to false, so each
                // connection sends a bare AWAY. Not away, then "/away x": IsAway flips to true and
                // applyAway sends "AWAY x".
                if (g_isAway && message != null)
                    foreach (var s in g_connections)
                        s.applyAway();
                else
                    IsAway = (message != null);
            }
        }

        /// <summary>
        /// Static registry of every live connection, used to broadcast away changes (IsAway,
        /// SetAwayWithMessage), quit (QuitAll) and echo (EchoAllServers). The constructor adds to
        /// it and IDisposable.Dispose removes from it.
        /// </summary>
        private static LinkedList<ServerConnection> g_connections
            = new LinkedList<ServerConnection>();

        // Away handling
        private static string g_awayMessage = null;
        /// <summary>
        /// Single away flag shared by all connections. It is changed only through the IsAway
        /// setter, which pushes the new state to each connection.
        /// </summary>
        private static bool g_isAway = false;
        /// <summary>
        /// Last-resort away text, used when neither g_awayMessage nor the preference default is a
        /// non-empty string.
        /// </summary>
        private static readonly string DefaultAwayMessage = ".";

        public static bool IsAway
        {
            get { return g_isAway; }
            // Acts only on a real change, so assigning the current value sends nothing. A change
            // calls applyAway on every registered connection, and applyAway itself does nothing
            // for a connection that is not logged in.
            set
            {
                if (value != g_isAway)
                {
                    g_isAway = value;
                    foreach (var s in g_connections)
                        s.applyAway();
                }
            }
        }

        private static bool isValidAwayMsg(string msg)
        {
            return (msg != null && msg != "");
        }

        /// <summary>
        /// Resolution order: the global message set by /AWAY, then Prefs.defaultAwayMessage(), then
        /// DefaultAwayMessage. Each step is taken only when the previous one is null or empty, so
        /// the result is never empty.
        /// </summary>
        private string AwayMessage
        {
            get
            {
                var res = g_awayMessage;
                if (!isValidAwayMsg(res))
                {
                    res = Prefs.defaultAwayMessage();
                    if (!isValidAwayMsg(res))
                        res = DefaultAwayMessage;
                }
                return res;
            }
        }

        /// <summary>
        /// Returns null for state false. For true it returns the preference default, or "." when
        /// that is null or empty, matching the fallback used by AwayMessage.
        /// </summary>
        private string queryAwayMessage(bool state)
        {
            if (state)
            {
                var msg = Prefs.defaultAwayMessage();
                if (msg == null || msg == "")
                    return ".";
                return msg;
            }
            return null;
        }

        /// <summary>
        /// Per-channel state keyed with the IRC nick comparer, so names that compare equal under
        /// IRC case rules share one entry. Entries are created on demand by ChannelStatus(channel).
        /// onDisconnected unsubscribes them rather than removing them.
        /// </summary>
        private Dictionary<string, ChannelStatus> m_channelStatus = new Dictionary<string, ChannelStatus>(IRCUtils.Nicks.Comparer);
        // Hidden messages
        private SortedSet<string> m_hideMessages = new SortedSet<string>();

        /// <summary>
        /// Construction order matters. m_instanceData must exist before PreprocessNick reads
        /// InstanceData.NickLen, m_abortHandler must exist before anything tests IsClosing, and
        /// preferences are applied before the worker starts so aliases and filters are ready.
        /// WorkerProc is started without being awaited, so it runs synchronously until its first
        /// await and then continues on its own.
        /// </summary>
        public ServerConnection(IServerConnectionDelegate _delegate,
            IMessageWindow _serverWindow, ServerParams _params,
            string netName)
        {
            // Registering first means a global away change made while this constructor runs
            // already reaches this connection.
            g_connections.AddLast(this);

            m_delegate = _delegate;
            m_serverWindow = _serverWindow;
            serverParams = _params;
            m_netName = netName;

            m_activeDCCSends = new LinkedList<DCCSend>();
            m_activeDCCReceives = new LinkedList<DCCReceive>();
            // Holds everything that belongs to one server session, such as the login flag, flood
            // queue, ISUPPORT values and WHO or ban list tracking. onDisconnected swaps in a fresh
            // instance.
            m_instanceData = new ServerConnectionInstanceData();

            m_droppedChannels = new IRCObjectList();

            m_awayFilter = new AwayMessageFilter();

            // Without this source IsClosing would report true at once, because it treats a null
            // handler as closing. InMainThread, printing and the worker loop would then do
            // nothing.
            m_abortHandler = new CancellationTokenSource();

            // Takes the first configured nick as the starting nick, so nickList must have at least
            // one entry here. The nick is truncated to the byte limit held in the fresh instance
            // data.
            m_ownNick = PreprocessNick(serverParams.nickList[0]);
            m_fullName = Prefs.fullName;
            // The USER line sent by WorkerProc ends with this name, so an empty preference is
            // replaced with "." to keep the realname field non-empty.
            if (m_fullName == null || m_fullName == "")
                m_fullName = ".";

            // Maps channel names and query nicks to their windows, compared with IRC nick rules.
            // The keys also serve as autocomplete globals and as targets for broadcasts such as
            // PrintOutput_Dispatch.
            IRCWindows = new Dictionary<string, IMessageWindow>(IRCUtils.Nicks.Comparer);
            commandQueue = new LinkedList<object>();
            // The semaphore count tracks the number of items in commandQueue. addCommandImmediate
            // releases once per item appended, and pollCommand waits once per item removed.
            commandQueueReady = new SemaphoreSlim(0);
            scriptsRunning = new LinkedList<ScriptContextImpl>();
            eventStreams = new LinkedList<EventStream>();

            // Keeps aliases, hidden message types and security flags in sync with later preference
            // changes. The explicit call applies the current values once, because Notify fires
            // only on later changes. Dispose removes the handler.
            PreferencesManager.Notify += OnPreferencesChanged;
            OnPreferencesChanged(Prefs);

            printContextOutput(null, "Client initialized.");

            var host = serverParams.hostName;
            // A host name ending in ".debug" switches to a simulated session: no socket is opened,
            // flood control is bypassed through m_debug, and DebugProc feeds synthetic events
            // chosen by the full host name.
            if (!host.EndsWith(".debug"))
            {
                // Launch worker event
                WorkerProc();
            }
            else
            {
                m_debug = true;
                DebugProc(host);
            }
        }

        /// <summary>
        /// Get-or-create: a missing channel gets a new ChannelStatus bound to this connection, so
        /// callers can use the result without a null check. A side effect is that looking up any
        /// name, even one never joined, adds an entry.
        /// </summary>
        private ChannelStatus ChannelStatus(string channel)
        {
            var status = Getters.Get(m_channelStatus, channel);
            if (status == null)
            {
                status = new ChannelStatus(this, channel);
                m_channelStatus.Add(channel, status);
            }
            return status;
        }

        /// <summary>
        /// Reuses an existing channel window. A key that maps to a window of another kind, such as
        /// a query window under the same name, is dropped and replaced by a new channel window. The
        /// final cast assumes the delegate returns an IChannelWindow.
        /// </summary>
        private IChannelWindow OpenChannel(string channel)
        {
            IMessageWindow wnd;
            if (IRCWindows.TryGetValue(channel, out wnd))
            {
                var c = wnd as IChannelWindow;
                if (c == null)
                    // Shouldn't happen
                    IRCWindows.Remove(channel);
                else
                    return c;
            }
            wnd = m_delegate.NewChannelWindow(channel, ChannelStatus(channel));
            IRCWindows.Add(channel, wnd);
            return (IChannelWindow)wnd;
        }

        /// <summary>
        /// Creates windows for the auto-join channels ahead of the actual JOINs, so they exist
        /// before any join replies arrive.
        /// </summary>
        public void PreopenChannels()
        {
            foreach (var entry in serverParams.autoJoinChannelsList)
                OpenChannel(entry.Name);
        }

        // Autocomplete
        public LinkedList<string> GetACStrings()
        {
            return GetACStringsFor("");
        }

        /// <summary>
        /// Builds the candidate list in priority order. First come the channel's nicks, newest
        /// activity first and without the own nick, then the own nick, then the channel or user
        /// name itself, then every window key other than that name. The same name can appear more
        /// than once, for example a nick that is in the channel and also has a query window.
        /// </summary>
        public LinkedList<string> GetACStringsFor(string ChannelOrUserName)
        {
            var res = new LinkedList<string>();

            ChannelStatus channel;

            if (ChannelOrUserName != null
                && ChannelOrUserName != ""
                && m_channelStatus.TryGetValue(ChannelOrUserName, out channel))
            {
                var sortList = new List<KeyValuePair<string, DateTime>>();
                foreach (var n in channel.UserNicks)
                {
                    if (IRCUtils.Nicks.Equals(n, ownNick))
                        continue;
                    sortList.Add(new KeyValuePair<string, DateTime>(n, channel.LastActivityOfNick(n)));
                }
                // Negating CompareTo sorts by descending time. For example, activity at 10:05,
                // 10:01 and 09:50 yields that exact order, so the most recent speaker is offered
                // first.
                sortList.Sort((x, y) => -x.Value.CompareTo(y.Value));
                foreach (var p in sortList)
                    res.AddLast(p.Key);
            }

            // move own nick to the end of the list
            res.AddLast(ownNick);

            var globals = new LinkedList<string>();
            grabAutoCompleteGlobals(globals);

            // add the target nick and all globals already in the users list
            if (ChannelOrUserName != null
                && ChannelOrUserName != "")
                res.AddLast(ChannelOrUserName);
            foreach (var g in globals)
                if (g != ChannelOrUserName)
                    res.AddLast(g);

            return res;
        }
        
        /// <summary>
        /// Returns the channel prefix characters from the server's CHANTYPES token, as stored in
        /// the current instance data.
        /// </summary>
        public string GetACChanTypes()
        {
            return ChanTypes;
        }

        /// <summary>
        /// Copies only the preference values this class caches per connection. Other preferences
        /// are read live through Prefs at the point of use. Also called once from the constructor.
        /// </summary>
        public void OnPreferencesChanged(PreferencesData newData)
        {
            m_aliases = new IRCUtils.AliasList(newData.aliases);
            m_hideMessages = newData.hideMessageTypeList;
            m_outMsgSecurity = newData.outgoingMsgSecurity;
            m_hideVersion = newData.hideVersion;
        }

        /// <summary>
        /// Collects every open window key (channels and query nicks) into a new list.
        /// </summary>
        private LinkedList<string> GrabACData()
        {
            var result = new LinkedList<string>();
            // Add all nicknames that are known about
            grabAutoCompleteGlobals(result);
            return result;
        }

        /// <summary>
        /// Appends the key of every window in IRCWindows, whether it is a channel window or a query
        /// window.
        /// </summary>
        public void grabAutoCompleteGlobals(LinkedList<string> output)
        {
            foreach (var n in IRCWindows.Keys)
                output.AddLast(n);
        }

        /// <summary>
        /// True when any ChannelStatus entry lists the nick. Query windows use this to print "is
        /// online" or "is offline" lines when a user joins, parts, quits or shows up in a NAMES
        /// list.
        /// </summary>
        public bool isUserVisible(string nick)
        {
            foreach (var c in m_channelStatus.Values)
                if (c.HaveNick(nick))
                    return true;
            return false;
        }

        /// <summary>
        /// Does nothing before login. OnLoggedIn calls this with isStartup true to bring the server
        /// in line with the global state. When away, AWAY with the resolved message is sent in both
        /// modes. When not away, the bare AWAY that clears the state is skipped at startup and sent
        /// otherwise.
        /// </summary>
        private void applyAwayEx(bool isStartup)
        {
            if (InstanceData.LoggedIn)
            {
                if (!g_isAway)
                {
                    if (!isStartup)
                        addCommand(new IRCCommand("AWAY"));
                }
                else
                    addCommand(new IRCCommand("AWAY", AwayMessage));
            }
        }

        public void applyAway()
        {
            applyAwayEx(false);
        }

        //Cleanup
        public void WindowClosed(string context, IMessageWindow window)
        {
            if (window is IChannelWindow)
            {
                var chanStat = Getters.Get(m_channelStatus, context);
                if (chanStat != null && chanStat.IsOn)
                    runContextCommand(context, "/PART", window);
            }

            IRCWindows.Remove(context);
        }

        /// <summary>
        /// Turns an outgoing command into the event the server would echo back, and processes it
        /// locally so the user's own messages, actions and similar commands show up in their
        /// windows. BounceCommand returns null for commands with no local echo, and those are
        /// skipped.
        /// </summary>
        private void bounceCommand(IRCCommand command)
        {
            var synth = IRCEvent.BounceCommand(ownNick, command);
            if (synth != null)
                processReceivedEvent(synth);
        }

        /// <summary>
        /// Drains the flood queue of one session every 100 ms. The session is captured at start, so
        /// the loop ends on cancellation, when onDisconnected has replaced m_instanceData, or when
        /// the queue is empty. Only addFloodControlledCommand_mainThreadOnly starts this loop, and
        /// only when the queue goes from empty to non-empty.
        /// </summary>
        private async void floodTimerLoop(CancellationToken abort)
        {
            var instance = m_instanceData;

            while (!abort.IsCancellationRequested)
            {
                try
                {
                    await Task.Delay(100, abort);
                }
                catch
                {
                    return;
                }
                if (abort.IsCancellationRequested)
                    return;
                // A replaced instance means the session this queue belongs to is gone, so its
                // leftover commands are abandoned with it.
                if (instance != m_instanceData)
                    return;
                // Sends queued commands while the flood controller grants sends. The loop stops at
                // the first refusal and keeps that command at the head, so queue order is kept.
                while (instance.FloodQueue.First != null
                    && tryAddFloodControlledCommand(instance.FloodQueue.First.Value))
                {
                    instance.FloodQueue.RemoveFirst();
                }
                // An empty queue ends the loop. The next command that finds the queue empty either
                // goes out at once or starts a new loop.
                if (instance.FloodQueue.Count == 0)
                    return;
            }
        }

        /// <summary>
        /// Every IRCCommand is echoed locally through bounceCommand before it is queued, so the
        /// echo appears before the worker actually sends the line. Raw strings and ReconnectRequest
        /// items are queued without an echo.
        /// </summary>
        private void addCommandImmediate(object command)
        {
            if (command is IRCCommand)
                bounceCommand((IRCCommand)command);

            commandQueue.AddLast(command);
            // One release per appended item keeps the semaphore count equal to the queue length,
            // which pollCommand relies on.
            commandQueueReady.Release();
        }

        /// <summary>
        /// Sends now only if FloodControl.RequestSend grants the send. A false return leaves the
        /// command to the caller to queue.
        /// </summary>
        private bool tryAddFloodControlledCommand(IRCCommand command)
        {
            if (InstanceData.FloodControl.RequestSend())
            {
                addCommandImmediate(command);
                return true;
            }
            return false;
        }

        /// <summary>
        /// A new command may bypass the queue only when the queue was empty, so it never overtakes
        /// commands already waiting. For example, with the budget used up, command A is queued and
        /// starts the timer. Command B then finds the queue non-empty and is appended behind A
        /// without starting a second timer.
        /// </summary>
        private void addFloodControlledCommand_mainThreadOnly(IRCCommand command)
        {
            var queueWasEmpty = (InstanceData.FloodQueue.Count == 0);
            if (queueWasEmpty && tryAddFloodControlledCommand(command))
                return;
            InstanceData.FloodQueue.AddLast(command);
            // The timer is started only on the empty-to-non-empty change. A null m_abortHandler
            // (after Dispose) leaves the command queued with no timer.
            if (queueWasEmpty && m_abortHandler != null)
                floodTimerLoop(m_abortHandler.Token);
        }

        /// <summary>
        /// Queues a request that makes the worker end the session and wait for the given delay
        /// before reconnecting.
        /// </summary>
        public void addReconnectRequest(TimeSpan delay)
        {
            addCommand(new ReconnectRequest(delay));
        }

        /// <summary>
        /// Floodable IRCCommands go through flood control unless the connection is in debug mode.
        /// Everything else, including raw strings, reconnect requests and non-floodable commands,
        /// is queued immediately. InMainThread drops the floodable path once the connection is
        /// closing.
        /// </summary>
        public void addCommand(object command)
        {
            if (command is IRCCommand)
            {
                var _command = (IRCCommand)command;
                if (_command.Floodable && !m_debug)
                {
                    InMainThread(() => addFloodControlledCommand_mainThreadOnly(_command));
                    return;
                }
            }
            addCommandImmediate(command);
        }

        /// <summary>
        /// Combines single mode changes such as "+o nick" or "-m" into one MODE argument string,
        /// writing a sign only when the direction changes. Example: ["+o a", "+o b", "-v c"] gives
        /// "+oo-v a b c". Malformed items throw ArgumentException, and addModeCommands prints its
        /// message.
        /// </summary>
        public string MergeModes(IEnumerable<string> modes)
        {
            var dataPart = "";
            var modePart = "";
            var curModeDir = false;
            var modeDirInitialized = false;
            foreach (var mode in modes)
            {
                var words = mode.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                // Each item must be a flag optionally followed by exactly one argument. Three or
                // more words, or an empty item, are rejected.
                if (words.Length != 1 && words.Length != 2)
                    throw new ArgumentException();
                var flags = words[0];
                // The flag word must be exactly a sign followed by one mode letter. "+ov" or "o"
                // fails here, and an unknown sign fails in the switch below.
                if (flags.Length != 2)
                    throw new ArgumentException();
                bool modeDirActive;
                switch (flags[0])
                {
                    case '+':
                        modeDirActive = true;
                        break;
                    case '-':
                        modeDirActive = false;
                        break;
                    default:
                        throw new ArgumentException();
                }
                // The first item always writes its sign. Later items write one only on a switch.
                // In the example "+o a", "+o b", "-v c", signs are written for the first and third
                // items only.
                if (!modeDirInitialized || modeDirActive != curModeDir)
                {
                    curModeDir = modeDirActive;
                    modeDirInitialized = true;
                    modePart += modeDirActive ? '+' : '-';
                }
                modePart += flags[1];
                if (words.Length >= 2)
                    dataPart += " " + words[1];
            }
            return modePart + dataPart;
        }

        /// <summary>
        /// Resolves the window for the context (null means the server window). When no window
        /// exists for a named context, nothing is sent.
        /// </summary>
        public void addModeCommands(string context, IEnumerable<string> modes)
        {
            var target = printContextOutput_ResolveWindow(context);
            if (target != null)
                addModeCommands(context, modes, target);
        }

        /// <summary>
        /// Sends the mode changes in batches of at most InstanceData.Modes items, the server's
        /// MODES limit, each batch merged into one MODE line. Example: Modes = 3 and five changes
        /// give one MODE with three changes and one with two. Any exception is printed to the
        /// window.
        /// </summary>
        public void addModeCommands(string context, IEnumerable<string> modes, IMessageWindow contextWindow)
        {
            try
            {
                var acc = new LinkedList<string>();
                foreach (var mode in modes)
                {
                    acc.AddLast(mode);
                    if (acc.Count >= InstanceData.Modes)
                    {
                        // Goes through runCommand's /MODE branch, so the merged text is split on
                        // spaces again into command parameters.
                        runCommand("/MODE " + context + " " + MergeModes(acc), contextWindow);
                        acc.Clear();
                    }
                }
                if (acc.Count > 0)
                {
                    runCommand("/MODE " + context + " " + MergeModes(acc), contextWindow);
                }
            }
            catch (Exception ex)
            {
                printOutputHere(contextWindow, ex.Message);
            }
        }

        /// <summary>
        /// Convenience overload: wraps plain text in a TextLine before printing it with the
        /// timestamp.
        /// </summary>
        private void printOutputHere(IMessageWindow context, string message)
        {
            printOutputHere(context, TextLine.Simple(message));
        }

        /// <summary>
        /// Prefers the IRCv3 "time" tag of the event being processed, so replayed or delayed lines
        /// show when they were sent. When there is no current event, no tag or an unparsable tag,
        /// the local time is used. An invalid timestamp format string gives a fixed error text
        /// instead of throwing.
        /// </summary>
        private string formatTimestamp()
        {
            var format = PreferencesManager.Current.timestampFormat;

            DateTime? time = null;
            // CurEvent is non-null only while __processReceivedEvent_synced runs, so output caused
            // by typed commands always gets the current time.
            var timeTag = CurEvent?.Tag("time");
            if (timeTag != null)
            {
                try
                {
                    if (DateTime.TryParse(timeTag, out DateTime t))
                        time = t;
                }
                catch { }
            }
            if (!time.HasValue)
                time = DateTime.Now;

            try
            {
                return time.Value.ToString(format);
            }
            catch { }

            return "[timestamp error]";
        }

        /// <summary>
        /// Composes the final line as a gray timestamp, a space, and the message. Colors and
        /// formatting are stripped according to current preferences, and highlight marking is added
        /// last. Exceptions from the window are swallowed so that a failing window does not stop
        /// event processing or command handling.
        /// </summary>
        private void printOutputHere(IMessageWindow context, TextLine message, bool isHighlight = false)
        {
            var line = TextLine.Simple(formatTimestamp(), TextStyle.Gray)
                + " " // hard-code this space
                + message;
            var prefs = PreferencesManager.Current;
            if (!prefs.displayColors)
                line = line.StripCustomColors();
            if (!prefs.displayFormatting)
                line = line.StripCustomFormatting();
            if (isHighlight)
                line = line.AddHighlight();
            try
            {
                context.PrintOutputV2(line);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The ping cookie is "O:" followed by the current UTC tick count. The CTCP PING reply
        /// handler splits the echoed cookie on ':' and subtracts the ticks from the time of the
        /// reply to get the round trip.
        /// </summary>
        public string GetPingParam()
        {
            return "O:" + DateTime.UtcNow.Ticks.ToString();
        }

        public void runPING(string target)
        {
            runCTCP(target, "PING", GetPingParam());
        }

        /// <summary>
        /// Builds "COMMAND data", or just "COMMAND" when data is empty. CTCP.Enclose wraps it and
        /// it is sent as a PRIVMSG through addCommand, so it is subject to flood control when the
        /// command is floodable.
        /// </summary>
        public void runCTCP(string target, string command, string data)
        {
            var com = command;
            if (data.Length > 0)
                com += " " + data;
            addCommand(new IRCCommand("PRIVMSG", new string[] { target, IRCUtils.CTCP.Enclose(com) }));
        }

        /// <summary>
        /// Measures length in bytes of the server's text encoding, because line limits apply to
        /// encoded bytes, not characters.
        /// </summary>
        private int outgoingStringBytes(string s)
        {
            return serverParams.textEncoding.GetByteCount(s);
        }

        private void sendContextInputLine(string context, string input)
        {
            addCommand(Commands.Message(context, input));
        }

        /// <summary>
        /// Returns the character index at which the line must be cut to fit the byte limit, or -1
        /// when FindTruncationPoint finds no cut. The result is raised to at least 1, so each pass
        /// of handleLineSplit removes at least one character.
        /// </summary>
        private int findSplitMarker(string line, int limit)
        {
            int pos;
            if (!TextUtils.FindTruncationPoint(serverParams.textEncoding, line, limit, out pos))
                return -1;
            return Math.Max(pos, 1);
        }

        /// <summary>
        /// Moves a hard cut back to just after the nearest whitespace so words are not broken, and
        /// the space stays at the end of the first piece. Example: "hello world" with split 8 scans
        /// indices 7, 6, 5, finds the space at 5 and returns 6, giving "hello " and "world". If no
        /// whitespace is found above index 0, the hard cut is kept.
        /// </summary>
        private static int adjustWordSplitMark(string line, int split)
        {
            var i = split - 1;
            while (true)
            {
                if (i <= 0)
                    return split;
                if (char.IsWhiteSpace(line[i]))
                    return i + 1;
                --i;
            }
        }

        /// <summary>
        /// A limit of zero or less, or a line already within the limit, yields the line unchanged.
        /// Otherwise pieces are cut off the front until nothing is left. If no cut point can be
        /// found, the remaining text is emitted as one oversized piece and the loop ends.
        /// </summary>
        private IEnumerable<string> handleLineSplit(string line, int limit)
        {
            var entries = new LinkedList<string>();
            if (limit > 0 && outgoingStringBytes(line) > limit)
            {
                while (line.Length > 0)
                {
                    var split = findSplitMarker(line, limit);
                    if (split <= 0)
                    {
                        // we're screwed
                        entries.AddLast(line);
                        break;
                    }
                    split = adjustWordSplitMark(line, split);
                    entries.AddLast(line.Substring(0, split));
                    line = line.Substring(split);
                }
            }
            else
                entries.AddLast(line);
            return entries;
        }

        /// <summary>
        /// Notifies the delegate of user activity. Multi-line input is split on end-of-line
        /// characters with blank lines removed, and each line is cut to the splitLines byte
        /// preference. Each piece is then sent as its own message.
        /// </summary>
        private void sendContextInput(string context, string input)
        {
            m_delegate.OnActivity();
            var lines = input.Split(IRCCommand.endLineCharacters, StringSplitOptions.RemoveEmptyEntries);
            int limit = Prefs.splitLines;
            foreach (var line in lines)
            {
                foreach (var e in handleLineSplit(line, limit))
                    sendContextInputLine(context, e);
            }
        }

        /// <summary>
        /// Aliases are evaluated with the context. A string result is run as a command through
        /// runCommand, which does not consult aliases again, so one alias expands only once. An
        /// IRCCommand result is queued directly. Any other result, or no alias, returns false so
        /// normal handling continues.
        /// </summary>
        private bool TryAlias(string context, string command, IMessageWindow contextWindow)
        {
            if (m_aliases != null)
            {
                var al = m_aliases.EvalAlias(command, context);
                if (al != null)
                {
                    if (al is string)
                    {
                        runCommand((string)al, contextWindow);
                        return true;
                    }
                    else if (al is IRCCommand)
                    {
                        addCommand(al);
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// When the outgoing message security preference is on, input to a non-channel target that
        /// is not seen in any known channel is refused with a notice in the window. Input to
        /// channels is always allowed.
        /// </summary>
        public bool allowInput(string context, IMessageWindow contextWindow)
        {
            var alert = m_outMsgSecurity
                && !InstanceData.IsChannelName(context)
                && !isUserVisible(context);
            if (alert)
            {
                contextWindow.PrintOutputV2(TextLine.Simple("User is currently offline!"));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Tries an alias first, and falls back to context-aware command handling.
        /// </summary>
        public void runContextCommandAliasable(string context, string command, IMessageWindow contextWindow)
        {
            if (TryAlias(context, command, contextWindow))
                return;
            runContextCommand(context, command, contextWindow);
        }

        /// <summary>
        /// Handles input typed in a channel or query window. Slash commands that need a channel get
        /// the window's name inserted, /ME becomes CTCP ACTION, and /BAN and /UNBAN become /MODE
        /// calls. Text without a leading slash is sent as a message. Any exception is printed to
        /// the window.
        /// </summary>
        public void runContextCommand(string context, string command, IMessageWindow contextWindow)
        {
            try
            {
                if (command.Length > 0)
                {
                    if (command[0] == '/')
                    {
                        var pos = 0;

                        pos += Misc.ScanWord(command, pos);
                        // ScanWord gives the length of the leading word. Upper-casing it makes
                        // command matching case-insensitive, so "/kick" and "/KICK" behave the
                        // same.
                        var word = command.Substring(0, pos).ToUpperInvariant();
                        pos += Misc.ScanSpace(command, pos);

                        var param = command.Substring(pos);

                        if (word == "/ME")
                            runCTCP(context, "ACTION", param);
                        else if (word == "/REMOVE" || word == "/TOPIC" || word == "/KICK" || word == "/PART"
                            || word == "/MODE" || word == "/OP" || word == "/DEOP" || word == "/VOICE" || word == "/DEVOICE")
                        {
                            // If the first parameter already starts with a channel-type character,
                            // the command is passed on as typed. Otherwise the context is
                            // inserted. Example: in #c, "/kick bob" becomes "/KICK #c bob", while
                            // "/topic #other hi" is left as typed.
                            if (param.Length > 0 && IsKnownChanType(param[0]))
                                runCommand(command, contextWindow);
                            else
                                runCommand(word + " " + context + " " + param, contextWindow);
                        }
                        else if (word == "/RKICK")
                        {
                            // One KICK command is issued per space-separated nick, each with a
                            // fixed reason text.
                            foreach (var n in param.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                                runCommand("/KICK " + context + " " + n + " ROUNDHOUSE KICK", contextWindow);
                        }
                        else if (word == "/BAN")
                            runContextCommand(context, "/MODE " + context + " +b " + param, contextWindow);
                        else if (word == "/UNBAN")
                            runContextCommand(context, "/MODE " + context + " -b " + param, contextWindow);
                        else if (word == "/") // command escaping
                        {
                            // "/ text" sends the text as a plain message, so text that would
                            // otherwise look like a command can be sent. A bare "/" sends nothing.
                            if (param.Length > 0)
                                addCommand(Commands.Message(context, param));
                        }
                        else if (word == "/LGBT")
                            sendContextInput(context, TextUtils.Rainbow(param));
                        else
                            runCommand(command, contextWindow);
                    }
                    else
                        sendContextInput(context, command);
                }
            }
            catch (Exception ex)
            {
                printOutputHere(contextWindow, ex.Message);
            }
        }

        /// <summary>
        /// Tests whether a window exists for the channel or nick, using the IRC nick comparer of
        /// IRCWindows.
        /// </summary>
        public bool contextWindowPresent(string context)
        {
            return IRCWindows.ContainsKey(context);
        }

        public void printContextOutput(string context, string message)
        {
            printContextOutput(context, TextLine.Simple(message));
        }

        /// <summary>
        /// Returns false while closing or when no window exists for the name. Otherwise it brings
        /// that window forward.
        /// </summary>
        public bool switchToWindow(string context)
        {
            if (IsClosing)
                return false;

            IMessageWindow wnd;
            if (IRCWindows.TryGetValue(context, out wnd))
            {
                wnd.SwitchTo();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Creates a query window only when no window of any kind exists under the name, so an
        /// existing channel window with that key is reused. Incoming messages call this with
        /// activate false so focus does not jump.
        /// </summary>
        public void openQuery(string user, bool activate)
        {
            if (IsClosing)
                return;

            IMessageWindow wnd;
            if (!IRCWindows.TryGetValue(user, out wnd))
            {
                wnd = m_delegate.NewQueryWindow(user);
                IRCWindows.Add(user, wnd);
            }
            if (activate)
                wnd.SwitchTo();
        }

        /// <summary>
        /// Strips a leading '/' and splits the parameters on spaces into at most maxArgs pieces,
        /// the last keeping the rest of the text. Example: "/TOPIC" with "#c new topic" and maxArgs
        /// 2 gives TOPIC ["#c", "new topic"]. The result goes through addCommand and so through
        /// flood control.
        /// </summary>
        private void runStandardCommand(string command, string parameters, int maxArgs)
        {
            if (command.Length > 0)
            {
                if (command[0] == '/') command = command.Substring(1);
                var args = parameters.Split(new char[] { ' ' }, maxArgs, StringSplitOptions.RemoveEmptyEntries);
                addCommand(new IRCCommand(command, args));
            }
        }

        private void runStandardCommand(string command, string parameters)
        {
            runStandardCommand(command, parameters, int.MaxValue);
        }

        /// <summary>
        /// Same splitting as runStandardCommand, but the command is queued through
        /// addCommandImmediate and bypasses flood control.
        /// </summary>
        private void runStandardCommandImmediate(string command, string parameters, int maxArgs)
        {
            if (command.Length > 0)
            {
                if (command[0] == '/') command = command.Substring(1);
                var args = parameters.Split(new char[] { ' ' }, maxArgs, StringSplitOptions.RemoveEmptyEntries);
                addCommandImmediate(new IRCCommand(command, args));
            }
        }

        private void runStandardCommandImmediate(string command, string parameters)
        {
            runStandardCommandImmediate(command, parameters, int.MaxValue);
        }

        /// <summary>
        /// Replaces double quotes with underscores so the name cannot contain the quote character
        /// used when DCC messages are parsed with quoted words.
        /// </summary>
        private static string preprocessDCCFilename(string fn)
        {
            return fn.Replace('"', '_');
        }

        /// <summary>
        /// Null until SetOwnHostName has resolved the host reported for the own nick in a USERHOST
        /// (302) reply. runSendFile refuses to start while it is null.
        /// </summary>
        public string DCCIPString { get { return m_instanceData.OwnIPForDCC; } }

        /// <summary>
        /// Needs at least one target nick and a known own IP. The delegate asks the user for a
        /// file, and the callback starts one DCC send per target with the quote-free file name.
        /// Errors while starting are printed to the window.
        /// </summary>
        public void runSendFile(string targetNicks, IMessageWindow contextWindow)
        {
            var targets = targetNicks.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (targets.Length == 0)
                return;

            if (DCCIPString == null)
            {
                printOutputHere(contextWindow, "Own host name unknown, can't send file at this time.");
                return;
            }
            Action<object, string> callback = (pathObj, fileName) => {
                try
                {
                    var dccFileName = preprocessDCCFilename(fileName);
                    foreach (var target in targets)
                    {
                        var desc = new DCCDescription(target, dccFileName, 0, DCCMode.Send, "");
                        m_delegate.BeginDCCSend(pathObj, desc);
                    }
                }
                catch (Exception ex)
                {
                    printOutputHere(contextWindow, "Could not initiate DCC SEND: " + ex.Message);
                }
            };
            m_delegate.OpenFileForDCCSend(callback, contextWindow);
        }

        /// <summary>
        /// True only for a non-empty string of digits. The empty string returns false because
        /// anyDigits stays unset.
        /// </summary>
        private static bool IsNumber(string str)
        {
            var anyDigits = false;
            foreach (char c in str)
            {
                if (!Char.IsDigit(c))
                    return false;
                anyDigits = true;
            }
            return anyDigits;
        }

        /// <summary>
        /// The argument is upper-cased before parsing. One word selects a window by 1-based number,
        /// or NEXT, PREV or CLOSE. Two words "MOVE x" move the window by direction or to a 1-based
        /// position. Example: "/win 3" calls SwitchToWindowIndex(2). A non-numeric MOVE target
        /// makes Convert.ToInt32 throw, and runCommand prints the message.
        /// </summary>
        private void runWinCommand(string command, IMessageWindow contextWindow)
        {
            var commandParts = command.ToUpper().Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (commandParts.Length == 1)
            {
                if (commandParts.Length == 1 && IsNumber(commandParts[0]))
                {
                    // The user's numbering starts at 1, the delegate's at 0, hence the
                    // subtraction.
                    var success = m_delegate.SwitchToWindowIndex(Convert.ToInt32(commandParts[0]) - 1);
                    if (!success)
                        printOutputHere(contextWindow, "No such window.");
                }
                else if (commandParts[0] == "NEXT")
                    m_delegate.SwitchToWindowDelta(1);
                else if (commandParts[0] == "PREV")
                    m_delegate.SwitchToWindowDelta(-1);
                else if (commandParts[0] == "CLOSE")
                    contextWindow.Close();
                else
                    throw new UnknownWINCommand();
            }
            else if (commandParts.Length == 2)
            {
                if (commandParts[0] == "MOVE")
                {
                    var specified = commandParts[1].ToUpperInvariant();
                    if (specified == "UP" || specified == "LEFT")
                        m_delegate.MoveWindowDelta(contextWindow, -1);
                    else if (specified == "DOWN" || specified == "RIGHT")
                        m_delegate.MoveWindowDelta(contextWindow, 1);
                    else
                    {
                        var success = m_delegate.MoveWindowTo(contextWindow,
                            Convert.ToInt32(specified) - 1);
                        if (!success)
                            printOutputHere(contextWindow, "Specified index out of range.");
                    }
                }
                else
                    throw new UnknownWINCommand();
            }
            else
                throw new UnknownWINCommand();
        }

        private void PrintOutput(string msg)
        {
            printOutputHere(m_serverWindow, msg);
        }

        /// <summary>
        /// Builds a nick!*@* mask from the validated nick, so the ban matches that nick from any
        /// user and host.
        /// </summary>
        private static string grabBanMask(string nick)
        {
            return IRCUtils.Nicks.Validate(nick) + "!*@*";
        }

        /// <summary>
        /// Sends "MODE channel +X" with no argument, which asks the server for that list. The
        /// entries and end marker (for example 367/368 for 'b') are collected in processThisEvent
        /// and handed to the channel window.
        /// </summary>
        public void beginShowList(string channel, Char mode)
        {
            addCommand(new IRCCommand("MODE", new[] { channel, "+" + mode }));
        }

        /// <summary>
        /// Handles commands only meaningful in a channel window. Everything else falls through to
        /// alias and context handling. Any exception is printed into the channel's output.
        /// </summary>
        public void runChannelCommand(string command, string channelName, IChannelWindow context)
        {
            try
            {
                int pos = 0;
                pos += Misc.ScanWord(command, pos);
                var word = command.Substring(0, pos).ToUpperInvariant();
                pos += Misc.ScanSpace(command, pos);
                var param = command.Substring(pos);

                if (word == "/KICKBAN")
                {
                    // Splits into the nick and an optional reason. The KICK is queued before the
                    // ban MODE, so the user is removed first and the mask is set afterwards.
                    var kickparts = param.Split(new char[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
                    if (kickparts.Length > 0)
                    {
                        var n = kickparts[0];
                        var kickCommand = "/KICK " + n;
                        if (kickparts.Length > 1)
                            kickCommand += " " + kickparts[1];

                        runContextCommand(channelName, kickCommand, context);
                        runContextCommand(channelName, "/MODE " + channelName + " +b " + grabBanMask(n), context);
                    }
                }
                else if (word == "/BANLIST")
                    beginShowList(channelName, 'b');
                else if (word == "/EXEMPTIONLIST")
                    beginShowList(channelName, 'e');
                else
                    runContextCommandAliasable(channelName, command, context);
            }
            catch (Exception ex)
            {
                printContextOutput(channelName, ex.Message);
            }
        }

        /// <summary>
        /// Same as runContextCommandAliasable but without a context. Aliases are evaluated with a
        /// null context and commands are not rewritten.
        /// </summary>
        public void runCommandAliasable(string command, IMessageWindow contextWindow)
        {
            if (TryAlias(null, command, contextWindow))
                return;
            runCommand(command, contextWindow);
        }

        /// <summary>
        /// Iterates over a snapshot array, so changes to g_connections during the loop cannot break
        /// the enumeration. Each connection's failure is swallowed so the rest still close.
        /// </summary>
        public static void QuitAll(string arg)
        {
            foreach (var c in g_connections.ToArray())
            {
                try
                {
                    c.RequestClose(arg);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Prints the text into the server window of every registered connection, this one
        /// included.
        /// </summary>
        public void EchoAllServers(string what)
        {
            foreach (var c in g_connections)
                c.PrintServerOutput(what);
        }

        /// <summary>
        /// Main command dispatcher. The first word is matched case-insensitively and the rest is
        /// passed on as parameter text. Errors, including unknown commands, are reported to the
        /// window through the catch block rather than thrown to the caller.
        /// </summary>
        public void runCommand(string command, IMessageWindow contextWindow)
        {
            try
            {
                if (command.Length > 0)
                {
                    var pos = 0;

                    pos += Misc.ScanWord(command, pos);
                    var word = command.Substring(0, pos).ToUpperInvariant();
                    pos += Misc.ScanSpace(command, pos);

                    var param = command.Substring(pos);

                    if (word == "/QUIT")
                        RequestClose(param);
                    else if (word == "/ECHOALL")
                        EchoAllServers(param);
                    else if (word == "/QUITALL")
                        QuitAll(param);
                    else if (word == "/JOIN" || word == "/J")
                    {
                        // Join, part, nick, services and raw commands are refused while the
                        // startup script is still running, so they cannot interfere with the login
                        // sequence.
                        if (TestStartupInterrupt(contextWindow))
                        {
                            // Each channel from the join list starts a ChannelJoinScript with that
                            // channel's key and invite handler (null when none is configured). Its
                            // ManualJoinScriptTag makes ScriptDone switch to the channel window
                            // once the join succeeds.
                            var inviteHandlers = serverParams.GetInviteHandlers();
                            foreach (var pair in Commands.SplitChannelJoinList(param))
                            {
                                string inviteHandler;
                                inviteHandlers.TryGetValue(pair.Name, out inviteHandler);
                                new IRCScripts.ChannelJoinScript(new ScriptContextImpl(this, new ManualJoinScriptTag
                                {
                                    Channel = pair.Name,
                                }), pair.Name, pair.Key, inviteHandler);
                            }
                        }
                    }
                    else if (word == "/PART")
                    {
                        if (TestStartupInterrupt(contextWindow))
                        {
                            // Requires a channel and keeps the rest as one reason. When only the
                            // channel is given and a default part message is configured, that
                            // message is appended.
                            var vals = param.Split(new char[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
                            if (vals.Length < 1)
                                throw new InvalidIRCCommand();
                            if (vals.Length == 1)
                            {
                                var msg = Prefs.defaultPartMessage();
                                if (msg != null)
                                    vals = new string[] { vals[0], msg };
                            }
                            addCommand(new IRCCommand("PART", vals));
                        }
                    }
                    else if (word == "/NICK")
                    {
                        // maxArgs 1 keeps the whole parameter text as a single argument to NICK.
                        if (TestStartupInterrupt(contextWindow))
                            runStandardCommand(word, param, 1);
                    }
                    else if (word == "/KICK")
                    {
                        // Requires a channel and a nick. The third piece keeps the rest as the
                        // reason. Without a reason, the default kick message is added when one is
                        // configured.
                        var vals = param.Split(new char[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
                        if (vals.Length < 2)
                            throw new InvalidIRCCommand();
                        if (vals.Length == 2)
                        {
                            var kickmsg = Prefs.defaultKickMessage();
                            if (kickmsg != null)
                                vals = new string[] { vals[0], vals[1], kickmsg };
                        }
                        addCommand(new IRCCommand("KICK", vals));
                    }
                    else if (word == "/REMOVE")
                        runStandardCommand(word, param, 3);
                    else if (word == "/QUERY")
                    {
                        var users = param.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        foreach (var u in users)
                            openQuery(u, true);
                    }
                    else if (word == "/NOTICE" || word == "/^NOTICE")
                    {
                        // The "^" forms are queued through addCommandImmediate and skip the flood
                        // queue. word[1] is '^' only for those forms, because word[0] is always
                        // '/'.
                        var cmd = new IRCCommand("NOTICE", param.Split(new char[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries));
                        if (word[1] == '^')
                            addCommandImmediate(cmd);
                        else
                            addCommand(cmd);
                    }
                    else if (word == "/MSG" || word == "/^MSG" || word == "/PRIVMSG" || word == "/^PRIVMSG")
                    {
                        // Needs exactly a target and a text. The split with limit 2 keeps spaces
                        // inside the message.
                        var vals = param.Split(new char[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
                        if (vals.Length != 2)
                        {
                            printOutputHere(contextWindow, "Usage: " + word + " <nickname> <message>");
                            return;
                        }
                        var cmd = new IRCCommand("PRIVMSG", vals);
                        if (word[1] == '^')
                            addCommandImmediate(cmd);
                        else
                            addCommand(cmd);
                    }
                    else if (word == "/NICKSERV" || word == "/CHANSERV" || word == "/MEMOSERV"
                        || word == "/SEENSERV")
                    {
                        if (TestStartupInterrupt(contextWindow))
                            runStandardCommand(word, param);
                    }
                    else if (word == "/GHOST")
                    {
                        if (TestStartupInterrupt(contextWindow))
                        {
                            // Uses the given password, or the stored nick password when none is
                            // given. An empty result stops the command with a notice. A
                            // GhostScript is then started under a named script context.
                            var parts = param.Split(new char[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
                            if (parts.Length == 0)
                            {
                                printOutputHere(contextWindow, "Usage: /GHOST <nick> [<password>]");
                                return;
                            }
                            var nickArg = parts[0];
                            string passwordArg;
                            if (parts.Length > 1)
                                passwordArg = parts[1];
                            else
                                passwordArg = serverParams.nickPassword.Get();
                            if (passwordArg == "")
                            {
                                printOutputHere(contextWindow, "No password specified.");
                                return;
                            }

                            new IRCScripts.GhostScript(new ScriptContextImpl(this, "Ghost Script"), nickArg, passwordArg);
                        }
                    }
                    else if (word == "/IDENTIFY")
                    {
                        if (TestStartupInterrupt(contextWindow))
                        {
                            // With a split limit of 1 the whole parameter text becomes the
                            // password, spaces included. Without parameters the stored password
                            // and account are used, and the NICKSERV command gets "IDENTIFY
                            // account password" when the account is non-empty, otherwise "IDENTIFY
                            // password".
                            var parts = param.Split(new char[] { ' ' }, 1, StringSplitOptions.RemoveEmptyEntries);
                            string passwordArg;
                            var accountArg = "";
                            if (parts.Length != 0)
                            {
                                passwordArg = parts[0];
                            }
                            else
                            {
                                passwordArg = serverParams.nickPassword.Get();
                                accountArg = serverParams.nickAccount;
                            }
                            if (passwordArg == "")
                            {
                                printOutputHere(contextWindow, "No password specified.");
                                return;
                            }

                            string[] args;
                            if (accountArg.Length <= 0)
                                args = new[] { "IDENTIFY", passwordArg };
                            else
                                args = new[] { "IDENTIFY", accountArg, passwordArg };
                            addCommand(new IRCCommand("NICKSERV", args));
                        }
                    }
                    else if (word == "/TOPIC")
                        runStandardCommand(word, param, 2);
                    else if (word == "/MODE")
                        runStandardCommand(word, param);
                    else if (word == "/UMODE")
                        runCommand("/MODE " + ownNick + " " + param, contextWindow);
                    else if (word == "/INVITE")
                        runStandardCommand(word, param, 2);
                    else if (word == "/^MODE")
                        runStandardCommandImmediate(word, param);
                    else if (word == "/RECONNECT")
                        addCommand(new ReconnectRequest());
                    else if (word == "/RAW")
                    {
                        // Raw text is queued as a string, sent by the worker exactly as typed, and
                        // not echoed locally.
                        if (TestStartupInterrupt(contextWindow))
                            addCommand(param);
                    }
                    else if (word == "/HELLO")
                    {
                        string target = null;
                        try
                        {
                            // ValidateTarget throws for an unusable target. The catch prints the
                            // usage line and leaves target null, so nothing runs.
                            target = Commands.ValidateTarget(param);
                        }
                        catch
                        {
                            printOutputHere(contextWindow, "/hello: Sends an ascii shock image via notice to user or channel");
                        }
                        if (target != null)
                            HelloScript.Run(new ScriptContextImpl(this, null), target);
                    }
                    else if (word == "/PING")
                        addCommand(Commands.CTCP(param, "PING", GetPingParam()));
                    else if (word == "/AWAY")
                    {
                        // Updates the global away state for all connections, then tells the
                        // delegate whether the user is now away.
                        SetAwayWithMessage(param);
                        m_delegate.OnManualAway(IsAway);
                    }
                    else if (word == "/LIST")
                        addCommand(new IRCCommand("LIST"));
                    else if (word == "/WHO")
                    {
                        // Records the target so the 352 replies for it are printed as a user list.
                        // WHO requests sent automatically (after joins and by AwayCheckLoop) are
                        // not recorded, so their replies only update away state.
                        var target = Commands.ValidateTarget(param);
                        m_instanceData.ExpectedWhoResponses.Add(target);
                        runStandardCommand(word, param);
                    }
                    else if (word == "/WHOIS" || word == "/WHOWAS")
                    {
                        // With one argument the nick is repeated, so the first parameter (the
                        // server to ask) is the nick itself. With two arguments they are used as
                        // server and nick. Any other count prints usage.
                        var paramsSplit = param.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        var subCommand = word.Substring(1);
                        switch (paramsSplit.Length)
                        {
                            case 1:
                                addCommand(new IRCCommand(subCommand, new[] { paramsSplit[0], paramsSplit[0] }));
                                break;
                            case 2:
                                addCommand(new IRCCommand(subCommand, new[] { paramsSplit[0], paramsSplit[1] }));
                                break;
                            default:
                                printOutputHere(contextWindow, "Usage: " + word + " [server] nick");
                                break;
                        }
                    }
                    else if (word == "/CTCP" || word == "/CTCPREPLY")
                    {
                        // Splits into target, CTCP command and optional text. Fewer than two
                        // pieces prints usage and throws, which the catch block also prints.
                        var xparts = param.Split(new char[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
                        if (xparts.Length < 2)
                        {
                            printOutputHere(contextWindow, "Usage: /CTCP nick command [parameters]");
                            throw new InvalidIRCCommand();
                        }
                        var ctcpCommand = xparts[1].ToUpperInvariant();
                        var isReply = (word == "/CTCPREPLY");
                        if (xparts.Length < 3)
                        {
                            if (isReply)
                                addCommand(Commands.CTCPReply(xparts[0], ctcpCommand));
                            else
                                addCommand(Commands.CTCP(xparts[0], ctcpCommand));
                        }
                        else
                        {
                            if (isReply)
                                addCommand(Commands.CTCPReply(xparts[0], ctcpCommand, xparts[2]));
                            else
                                addCommand(Commands.CTCP(xparts[0], ctcpCommand, xparts[2]));
                        }
                    }
                    else if (word == "/SENDFILE")
                        runSendFile(param, contextWindow);
                    else if (word == "/WIN")
                        runWinCommand(param, contextWindow);
                    else if (word == "/ECHO")
                        printOutputHere(contextWindow, param);
                    else if (word == "/CLEAR")
                        contextWindow.Clear();
                    else if (word == "/OPER")
                        runStandardCommand(word, param, 2);
                    else if (word == "/STOP")
                    {
                        // Clears only the flood queue of the current session. Commands already
                        // handed to commandQueue still go out.
                        if (InstanceData.FloodQueue.Count > 0)
                        {
                            InstanceData.FloodQueue.Clear();
                            printOutputHere(contextWindow, "Flood control: queue purged.");
                        }
                        else
                            printOutputHere(contextWindow, "Flood control: no queued messages.");
                    }
                    else if (word == "/OP" || word == "/DEOP" || word == "/VOICE" || word == "/DEVOICE")
                    {
                        // Expects an explicit channel followed by one or more nicks.
                        // runContextCommand supplies the channel when the command is typed in a
                        // channel window. Example: "/op a b" in #c becomes "/OP #c a b", giving
                        // ["+o a", "+o b"], which addModeCommands merges into "MODE #c +oo a b".
                        var args = param.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        if (args.Length < 2)
                        {
                            printOutputHere(contextWindow, "Usage: " + word + " [#channel] user [user ..]");
                            return;
                        }
                        char mode;
                        bool doAdd;
                        if (word == "/OP")
                        {
                            mode = 'o';
                            doAdd = true;
                        }
                        else if (word == "/DEOP")
                        {
                            mode = 'o';
                            doAdd = false;
                        }
                        else if (word == "/VOICE")
                        {
                            mode = 'v';
                            doAdd = true;
                        }
                        else if (word == "/DEVOICE")
                        {
                            mode = 'v';
                            doAdd = false;
                        }
                        else
                            throw new System.ArgumentException();
                        var channel = args[0];
                        var basemode = (doAdd ? "+" : "-") + mode;
                        var modeargs = new LinkedList<string>();
                        for (int i = 1; i < args.Length; ++i)
                            modeargs.AddLast(basemode + " " + args[i]);
                        addModeCommands(channel, modeargs, contextWindow);
                    }
                    else if (word == "/DNS")
                    {
                        // Each host starts its own HandleDNS task without waiting for it, so
                        // several lookups can run at once and report in the order they finish.
                        foreach (var host in param.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                            HandleDNS(host, contextWindow);
                    }
                    else if (word == "/IGNORE")
                        UpdateIgnore(param, false, true, contextWindow);
                    else if (word == "/HALFIGNORE")
                        UpdateIgnore(param, true, true, contextWindow);
                    else if (word == "/UNIGNORE")
                        UpdateIgnore(param, false, false, contextWindow);
                    else if (word == "/UNHALFIGNORE")
                        UpdateIgnore(param, true, false, contextWindow);
                    else
                        throw new Exception("Unknown Command: " + command);
                }
            }
            catch (Exception ex)
            {
                printOutputHere(contextWindow, ex.Message);
            }
        }

        /// <summary>
        /// Exact, case-sensitive string match against each array element.
        /// </summary>
        private static bool _updateIgnoreHaveItem(string[] input, string param)
        {
            foreach (var i in input)
                if (i == param)
                    return true;
            return false;
        }

        /// <summary>
        /// Rebuilds the chosen ignore list as CRLF-separated text. Adding keeps every existing
        /// entry and appends names not already present. Removing keeps only entries not named in
        /// the parameters. Preferences are written and pushed through the delegate only if
        /// something changed. The update is refused while the delegate reports that the Preferences
        /// window is open.
        /// </summary>
        private void UpdateIgnore(string param, bool half, bool add, IMessageWindow contextWindow)
        {
            if (!m_delegate.CanExternalUpdatePreferences())
            {
                printOutputHere(contextWindow, "Cannot update ignore lists while the Preferences window is open.");
                return;
            }
            var p = Prefs;
            var split = param.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            var inputList = half ? p.getHalfIgnoreList() : p.getIgnoreList();
            var output = "";
            var outputChanged = false;
            const string nl = "\r\n";
            var ignoredWord = half ? "halfignored" : "ignored";
            if (add)
            {
                foreach (var existing in inputList)
                    output += existing + nl;
                foreach (var target in split)
                {
                    if (_updateIgnoreHaveItem(inputList, target))
                    {
                        printOutputHere(contextWindow, target + " already " + ignoredWord + "!");
                        continue;
                    }
                    output += target + nl;
                    outputChanged = true;
                    printOutputHere(contextWindow, target + " " + ignoredWord + ".");
                }
            }
            else // remove
            {
                foreach (var old in inputList)
                {
                    if (!_updateIgnoreHaveItem(split, old))
                    {
                        output += old + nl;
                        continue;
                    }
                    outputChanged = true;
                    printOutputHere(contextWindow, old + " un" + ignoredWord + ".");
                }
            }
            if (outputChanged)
            {
                // force preferences update
                if (half)
                    p.halfIgnore = output;
                else
                    p.ignore = output;
                m_delegate.ExternalUpdatePreferences(p);
            }
        }

        /// <summary>
        /// Resolves the host name without blocking the caller. Nothing is printed after the await
        /// if the connection has started closing, and lookup errors are printed with their message.
        /// </summary>
        private async Task HandleDNS(string inHostName, IMessageWindow contextWindow)
        {
            printOutputHere(contextWindow, "Resolving: " + inHostName);
            try
            {
                var addr = await NetStream.ResolveHostName(inHostName);
                if (IsClosing)
                    return;
                printOutputHere(contextWindow, "Resolved " + inHostName + " to: " + addr);
            }
            catch (Exception ex)
            {
                printOutputHere(contextWindow, "Could not resolve " + inHostName + " : " + ex.Message);
            }
        }

        /// <summary>
        /// Runs the action synchronously on the calling thread, unless the connection is closing,
        /// in which case the action is silently dropped.
        /// </summary>
        private void InMainThread(Action a)
        {
            if (IsClosing)
                return;
            a();
        }

        /// <summary>
        /// Waits up to the timeout for a queued item. Returns null on timeout, on cancellation, or
        /// when AbortToken throws because the handler is gone. Otherwise removes and returns the
        /// head of the queue. The null-conditional read and the Count check make an empty queue
        /// yield null instead of throwing.
        /// </summary>
        private async Task<object> pollCommand(TimeSpan timeout)
        {
            try
            {
                if (false == await commandQueueReady.WaitAsync(timeout, AbortToken))
                    return null;
            }
            catch (OperationCanceledException)
            {
                return null;
            }
            var res = commandQueue.First?.Value;
            if (commandQueue.Count > 0)
                commandQueue.RemoveFirst();
            return res;
        }

        // Network EVENT WORKER ctx
        #region Network EVENT WORKER
        // Printer delegate
        private void printOutput_threadSafe(string message)
        {
            // Routes text to the server window through PrintOutput, without the context, logging
            // and filter steps of printContextOutput.
            PrintOutput(message);
        }

        /// <summary>
        /// Minimal parser: splits on spaces, takes the first word as the command and the rest as
        /// parameters. Spaces inside parameters are not kept, and empty input throws
        /// InvalidIRCCommand.
        /// </summary>
        private static IRCCommand parseCommand(string cmd)
        {
            var parts = cmd.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
            	throw new InvalidIRCCommand();
            var res = new IRCCommand(parts[0]);
            res.parameters = new string[parts.Length - 1];
            for (int n = 0; n < res.parameters.Length; ++n)
            	res.parameters[n] = parts[n + 1];
            return res;
        }

        /// <summary>
        /// Passes the user@host for a nick to every open window, each of which may use it for that
        /// nick.
        /// </summary>
        private void userHostHintDispatch(string nick, string userHost)
        {
            // windows open for this user
            foreach (var wnd in IRCWindows.Values)
                wnd.UserHostHint(nick, userHost);
        }

        /// <summary>
        /// Only full "nick!user@host" sources carry host information. Server names and bare nicks
        /// are ignored.
        /// </summary>
        private void userStringHint(string userString)
        {
            if (userString.IndexOf('!') >= 0 && userString.IndexOf('@') >= 0)
                userHostHintDispatch(Nicks.Extract(userString), Nicks.ExtractUserHost(userString));
        }

        /// <summary>
        /// Chooses the output context. A source with no nick (a server notice) goes to the server
        /// window. A notice to us goes to the sender's window. Our own bounced notice goes to its
        /// target and is shown as "&gt;target&lt; text". Any other notice goes to the target and
        /// counts as channel activity for the sender. If no window exists for the context, the
        /// notice lands in the server window.
        /// </summary>
        private void handleEventNotice(string source, string target, string content)
        {
            var nick = Nicks.Extract(source);
            string context = "";

            var actuallySent = false;
            if (nick == "")
                context = "";
            else if (IRCUtils.Nicks.Equals(target, ownNick))
                context = nick;
            else if (IRCUtils.Nicks.Equals(nick, ownNick))
            {
                context = target;
                actuallySent = true;
            }
            else
            {
                context = target;
                onChannelActivity(context, nick);
            }

            TextLine line;
            if (actuallySent)
                line = ">" + TextLine.UserName(target, false) + "< " + TextLine.FromIRC(content);
            else
            {
                line = TextLine.FromIRC(content);
                if (nick.Length > 0)
                    line = "-" + TextLine.UserName(nick, false) + "- " + line;
            }

            if (!contextWindowPresent(context))
                context = null;

            printContextOutput(context, line, 1);
        }

        /// <summary>
        /// Only ACTION is processed when the event is a local echo of our own command. Processing
        /// an echoed PING or VERSION request would make this connection answer its own request.
        /// </summary>
        private static bool shouldProcessBouncedCTCP(string what)
        {
            return what == "ACTION";
        }

        /// <summary>
        /// A mask is "channel" or "channel@network", both wildcard patterns. It matches when the
        /// network pattern (if any) matches this network's name and the nick is in some channel
        /// whose name matches. A mask with more than one '@' never matches.
        /// </summary>
        private bool testDCCAAChan(string mask, string nick)
        {
            string chan = null;
            string network = null;
            var split = mask.Split('@');
            switch (split.Length)
            {
                case 1:
                    chan = split[0];
                    break;
                case 2:
                    chan = split[0];
                    network = split[1];
                    break;
            }
            if (chan == null)
                return false;
            if (network != null && !Misc.WildCardTest(network, m_netName))
                return false;
            foreach (var c in m_channelStatus.Values)
                if (Misc.WildCardTest(chan, c.ChannelName) && c.HaveNick(nick))
                    return true;
            return false;
        }

        /// <summary>
        /// Incoming transfers are auto-accepted when the full source matches a configured user
        /// mask, or when the nick sits in a channel matching a configured auto-accept channel mask.
        /// </summary>
        private bool testDCCAA(string source)
        {
            foreach (var s in Prefs.getXferAAUsers())
                if (IRCUtils.Nicks.MaskTest(s, source))
                    return true;
            var nick = Nicks.Extract(source);
            foreach (var s in Prefs.getXferAAChannels())
                if (testDCCAAChan(s, nick))
                    return true;
            return false;
        }

        /// <summary>
        /// Replaces every character not allowed in a file name with '_'. Example: "a/b.txt" becomes
        /// "a_b.txt", because '/' is in the invalid set.
        /// </summary>
        private static string preprocessIncomingDCCName(string name)
        {
            var res = "";
            var badChars = System.IO.Path.GetInvalidFileNameChars();
            foreach (var c in name)
            {
                var bad = false;
                foreach (var b in badChars)
                {
                    if (b == c)
                    {
                        bad = true;
                        break;
                    }
                }
                res += bad ? '_' : c;
            }
            return res;
        }

        /// <summary>
        /// Offers the new offer to each active receive that matches it. The first one that accepts
        /// a resume wins, and the offer is then treated as a resume rather than a new transfer.
        /// </summary>
        private bool DCCTryInitiateResume(DCCDescription desc)
        {
            foreach (var receive in m_activeDCCReceives)
            {
                if (DCCDescription.Match(desc, receive.Description))
                {
                    if (receive.TryInitiateResume(desc))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Parses DCC requests with quoted-word splitting. SEND and TSEND need name, host and port;
        /// the size is optional and becomes ulong.MaxValue when absent. RESUME and ACCEPT read
        /// name, port and offset by index, so a short message throws and is reported by
        /// handleEventMessageEx. Bad numeric fields make Convert throw in the same way.
        /// </summary>
        private void handleDCC(string source, string command)
        {
            var commandParts = Misc.SplitWordWithQuotes(command);
            if (commandParts.Length < 1)
                throw new InvalidIRCEvent();
            var what = commandParts[0];
            var nick = Nicks.Extract(source);

            if (what == "SEND" || what == "TSEND")
            {
                if (commandParts.Length < 4)
                    throw new InvalidIRCEvent();

                var fileName = preprocessIncomingDCCName(commandParts[1]);
                var ip = CTCP.ParseDCCHost(commandParts[2]);
                var port = Convert.ToUInt16(commandParts[3]);
                var fileSize = commandParts.Length >= 5 ? Convert.ToUInt64(commandParts[4]) : ~0UL;
                var mode = what == "TSEND" ? DCCMode.Send_Translate : DCCMode.Send;

                var desc = new DCCDescription(nick, fileName, port, mode, ip);
                // An offer that continues an existing receive resumes it. Otherwise the delegate
                // starts a new receive, with auto-accept decided by testDCCAA.
                if (!DCCTryInitiateResume(desc))
                    m_delegate.BeginDCCReceive(desc, fileSize, Prefs, testDCCAA(source));
            }
            else if (what == "RESUME")
            {
                var fileName = commandParts[1];
                var port = Convert.ToUInt16(commandParts[2]);
                var offset = Convert.ToUInt64(commandParts[3]);
                DCCResumeRequested(nick, fileName, port, offset);
            }
            else if (what == "ACCEPT")
            {
                var fileName = commandParts[1];
                var port = Convert.ToUInt16(commandParts[2]);
                var offset = Convert.ToUInt64(commandParts[3]);
                DCCResumeAccepted(nick, fileName, port, offset);
            }
        }

        private void handleDCCReply(string source, string command)
        {
        }

        /// <summary>
        /// Handles one CTCP body. The command word is upper-cased and the rest is kept as extra
        /// text. The window context is the target, or the sender when the CTCP was addressed to us.
        /// Replies and requests are handled separately, and anything not explicitly suppressed is
        /// shown as a notice line.
        /// </summary>
        private void handleEventCTCP(bool isReply, string source, string target, string content)
        {
            var nick = Nicks.Extract(source);
            var pos = 0;

            pos += Misc.ScanWord(content, pos);
            var com = content.Substring(0, pos).ToUpperInvariant();

            // Echoed events of our own CTCPs stop here unless they are ACTION, before any reply is
            // sent or anything is printed.
            if (CurEventBounced && !shouldProcessBouncedCTCP(com))
                return;

            pos += Misc.ScanSpace(content, pos);
            var extra = content.Substring(pos);

            var ctxt = Nicks.Extract(target);
            if (Nicks.Equals(target, ownNick))
                ctxt = Nicks.Extract(source);

            if (isReply)
            {
                var printReply = true;
                var printExtra = true;
                if (com == "PING")
                {
                    try
                    {
                        var pingCookie = extra.Split(':');
                        if (pingCookie.Length != 2)
                            throw new InvalidIRCEvent("Invalid CTCP PING reply");
                        // The cookie's tick count is subtracted from the current UTC ticks.
                        // Example: a difference of 15,000,000 ticks is 1.5 s, shown as
                        // 00:00:01.5000000.
                        var diff = TimeSpan.FromTicks(DateTime.UtcNow.Ticks - Convert.ToInt64(pingCookie[1]));
                        // Only cookies with the "O" prefix, the one produced by GetPingParam, are
                        // printed. Other well-formed replies are parsed but produce no output.
                        if (pingCookie[0] == "O")
                            printContextOutput(nick, "PING Reply from " + nick + ": " + diff.ToString());
                    }
                    catch (Exception ex)
                    {
                        PrintServerOutput("Could not process PING reply: " + ex.Message);
                    }
                    printReply = false;
                }
                else if (com == "DCC")
                {
                    handleDCCReply(source, extra);
                    printReply = false;
                }

                if (printReply)
                {
                    var str = "CTCP " + com + " Reply";
                    if (printExtra && extra != "")
                        str += ": " + extra;
                    handleEventNotice(source, target, str);
                }
            }
            else
            {
                var printReply = true;
                var printExtra = true;
                // PING requests are answered by echoing the extra text back in a CTCP reply.
                // VERSION is answered unless hidden, and TIME is answered with local time. Those
                // two are also shown as notices because printReply stays true.
                if (com == "PING")
                {
                    printReply = false;
                    addCommand(Commands.CTCPReply(Nicks.Extract(source), "PING", extra));
                }
                else if (com == "VERSION")
                {
                    if (!m_hideVersion)
                        addCommand(Commands.CTCPReply(Nicks.Extract(source), "VERSION", "Monochrome " + Globals.VersionForCTCP));
                }
                else if (com == "ACTION")
                {
                    printReply = false;
                    handleAction(ctxt, source, extra);
                }
                else if (com == "DCC")
                {
                    printReply = false;
                    handleDCC(source, extra);
                }
                else if (com == "TIME")
                {
                    addCommand(Commands.CTCPReply(Nicks.Extract(source), "TIME",
                        DateTime.Now.ToString("ddd MMM d HH:mm:ss yyyy")));
                }
                if (printReply)
                {
                    var str = "CTCP " + com;
                    if (printExtra && extra != "")
                        str += ": " + extra;
                    handleEventNotice(source, target, str);
                }
            }
        }

        private void handleEventMessageEx(bool isNotice, string source, string target, string content)
        {
            var generic = "";

            var pos = 0;
            while (true)
            {
                var m = content.IndexOf('\u0001', pos);
                if (m < 0)
                {
                    generic += content.Substring(pos);
                    break;
                }
                generic += content.Substring(pos, m - pos);
                m += 1;
                var n = content.IndexOf('\u0001', m);
                if (n < 0)
                    break;
                try
                {
                    handleEventCTCP(isNotice, source, target, content.Substring(m, n - m));
                }
                catch (Exception ex)
                {
                    PrintServerOutput((isNotice ? "CTCP reply" : "CTCP") + " handling failure: " + ex.Message);
                }
                pos = n + 1;
            }

            // Plain text from a user shows they are present, so they are marked not away in every
            // window before the text is handled.
            if (generic.Length > 0)
            {
                setUserAwayDispatch(Nicks.Extract(source), false, null);

                if (isNotice)
                {
                    try
                    {
                        handleEventNotice(source, target, generic);
                    }
                    catch (Exception ex)
                    {
                        PrintServerOutput("Notice handling failure: " + ex.Message);
                        // The failure is reported and then rethrown, so processThisEvent's catch
                        // also counts it through HandleEventError.
                        throw;
                    }
                }
                else
                {
                    try
                    {
                        handleEventMessage(source, target, generic);
                    }
                    catch (Exception ex)
                    {
                        PrintServerOutput("Message handling failure: " + ex.Message);
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Opens a query window without switching to it, for the case of a private action.
        /// Highlighting requires a trigger word and that the current context is not half-ignored.
        /// </summary>
        private void handleAction(string context, string source, string action)
        {
            openQuery(context, false);
            var isTrigger = IsTrigger(action) && !testHalfIgnore(context);
            printContextOutput(context,
                 TextLine.Simple("* ")
                 + TextLine.UserName(Nicks.Extract(source), CurEventBounced)
                 + TextLine.Simple(" ")
                 + TextLine.FromIRC(action)
                 , isTrigger);
        }

        /// <summary>
        /// Reads the source of the event being processed, so outside event handling it always
        /// returns false. Entries that look like channel names match the context, optionally as
        /// "channel@network". Other entries are user masks tested against the source.
        /// </summary>
        public bool testHalfIgnore(string context)
        {
            var source = CurEventSource;
            if (source == null)
                return false;

            var contextIsChannel = false;
            if (context != null)
                contextIsChannel = InstanceData.IsChannelName(context);
            foreach (var entry in Prefs.getHalfIgnoreList())
            {
                if (InstanceData.IsChannelName(entry))
                {
                    if (context == null || !contextIsChannel)
                        continue;
                    var match = entry.Split('@');
                    switch (match.Length)
                    {
                        case 1:
                            if (!Misc.WildCardTest(match[0], context))
                                continue;
                            return true;
                        case 2:
                            if (!Misc.WildCardTest(match[0], context)
                                || !Misc.WildCardTest(match[1], m_netName))
                                continue;
                            return true;
                    }
                }
                else if (Nicks.MaskTest(entry, source))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// A null context means the server window. A named context resolves to its window or to
        /// null when none exists.
        /// </summary>
        private IMessageWindow printContextOutput_ResolveWindow(string context)
        {
            if (context == null)
                return m_serverWindow;
            return Getters.Get(IRCWindows, context);
        }

        public string LogTargetFor(string context)
        {
            return Logging.LogTargetFor(m_netName, context, DateTime.Now);
        }

        /// <summary>
        /// Default importance level 1, used for status lines and notices.
        /// </summary>
        public void printContextOutput(string context, TextLine line)
        {
            printContextOutput(context, line, 1);
        }

        /// <summary>
        /// Maps messages to level 2 and highlights to level 3. Level 3 also marks the printed line
        /// as highlighted.
        /// </summary>
        public void printContextOutput(string context, TextLine line, bool isHighlight)
        {
            printContextOutput(context, line, isHighlight ? 3 : 2);
        }

        /// <summary>
        /// Lines rejected by BSFilter are dropped everywhere, logs included. Logging failures are
        /// printed through PrintOutput, which bypasses this method, so a broken log cannot recurse.
        /// Half-ignored contexts lower the activity indicator to level 1. Lines with no window go
        /// to the server window with a context prefix.
        /// </summary>
        public void printContextOutput(string context, TextLine line, int highlightLevel)
        {
            if (!BSFilter.Test(new[] { line.ToString() }))
                return;

            try
            {
                Logging.WriteLine(m_netName, context, line.ToString(), CurEvent?.Tag("time"));
            }
            catch (Exception ex2)
            {
                PrintOutput("Logging failure: " + ex2.Message);
            }

            int indicatorHighlightLevel = testHalfIgnore(context) ? 1 : highlightLevel;
            m_delegate.LogActivity(context, line, indicatorHighlightLevel);

            var wnd = printContextOutput_ResolveWindow(context);
            if (wnd != null)
            {
                printOutputHere(wnd, line, highlightLevel >= 3);
                // Private messages at level 2 that are not our own echoes are raised to 3 for the
                // window flash only. The line itself is printed without the highlight marking.
                if (indicatorHighlightLevel == 2 && context != null
                    && !InstanceData.IsChannelName(context)
                    && !CurEventBounced)
                    indicatorHighlightLevel = 3;
                wnd.Flash(indicatorHighlightLevel);
            }
            else
            {
                printOutputHere(m_serverWindow,
                    TextLine.ContextPrefix(context) + line,
                    highlightLevel >= 3);
            }
        }

        /// <summary>
        /// The own nick is always a trigger. Configured trigger words are checked after it, using
        /// the case-sensitivity preference.
        /// </summary>
        private bool IsTrigger(string content)
        {
            var cs = Prefs.triggerWordsCaseSensitive;
            if (Nicks.IsTrigger(ownNick, content, cs))
                return true;
            foreach (var n in Prefs.triggerWordList)
                if (Nicks.IsTrigger(n, content, cs))
                    return true;
            return false;
        }

        /// <summary>
        /// Same resolution as printContextOutput_ResolveWindow, reported as a bool with an out
        /// parameter. A null context always succeeds with the server window.
        /// </summary>
        private bool GetContextWindow(string context, out IMessageWindow wnd)
        {
            if (context == null)
            {
                wnd = m_serverWindow;
                return true;
            }
            return IRCWindows.TryGetValue(context, out wnd);
        }

        /// <summary>
        /// For channels, returns the nick's highest status prefix (simplified through the server's
        /// PREFIX map) shown before the name. Contexts without a ChannelStatus get an empty prefix.
        /// </summary>
        private string contextUserPrefix(string context, string nick)
        {
            ChannelStatus ch;
            if (m_channelStatus.TryGetValue(context, out ch))
            {
                return InstanceData.ModeSpecs.Prefixes.SimplifyPrefix(ch.PrefixOfNick(nick));
            }
            return "";
        }

        private void onChannelActivity(string channel, string nick)
        {
            Getters.Get(m_channelStatus, channel)?.HandleActivity(nick);
        }

        /// <summary>
        /// A message to our nick belongs to the sender's query window, and any other message to the
        /// target's window. Only channel messages can be triggers, and our own echoed lines are
        /// never triggers.
        /// </summary>
        private void handleEventMessage(string source, string target, string content)
        {
            string context;
            var nick = Nicks.Extract(source);

            if (IRCUtils.Nicks.Equals(target, ownNick))
                context = nick;
            else
                context = target;

            openQuery(context, false);

            var isTrigger = false;
            if (InstanceData.IsChannelName(context))
            {
                onChannelActivity(context, nick);
                if (!CurEventBounced)
                    isTrigger = IsTrigger(content) && !testHalfIgnore(context);
            }
            printContextOutput(context,
                "<" + contextUserPrefix(context, nick) + TextLine.UserName(nick, CurEventBounced) + "> "
                + TextLine.FromIRC(content),
                isTrigger);
        }

        /// <summary>
        /// Acts only the first time per session. The host name is stored before the asynchronous
        /// lookup, so repeated USERHOST replies do not start more lookups. A failed lookup leaves
        /// OwnIPForDCC unset and prints the error.
        /// </summary>
        private async Task SetOwnHostName(string hostName)
        {
            if (m_instanceData.OwnHostName == null)
            {
                m_instanceData.OwnHostName = hostName;
                try
                {
                    m_instanceData.OwnIPForDCC = await NetStream.ResolveHostNameForDCC(hostName);
                }
                catch (Exception ex)
                {
                    PrintServerOutput("Could not resolve own host IP: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// True only while a WHOIS reply for that nick is in progress, as tracked by handleWhois.
        /// </summary>
        private bool isBeingWhoisd(string nick)
        {
            if (m_instanceData.CurrentWhoisResponseNick == null)
                return false;
            return IRCUtils.Nicks.Equals(nick, m_instanceData.CurrentWhoisResponseNick);
        }

        /// <summary>
        /// Away reasons are printed when the user asked for that nick's WHOIS, or when
        /// AwayMessageFilter allows them. This keeps replies to every message sent to an away user
        /// from repeating the same reason.
        /// </summary>
        private void showAwaySpam(string nick, string reason)
        {
            if (isBeingWhoisd(nick) || m_awayFilter.Filter(nick, reason))
            {
                printContextOutput(nick, TextLine.Simple(nick + " is away: ") + TextLine.FromIRC(reason));
            }
        }

        // IRC event handler
        private void processReceivedEvent(IRCEvent eventData)
        {
            // Entry point for both server and echoed events. The synced wrapper sets CurEvent for
            // the duration of the handling.
            __processReceivedEvent_synced(eventData);
        }

        /// <summary>
        /// Shows WHOIS/WHOWAS numerics in the nick's context and keeps CurrentWhoisResponseNick set
        /// until an end numeric (318 or 369) clears it. Because processThisEvent routes every
        /// numeric here while that field is set, other numerics arriving mid-WHOIS fall into the
        /// default branch and are printed in the same context.
        /// </summary>
        private void handleWhois(uint code, IRCEvent ev)
        {
            var nick = ev.Data[1];
            m_instanceData.CurrentWhoisResponseNick = (code == 318 || code == 369) ? null : nick;
            switch (code)
            {
                case 314:
                    printContextOutput(nick, nick + " was " + ev.Data[2] + "@" + ev.Data[3] + " : " + ev.Data[5]);
                    break;
                case 311:
                    printContextOutput(nick, nick + " is " + ev.Data[2] + "@" + ev.Data[3] + " : " + ev.Data[5]);
                    break;
                case 312:
                    printContextOutput(nick, nick + " uses " + ev.Data[2] + " : " + ev.Data[3]);
                    break;
                case 313:
                    printContextOutput(nick, nick + " is an IRC operator");
                    break;
                case 317:
                    // The idle value is in seconds. Example: "3725" becomes 01:02:05.
                    printContextOutput(nick, nick + " has been idle for "
                        + TimeSpan.FromSeconds((double)Convert.ToUInt32(ev.Data[2])).ToString());
                    break;
                case 319:
                    printContextOutput(nick, nick + " is on : " + ev.Data[2]);
                    break;
                case 301:
                    setUserAwayDispatch(ev.Data[1], true, ev.Data[2]);
                    break;
                case 318: // end whois
                case 369: // end whowas
                    break;
                case 315:
                case 316:
                default:
                    var ts = ev.Data[1];
                    for (int i = 2; i < ev.Data.Length; i++)
                        ts += " " + ev.Data[i];
                    printContextOutput(nick, ts);
                    break;
            }
        }

        /// <summary>
        /// Only PRIVMSG, NOTICE and INVITE can be ignored. Joins, parts, nick changes and other
        /// events from ignored users are still processed so channel state stays correct.
        /// </summary>
        private static bool EventIgnorable(IRCEvent ev)
        {
            var evs = ev.What.ToUpperInvariant();
            return evs == "PRIVMSG" || evs == "NOTICE" || evs == "INVITE";
        }

        /// <summary>
        /// An event is dropped when its source matches any mask in the full ignore list.
        /// </summary>
        private bool IgnoreEvent(IRCEvent ev)
        {
            if (EventIgnorable(ev))
            {
                var ignoreList = Prefs.getIgnoreList();
                foreach (var j in ignoreList)
                    if (Nicks.MaskTest(j, ev.Source))
                        return true;
            }
            return false;
        }

        private void setServerParam(string name)
        {
        }

        /// <summary>
        /// Applies the ISUPPORT tokens this client uses. CHANMODES must have exactly four
        /// comma-separated groups, for example "beI,k,l,imnst". MODES must be at least 1, because
        /// addModeCommands batches by it. NICKLEN must be at least 6. An invalid PREFIX keeps the
        /// previous map and prints a notice.
        /// </summary>
        private void setServerParam(string name, string value)
        {
            if (name == "CHANMODES")
            {
                var chanmodesParts = value.Split(',');
                if (chanmodesParts.Length != 4)
                    throw new InvalidIRCEvent("Invalid CHANMODES parameter");
                m_instanceData.ModeSpecs.ChanModes = chanmodesParts;
            }
            else if (name == "CHANTYPES")
            {
                m_instanceData.ChanTypes = value;
            }
            else if (name == "PREFIX")
            {
                var prefixMap = IRCUtils.PrefixMap.TryParse(value);
                if (prefixMap != null)
                    m_instanceData.ModeSpecs.Prefixes = prefixMap;
                else
                    PrintServerOutput("Invalid PREFIX parameter");
            }
            else if (name == "MODES")
            {
                int newModes = Convert.ToInt32(value);
                if (newModes < 1)
                    throw new InvalidIRCEvent("Invalid MODES parameter");
                InstanceData.Modes = newModes;
            }
            else if (name == "NICKLEN")
            {
                int newLen = Convert.ToInt32(value);
                if (newLen < 6)
                    throw new InvalidIRCEvent("Invalid NICKLEN parameter");
                InstanceData.NickLen = newLen;
            }
        }

        /// <summary>
        /// Cuts a nick to the server's NICKLEN in encoded bytes. Example: NICKLEN 9 and
        /// "verylongnick" give "verylongn". A NickLen of 0 or less leaves the nick whole, and a cut
        /// at position 0 throws.
        /// </summary>
        public string PretruncateNick(string nick)
        {
            int max = InstanceData.NickLen;
            int pos;
            if (max > 0 && TextUtils.FindTruncationPoint(serverParams.textEncoding, nick, max, out pos))
            {
                if (pos == 0)
                    throw new Exception("Invalid nick");
                nick = nick.Substring(0, pos);
            }
            return nick;
        }

        public string PreprocessNick(string nick)
        {
            return PretruncateNick(nick);
        }

        public string ChanTypes
        {
            get { return m_instanceData.ChanTypes; }
        }

        /// <summary>
        /// Tests the character against the current session's CHANTYPES string.
        /// </summary>
        private bool IsKnownChanType(char c)
        {
            return m_instanceData.ChanTypes.IndexOf(c) >= 0;
        }

        public void setUserNotAwayDispatch(string nick)
        {
            setUserAwayDispatch(nick, false, null);
        }

        /// <summary>
        /// Every window receives the update and decides for itself whether it shows that nick.
        /// </summary>
        public void setUserAwayDispatch(string nick, bool isAway, string reasonOptional)
        {
            foreach (var wnd in IRCWindows.Values)
                wnd.SetUserAway(nick, isAway, reasonOptional);
        }

        /// <summary>
        /// True when WHO output for this target has already printed its header, so each user-list
        /// header is printed once.
        /// </summary>
        private bool isCurrentWhoOutput(string request)
        {
            if (m_instanceData.CurrentWhoReplyOutput == null)
                return false;
            return IRCUtils.Nicks.Equals(request, m_instanceData.CurrentWhoReplyOutput);
        }

        /// <summary>
        /// CurEvent is saved and restored rather than cleared. Handling an event can queue a
        /// command, and bouncing that command processes a nested event; afterwards the outer
        /// event's time tag, source and bounce flag apply again.
        /// </summary>
        private void __processReceivedEvent_synced(IRCEvent eventData)
        {
            var prevEvent = CurEvent;
            try
            {
                CurEvent = eventData;
                processThisEvent(eventData);
            }
            finally
            {
                CurEvent = prevEvent;
            }
        }

        /// <summary>
        /// Dispatch order: drop ignored events, pass host hints from real (not echoed) events, hand
        /// the event to every script event stream, then handle it by numeric code or by command
        /// name. Any failure is counted by HandleEventError and reported with the event's name and
        /// raw text.
        /// </summary>
        private void processThisEvent(IRCEvent eventData)
        {
            try
            {
                if (IgnoreEvent(eventData))
                    return;

                if (eventData.Bounced == false)
                {
                    userStringHint(eventData.Source);
                }

                // Scripts see every event that passed the ignore check, echoed ones included,
                // before this class acts on it.
                foreach (var x in eventStreams)
                    x.Add(eventData);

                if (eventData.IsThreeDigitCode)
                {
                    uint code = Convert.ToUInt32(eventData.What);
                    // The first parameter of a numeric is the nick the server knows us by. A valid
                    // nick that differs from ownNick is adopted through onNickChange. Invalid
                    // placeholders used before registration fail IsValid and are skipped.
                    var targetNick = eventData.Data[0];
                    if (Nicks.IsValid(targetNick))
                    {
                        if (!IRCUtils.Nicks.Equals(ownNick, targetNick))
                        {
                            // Handle out-of-band nick change
                            PrintServerOutput("WARNING: own nick changed silently.");
                            onNickChange(ownNick, targetNick);
                        }
                    }
                    var unhandled = true;

                    // 311 and 314 start a WHOIS/WHOWAS. While one is in progress, every numeric
                    // goes to handleWhois, and the switch below may handle it as well.
                    if (code == 311 || code == 314
                        || m_instanceData.CurrentWhoisResponseNick != null)
                    {
                        handleWhois(code, eventData);
                        unhandled = false;
                    }

                    // A 005 block ends at the first numeric with another code, and that numeric
                    // counts as a sign of login. MOTD numerics below trigger the same check, and
                    // OnLoggedInCheck runs its work only once per session.
                    if (m_instanceData.ReceivingNetworkSpecs
                        && code != 5)
                    {
                        m_instanceData.ReceivingNetworkSpecs = false;
                        OnLoggedInCheck();
                    }

                    string context = null;

                    switch (code)
                    {
                        // For 401 the unknown nick becomes the output context, so the error
                        // appears in that nick's query window if one is open.
                        case 401:
                            context = eventData.Data[1];
                            break;

                        // MOTD, except for \nMOTD\n
                        case 372:
                        // beginning of MOTD
                        case 375:
                        // end of MOTD
                        case 376:
                            OnLoggedInCheck();
                            break;

                        case 437:
                            // Before login, a temporarily unavailable nick moves to the next
                            // candidate. The do-while skips candidates equal to the current nick.
                            // The nick is updated locally before NICK is sent.
                            if (IRCUtils.Events.IsNickTemporarilyUnavailable(eventData)
                                && !InstanceData.LoggedIn)
                            {
                                unhandled = false;
                                string nextNick;
                                do
                                {
                                    nextNick = TryNextNick();
                                } while (nextNick == ownNick);
                                PrintServerOutput(eventData.StatusMessageAvailable ?
                                    eventData.StatusMessage :
                                    "Nick temporarily unavailable.");
                                onNickChange(ownNick, nextNick);
                                addCommand(new IRCCommand("NICK", nextNick));
                            }
                            break;

                        case 433:
                            // Before login a nick in use makes the client try the next candidate.
                            // After login 433 is left unhandled and printed as a normal numeric,
                            // so a failed /NICK keeps the current nick.
                            if (InstanceData.LoggedIn == false)
                            {
                                unhandled = false;
                                string nextNick;
                                do
                                {
                                    nextNick = TryNextNick();
                                } while (nextNick == ownNick);
                                PrintServerOutput(eventData.StatusMessageAvailable ?
                                                        eventData.StatusMessage : "Nick already in use.");
                                onNickChange(ownNick, nextNick);
                                addCommand(new IRCCommand("NICK", nextNick));
                            }
                            break;

                        // The server confirms our own away state (305 back, 306 away), and every
                        // window is told so nick lists can show it.
                        case 305:
                            setUserAwayDispatch(ownNick, false, null);
                            break;
                        case 306:
                            setUserAwayDispatch(ownNick, true, null);
                            break;

                        // 005 is only accepted before login. The loop skips Data[0] (our nick) and
                        // the last element (the trailing text). Example: "me CHANTYPES=#
                        // NICKLEN=30 :are supported" passes "CHANTYPES=#" and "NICKLEN=30". Tokens
                        // with more than one '=' are ignored.
                        case 5: //Send network specs
                            if (InstanceData.LoggedIn)
                                throw new InvalidIRCEvent("Network Specifications not expected at this point");
                            m_instanceData.ReceivingNetworkSpecs = true;
                            {
                                for (int i = 1; i < eventData.Data.Length - 1; ++i)
                                {
                                    var parts = eventData.Data[i].Split('=');
                                    switch (parts.Length)
                                    {
                                        case 1:
                                            setServerParam(parts[0]);
                                            break;
                                        case 2:
                                            setServerParam(parts[0], parts[1]);
                                            break;
                                    }
                                }
                                break;
                            }

                        // WHO reply fields: Data[1] channel, Data[2] user, Data[3] host, Data[5]
                        // nick, Data[6] status flags, and Data[7] "hops realname". The first
                        // status character 'G' means away and 'H' present; anything else throws.
                        // Replies are printed only for targets recorded by /WHO, with a header
                        // once per target.
                        case 352: // Who reply
                            unhandled = false;
                            {
                                var channel = eventData.Data[1];
                                var nickSource = eventData.Data[2];
                                var host = eventData.Data[3];
                                var nick = eventData.Data[5];
                                var status = eventData.Data[6];
                                var realnameParts = eventData.Data[7].Split(new char[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
                                var realname = realnameParts.Length == 2 ? realnameParts[1] : "";

                                userHostHintDispatch(nick, nickSource + "@" + host);

                                bool isAway;
                                if (status[0] == 'G') // away
                                    isAway = true;
                                else if (status[0] == 'H') // back
                                    isAway = false;
                                else
                                    throw new InvalidIRCEvent();

                                setUserAwayDispatch(nick, isAway, null);

                                if (m_instanceData.ExpectedWhoResponses.Contains(channel))
                                {
                                    if (!isCurrentWhoOutput(channel))
                                    {
                                        m_instanceData.CurrentWhoReplyOutput = channel;
                                        PrintServerOutput("Users on " + channel + ":");
                                    }
                                    PrintServerOutput(nick.PadRight(10) + " : " + nickSource + "@" + host + " : " + realname);
                                }
                                break;
                            }
                        // Prints the footer only if this target's header was printed, then forgets
                        // the target so later automatic WHO replies for it stay silent.
                        case 315: // Who end
                            {
                                unhandled = false;
                                var channel = eventData.Data[1];
                                if (isCurrentWhoOutput(channel))
                                    PrintServerOutput("End of user list.");
                                m_instanceData.CurrentWhoReplyOutput = null;
                                m_instanceData.ExpectedWhoResponses.Remove(channel);
                                break;
                            }
                        // USERHOST entries look like "nick=+user@host". Only the host part after
                        // '@' is used. The own nick's entry sets the own host name for DCC; other
                        // nicks are just printed.
                        case 302:
                            //Userhost
                            unhandled = false;
                            if (eventData.Data.Length == 2)
                            {
                                foreach (var r in eventData.Data[1].Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                                {
                                    var seqParts = r.Split(new char[] { '=' }, 2);
                                    if (seqParts.Length == 2)
                                    {
                                        var hostParts = seqParts[1].Split('@');
                                        if (hostParts.Length == 2)
                                        {
                                            var nick = seqParts[0];
                                            var hostName = hostParts[1];
                                            if (IRCUtils.Nicks.Equals(m_ownNick, nick))
                                            {
                                                PrintServerOutput("Own host: " + hostName);
                                                // Started without being awaited. The resolved IP
                                                // arrives later, and DCCIPString stays null until it
                                                // does.
                                                SetOwnHostName(hostName);
                                            }
                                            else
                                            {
                                                PrintServerOutput(nick + "'s host: " + hostName);
                                            }
                                        }
                                    }
                                }
                            }
                            break;

                        case 329: // creation date
                            unhandled = false;
                            break;
                        // Joins everything from Data[2] onward into one mode string, such as "+nt"
                        // or "+lk 50 key", and stores it on the channel.
                        case 324:
                            {
                                var channel = eventData.Data[1];
                                var desc = eventData.Data[2];
                                for (int i = 3; i < eventData.Data.Length; ++i)
                                    desc += " " + eventData.Data[i];
                                ChannelStatus(channel).ChannelMode = desc;
                                unhandled = false;
                            }
                            break;

                        case 341:
                            printContextOutput(eventData.Data[2], "Inviting " + eventData.Data[1]);
                            unhandled = false;
                            break;

                        // NAMES replies for one channel can span several 353 lines. A new channel
                        // name starts a fresh accumulation. Example: "me = #c :@a +b c" adds "@a",
                        // "+b" and "c" to the pending list.
                        case 353:
                            {
                                var channel = eventData.Data[2];
                                if (channel != InstanceData.NameListChannel)
                                {
                                    nameList = new List<string>();
                                    InstanceData.NameListChannel = channel;
                                }
                                if (nameList != null)
                                    nameList.AddRange(eventData.Data[3]
                                    .Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
                                unhandled = false;
                                break;
                            }

                        // 366 commits the pending list to the channel. Without a pending list or
                        // channel, the state is reset and the event is rejected as unexpected.
                        case 366:
                            {
                                var name = InstanceData.NameListChannel;
                                if (nameList == null || name == null)
                                {
                                    nameList = null;
                                    InstanceData.NameListChannel = null;
                                    throw new InvalidIRCEvent("Unexpected Name List event");
                                }
                                SetChannelNameList(name, nameList);
                                InstanceData.NameListChannel = null;
                                nameList = null;
                                unhandled = false;
                                break;
                            }

                        case 332:
                            {
                                var channel = eventData.Data[1];
                                var title = eventData.Data[2];
                                ChannelStatus(channel).Topic = title;
                                printContextOutput(channel,
                                    TextLine.FromIRC("Topic is: " + title, TextStyle.Gray));
                                unhandled = false;
                                break;
                            }

                        // Shows who set the topic and when. The time parameter is converted from
                        // IRC time to UTC and then to local time. It is hidden when TOPIC status
                        // messages are hidden, but always counts as handled.
                        case 333:
                            if (ShowStatusMessages("TOPIC"))
                            {
                                var channel = eventData.Data[1];
                                var nick = eventData.Data[2];
                                var time = eventData.Data[3];
                                var style = TextStyle.Gray;
                                printContextOutput(channel,
                                    TextLine.Simple("Topic set by ", style)
                                    + TextLine.Simple(nick, TextStyle.NickEx(style))
                                    + TextLine.Simple(" on " + IRCUtils.Time.IRCtoUTC(time).ToLocalTime().ToString(), style));
                            }
                            unhandled = false;
                            break;

                        // Shown in the channel window when one exists. Otherwise the error falls
                        // through to the generic numeric output.
                        case 482: // ERR_CHANOPRIVSNEEDED on channel
                            {
                                var window = FindWindow(eventData.Data[1]) as IChannelWindow;
                                if (window != null)
                                {
                                    printOutputHere(window, eventData.Data[2]);
                                    unhandled = false;
                                }
                            }
                            break;

                        // Away reply for another user: marks them away in all windows and may
                        // print the reason. During a WHOIS handleWhois has already marked them,
                        // and showAwaySpam prints the reason because isBeingWhoisd is true.
                        // Replies about our own nick are ignored.
                        case 301:
                            if (!IRCUtils.Nicks.Equals(ownNick, eventData.Data[1]))
                            {
                                setUserAwayDispatch(eventData.Data[1], true, eventData.Data[2]);
                                showAwaySpam(eventData.Data[1], eventData.Data[2]);
                            }
                            unhandled = false;
                            break;

                        // List entries: the mode letter is looked up from the numeric (346 I, 348
                        // e, 367 b, 728 q) and defaults to 'b'. The setter defaults to "Unknown"
                        // and the date to DateTime.MinValue when the server leaves them out. The
                        // entry is added to the current list for that mode and channel, if one is
                        // active.
                        case 346:
                        case 348:
                        case 367:
                        case 728:
                            {
                                // lists!
                                char mode = 'b';
                                foreach (var x in listCodes)
                                {
                                    if (x.code == code)
                                    {
                                        mode = x.mode;
                                        break;
                                    }
                                }

                                var channel = eventData.Data[1];
                                IRCUtils.BanDescription desc = new();

                                desc.Mask = eventData.Data[2];

                                if (eventData.Data.Length > 3)
                                    desc.ByWhom = eventData.Data[3];
                                else
                                    desc.ByWhom = "Unknown";

                                if (eventData.Data.Length > 4)
                                    desc.Date = IRCUtils.Time.IRCtoUTC(eventData.Data[4]);
                                else
                                    desc.Date = DateTime.MinValue;

                                InstanceData.SetCurrentBanListChannel(mode, channel);
                                InstanceData.CurrentBanList?.AddLast(desc);

                                unhandled = false;
                                break;
                            }

                        // End-of-list numerics are the entry codes plus one. The collected list
                        // reaches the channel window only while we are on that channel. The list
                        // is reset in every case.
                        case 347:
                        case 349:
                        case 368:
                        case 729:
                            {
                                char mode = 'b';
                                foreach (var x in listCodes)
                                {
                                    if (x.endCode == code)
                                    {
                                        mode = x.mode;
                                        break;
                                    }
                                }

                                var channel = eventData.Data[1];

                                InstanceData.SetCurrentBanListChannel(mode, channel);

                                if (InstanceData.CurrentBanList != null
                                    && ChannelStatus(channel).IsOn)
                                {
                                    var window = FindWindow(channel) as IChannelWindow;
                                    if (window != null)
                                        window.OnBanList(mode, InstanceData.CurrentBanList);
                                }

                                InstanceData.ResetBanList();
                                unhandled = false;
                                break;
                            }
                    }

                    // Unhandled numerics with text are printed from Data[1] on. Their context is
                    // null (server window) except for 401.
                    if (unhandled && eventData.Data.Length >= 2)
                    {
                        TextLine s = TextLine.FromIRC(eventData.Data[1]);
                        for (int i = 2; i < eventData.Data.Length; i++)
                            s += " " + TextLine.FromIRC(eventData.Data[i]);
                        printContextOutput(context, s);
                    }
                }
                else if (eventData.What == "NOTICE")
                {
                    handleEventMessageEx(true, eventData.Source, eventData.Data[0], eventData.Data[1]);
                }
                else if (eventData.What == "PRIVMSG")
                {
                    handleEventMessageEx(false, eventData.Source, eventData.Data[0], eventData.Data[1]);
                }
                else if (eventData.What == "WALLOPS")
                {
                    // WALLOPS has no target, so an empty target is passed. No window matches an
                    // empty name, so the line ends up in the server window.
                    handleEventNotice(eventData.Source, "", eventData.Data[0]);
                }
                else if (eventData.What == "JOIN")
                {
                    UserJoined(eventData.Data[0], eventData.Source);
                }
                else if (eventData.What == "PART")
                {
                    UserParted(eventData.Data[0], eventData.Source, eventData.OptionalParam(1));
                }
                else if (eventData.What == "QUIT")
                {
                    // The quit line is printed before the nick is removed from channel lists,
                    // because printUserActivity finds the channels to print into through HaveNick.
                    var nick = Nicks.Extract(eventData.Source);
                    if (ShowStatusMessages("QUIT"))
                        printUserActivity(nick, Formatting.formatMiscAction(eventData.Source, "has quit", eventData.OptionalParam(0), TextStyle.UserPart));
                    foreach (var chanData in m_channelStatus.Values)
                        chanData.RemoveNick(nick);
                    foreach (var w in IRCWindows.Values)
                        if (w is IChannelWindow)
                            ((IChannelWindow)w).UserQuit(eventData.Source);
                }
                else if (eventData.What == "NICK")
                {
                    var newNick = eventData.Data[0];
                    var oldNick = Nicks.Extract(eventData.Source);
                    onNickChange(oldNick, newNick);
                }
                else if (eventData.What == "KICK")
                {
                    var channel = eventData.Data[0];
                    var user = eventData.Data[1];
                    var reason = eventData.OptionalParam(2);
                    UserKicked(channel, eventData.Source, user, reason);
                }
                else if (eventData.What == "TOPIC")
                {
                    var channel = eventData.Data[0];
                    var newTopic = eventData.Data[1];
                    if (ShowStatusMessages("TOPIC"))
                        printContextOutput(channel, Formatting.formatMiscAction(eventData.Source, "changes topic to: " + newTopic, null));
                    ChannelStatus(channel).Topic = newTopic;
                }
                else if (eventData.What == "MODE")
                {
                    // Mode changes on our own nick are printed to the server window, all others to
                    // the named target. The change is applied to the stored ChannelStatus and, if
                    // one is open, the channel window.
                    var chan = eventData.Data[0];
                    if (ShowStatusMessages("MODE"))
                        printContextOutput(Nicks.Equals(ownNick, chan) ? null : chan, Formatting.formatPrintMode(eventData, this));
                    ChannelStatus(chan).HandleMode(eventData, m_instanceData.ModeSpecs);
                    var wi = FindWindow(chan) as IChannelWindow;
                    if (wi != null)
                        wi.HandleMode(eventData, m_instanceData.ModeSpecs);
                }
                else if (eventData.What == "INVITE")
                {
                    // Only invitations addressed to our own nick are reported, in the server
                    // window.
                    if (IRCUtils.Nicks.Equals(eventData.Data[0], ownNick))
                        printOutput_threadSafe(Nicks.Extract(eventData.Source) + " invites you to " + eventData.Data[1]);
                }
                else if (eventData.What == "KILL")
                {
                    // We got killed?
                    addReconnectRequest(ReconnectRequest.ErrorDelay);
                }
                else if (eventData.What == "PONG")
                {
                    var str = "PONG from " + eventData.Source + " :";
                    foreach (var s in eventData.Data)
                        str += " " + s;
                    PrintServerOutput(str);
                }
                else if (eventData.What == "ERROR")
                {
                    var reason = eventData.Data[0];
                    PrintServerOutput("Error: " + reason);
                }
                else if (eventData.What == "CAP")
                {
                    // With sasl acknowledged, SASL authentication runs as a script. A NAK ends
                    // capability negotiation so registration can go on without SASL.
                    if (eventData.Data.Length == 3)
                    {
                        if (eventData.Data[1] == "ACK" && eventData.Data[2] == "sasl")
                            handleSASL();
                        else if (eventData.Data[1] == "NAK")
                            addCommand(new IRCCommand("CAP", "END"));
                    }
                }
                else if (eventData.What == "AUTHENTICATE")
                {
                }
                else
                    throw new Exception("Unknown Event");
            }
            catch (Exception ex)
            {
                // Counts the failure toward the error limit, which can end the session, before
                // reporting details.
                HandleEventError();
                PrintServerOutput("Could not process \"" + eventData.What + "\" event: " + ex.Message);
                if (eventData.Bounced)
                    PrintServerOutput("Event was bounced");
                if (eventData.Raw != null)
                    PrintServerOutput("Event content: " + eventData.Raw);
            }
        }

        /// <summary>
        /// SASLSuccessful becomes true only if the SASL script completes without throwing.
        /// OnLoggedIn passes the opposite as ShouldAuthorize, so a failed or skipped SASL exchange
        /// leaves authentication to the startup script. Exceptions are swallowed.
        /// </summary>
        private async Task handleSASL()
        {
            try
            {
                InstanceData.SASLSuccessful = false;
                await IRCScripts.Auth.SASL.Run(new ScriptContextImpl(this, null),
                               serverParams.nickAccount,
                               serverParams.nickPassword.Get());
                InstanceData.SASLSuccessful = true;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Prints into the nick's query window, if open, and into every channel window whose
        /// channel lists the nick. The context may be a full source, from which only the nick is
        /// taken.
        /// </summary>
        private void printUserActivity(string context, TextLine activity)
        {
            string nick = Nicks.Extract(context);
            if (IRCWindows.ContainsKey(nick))
                printContextOutput(nick, activity);
            foreach (var name in IRCWindows.Keys)
            {
                var s = IRCWindows[name] as IChannelWindow;
                if (s != null)
                {
                    if (ChannelStatus(name).HaveNick(nick))
                        printContextOutput(name, activity);
                }
            }
        }

        /// <summary>
        /// Ordering matters here. The change is printed first, while channel lists still hold the
        /// old nick. Lists are then renamed, and a query window is rekeyed only if no window exists
        /// under the new nick; otherwise both stay and windows are told through the flag. ownNick
        /// is updated last, when the old nick was ours.
        /// </summary>
        private void onNickChange(string oldNick, string newNick)
        {
            if (ShowStatusMessages("NICK"))
                printUserActivity(oldNick, Formatting.formatNickChange(oldNick, newNick));
            foreach (var chanData in m_channelStatus.Values)
                chanData.NickChanged(oldNick, newNick);

            var targetNickWindowAlreadyExists = IRCWindows.ContainsKey(newNick);

            IMessageWindow wnd;
            if (!targetNickWindowAlreadyExists
                && IRCWindows.TryGetValue(oldNick, out wnd))
            {
                IRCWindows.Remove(oldNick);
                IRCWindows.Add(newNick, wnd);
            }
            foreach (var window in IRCWindows.Values)
                window.HandleNickChange(oldNick, newNick, targetNickWindowAlreadyExists);

            if (IRCUtils.Nicks.Equals(oldNick, ownNick))
            {
                m_ownNick = newNick;
                PrintServerOutput("Nick changed to " + newNick);
            }
        }

        /// <summary>
        /// Removes the nick from the channel. When we left, the channel is unsubscribed and each
        /// former member with an open query window who is no longer seen anywhere gets an "is
        /// offline" line. When someone else left, only that nick is checked.
        /// </summary>
        private void UserPartedCommon(string channel, string nick)
        {
            ChannelStatus(channel).RemoveNick(nick);

            var isSelf = IRCUtils.Nicks.Equals(nick, ownNick);
            var wi = FindWindow(channel) as IChannelWindow;
            if (wi != null)
                wi.UserParted(nick, isSelf);
            if (isSelf)
            {
                var users = ChannelStatus(channel).UserNicks;
                ChannelStatus(channel).Unsubscribe();
                // Check for query windows that are now logged off
                foreach (var u in users)
                    if (IRCWindows.ContainsKey(u) && !isUserVisible(u))
                        printContextOutput(u, Formatting.formatMiscAction(u, "is offline: last seen on " + channel, null, TextStyle.UserPart));
            }
            else
            {
                if (IRCWindows.ContainsKey(nick) && !isUserVisible(nick))
                    printContextOutput(nick, Formatting.formatMiscAction(nick, "is offline: left " + channel, null, TextStyle.UserPart));
            }
        }

        /// <summary>
        /// Upper-cases the type before the lookup, so callers may pass any case.
        /// </summary>
        private bool ShowStatusMessages(string type)
        {
            return !m_hideMessages.Contains(type.ToUpper());
        }

        private void UserKicked(string channel, string source, string nick, string reason)
        {
            var style = TextStyle.UserPart;
            if (ShowStatusMessages("KICK"))
                printContextOutput(channel,
                    Formatting.formatMiscAction(nick,
                    TextLine.Simple("was kicked by ", style) + TextLine.UserNameEx(Nicks.Extract(source), style),
                    reason, TextStyle.UserPart));
            UserPartedCommon(channel, nick);
        }

        private void UserParted(string channel, string user, string reason)
        {
            var nick = Nicks.Extract(user);
            if (ShowStatusMessages("PART"))
                printContextOutput(channel, Formatting.formatMiscAction(user, "has left", reason, TextStyle.UserPart));
            UserPartedCommon(channel, nick);
        }

        /// <summary>
        /// Visibility is read before AddNick so an "is online" line appears only when the user was
        /// not seen in any channel before. Our own join opens the window if needed and requests the
        /// channel mode and a WHO list for away states. Nothing window-related happens while
        /// closing.
        /// </summary>
        private void UserJoined(string channel, string user)
        {
            var nick = Nicks.Extract(user);
            var wasVisible = isUserVisible(nick);
            ChannelStatus(channel).AddNick(nick, "");
            var isSelf = IRCUtils.Nicks.Equals(nick, ownNick);
            if (!IsClosing)
                (FindWindow(channel) as IChannelWindow ?? OpenChannel(channel)).UserJoined(user, isSelf);

            if (isSelf && !IsClosing)
            {
                // Initial channel mode
                addCommand(new IRCCommand("MODE", channel));
                // Initial nick list for away information
                addCommand(new IRCCommand("WHO", channel));
            }
            if (IRCWindows.ContainsKey(nick) && wasVisible == false)
                printContextOutput(nick, Formatting.formatMiscAction(user, "is online: joined " + channel, null, TextStyle.UserJoin));
            if (ShowStatusMessages("JOIN"))
                printContextOutput(channel, Formatting.formatMiscAction(user, "has joined", null, TextStyle.UserJoin));
        }

        /// <summary>
        /// Each entry has its status prefixes stripped before the check. The online test runs
        /// before SetNameList updates the channel, so only users not yet seen anywhere are
        /// announced.
        /// </summary>
        private void SetChannelNameList(string channel, IEnumerable<string> userSpecList)
        {
            // check for channel user windows that are now logged in
            foreach (var s in userSpecList)
            {
                var nick = Nicks.Undecorate(s, InstanceData.ModeSpecs.Prefixes.PrefixList);
                if (IRCWindows.ContainsKey(nick) && !isUserVisible(nick))
                    printContextOutput(nick, Formatting.formatMiscAction(nick, "is online: seen on " + InstanceData.NameListChannel, null, TextStyle.UserJoin));
            }

            ChannelStatus(channel).SetNameList(userSpecList);
        }

        /// <summary>
        /// Delays of five seconds or less get a short message. Longer ones show the delay and point
        /// to /reconnect.
        /// </summary>
        private static string reconnectMessage(TimeSpan delay)
        {
            if (delay <= TimeSpan.FromSeconds(5))
                return "Reconnecting ...";
            return "Reconnecting in " + delay.ToString() + "; type \"/reconnect\" to reconnect immediately.";
        }

        /// <summary>
        /// Tears down the session. Order matters: the connection token is cancelled, joined
        /// channels are saved for the startup script to rejoin, LoggedIn is read before the
        /// instance data is replaced, scripts and event streams are aborted, and the queue is
        /// emptied. The cause is reported to every window if we were logged in, otherwise only to
        /// the server window.
        /// </summary>
        private void onDisconnected(Exception e)
        {
            ClearConnectedState();

            foreach (var x in SubscribedChannels)
            {
                m_droppedChannels.Add(x.ChannelName);
                x.Unsubscribe();
            }

            bool wasLoggedIn = InstanceData.LoggedIn;
            // The nick is reset to the first configured one so the next registration starts from
            // the top of the list. This runs while the old instance data still exists.
            if (!Nicks.Equals(ownNick, serverParams.nickList[0]))
                onNickChange(ownNick, serverParams.nickList[0]);

            // A fresh instance invalidates the old session's flood timer and login timer, which
            // compare their captured instance against this field.
            m_instanceData = new ServerConnectionInstanceData();

            foreach (var si in scriptsRunning)
                si.OnAborted();
            scriptsRunning.Clear();

            foreach (var es in eventStreams)
                es.Cancel();
            eventStreams.Clear();

            commandQueue.Clear();
            // The semaphore is replaced rather than drained, so its count again matches the
            // emptied queue.
            commandQueueReady = new SemaphoreSlim(0);
            e = walkNetException(e);
            var inner = e as SocketException;
            if (inner != null)
            {
                var info = "Disconnected: " + e.Message;
                if (wasLoggedIn)
                    PrintOutput_Dispatch(info);
                else
                    PrintServerOutput(info);
            }
            else
            {
                string info;
                var needReconnect = e as ReconnectException;
                if (needReconnect != null)
                    info = reconnectMessage(needReconnect.RequestedDelay);
                else
                    info = "Unexpected Protocol Error: " + e.Message;
                if (wasLoggedIn)
                    PrintOutput_Dispatch(info);
                else
                    PrintServerOutput(info);
            }
            m_serverWindow.HandleDisconnection();
            foreach (var wnd in IRCWindows.Values)
                wnd.HandleDisconnection();
        }

        /// <summary>
        /// Prints to the server window and to every open channel and query window.
        /// </summary>
        private void PrintOutput_Dispatch(string msg)
        {
            PrintServerOutput(msg);
            foreach (var i in IRCWindows.Keys)
                printContextOutput(i, msg);
        }

        #endregion

        // Worker

        private string _TryNextNick()
        {
            // Hands out configured nicks in order, then variations of the first one, or a fully
            // random nick when the list is empty. Example: ["a", "b"] gives "a", "b", then
            // derivations of "a". The constructor already used "a", so the first call repeats it,
            // which the do-while loops in the 433/437 handlers skip.
            var list = serverParams.nickList;
            int progress = InstanceData.Connect_OwnNickProgress;
            if (progress < list.Length)
            {
                InstanceData.Connect_OwnNickProgress++;
                return list[progress];
            }
            if (list.Length == 0)
            {
                return Nicks.RandomEx();
            }
            return Nicks.RandomDerive(list[0], ref InstanceData.Connect_RandomNickProgress);
        }

        /// <summary>
        /// Candidates are truncated to the server's nick length before use.
        /// </summary>
        private string TryNextNick()
        {
            return PreprocessNick(_TryNextNick());
        }

        /// <summary>
        /// Parses one raw line from the reader. PING is answered with PONG here and does not go
        /// through the normal dispatch. A parse failure counts toward the error limit and prints
        /// the message and the raw line.
        /// </summary>
        private void processReceivedEvent_inThread(string eventString)
        {
            try
            {
                var eventData = IRCEvent.FromInput(eventString);
                if (eventData.What == "PING")
                {
                    addCommand(new IRCCommand("PONG", eventData.Data[0]));
                }
                else
                    processReceivedEvent(eventData);
            }
            catch (Exception ex)
            {
                try
                {
                    HandleEventError();
                    printOutput_threadSafe("Low-level event processing failure: " + ex.Message);
                    printOutput_threadSafe(eventString);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// The error counter is read and updated under a lock on the helper. Once it reports
        /// ShouldAbort, a reconnect with the one-hour ErrorDelay is queued.
        /// </summary>
        private void HandleEventError()
        {
            var abort = false;
            lock (InstanceData.ServerErrorHelper)
            {
                InstanceData.ServerErrorHelper.OnError();
                abort = InstanceData.ServerErrorHelper.ShouldAbort;
            }
            if (abort)
            {
                printOutput_threadSafe("Too many errors - disconnecting from server");
                addReconnectRequest(ReconnectRequest.ErrorDelay);
            }
        }

        /// <summary>
        /// Queue item asking the worker to end the session and wait for Delay before reconnecting.
        /// The default delay is 5 seconds, and ErrorDelay is one hour.
        /// </summary>
        private class ReconnectRequest
        {
            private TimeSpan m_delay;

            public ReconnectRequest(TimeSpan delay) { m_delay = delay; }
            public ReconnectRequest() : this(TimeSpan.FromSeconds(5)) { }

            public TimeSpan Delay { get { return m_delay; } }
            public static TimeSpan ErrorDelay { get { return TimeSpan.FromHours(1); } }
        }

        /// <summary>
        /// Thrown inside the worker when a ReconnectRequest is dequeued. The catch in WorkerProc
        /// reads RequestedDelay as the wait before the next attempt.
        /// </summary>
        private class ReconnectException : Exception
        {
            private TimeSpan m_requestedDelay;

            public ReconnectException(TimeSpan requestedDelay) : base("Reconnect Request") { m_requestedDelay = requestedDelay; }

            public TimeSpan RequestedDelay { get { return m_requestedDelay; } }
        }

        /// <summary>
        /// Returns the first SocketException in the inner exception chain, or the original
        /// exception if there is none. Example: an IOException wrapping a SocketException yields
        /// the SocketException.
        /// </summary>
        private static Exception walkNetException(Exception e)
        {
            var x = e;
            while (true)
            {
                if (x is SocketException)
                    return x;
                if (x.InnerException == null)
                    return e;
                x = x.InnerException;
            }
        }

        private void OnConnecting()
        {
            // Starts the login timeout for the session that is about to open.
            logInTimerProc(); // fire and forget
        }

        /// <summary>
        /// Three minutes after connecting, if the same session is still not logged in, a reconnect
        /// in two minutes is requested. The instance check keeps a timer from an earlier session
        /// from acting on a newer one.
        /// </summary>
        private async Task logInTimerProc()
        {
            var instance = m_instanceData;
            await Task.Delay(180000); // 3 minutes
            if (IsClosing || instance != m_instanceData)
                return;
            if (!instance.LoggedIn)
            {
                PrintOutput("Log in failure: timeout");
                this.addCommand(new ReconnectRequest(TimeSpan.FromMinutes(2)));
            }
        }

        #region Debug Task Stuff
        /// <summary>
        /// Ten random nicks joined by spaces, used as filler lines by the debug tasks.
        /// </summary>
        private static string debugRandomStr()
        {
            return Nicks.RandomEx() + " " + Nicks.RandomEx() + " " + Nicks.RandomEx() + " " + Nicks.RandomEx() + " " + Nicks.RandomEx()
                + " " + Nicks.RandomEx() + " " + Nicks.RandomEx() + " " + Nicks.RandomEx() + " " + Nicks.RandomEx() + " " + Nicks.RandomEx();
        }

        private string DebugUserString { get { return ownNick + "!bugger@debug"; } }

        /// <summary>
        /// In debug mode this loop takes the worker's place in consuming the command queue. It
        /// answers JOIN with a join and a NAMES list, a one-argument MODE with a channel mode, and
        /// "+b"-style list queries with ten fake entries and an end marker, all as synthetic
        /// events.
        /// </summary>
        private async void DebugInputParser()
        {
            try
            {
                while (!IsClosing)
                {
                    var command = await pollCommand(TimeSpan.FromSeconds(10)) as IRCCommand;
                    if (command != null)
                    {
                        if (command.command == "JOIN" && command.parameters?.Length == 1)
                        {
                            var chan = command.parameters[0];
                            // set convincing privmsg source
                            this.processReceivedEvent(new IRCEvent(DebugUserString, "JOIN", new[] { chan }));

                            // write own name
                            this.processReceivedEvent(new IRCEvent(serverParams.hostName, "353", new[] { ownNick, "=", chan, ownNick }));
                            // Adds 100 random names to the NAMES accumulation before 366 commits
                            // it.
                            for (int i = 0; i < 100; ++i)
                                this.processReceivedEvent(new IRCEvent(serverParams.hostName, "353", new[] { ownNick, "=", chan, Nicks.Random() }));
                            this.processReceivedEvent(new IRCEvent(serverParams.hostName, "366", new[] { ownNick, chan, "End of /NAMES list" }));
                        }
                        else if (command.command == "WHO")
                        {
                        }
                        else if (command.command == "MODE" && command.parameters?.Length == 1)
                        {
                            var chan = command.parameters[0];
                            this.processReceivedEvent(new IRCEvent(serverParams.hostName, "324", new string[] { ownNick, chan, "+" }));
                        }
                        else if (command.command == "MODE" && command.parameters?.Length == 2)
                        {
                            var chan = command.parameters[0];
                            var mode = command.parameters[1];
                            if (mode.Length == 2 && mode[0] == '+')
                            {
                                // Reverse lookup in listCodes from mode letter to entry and end
                                // numerics. A letter without an entry leaves code at 0 and sends
                                // nothing.
                                int code = 0, endCode = 0;
                                foreach (var s in listCodes)
                                {
                                    if (s.mode == mode[1])
                                    {
                                        code = s.code;
                                        endCode = s.endCode;
                                        break;
                                    }
                                }
                                if (code != 0)
                                {
                                    for (int i = 0; i < 10; ++i)
                                    {
                                        var banEvent = new IRCEvent(serverParams.hostName, code.ToString(), new string[] { ownNick,
                                            chan, Nicks.Random(), Nicks.Random(), Convert.ToString(IRCUtils.Time.UTCtoIRC(DateTime.UtcNow)) });
                                        this.processReceivedEvent(banEvent);
                                    }
                                    this.processReceivedEvent(new IRCEvent(serverParams.hostName, endCode.ToString(), new string[] { ownNick, chan }));
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Simulated session: marks the startup script finished so guarded commands are accepted,
        /// starts the input parser, and joins the auto-join channels. It then runs the output test
        /// picked by the exact host name. Waits use AbortToken, so closing cancels the endless
        /// loops, and the exception is swallowed.
        /// </summary>
        private async void DebugProc(string task)
        {
            // Don't even try this at home!
            m_instanceData.StartupScriptFinished = true;
            DebugInputParser();

            try
            {
                // join autoJoinChannels
                foreach (var pair in serverParams.autoJoinChannelsList)
                    addCommand(new IRCCommand("JOIN", pair.Name));
                if (task == "wallops-test.debug")
                {
                    var str = ":admin!admin@network/staff/admin WALLOPS :[Network Notice] Haxorz on teh yuor megahurtz";
                    var evt = IRCEvent.FromInput(str);
                    while (true)
                    {
                        await Task.Delay(1000, AbortToken);
                        this.processReceivedEvent(evt);
                    }
                }
                else if (task == "rapid-text.debug")
                {
                    while (true)
                    {
                        await Task.Delay(5, AbortToken);
                        foreach (var wnd in this.IRCWindows.Values)
                            this.printOutputHere(wnd, debugRandomStr());
                    }
                }
                else if (task == "infinite-text.debug")
                {
                    while (true)
                    {
                        await Task.Delay(500, AbortToken);
                        foreach (var wnd in this.IRCWindows.Values)
                            this.printOutputHere(wnd, debugRandomStr());
                    }
                }
                else if (task == "100-lines.debug")
                {
                    await Task.Delay(500, AbortToken);
                    foreach (var wnd in this.IRCWindows.Values)
                        for (int i = 0; i < 100; ++i)
                            this.printOutputHere(wnd, "Line " + (i + 1).ToString());
                }
                else if (task == "1000-lines.debug")
                {
                    await Task.Delay(500, AbortToken);
                    foreach (var wnd in this.IRCWindows.Values)
                        for (int i = 0; i < 1000; ++i)
                            this.printOutputHere(wnd, "Line " + (i + 1).ToString());
                }
                else if (task == "10000-lines.debug")
                {
                    await Task.Delay(500, AbortToken);
                    foreach (var wnd in this.IRCWindows.Values)
                        for (int i = 0; i < 10000; ++i)
                            this.printOutputHere(wnd, "Line " + (i + 1).ToString());
                }
            }
            catch
            {
            }
        }
        #endregion

        /// <summary>
        /// Throws OperationCanceledException when the handler has been disposed, so callers that
        /// already catch cancellation also cover a disposed connection.
        /// </summary>
        private CancellationToken AbortToken
        {
            get
            {
                var token = m_abortHandler?.Token;
                if (token == null)
                    throw new OperationCanceledException();
                return token.Value;
            }
        }

        /// <summary>
        /// Reconnect loop. Each pass opens the stream, registers (CAP, PASS, USER, NICK) and
        /// pumps queued commands. A command expecting a reply that gets no input for three minutes
        /// ends the session with a timeout.
        /// </summary>
        private async Task WorkerProc()
        {
            // Connection Parameters
            var useSASL = this.serverParams.useSASL
                && this.serverParams.nickPassword.Valid
                && this.serverParams.nickAccount.Length > 0;

            // One pass per session. Each pass ends by exception (network error, reconnect request,
            // timeout) or by return when closing.
            while (!IsClosing)
            {
                try
                {
                    // Worker
                    printOutput_threadSafe("Connecting...");
                    // Starts this session's login timeout before the connection is opened.
                    InMainThread(() => OnConnecting());

                    // The ident name of the current instance data, if any, is passed to
                    // IdentManager.Bump before connecting.
                    var identName = InstanceData.IdentName;
                    if (identName != null)
                        IdentManager.Bump(identName);

                    ClearConnectedState();
                    using (var stream = new NetStreamText(serverParams.textEncoding))
                    using (var readLinesCancel = new CancellationTokenSource())
                    {
                        // Reply timeout: the timer is armed when a command expecting a server
                        // reply is sent while it is unarmed. Every incoming line disarms it.
                        // Example: WHO sent at 10:00 with no line received by 10:03 ends the loop
                        // and raises TimeoutException.
                        DateTime timeOutBase = DateTime.UtcNow;
                        bool timeOutValid = false;

                        await stream.Open(new NetStreamArg
                        {
                            remoteHost = serverParams.hostName.Trim(),
                            remotePort = serverParams.hostPort,
                            useSSL = serverParams.useSSL,
                            verifySSL = serverParams.verifySSL,
                        }, AbortToken);

                        // The reader runs alongside this loop. Each line disarms the reply timeout
                        // and is parsed and dispatched right away.
                        var readLinesTask = stream.ReadLinesLoop(line =>
                        {
                            timeOutValid = false;
                            this.processReceivedEvent_inThread(line);
                        }, readLinesCancel.Token);

                        // The capability request goes first so the server holds registration until
                        // negotiation ends, either through the SASL script or the CAP END sent on
                        // NAK.
                        if (useSASL)
                        {
                            await stream.SendLine("CAP REQ :sasl");
                        }

                        if (serverParams.serverPassword.Valid)
                            await stream.SendLine("PASS " + serverParams.serverPassword.Get(), AbortToken);

                        {
                            // Ident choice: the configured server user, else the instance's ident
                            // name, else a random string, so the USER line never has an empty user
                            // field.
                            var ident = serverParams.serverUser;
                            if (ident == null)
                                ident = "";
                            if (ident == "" && identName != null)
                                ident = identName;
                            if (ident == "")
                                ident = Nicks.RandomEx();
                            await stream.SendLine("USER " + ident + " asdf asdf :" + m_fullName, AbortToken);
                        }

                        await stream.SendLine("NICK " + ownNick, AbortToken);

                        // Creates the connection token that AwayCheckLoop uses, and that
                        // ClearConnectedState cancels on disconnect.
                        Connected = true;

                        while (true)
                        {
                            // Shutting down: send QUIT with the requested message, stop the reader
                            // and wait for it, then close the stream. Every step ignores its own
                            // errors so the worker always returns.
                            if (IsClosing)
                            {
                                try
                                {
                                    await stream.SendLine(Commands.Quit(m_requestedQuitMessage).MakeString());
                                }
                                catch { }

                                readLinesCancel.Cancel();

                                try { await readLinesTask; }
                                catch { }

                                try
                                {
                                    await stream.CloseGracefully();
                                    return;
                                }
                                catch
                                {
                                    return;
                                }
                            }

                            // The reader ends when the server closes the connection.
                            if (readLinesTask.IsCompleted)
                                throw new SocketException((int)SocketError.ConnectionReset);

                            // The one-second poll makes the closing check, the reader check and
                            // the timeout check run at least once a second when the queue is idle.
                            var command = await pollCommand(TimeSpan.FromSeconds(1));
                            if (command != null)
                            {
                                try
                                {
                                    if ((command is IRCCommand) && !timeOutValid && ((IRCCommand)command).ExpectsServerReply)
                                    {
                                        timeOutBase = DateTime.UtcNow;
                                        timeOutValid = true;
                                    }

                                    if (command is string || command is IRCCommand)
                                    {
                                        // Raw strings are sent verbatim. IRCCommands are
                                        // serialized with MakeString.
                                        var commandS = (command is string) ? (string)command : ((IRCCommand)command).MakeString();

                                        await stream.SendLine(commandS, AbortToken);
                                    }
                                    else if (command is ReconnectRequest)
                                        throw new ReconnectException(((ReconnectRequest)command).Delay);
                                }
                                catch (Exception ex)
                                {
                                    // Network failures and reconnect requests end the session. Any
                                    // other failure is printed and the loop continues with the
                                    // next command.
                                    if (walkNetException(ex) is SocketException || ex is ReconnectException)
                                        throw;
                                    printOutput_threadSafe("Error while executing command: " + ex.Message);
                                }
                            }

                            if (timeOutValid)
                            {
                                if (DateTime.UtcNow > timeOutBase + TimeSpan.FromMinutes(3))
                                    break;
                            }
                        }

                        // quit
                        throw new TimeoutException();
                    }
                }
                catch (Exception ex)
                {
                    // Between sessions: leave if closing, otherwise tear the session down and
                    // wait. While waiting, a new ReconnectRequest replaces the delay and restarts
                    // the wait, so /reconnect (5 s) cuts a one-hour wait short. Any other queued
                    // item is dequeued and dropped.
                    try
                    {
                        if (IsClosing)
                            break;

                        onDisconnected(ex);

                        TimeSpan delay;
                        if (ex is ReconnectException)
                            delay = ((ReconnectException)ex).RequestedDelay;
                        else
                            delay = TimeSpan.FromSeconds(5);

                        for (var waitStart = DateTime.UtcNow; DateTime.UtcNow - waitStart < delay; )
                        {
                            if (IsClosing)
                                return;

                            var request = await pollCommand(TimeSpan.FromSeconds(1)) as ReconnectRequest;
                            if (request != null)
                            {
                                delay = request.Delay;
                                waitStart = DateTime.UtcNow;
                                printOutput_threadSafe(reconnectMessage(delay));
                            }
                        }
                    }
                    catch
                    {
                        // A failure during cleanup or waiting ends the worker without
                        // reconnecting.
                        break;
                    }
                }
            }
        }

        // Connection state
        bool Connected
        {
            // Connected means a connection token source exists. Setting true creates one if
            // missing, and setting false cancels and disposes it.
            get { return m_connectionAbortHandler != null; }
            set
            {
                if (!value)
                    ClearConnectedState();
                else
                    SetConnectedState();
            }
        }

        /// <summary>
        /// Refuses the command with a notice until the startup script has finished for this
        /// session.
        /// </summary>
        private bool TestStartupInterrupt(IMessageWindow context)
        {
            if (!InstanceData.StartupScriptFinished)
            {
                printOutputHere(context, "Command ignored - Startup Script still active, please wait.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Only available while connected. Otherwise it throws InvalidOperationException.
        /// </summary>
        private CancellationToken ConnectionAbortToken
        {
            get
            {
                if (Connected)
                {
                    var token = m_connectionAbortHandler?.Token;
                    if (token != null)
                        return token.Value;
                }
                throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// Idempotent: an existing token source is kept, so a second call does not replace a token
        /// already in use.
        /// </summary>
        private void SetConnectedState()
        {
            if (m_connectionAbortHandler != null)
                return;

            m_connectionAbortHandler = new CancellationTokenSource();
        }

        /// <summary>
        /// Cancelling before disposing lets tasks waiting on the token, such as AwayCheckLoop, end
        /// before the source goes away.
        /// </summary>
        private void ClearConnectedState()
        {
            if (m_connectionAbortHandler != null)
            {
                m_connectionAbortHandler.Cancel();
                m_connectionAbortHandler.Dispose();
                m_connectionAbortHandler = null;
            }
        }

        // Shared state
        private LinkedList<ChannelStatus> SubscribedChannels
        {
            // Channels whose member list includes the own nick, that is, channels we are actually
            // on. A new list is built on each access.
            get
            {
                var result = new LinkedList<ChannelStatus>();
                foreach (var x in m_channelStatus.Values)
                {
                    if (x.HaveNick(ownNick))
                        result.AddLast(x);
                }
                return result;
            }
        }

        /// <summary>
        /// Runs only once, because cancelling m_abortHandler makes IsClosing true for later calls,
        /// including those from windows closing below. The quit message is stored for the worker,
        /// which sends QUIT when it sees IsClosing. Window closes run on a copy because closing a
        /// window can lead to WindowClosed removing its entry.
        /// </summary>
        public void RequestClose(string quitMessage)
        {
            if (IsClosing)
                return;
            // An empty message falls back to the preference, which may itself be null or empty.
            // The notice below handles that case.
            if (quitMessage == null || quitMessage == "")
                quitMessage = Prefs.defaultQuitMessage();
            m_requestedQuitMessage = quitMessage;
            m_abortHandler?.Cancel();
            var notice = (quitMessage != null && quitMessage != "")
                ? "Shutting down: " + quitMessage
                : "Shutting down.";
            foreach (var ch in SubscribedChannels)
                printContextOutput(ch.ChannelName, notice);
            printContextOutput(null, notice);
            try
            {
                m_serverWindow.Close();
            }
            catch (Exception)
            {
            }
            foreach (var wnd in new List<IMessageWindow>(IRCWindows.Values))
            {
                try
                {
                    wnd.Close();
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Closing the server window closes the whole connection with the default quit message.
        /// </summary>
        public void WindowClosed()
        {
            RequestClose(null);
        }

        public bool IsClosing
        {
            // True before construction sets the handler, after Dispose clears it, and once
            // RequestClose has cancelled it.
            get { return m_abortHandler == null || m_abortHandler.IsCancellationRequested; }
        }

        private IMessageWindow FindWindow(string name)
        {
            return Getters.Get(IRCWindows, name);
        }

        /// <summary>
        /// Runs OnLoggedIn at most once per session. Several triggers (end of 005 block, MOTD
        /// numerics) may call this.
        /// </summary>
        private void OnLoggedInCheck()
        {
            if (!InstanceData.LoggedIn)
            {
                m_instanceData.LoggedIn = true;
                OnLoggedIn();
            }
        }

        /// <summary>
        /// Reports whether the startup script has finished, which comes later than the server-side
        /// login recorded in LoggedIn.
        /// </summary>
        public bool IsLoggedIn { get { return InstanceData.StartupScriptFinished; } }

        /// <summary>
        /// After login: apply the away state, build the startup script parameters (copied nick list
        /// truncated to NICKLEN, channels, credentials, invite handlers, extra commands), and run
        /// the startup script with the channels dropped on the last disconnect. Then start the away
        /// polling loop.
        /// </summary>
        private void OnLoggedIn()
        {
            applyAwayEx(true);
            var startupParam = new ServerStartupScript.Param
            {
                NickList = (string[])serverParams.nickList.Clone(),
                ChanList = ArrayHelper.Arrayify(serverParams.autoJoinChannelsList),
                NickPassword = serverParams.nickPassword.Get(),
                NickAccount = serverParams.nickAccount,
                UserModes = serverParams.userModes,
                AllowRandomNick = serverParams.allowRandomNick,
                InviteHandlers = serverParams.GetInviteHandlers(),
                ExtraStartupCommands = serverParams.GetExtraStartupCommands(),
                ShouldAuthorize = !InstanceData.SASLSuccessful,
            };
            // The nick list is cloned above, so truncating entries here leaves
            // serverParams.nickList unchanged.
            for (var i = 0; i < startupParam.NickList.Length; ++i)
                startupParam.NickList[i] = PreprocessNick(startupParam.NickList[i]);
            new ServerStartupScript(new ScriptContextImpl(this, new StartupScriptTag()), startupParam, m_droppedChannels);

            AwayCheckLoop();
        }

        /// <summary>
        /// Once a minute, sends WHO for one random joined channel to refresh away states. The wait
        /// uses the connection token, so the loop ends when the session disconnects.
        /// </summary>
        private async Task AwayCheckLoop()
        {
            var cancel = ConnectionAbortToken;
            // request the user list of a random channel every minute
            // to refresh away states
            var random = new Random();
            try
            {
                while (true)
                {
                    await Task.Delay(TimeSpan.FromMinutes(1), cancel);

                    var stat = SubscribedChannels;
                    if (stat.Count > 0)
                    {
                        // Picks the entry at a random index. Example: three channels and Next() =
                        // 7 give idx 1, the second channel.
                        var idx = random.Next() % stat.Count;
                        ChannelStatus entry = null;
                        foreach (var n in stat)
                        {
                            if (idx == 0)
                            {
                                entry = n;
                                break;
                            }
                            idx--;
                        }
                        if (entry != null)
                            addCommand(new IRCCommand("WHO", entry.ChannelName));
                    }
                }
            }
            catch
            {
            }
        }

        #region ScriptContext

        /// <summary>
        /// Marks the startup script. ScriptDone uses it to set StartupScriptFinished and clear the
        /// dropped channel list, and ScriptFailure uses it to request a reconnect.
        /// </summary>
        private class StartupScriptTag
        {
            public override string ToString() { return "Startup Script"; }
        }

        /// <summary>
        /// Marks a /JOIN script. When it finishes, ScriptDone switches to the joined channel's
        /// window.
        /// </summary>
        private class ManualJoinScriptTag
        {
            public required string Channel;
            public override string ToString() { return "Manual Join Script"; }
        }

        /// <summary>
        /// Registers itself in the owner's eventStreams on construction, so processThisEvent feeds
        /// it events, and unregisters on disposal. Its base is created with the owner's abort
        /// token.
        /// </summary>
        private class EventStreamImpl : EventStream
        {
            private ServerConnection m_owner;

            public EventStreamImpl(ServerConnection _owner)
                : base(_owner.AbortToken)
            {
                m_owner = _owner;
                m_owner.eventStreams.AddLast(this);
            }

            protected override void Disposing()
            {
                m_owner.eventStreams.Remove(this);
                base.Disposing();
            }
        }

        /// <summary>
        /// Script-side view of the connection. It registers itself on creation. Commands go out
        /// directly or through flood control, and output carries the tag as a prefix. Once
        /// onDisconnected calls OnAborted, commands from the old session's scripts are dropped.
        /// </summary>
        private class ScriptContextImpl : IScriptContext
        {
            private object tag;
            /// <summary>
            /// volatile so a change made by onDisconnected is seen by code reading the flag from
            /// another thread.
            /// </summary>
            private volatile bool aborting;
            private ServerConnection owner;

            public ScriptContextImpl(ServerConnection _owner, object _tag)
            {
                tag = _tag;
                owner = _owner;
                owner.ScriptNew(this);
            }

            public CancellationToken GetAborter()
            {
                return owner.AbortToken;
            }

            public void Command(IRCCommand cmd)
            {
                if (!aborting)
                    owner.addCommandImmediate(cmd);
            }

            public void CommandFloodable(IRCCommand cmd)
            {
                if (!aborting)
                    owner.addCommand(cmd);
            }

            public EventStream MakeEventStream()
            {
                return new EventStreamImpl(owner);
            }

            public void Done()
            {
                owner.ScriptDone(this, false);
            }

            public void DoneQuiet()
            {
                owner.ScriptDone(this, true);
            }

            public void Failure(Exception e)
            {
                owner.ScriptFailure(this, e);
            }

            public string GetOwnNick()
            {
                return owner.ownNick;
            }

            public void OnAborted()
            {
                aborting = true;
            }

            public object Tag { get { return tag; } }

            /// <summary>
            /// Scripts created with a null tag produce no output through this method.
            /// </summary>
            public void PrintOutput(string message)
            {
                if (tag != null)
                    owner.printOutput_threadSafe(tag.ToString() + ": " + message);
            }

            public string ServerHostName()
            {
                return owner.ServerHostName;
            }
        }

        /// <summary>
        /// Marks the session ready for guarded commands and clears the dropped channel list the
        /// startup script was given for rejoining.
        /// </summary>
        private void StartupScriptDone()
        {
            m_instanceData.StartupScriptFinished = true;
            m_droppedChannels.Clear();
        }

        private void ScriptNew(ScriptContextImpl script)
        {
            scriptsRunning.AddLast(script);
        }

        /// <summary>
        /// Unregisters the script and reports success unless quiet or untagged. The tag decides the
        /// follow-up: the startup script completes the login, and a manual join switches to its
        /// channel.
        /// </summary>
        private void ScriptDone(ScriptContextImpl script, bool quiet)
        {
            scriptsRunning.Remove(script);
            if (script.Tag != null && !quiet)
                printOutput_threadSafe(script.Tag.ToString() + " finished OK");
            if (script.Tag is StartupScriptTag)
                StartupScriptDone();
            var joinTag = script.Tag as ManualJoinScriptTag;
            if (joinTag != null)
                switchToWindow(joinTag.Channel);
        }

        private class UnknownWINCommand : InvalidIRCCommand
        {
            public UnknownWINCommand() : base("Unknown /WIN command") { }
        }

        private class DNSResolveState
        {
            public IMessageWindow Context;
            public string Host;

            public DNSResolveState(IMessageWindow context, string host)
            {
                Context = context;
                Host = host;
            }
        }

        /// <summary>
        /// Unregisters the script and reports the failure when it has a tag. A startup script
        /// failure other than an abort schedules a reconnect in five minutes.
        /// </summary>
        private void ScriptFailure(ScriptContextImpl script, Exception e)
        {
            lock (scriptsRunning)
                scriptsRunning.Remove(script);
            if (script.Tag != null)
            {
                printOutput_threadSafe(script.Tag.ToString() + " failed: " + e.Message);
                if (script.Tag is ServerConnection.StartupScriptTag
                    && !(e is ScriptAborted))
                    addReconnectRequest(TimeSpan.FromMinutes(5));
            }
        }

        /// <summary>
        /// Scripts started in the current session. onDisconnected aborts and clears them.
        /// </summary>
        LinkedList<ScriptContextImpl> scriptsRunning;

        #endregion

        // Data
        #region State Variables
        public string ownNick
        {
            get { return m_ownNick; }
        }

        private static PreferencesData Prefs
        {
            // Always the current preferences from PreferencesManager, so each read sees the latest
            // values.
            get { return PreferencesManager.Current; }
        }

        // Output
        private void PrintServerOutput(TextLine message)
        {
            // Null context means the server window, with full logging and filtering.
            printContextOutput(null, message);
        }

        private void PrintServerOutput(string message)
        {
            printContextOutput(null, message);
        }

        public string NetName { get { return m_netName; } }

        public ServerConnectionInstanceData InstanceData { get { return m_instanceData; } }

        public void DCCSendRemove(DCCSend send)
        {
            m_activeDCCSends.Remove(send);
        }

        public void DCCSendAdd(DCCSend send)
        {
            m_activeDCCSends.AddLast(send);
        }

        public void DCCReceiveRemove(DCCReceive recv)
        {
            m_activeDCCReceives.Remove(recv);
        }

        public void DCCReceiveAdd(DCCReceive recv)
        {
            m_activeDCCReceives.AddLast(recv);
        }

        /// <summary>
        /// A DCC description matches when the nick (IRC comparison), file name (exact) and port are
        /// all equal.
        /// </summary>
        private static bool DCCMatch(DCCDescription desc, string nick, string fileName, ushort port)
        {
            return Nicks.Equals(desc.Nick, nick)
                && desc.FileName == fileName
                && desc.Port == port;
        }

        /// <summary>
        /// The peer agreed to resume one of our receives at the given offset. The first matching
        /// receive that takes the offset wins.
        /// </summary>
        private bool DCCResumeAccepted(string nick, string fileName, ushort port, ulong resumeOffset)
        {
            foreach (var receive in m_activeDCCReceives)
            {
                if (DCCMatch(receive.Description, nick, fileName, port))
                {
                    if (receive.ResumeAccepted(resumeOffset))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// The peer asks to resume one of our sends. If a matching send accepts the offset, a DCC
        /// ACCEPT with the same name, port and offset is sent back.
        /// </summary>
        private bool DCCResumeRequested(string nick, string fileName, ushort port, ulong resumeOffset)
        {
            foreach (var send in m_activeDCCSends)
            {
                var desc = send.Description;
                if (DCCMatch(desc, nick, fileName, port))
                {
                    if (send.TryResume(resumeOffset))
                    {
                       addCommand(Commands.CTCP(nick, "DCC", "ACCEPT "
                            + Commands.EncloseFilename(fileName)
                            + " " + port.ToString() + " " + resumeOffset.ToString()));
                        return true;
                    }
                }
            }
            return false;
        }

        public string ServerHostName { get { return serverParams.hostName; } }

        public IMessageWindow ServerWindow { get { return m_serverWindow; } }

        /// <summary>
        /// False outside event processing, because CurEvent is null then.
        /// </summary>
        public bool CurEventBounced { get { return CurEvent?.Bounced ?? false; } }

        private string CurEventSource { get { return CurEvent?.Source; } }

        // Own state
        private IMessageWindow m_serverWindow;

        /// <summary>
        /// Receives window creation, DCC and preference requests from this connection.
        /// </summary>
        private IServerConnectionDelegate m_delegate;
        private LinkedList<DCCSend> m_activeDCCSends;
        private LinkedList<DCCReceive> m_activeDCCReceives;

        /// <summary>
        /// Holds raw strings, IRCCommand objects and ReconnectRequest items, in the order the
        /// worker sends or acts on them.
        /// </summary>
        private LinkedList<object> commandQueue;
        private SemaphoreSlim commandQueueReady;
        private Dictionary<string, IMessageWindow> IRCWindows;

        private LinkedList<EventStream> eventStreams;


        /// <summary>
        /// Channels that were joined when the last session dropped. The startup script gets them
        /// for rejoining, and they are cleared once it finishes.
        /// </summary>
        private IRCObjectList m_droppedChannels;

        private string m_ownNick;

        // task resource, don't use otherwise
        private string m_fullName;

        private ServerParams serverParams;
        private string m_requestedQuitMessage;

        /// <summary>
        /// NAMES (353) accumulation for InstanceData.NameListChannel, committed and reset by 366.
        /// </summary>
        private List<string> nameList;

        // Abort token
        private CancellationTokenSource m_abortHandler;

        // Connection abort token and extra infos
        private CancellationTokenSource m_connectionAbortHandler;

        // away message filter
        private AwayMessageFilter m_awayFilter;
        private string m_netName;

        /// <summary>
        /// Current session state. Replaced by onDisconnected, and compared by timers to detect a
        /// stale session.
        /// </summary>
        private ServerConnectionInstanceData m_instanceData;

        /// <summary>
        /// The event being processed, or null. Set and restored by __processReceivedEvent_synced.
        /// </summary>
        private IRCEvent CurEvent = null;

        /// <summary>
        /// Maps a list mode letter to its entry numeric. The end numeric is always the entry
        /// numeric plus one, for example 367/368 for bans.
        /// </summary>
        private struct listCode { public char mode; public int code; public int endCode { get { return code + 1; } } };
        private static readonly listCode[] listCodes = new listCode[]
        {
            // mode, code, endCode (code + 1)
            new listCode { mode = 'b', code = 367 },
            new listCode { mode = 'e', code = 348 },
            new listCode { mode = 'q', code = 728 },
            new listCode { mode = 'I', code = 346 },
        };

        // User preferences
        private IRCUtils.AliasList m_aliases = null;
        /// <summary>
        /// Refuses input to offline nicks when set (see allowInput).
        /// </summary>
        private bool m_outMsgSecurity;
        /// <summary>
        /// When set, CTCP VERSION requests get no reply.
        /// </summary>
        private bool m_hideVersion;
        /// <summary>
        /// Set for ".debug" hosts. Floodable commands then skip flood control.
        /// </summary>
        private bool m_debug = false;
        #endregion

        /// <summary>
        /// Runs only once: after the first call the connection is no longer in g_connections and
        /// later calls return early. It closes the connection, then cancels and disposes the tokens
        /// and the semaphore. Setting m_abortHandler to null keeps IsClosing true and makes
        /// AbortToken throw afterwards.
        /// </summary>
        void IDisposable.Dispose()
        {
            if (!g_connections.Remove(this))
                return;

            PreferencesManager.Notify -= OnPreferencesChanged;

            RequestClose(null);
            ClearConnectedState();

            commandQueueReady.Dispose();

            if (m_abortHandler != null)
            {
                m_abortHandler.Cancel();
                m_abortHandler.Dispose();
                m_abortHandler = null;
            }
        }
    }
}
