/*
 * Unit tests for the IRC protocol helpers. Each test feeds literal lines, commands, masks, mode
 * strings or nicks into static helpers and small stateful classes and asserts exact results. Where
 * parsing and formatting both exist they are checked round trip, so IRCEvent.FromInput and
 * IRCCommand.MakeString must stay inverse. The shared Ngircd specs drive the prefix and mode
 * tests, and the flood test depends on a real sleep.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using IRCUtils;
using Xunit;

namespace IrcClient.Tests;

public class ProtocolTests
{
    // ngircd's 005 values
    static readonly ServerModeSpecs Ngircd = new()
    {
        Prefixes = PrefixMap.TryParse("(qaohv)~&@%+")!,
        ChanModes = "beI,k,l,imnOPRstVz".Split(','),
    };

    /// <summary>
    /// Data is joined with '|'. The trailing parameter keeps its inner double space, the double
    /// space in "*  bob" adds no empty parameter, and a bare ':' at the end gives an empty last
    /// field. A line with no source gives an empty Source.
    /// </summary>
    [Theory]
    [InlineData(":nick!u@h PRIVMSG #chan :hello  world", "nick!u@h", "PRIVMSG", "#chan|hello  world")]
    [InlineData("PING :irc.test", "", "PING", "irc.test")]
    [InlineData(":irc.test 433 *  bob :", "irc.test", "433", "*|bob|")]
    public void LineParsing(string raw, string source, string what, string data)
    {
        var ev = IRCEvent.FromInput(raw);
        Assert.Equal(source, ev.Source);
        Assert.Equal(what, ev.What);
        Assert.Equal(data, string.Join("|", ev.Data));
    }

    [Fact]
    public void TagsAndNickUnavailable()
    {
        // In tag values, \s decodes to a space and \: to ';'. A tag without '=' reads as empty,
        // while an absent tag reads as null.
        var ev = IRCEvent.FromInput(@"@time=2026-12-14T08:00:00.000Z;msg=a\sb\:c;flag :srv 437 me bob :Nick is temporarily unavailable");
        Assert.Equal("2026-12-14T08:00:00.000Z", ev.Tag("time"));
        Assert.Equal("a b;c", ev.Tag("msg"));
        Assert.Equal("", ev.Tag("flag"));
        Assert.Null(ev.Tag("account"));
        Assert.True(Events.IsNickTemporarilyUnavailable(ev));
        // A 437 counts as nick-unavailable only when its second parameter is a nick, not a
        // channel.
        Assert.False(Events.IsNickTemporarilyUnavailable(IRCEvent.FromInput(":srv 437 me #chan :Channel is temporarily unavailable")));
        Assert.Throws<InvalidIRCEvent>(() => IRCEvent.FromInput(":only.a.source"));
    }

    [Theory]
    [InlineData("PRIVMSG|#c|hello world", "PRIVMSG #c :hello world")]
    [InlineData("NICK|bob", "NICK bob")]
    [InlineData("PRIVMSG|#c|:)", "PRIVMSG #c ::)")]
    [InlineData("AWAY|", "AWAY :")]
    public void MakeStringAndBack(string spec, string line)
    {
        // The first field is the command and the rest are parameters, so "AWAY|" gives one empty
        // parameter. MakeString must send that as "AWAY :" and prefix ':' to a last parameter
        // holding a space or starting with ':', or parsing it back would change Data.
        var parts = spec.Split('|');
        var cmd = new IRCCommand(parts[0], parts[1..]);
        Assert.Equal(line, cmd.MakeString());
        var back = IRCEvent.FromInput(line);
        Assert.Equal(cmd.command, back.What);
        Assert.Equal(cmd.parameters, back.Data);
    }

    [Theory]
    [InlineData("PRIVMSG", true)]
    [InlineData("JOIN", false)]
    public void OnlyMessagesBounce(string command, bool bounces)
    {
        // BounceCommand turns our own PRIVMSG into an event with source nick "me" and the same
        // parameters; for JOIN it gives null.
        var ev = IRCEvent.BounceCommand("me", new IRCCommand(command, "#c", "hi there"));
        Assert.Equal(bounces, ev != null);
        if (ev != null)
        {
            Assert.True(ev.Bounced);
            Assert.Equal("me", Nicks.Extract(ev.Source));
            Assert.Equal(new[] { "#c", "hi there" }, ev.Data);
        }
    }

    [Fact]
    public void QueueRulesOfCommands()
    {
        // PONG is not floodable while a message is. Of the two commands here, only WHO expects a
        // server reply, and a whitespace-only target is rejected.
        Assert.False(new IRCCommand("PONG", "x").Floodable);
        Assert.True(Commands.Message("#c", "x").Floodable);
        Assert.False(Commands.Message("#c", "x").ExpectsServerReply);
        Assert.True(new IRCCommand("WHO", "#c").ExpectsServerReply);
        Assert.Throws<InvalidIRCCommand>(() => Commands.ValidateTarget(" "));
    }

    [Theory]
    [InlineData(@"Nick[a]\~", "nick{A}|^", true)]
    [InlineData("nick", "nick_", false)]
    public void NickEquality(string a, string b, bool equal)
    {
        // With RFC 1459 folding, "Nick[a]\~" equals "nick{A}|^" because [ ] \ ~ fold like { } | ^.
        // Nicks.Comparer must agree with Nicks.Equals, or dictionary lookups would diverge from
        // direct comparison.
        Assert.Equal(equal, Nicks.Equals(a, b));
        var map = new Dictionary<string, int>(Nicks.Comparer) { [a] = 1 };
        Assert.Equal(equal, map.ContainsKey(b));
    }

    [Theory]
    [InlineData("*!*@Host.com", "Bob!u@host.COM", true)]
    [InlineData("bo[b]", "BO{B}!x@y", true)]
    [InlineData("u@h", "n!u@h", true)]
    public void Masks(string mask, string source, bool match)
    {
        // Hosts match regardless of case. The mask "bo[b]" matches the nick "BO{B}" under the same
        // folding, and "u@h" matches a source whatever its nick.
        Assert.Equal(match, Nicks.MaskTest(mask, source));
    }

    [Theory]
    [InlineData("*ab*ab", "xabyabzab", true)]
    [InlineData("*ab*ab", "xabyabz", false)]
    [InlineData("#chan*", "#CHANNEL", true)]
    [InlineData("a?c", "ac", false)]
    public void WildCards(string mask, string s, bool match)
    {
        // "*ab*ab" must match "xabyabzab" even though the first '*' could stop after the first
        // "ab", and the mask must reach the end, so "xabyabz" fails. '?' needs exactly one
        // character, so "a?c" rejects "ac".
        Assert.Equal(match, Misc.WildCardTest(mask, s));
    }

    [Theory]
    [InlineData("bob", "hi bob!", false, true)]
    [InlineData("bob", "bobby: hi bob_", false, false)]
    [InlineData("Bob", "hey BOB", true, false)]
    [InlineData("Bob", "bobby and BOB", false, true)]
    public void Triggers(string word, string text, bool caseSensitive, bool trigger)
    {
        // The word must stand alone: "bob!" triggers, but "bobby" and "bob_" do not.
        // Case-sensitive "Bob" misses "BOB", while case-insensitive "Bob" skips "bobby" and still
        // finds "BOB".
        Assert.Equal(trigger, Nicks.IsTrigger(word, text, caseSensitive));
    }

    [Theory]
    [InlineData("[x]-1", true)]
    [InlineData("1bob", false)]
    [InlineData("b*b", false)]
    public void ValidNicks(string nick, bool valid)
    {
        // A nick may start with '[' and contain '-', but may not start with a digit or contain
        // '*'.
        Assert.Equal(valid, Nicks.IsValid(nick));
    }

    [Fact]
    public void RandomDeriveChangesWithinShortLimit()
    {
        // The caller retries until the nick differs after cutting to NICKLEN (10 before 005).
        int progress = 0;
        var baseNick = "abcdefghij";
        var seen = Enumerable.Range(0, 3).Select(_ => Nicks.RandomDerive(baseNick, ref progress)).ToArray();
        // The base already fills all ten characters, so a suffix alone would be cut off. At least
        // one of the three tries must change the first ten characters.
        Assert.Contains(seen, n => n[..Math.Min(n.Length, 10)] != baseNick);
    }

    [Fact]
    public void PrefixMapFromIsupport()
    {
        // "(qaohv)~&@%+" pairs modes with symbols by position, in rank order: h maps to '%', and b
        // is no prefix mode.
        var p = Ngircd.Prefixes;
        Assert.Equal("~&@%+", p.PrefixList);
        Assert.True(p.ModeToPrefix('h', out char c));
        Assert.Equal('%', c);
        Assert.False(p.ModeToPrefix('b', out _));
        // Resorting puts symbols in rank order ("+@~" becomes "~@+"), simplifying keeps only the
        // highest ("+%" becomes "%"), and Undecorate strips every leading symbol. A mode list and
        // symbol list of different lengths fail to parse.
        Assert.Equal("~@+", p.ResortPrefixes("+@~"));
        Assert.Equal("%", p.SimplifyPrefix("+%"));
        Assert.Equal("", p.SimplifyPrefix(""));
        Assert.Equal("nick", Nicks.Undecorate("~@nick", p.PrefixList));
        Assert.Null(PrefixMap.TryParse("(ov)@"));
    }

    [Theory]
    [InlineData("+ov-b+l alice bob *!*@x 10", "+o alice*|+v bob*|-b *!*@x|+l 10", "+ov-b+l alice bob *!*@x 10")]
    [InlineData("-lk+I key", "-l|-k key|+I", "-lk+I key")]
    [InlineData("nt", "+n|+t", "+nt")]
    [InlineData("", "", "")]
    public void ModeParsing(string modes, string parsed, string made)
    {
        var list = Modes.Parse(modes, Ngircd);
        Assert.Equal(parsed, string.Join("|", list.Select(m =>
            (m.sign ? "+" : "-") + m.action + (m.param != null ? " " + m.param : "") + (m.paramIsNick ? "*" : ""))));
        Assert.Equal(made, Modes.MakeString(list, Ngircd, true));
    }

    [Fact]
    public void ModeEventSkipsTarget()
    {
        var ev = IRCEvent.FromInput(":op!u@h MODE #c +o-v bob ann");
        // The first parameter, "#c", is the target and is skipped; o and v then consume "bob" and
        // "ann" in order.
        Assert.Equal("+o bob|-v ann", string.Join("|", Modes.Parse(ev, ServerModeSpecs.Defaults).Select(m => (m.sign ? "+" : "-") + m.action + " " + m.param)));
    }

    [Theory]
    [InlineData("#a,#b k1", "#a=k1|#b=")]
    [InlineData("#a", "#a=")]
    [InlineData("", "")]
    public void JoinLists(string param, string entries)
    {
        // Names and keys pair by position across the two comma lists. "#b" has no key and prints
        // as "#b=", and an empty parameter gives no entries.
        Assert.Equal(entries, string.Join("|", Commands.SplitChannelJoinList(param).Select(e => e.Name + "=" + e.Key)));
    }

    [Fact]
    public void DccHostForms()
    {
        // The address becomes one decimal 32-bit number: 192·2^24 + 168·2^16 + 1·256 + 20 =
        // 3232235796. Parsing reverses this, and an IPv6 text passes through unchanged.
        Assert.Equal("3232235796", Formatting.formatDCCIP("192.168.1.20"));
        Assert.Equal("192.168.1.20", CTCP.ParseDCCHost("3232235796"));
        Assert.Equal("::1", CTCP.ParseDCCHost("::1"));
    }

    [Fact]
    public void FloodBudgetRefills()
    {
        var flood = new FloodControl();
        // Exactly Burst sends succeed at once, then the next is refused.
        for (int i = 0; i < FloodControl.Burst; i++)
            Assert.True(flood.RequestSend());
        Assert.False(flood.RequestSend());
        // The clock starts only after the budget is spent, so the upper bound rests on measured
        // time rather than on the requested sleep.
        var clock = Stopwatch.StartNew();
        Thread.Sleep(FloodControl.Interval + TimeSpan.FromMilliseconds(100));
        int sent = 0;
        while (flood.RequestSend())
            sent++;
        // One line an Interval, however long the sleep really took.
        Assert.InRange(sent, 1, (int)(clock.Elapsed / FloodControl.Interval));
    }

    [Fact]
    public void ErrorsAbortAfterTen()
    {
        var errors = new ServerErrorHelper();
        for (int i = 0; i < 9; i++)
            errors.OnError();
        // Nine errors are tolerated; the tenth sets ShouldAbort.
        Assert.False(errors.ShouldAbort);
        errors.OnError();
        Assert.True(errors.ShouldAbort);
    }

    [Fact]
    public void AwayReasonShownOncePerNick()
    {
        var filter = new AwayMessageFilter();
        // Filter is true when the reason should be shown. A repeat of the same reason for the same
        // nick is suppressed regardless of nick case, and a new reason shows again.
        Assert.True(filter.Filter("bob", "lunch"));
        Assert.False(filter.Filter("BOB", "lunch"));
        Assert.True(filter.Filter("bob", "gone"));
    }

    [Fact]
    public void InputHistory()
    {
        var h = new LineHistory();
        Assert.Null(h.Previous());
        h.Add("a");
        h.Add("b");
        Assert.Equal("b", h.Previous());
        Assert.Equal("a", h.Previous());
        // Running past the oldest line returns null but leaves the position on "a", so Next gives
        // "b". A further Next past the newest gives null, and Add makes the new line the next
        // Previous.
        Assert.Null(h.Previous());
        Assert.Equal("b", h.Next());
        Assert.Null(h.Next());
        h.Add("c");
        Assert.Equal("c", h.Previous());
    }

    [Theory]
    [InlineData("/ws Bob", "#c", "/whois Bob Bob")]
    [InlineData("/WS", null, "/whois  ")]
    [InlineData("/hi all of you", "#c", "PRIVMSG #c :hello all of you")]
    [InlineData("/other x", "#c", null)]
    [InlineData("ws plain text", "#c", null)]
    public void Aliases(string command, string? context, string? result)
    {
        // Definitions are split by CRLF into name=expansion; spaces around '=' are trimmed, and a
        // line without '=' defines nothing. $1 is the first argument, $chan the context and $* all
        // arguments. A missing $1 leaves an empty gap ("/WS" gives "/whois  "), and alias names
        // match regardless of case.
        var aliases = new AliasList("ws=/whois $1 $1\r\nhi = PRIVMSG $chan :hello $*\r\nno equals sign");
        var res = aliases.EvalAlias(command, context);
        // A result may be a command or a string, so both are compared as the text that would be
        // sent. An unknown alias, or text without '/', gives null.
        Assert.Equal(result, res is IRCCommand c ? c.MakeString() : (string?)res);
    }

    [Theory]
    [InlineData("/msg bob hi\r\nthere", "/msg bob hi there")]
    [InlineData("line one\r\nline two", "line one\r\nline two")]
    public void OutgoingCommandIsOneLine(string typed, string sent)
    {
        // In a slash command, line breaks become a single space; plain text keeps its line breaks.
        Assert.Equal(sent, Misc.ProcessOutgoing(typed));
    }
}
