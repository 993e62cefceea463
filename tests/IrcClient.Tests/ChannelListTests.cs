using System;
using System.Collections.Generic;
using IRCUtils;
using monochrome;
using Xunit;

namespace IrcClient.Tests;

/// <summary>
/// The order of a channel page's user list: ChannelStatus.UserNicksSortedBy with the
/// NickSortCriteria that the column headers change, and the prefix changes that re-sort it.
/// A ".debug" host keeps the connection off the network.
/// </summary>
public class ChannelListTests
{
    static (TestClient, ChannelStatus) Channel(params string[] names)
    {
        TestPrefs.Set();
        var c = new TestClient(new ServerParams { hostName = "list.debug", nickList = ["me"] });
        var s = c.Loop.Invoke(() =>
        {
            var status = new ChannelStatus(c.Conn, "#c");
            status.SetNameList(names);
            return status;
        });
        return (c, s);
    }

    static string Order(TestClient c, ChannelStatus s, NickSortCriteria criteria, Dictionary<string, string> hosts)
        => c.Loop.Invoke(() => string.Join(" ", s.UserNicksSortedBy(criteria, hosts)));

    // Clicks on the column headers, as PageChannel passes them to NickSortCriteria.Add.
    [Theory]
    [InlineData("", "Amy zed Bob alice carol")]
    [InlineData("nick", "alice Amy Bob carol zed")]
    [InlineData("nick nick", "zed carol Bob Amy alice")]
    [InlineData("userhost", "Amy zed carol Bob alice")]
    public void HeadersSortTheUserList(string clicks, string expected)
    {
        var (c, s) = Channel("@zed", "+Bob", "alice", "@Amy", "carol");
        using var _ = c;
        var criteria = new NickSortCriteria();
        foreach (var tag in clicks.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            criteria.Add(tag);
        var hosts = new Dictionary<string, string>(Nicks.Comparer) { ["carol"] = "a@h", ["bob"] = "b@h", ["ALICE"] = "c@h" };
        Assert.Equal(expected, Order(c, s, criteria, hosts));
    }

    [Fact]
    public void ModeChangeAnnouncesThePrefixAndRanksTheNick()
    {
        var (c, s) = Channel("@zed", "alice", "bob");
        using var _ = c;
        var changes = new List<string>();
        c.Loop.Invoke(() =>
        {
            s.UserPrefixChanged += (nick, prefix) => changes.Add(nick + " " + prefix);
            s.HandleMode(new IRCEvent("zed!z@h", "MODE", ["#c", "+v", "bob"]), c.Conn.InstanceData.ModeSpecs);
        });
        Assert.Equal(["bob +"], changes);
        Assert.Equal("zed bob alice", Order(c, s, new NickSortCriteria(), new()));
    }

    // A new limit or key replaces the one that is set.
    [Fact]
    public void ModeChangeReplacesTheChannelLimit()
    {
        var (c, s) = Channel("@zed");
        using var _ = c;
        Assert.Equal("+ntl 20", c.Loop.Invoke(() =>
        {
            s.ChannelMode = "+ntl 10";
            s.HandleMode(new IRCEvent("zed!z@h", "MODE", ["#c", "+l", "20"]), c.Conn.InstanceData.ModeSpecs);
            return s.ChannelMode;
        }));
    }
}
