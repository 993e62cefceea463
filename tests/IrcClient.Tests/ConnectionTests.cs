/*
 * Tests ServerConnection end to end. A TestClient runs a connection against a local ngircd, and
 * RawClient sockets act as the other users; where ngircd lacks a feature, a bare TcpListener plays
 * the server line by line. The tests drive the client with Run or Type, then wait for the effects:
 * WaitLine on a window, Expect on a raw client, or polling with Wait.Until. These waits are needed
 * because replies arrive asynchronously. Connection and channel state is read inside
 * c.Loop.Invoke, on the client's own loop. Tests that change preferences through TestPrefs.Set
 * restore the defaults afterwards.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using IRCUtils;
using monochrome;
using Xunit;

namespace IrcClient.Tests;

/// <summary>
/// ServerConnection against ngircd, with a raw socket client as the other user.
/// </summary>
public class ConnectionTests
{
    /// <summary>
    /// The server is prepared before the client connects. Each bob.Expect waits for ngircd to echo
    /// bob's MODE, so the keys and the invite-only flag are in place by the time the client's
    /// startup script tries to join.
    /// </summary>
    [Fact]
    public void ConnectRegisterAndStartup()
    {
        // PING after 2 s of silence, dropped after 2 more without PONG.
        using var server = new Ngircd(pingTimeout: 2);
        TestPrefs.Set();
        using var bob = new RawClient(server.Port, "bob");
        // Both channels get the key "sesame". The preset below gives #keyed the right key and
        // #locked a wrong one, so one auto-join succeeds and one fails with +k.
        foreach (var keyed in new[] { "#keyed", "#locked" })
        {
            bob.Join(keyed);
            bob.Send("MODE " + keyed + " +k sesame");
            bob.Expect("MODE " + keyed + " +k");
        }
        bob.Join("#inv");
        bob.Send("MODE #inv +i");
        bob.Expect("MODE #inv +i");
        // This holder occupies "alice", so registration hits "nickname in use" and the client
        // moves on to the preset's second nick, alice2.
        using var holder = new RawClient(server.Port, "alice");

        var p = TestClient.Params(server.Port, "alice", "alice2");
        p.autoJoinChannelsList.Add(new ChannelJoinEntry { Name = "#keyed", Key = "sesame" });
        p.autoJoinChannelsList.Add(new ChannelJoinEntry { Name = "#locked", Key = "wrong" });
        p.autoJoinChannelsList.Add(new ChannelJoinEntry { Name = "#inv" });
        // The format is the channel, a space, then the handler. GetInviteHandlers splits at the
        // first space and maps "#inv" to "bob", so an invite-only refusal for #inv becomes a
        // message to bob.
        p.inviteHandlers = "#inv bob";
        p.userModes = "+i";
        p.nickPassword = new PasswordRecord("secret");
        // ngircd refuses SASL (CAP NAK): registration goes on, NickServ is asked instead.
        p.useSASL = true;
        p.nickAccount = "alice";
        p.extraStartupCommands = "/PRIVMSG bob :started up";
        using var c = new TestClient(p);
        // Held back until the startup script is done.
        c.Run("/join #early");
        c.ServerWindow.WaitLine("Command ignored - Startup Script still active");
        // #inv is invite only: its handler is asked for an invite, then the join is retried.
        bob.Expect("PRIVMSG bob :INVITE #inv");
        // Bob answers the request with a real INVITE to the fallback nick, and the client then
        // retries the join of #inv.
        bob.Send("INVITE alice2 #inv");
        c.WaitLoggedIn();

        // USER and NICK were taken, the first nick was in use, 005 was read.
        c.ServerWindow.WaitLine("Nickname already in use");
        Assert.Equal("alice2", c.Nick);
        // The expected values are ngircd's advertised settings: channel types "#&+", five modes
        // per MODE line, 30-character nicks, and prefixes ranked highest first.
        var d = c.Loop.Invoke(() => c.Conn.InstanceData);
        Assert.Equal("#&+", d.ChanTypes);
        Assert.Equal(5, d.Modes);
        Assert.Equal(30, d.NickLen);
        Assert.Equal("~&@%+", d.ModeSpecs.Prefixes.PrefixList);

        // Startup: NickServ refused by ngircd (no services), the script goes on; own host;
        // user modes; the auto-joins (a wrong key is reported); the extra command.
        c.ServerWindow.WaitLine("Startup Script: Could not identify");
        // The failed keyed join is reported as a script line but does not stop the script, which
        // still ends with "finished OK".
        c.ServerWindow.WaitLine("Startup Script: Could not join #locked: Cannot join channel (+k)");
        c.ServerWindow.WaitLine("Startup Script finished OK");
        c.ServerWindow.WaitLine("Own host: 127.0.0.1");
        c.ServerWindow.WaitLine("+i");
        var keyedWindow = c.Window("#keyed");
        var inv = c.Window("#inv");
        // Both flags are read in one Invoke, so they describe the same moment on the client loop.
        Assert.True(c.Loop.Invoke(() => keyedWindow.Status!.IsOn && inv.Status!.IsOn));
        bob.Expect("PRIVMSG bob :started up");
        // The same command that was refused while the script ran now goes through.
        c.Run("/join #early");
        c.Window("#early").WaitLine("has joined");

        // The server's PINGs are answered: still connected after twice the timeouts.
        Thread.Sleep(7000);
        // With pingTimeout 2, one ping cycle is 2 s idle plus 2 s for the PONG, so 7 s covers more
        // than one. A message arriving afterwards shows the link still works both ways.
        bob.Send("PRIVMSG alice2 :still there?");
        c.Window("bob").WaitLine("still there?");
        Assert.False(c.ServerWindow.Has("Disconnected"));

        // Bob shares #keyed and #inv with alice2, so he receives her QUIT, which carries the typed
        // reason.
        c.Run("/quit see you");
        Assert.Contains("see you", bob.Expect(" QUIT "));
    }

    // ngircd has no SASL and no NickServ: here a socket plays the server. A SASL login (903)
    // skips NickServ; a refused one (904) leaves identification to the startup script.
    [Theory]
    [InlineData("903", false)]
    [InlineData("904", true)]
    public void SaslOrNickServLogin(string saslResult, bool identifies)
    {
        // Port 0 lets the OS choose a free port, which is read back from LocalEndpoint for the
        // preset.
        TestPrefs.Set();
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var p = TestClient.Params(((IPEndPoint)listener.LocalEndpoint).Port, "sam");
        p.useSASL = true;
        p.nickAccount = "acct";
        p.nickPassword = new PasswordRecord("pw");
        using var c = new TestClient(p);
        // AcceptTcpClient blocks until the TestClient connects. Only one connection is needed, so
        // the listener is stopped.
        using var tcp = listener.AcceptTcpClient();
        listener.Stop();
        // A ReadLine that gets no line within 15 s throws instead of hanging the test.
        tcp.ReceiveTimeout = 15000;
        var reader = new StreamReader(tcp.GetStream());
        var server = new StreamWriter(tcp.GetStream()) { NewLine = "\r\n", AutoFlush = true };
        // Next reads and discards lines until one starts with any of the given prefixes. Lines the
        // test does not script, such as USER, are passed over.
        string Next(params string[] starts)
        {
            string line;
            while (!starts.Any((line = reader.ReadLine()!).StartsWith)) { }
            return line;
        }

        // The client asks for the sasl capability before registration completes. NICK is read to
        // move past the registration lines.
        Assert.Equal("CAP REQ :sasl", Next("CAP"));
        Next("NICK");
        server.WriteLine(":fake CAP * ACK :sasl");
        Assert.Equal("AUTHENTICATE PLAIN", Next("AUTHENTICATE"));
        // "AUTHENTICATE +" is the empty server challenge. The client answers with base64 of
        // account, NUL, account, NUL, password: here "acct\0acct\0pw", built from nickAccount and
        // nickPassword.
        server.WriteLine("AUTHENTICATE +");
        Assert.Equal("AUTHENTICATE " + Convert.ToBase64String(Encoding.UTF8.GetBytes("acct\0acct\0pw")), Next("AUTHENTICATE"));
        // 903 reports a successful SASL login and 904 a failed one. In both cases the client
        // closes capability negotiation with CAP END.
        server.WriteLine(":fake " + saslResult + " sam :SASL done");
        Next("CAP END");
        // 001 followed by 376, the end of the MOTD, completes registration, and the startup script
        // begins.
        server.WriteLine(":fake 001 sam :Welcome");
        server.WriteLine(":fake 376 sam :End of MOTD");

        // Next stops at whichever line comes first. After 903 the script goes straight to
        // USERHOST; after 904 it first sends NICKSERV IDENTIFY with the account and password.
        var line = Next("NICKSERV", "USERHOST");
        Assert.Equal(identifies ? "NICKSERV IDENTIFY acct pw" : "USERHOST sam", line);
        if (identifies)
        {
            // After the second notice reports acceptance, the script logs the identification and
            // continues with USERHOST.
            server.WriteLine(":NickServ!s@services NOTICE sam :This nickname is registered.");
            server.WriteLine(":NickServ!s@services NOTICE sam :Password accepted - you are now recognized.");
            c.ServerWindow.WaitLine("Startup Script: Identified with NickServ");
            Next("USERHOST");
        }
        c.WaitLoggedIn();
    }

    /// <summary>
    /// The holder keeps "carol", the only nick in the preset. With allowRandomNick off the client
    /// may not invent another nick, so startup fails and a reconnect is scheduled five minutes out.
    /// </summary>
    [Fact]
    public void StartupFailsOnRandomNickWhenNotAllowed()
    {
        using var server = new Ngircd();
        TestPrefs.Set();
        using var holder = new RawClient(server.Port, "carol");
        var p = TestClient.Params(server.Port, "carol");
        p.allowRandomNick = false;
        using var c = new TestClient(p);
        c.ServerWindow.WaitLine("Startup Script failed: None of the configured nicks");
        c.ServerWindow.WaitLine("Reconnecting in 00:05:00");
    }

    [Fact]
    public void ReconnectsAfterDropAndRejoins()
    {
        using var server = new Ngircd();
        TestPrefs.Set();
        using var c = TestClient.LoggedIn(TestClient.Params(server.Port, "dave"));
        c.Run("/join #r");
        var w = c.Window("#r");
        w.WaitLine("has joined");

        // Restarting ngircd drops the connection. The window logs the disconnect, then the
        // automatic reconnect joins #r again, so "joined dave" appears twice in its call log.
        server.Restart();
        w.WaitLine("Disconnected");
        Assert.True(w.Called("disconnected"));
        Wait.Until(() => w.Calls.Count(x => x == "joined dave") == 2, "rejoin of #r");
        c.WaitLoggedIn();
        Assert.True(c.Loop.Invoke(() => w.Status!.IsOn));
    }

    /// <summary>
    /// Bob creates #chan first, which makes him its operator, and sets a topic for the client to
    /// read on joining.
    /// </summary>
    [Fact]
    public void Channels()
    {
        using var server = new Ngircd();
        TestPrefs.Set();
        using var bob = new RawClient(server.Port, "bob");
        bob.Join("#chan");
        bob.Send("TOPIC #chan :the topic");
        bob.Expect("TOPIC #chan");
        using var c = TestClient.LoggedIn(TestClient.Params(server.Port, "alice"));

        c.Run("/join #chan");
        var w = c.Window("#chan");
        var s = w.Status!;
        // The name list and the topic arrive after the JOIN, so the test polls until bob is
        // listed.
        Wait.Until(() => c.Loop.Invoke(() => s.IsOn && s.HaveNick("bob")), "name list");
        Assert.Equal("the topic", c.Loop.Invoke(() => s.Topic));
        Assert.Equal("@", c.Loop.Invoke(() => s.PrefixOfNick("bob")));
        // A join typed by hand runs through a join script that reports on the server window, and
        // the window records a switch to it.
        c.ServerWindow.WaitLine("Manual Join Script finished OK");
        Assert.True(w.Called("switch"));

        bob.Send("PRIVMSG #chan :hello alice");
        w.WaitLine("hello alice");
        c.Type("#chan", "hello bob");
        bob.Expect("PRIVMSG #chan :hello bob");
        // The client's own message is echoed locally, with the nick in angle brackets.
        Assert.Contains(w.Lines, l => l.Contains("<alice> hello bob"));

        bob.Send("MODE #chan +o alice");
        Wait.Until(() => c.Loop.Invoke(() => s.PrefixOfNick("alice")) == "@", "+o");
        bob.Send("MODE #chan +v alice");
        // The prefix accumulates in rank order: "@" after +o, then "@+" after +v.
        Wait.Until(() => c.Loop.Invoke(() => s.PrefixOfNick("alice")) == "@+", "+v");

        // Six nicks with MODES=5: two MODE lines.
        var users = Enumerable.Range(1, 6).Select(i => new RawClient(server.Port, "u" + i)).ToArray();
        // The six extra sockets are disposed in finally, so they close even when an assertion
        // fails.
        try
        {
            foreach (var u in users)
                u.Join("#chan");
            Wait.Until(() => c.Loop.Invoke(() => s.HaveNick("u6")), "u6 in #chan");
            // With MODES=5, the six nicks are split as five plus one: "+ooooo u1 … u5", then "+o
            // u6".
            c.Run("/op #chan u1 u2 u3 u4 u5 u6", w);
            bob.Expect(" MODE #chan +ooooo ");
            Assert.EndsWith("u6", bob.Expect(" MODE #chan +o "));
            Wait.Until(() => c.Loop.Invoke(() => s.PrefixOfNick("u6")) == "@", "ops seen");

            c.Run("/topic #chan new topic", w);
            bob.Expect("TOPIC #chan :new topic");
            Wait.Until(() => c.Loop.Invoke(() => s.Topic) == "new topic", "topic change");

            // Typed in the channel window, /kick takes its channel from the window, and u1 leaves
            // the name list once the KICK arrives.
            c.Type("#chan", "/kick u1 go away");
            w.WaitLine("was kicked by");
            Assert.False(c.Loop.Invoke(() => s.HaveNick("u1")));

            // A generated "/MODE +b" keeps the channel even where '+' is a channel type (ngircd).
            c.Loop.Invoke(() => c.Conn.runChannelCommand("/kickban u2", "#chan", w));
            // /kickban u2 bans the mask u2!*@*, meaning that nick with any user and any host.
            // /unban below removes the mask as typed.
            bob.Expect(" MODE #chan +b u2!*@*");
            c.Type("#chan", "/unban u2!*@*");
            bob.Expect(" MODE #chan -b u2!*@*");
        }
        finally
        {
            foreach (var u in users)
                u.Dispose();
        }

        // When bob parts, he is dropped from the name list. The bare /part leaves the window's own
        // channel, and IsOn turns false once the server confirms.
        bob.Send("PART #chan :later");
        w.WaitLine("has left");
        Assert.False(c.Loop.Invoke(() => s.HaveNick("bob")));
        c.Type("#chan", "/part");
        Wait.Until(() => !c.Loop.Invoke(() => s.IsOn), "own part");
    }

    [Fact]
    public void QueriesAndNotices()
    {
        using var server = new Ngircd();
        TestPrefs.Set();
        using var bob = new RawClient(server.Port, "bob");
        bob.Join("#q");
        using var c = TestClient.LoggedIn(TestClient.Params(server.Port, "alice"));
        c.Run("/join #q");
        c.Window("#q").WaitLine("has joined");

        // A private message opens a query window named after the sender.
        bob.Send("PRIVMSG alice :psst");
        var q = c.Window("bob");
        q.WaitLine("psst");

        c.Type("bob", "/me waves");
        bob.Expect("PRIVMSG bob :\u0001ACTION waves\u0001");
        q.WaitLine("* alice waves");

        c.Run("/notice bob a note");
        bob.Expect("NOTICE bob :a note");
        // Notices the client sends are shown in the query as ">bob< text".
        q.WaitLine(">bob< a note");

        bob.Send("NICK robert");
        // A NICK change renames the query, so only the new nick has a context window afterwards.
        Wait.Until(() => q.Called("nick bob robert"), "nick change reaches the query");
        Assert.True(c.Loop.Invoke(() => c.Conn.contextWindowPresent("robert") && !c.Conn.contextWindowPresent("bob")));
    }

    [Fact]
    public void TypedCommands()
    {
        using var server = new Ngircd();
        TestPrefs.Set();
        using var bob = new RawClient(server.Port, "bob");
        using var c = TestClient.LoggedIn(TestClient.Params(server.Port, "alice"));
        // The second connection to the same server is used to check that /away reaches every
        // connection.
        using var c2 = TestClient.LoggedIn(TestClient.Params(server.Port, "alice_b"));
        var sw = c.ServerWindow;

        c.Run("/msg bob");
        sw.WaitLine("Usage: /MSG <nickname> <message>");
        c.Run("/frobnicate now");
        sw.WaitLine("Unknown Command: /frobnicate now");
        c.Run("/echo echoed text");
        sw.WaitLine("echoed text");
        c.Run("/clear");
        Assert.True(sw.Called("clear"));
        Assert.False(sw.Has("echoed text"));
        // /win counts from 1 while the delegate counts from 0, so window 1 is "switch 0". A number
        // with no window and a non-number each get their own message.
        c.Run("/win 1");
        Assert.Contains("switch 0", c.Delegate.Calls);
        c.Run("/win 7");
        sw.WaitLine("No such window.");
        c.Run("/win sideways");
        sw.WaitLine("Unknown /WIN command");
        c.Run("/raw PRIVMSG bob :raw line");
        bob.Expect("PRIVMSG bob :raw line");
        c.Run("/ghost bob pw");
        sw.WaitLine("Ghost Script failed");

        // Ignore drops messages from the mask (bob's join, not ignorable, shows it was read);
        // a later message after unignore gets through.
        c.Run("/join #ig");
        var ig = c.Window("#ig");
        ig.WaitLine("has joined");
        c.Run("/ignore bob!*@*");
        sw.WaitLine("bob!*@* ignored.");
        bob.Send("PRIVMSG alice :ignored words");
        // Bob's join after his ignored message shows the client had already read past that message
        // when unignore is run.
        bob.Join("#ig");
        Wait.Until(() => ig.Called("joined bob"), "bob joining #ig");
        c.Run("/unignore bob!*@*");
        sw.WaitLine("bob!*@* unignored.");
        bob.Send("PRIVMSG alice :heard words");
        c.Window("bob").WaitLine("heard words");
        Assert.False(c.Window("bob").Has("ignored words"));

        // Away goes to every connection.
        c.Run("/away gone fishing");
        // Setting away tells the delegate, and each connection gets the server's away
        // confirmation.
        Assert.Contains("away True", c.Delegate.Calls);
        sw.WaitLine("You have been marked as being away");
        c2.ServerWindow.WaitLine("You have been marked as being away");
        // A new message while away is sent again.
        c.Run("/away gone hunting");
        // The count of two shows the changed message was sent again to c2 while it was already
        // away.
        Wait.Until(() => c2.ServerWindow.Lines.Count(l => l.Contains("marked as being away")) == 2, "away again");
        bob.Send("WHOIS alice_b");
        // Bob's WHOIS returns the away reply (301), which carries the latest message.
        Assert.EndsWith(":gone hunting", bob.Expect(" 301 "));
        c.Run("/away");
        c2.ServerWindow.WaitLine("You are no longer marked as being away");

        // A burst beyond the flood budget (5 lines, then one each 2 s) waits in the queue;
        // /stop drops what waits. (The commands above may have spent the budget already.)
        for (var i = 1; i <= 10; i++)
            c.Run("/msg bob flood " + i);
        c.Run("/stop");
        sw.WaitLine("Flood control: queue purged.");
        // Waiting 2.5 s spans more than one 2 s send interval. "flood 10", last in the queue, must
        // still be missing because /stop purged it.
        Thread.Sleep(2500);
        Assert.DoesNotContain(bob.Lines, l => l.EndsWith("flood 10"));

        // Long input is split at the byte limit (splitLines, 400), at word boundaries.
        var words = string.Join(" ", Enumerable.Range(0, 150).Select(i => "word" + i));
        // The 150 words are 10 of 5 chars, 90 of 6 and 50 of 7, so 940 chars plus 149 spaces make
        // 1089. At most 400 per line this needs at least three PRIVMSGs, and the test expects
        // exactly three, the last ending with word149.
        c.Type("bob", words);
        var parts = new[] { bob.Expect("PRIVMSG bob :word0 "), bob.Expect("PRIVMSG bob :"), bob.Expect("PRIVMSG bob :") }
            .Select(l => l.Substring(l.IndexOf(" :") + 2)).ToArray();
        Assert.All(parts, t => Assert.True(t.Length <= 400));
        Assert.EndsWith("word149", parts[2]);
        // Comparing with spaces removed shows that splitting lost and duplicated no text.
        Assert.Equal(words.Replace(" ", ""), string.Concat(parts).Replace(" ", ""));
    }

    [Fact]
    public void CtcpAnsweredAndPingRoundTrip()
    {
        using var server = new Ngircd();
        TestPrefs.Set();
        using var bob = new RawClient(server.Port, "bob");
        using var c = TestClient.LoggedIn(TestClient.Params(server.Port, "alice"));

        bob.Send("PRIVMSG alice :\u0001PING 12345\u0001");
        // A CTCP PING is answered by NOTICE with the same argument. VERSION and TIME get NOTICE
        // replies too, the VERSION one naming the program.
        bob.Expect("NOTICE bob :\u0001PING 12345\u0001");
        bob.Send("PRIVMSG alice :\u0001VERSION\u0001");
        Assert.Contains("Monochrome", bob.Expect("NOTICE bob :\u0001VERSION "));
        bob.Send("PRIVMSG alice :\u0001TIME\u0001");
        bob.Expect("NOTICE bob :\u0001TIME ");

        c.Run("/ping bob");
        // /ping sends a CTCP PING whose payload starts with "O:". Bob returns that payload as a
        // NOTICE, which the client reports as a reply from bob.
        var ping = bob.Expect("PRIVMSG bob :\u0001PING O:");
        bob.Send("NOTICE alice :" + ping.Substring(ping.IndexOf(" :") + 2));
        c.ServerWindow.WaitLine("PING Reply from bob: ");
    }

    [Fact]
    public void HelloSendsImageAsNotices()
    {
        using var server = new Ngircd();
        TestPrefs.Set();
        using var bob = new RawClient(server.Port, "bob");
        using var c = TestClient.LoggedIn(TestClient.Params(server.Port, "alice"));
        c.Run("/hello");
        // Without a nick, /hello prints its usage. With one, it sends the image as at least six
        // NOTICE lines.
        c.ServerWindow.WaitLine("/hello: Sends an ascii shock image");
        c.Run("/hello bob");
        for (var i = 0; i < 6; i++)
            bob.Expect("NOTICE bob :");
        Assert.Contains("O  O", string.Concat(bob.Lines));
    }

    [Fact]
    public async Task LoggingAndBacklog()
    {
        using var server = new Ngircd();
        // The logs go to a fresh temporary folder, which finally deletes after restoring default
        // preferences.
        var logDir = Directory.CreateTempSubdirectory("irclogs-").FullName;
        try
        {
            TestPrefs.Set((ref PreferencesData p) =>
            {
                p.useLogging = true;
                p.loggingPath = logDir;
            });
            using var bob = new RawClient(server.Port, "bob");
            bob.Join("#log");
            // The name "lognet" becomes the log subfolder. Each target gets a file "<target>,
            // yyyy-MM-dd.txt", and the server window's file is named "[server]".
            using var c = TestClient.LoggedIn(TestClient.Params(server.Port, "alice"), "lognet");
            c.Run("/join #log");
            c.Window("#log").WaitLine("has joined");
            bob.Send("PRIVMSG #log :a line for the log");
            c.Window("#log").WaitLine("a line for the log");

            var file = Path.Combine(logDir, "lognet", "#log, " + DateTime.Now.ToString("yyyy-MM-dd") + ".txt");
            Wait.Until(() => File.Exists(file) && File.ReadAllText(file).Contains("bob> a line for the log"), "log file " + file);
            Assert.Contains("Client initialized.", File.ReadAllText(Path.Combine(logDir, "lognet", "[server], " + DateTime.Now.ToString("yyyy-MM-dd") + ".txt")));

            // The backlog a window shows when it opens (PageConversation.ReadBacklog): the log read
            // back and parsed, the nick of a message line its own element.
            var backlog = await Logging.ReadBacklogAsync("lognet", "#log");
            // FromLog needs the own nick, the prefix ranks and the timestamp format to parse the
            // logged line back into elements.
            var line = TextLine.FromLog(backlog.Last(l => l.Contains("a line for the log")), "alice", "~&@%+",
                PreferencesManager.Current.loggingTimestampFormat);
            Assert.Contains(line.Elements, e => e.Text == "bob");
        }
        finally
        {
            TestPrefs.Set();
            Directory.Delete(logDir, true);
        }
    }

    [Fact]
    public void IdentAnswersWithIdentName()
    {
        // With ident enabled, ngircd queries the client's ident service, which answers with
        // identName.
        using var server = new Ngircd(ident: true);
        TestPrefs.Set((ref PreferencesData p) =>
        {
            p.useIdent = true;
            p.identName = "identuser";
        });
        using var bob = new RawClient(server.Port, "bob");
        using var c = TestClient.LoggedIn(TestClient.Params(server.Port, "alice"));
        bob.Send("WHOIS alice");
        // Without an ident answer ngircd would show "~identuser".
        Assert.Contains(" 311 bob alice identuser ", bob.Expect(" 311 "));
        // Default preferences are restored so later tests start with ident off.
        TestPrefs.Set();
    }

    // Two lines in one packet: the second ReadLine takes the buffered line, with no network read.
    [Fact]
    public async Task SecondBufferedLineIsReadWithoutWaiting()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        using var text = new NetStreamText(Encoding.UTF8);
        // Open starts connecting and is awaited only after the listener has accepted.
        var open = text.Open(new NetStreamArg { remoteHost = "127.0.0.1", remotePort = ((IPEndPoint)listener.LocalEndpoint).Port }, CancellationToken.None);
        using var server = listener.AcceptTcpClient();
        listener.Stop();
        await open;
        // Both lines go out in one write, so they arrive together. The 5 s token fails the test if
        // the second ReadLine waits on the network.
        server.GetStream().Write("one\r\ntwo\r\n"u8);
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        Assert.Equal("one", await text.ReadLine(timeout.Token));
        Assert.Equal("two", await text.ReadLine(timeout.Token));
    }
}
