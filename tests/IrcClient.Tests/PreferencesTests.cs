using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using IRCUtils;
using monochrome;
using Xunit;

namespace IrcClient.Tests;

public class PreferencesTests
{
    // A fresh start: no file, no master password. Deletes only inside the test's temp folder.
    static void Fresh()
    {
        // The check runs before any delete, so a config path outside the test folder fails the
        // test with nothing removed.
        Assert.StartsWith(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME")!, PreferencesManager.AppPath);
        foreach (string f in Directory.GetFiles(PreferencesManager.AppPath))
            File.Delete(f);
        // An empty master password reloads from the emptied folder, which is why Current then
        // equals Defaults.
        Assert.True(PreferencesManager.SupplyMasterPassword(""));
    }

    /// <summary>
    /// Single() throws unless the folder holds exactly one file, so these tests assume all
    /// preferences share one file.
    /// </summary>
    static string PrefsFile => Directory.GetFiles(PreferencesManager.AppPath).Single();

    [Fact]
    public void PreferencesAreWrittenAndReadBackThroughTheStore()
    {
        Fresh();
        Assert.True(PreferencesManager.Current == PreferencesData.Defaults);

        PreferencesData p = PreferencesData.Defaults;
        p.defaultQuitMessages = "bye\nsee you";
        p.useLogging = true;
        p.lineCountLimit = 42;
        p.hideVersion = true;
        // 0xFF123456 is 4279383126, above int.MaxValue, so unchecked wraps it to -15584170 with
        // the same bits.
        p.colorText = ColorDesc.FromInt(unchecked((int)0xFF123456));
        PreferencesData? notified = null;
        Action<PreferencesData> onNotify = n => notified = n;
        PreferencesManager.Notify += onNotify;
        PreferencesManager.Set(p);
        // Unsubscribe at once: Notify is static, so a handler left attached would fire in later
        // tests.
        PreferencesManager.Notify -= onNotify;

        Assert.True(notified == p);
        Assert.True(PreferencesManager.SupplyMasterPassword(""));  // drops what was read before
        // Current now comes back from the store, not from the object passed to Set.
        Assert.True(PreferencesManager.Current == p);
        Assert.True(PreferencesManager.Current.hideVersion);
    }

    /// <summary>
    /// On .NET Core, windows-1251 is found only after a code-pages encoding provider is registered.
    /// </summary>
    static ServerParams Preset(bool autoConnect, params string[] nicks) => new()
    {
        autoConnect = autoConnect,
        hostName = "irc.example.org",
        hostPort = 6697,
        useSSL = true,
        nickList = nicks,
        serverPassword = new PasswordRecord("pass word"),
        textEncoding = Encoding.GetEncoding("windows-1251"),
        autoJoinChannelsList = [new ChannelJoinEntry { Name = "#open" }, new ChannelJoinEntry { Name = "#locked", Key = "k1" }],
        inviteHandlers = "#locked /msg ChanServ INVITE #locked",
        extraStartupCommands = "/mode +x\n/msg bot hi",
    };

    [Fact]
    public void PresetIsStoredClonedRenamedReorderedAndRemoved()
    {
        Fresh();
        // Encrypted passwords go through Windows' DPAPI (ProtectedData), which plain .NET lacks.
        PreferencesData p = PreferencesData.Defaults;
        p.encryptPasswords = false;
        PreferencesManager.Set(p);
        ServerConfigManager.StoreServerParamsByName("Net One", Preset(true, "me", "me_"));
        ServerConfigManager.StoreServerParamsByName("no nick", Preset(true));

        ServerParams back = ServerConfigManager.GrabServerParamsByName("Net One");
        Assert.Equal(["me", "me_"], back.nickList);
        Assert.Equal(6697, back.hostPort);
        Assert.True(back.useSSL);
        Assert.Equal("pass word", back.serverPassword.Get());
        Assert.Equal("windows-1251", back.textEncoding.WebName);
        // Sorted, so only the set of join entries is checked, not their stored order; a keyless
        // entry reads back with no key.
        Assert.Equal(["#locked:k1", "#open:"], back.autoJoinChannelsList.Select(e => e.Name + ":" + e.Key).OrderBy(s => s));
        // Looked up as #LOCKED, so invite handler keys must ignore case.
        Assert.Equal("/msg ChanServ INVITE #locked", back.GetInviteHandlers()["#LOCKED"]);
        Assert.Equal(["/mode +x", "/msg bot hi"], back.GetExtraStartupCommands());
        // A preset without a nick is not valid: auto-connect skips it.
        Assert.Equal(["Net One"], ServerConfigManager.AutoConnectSorted.Select(e => e.Key));

        Assert.True(ServerConfigManager.ClonePreset("Net One", "Net Two"));
        Assert.True(ServerConfigManager.RenamePreset("no nick", "Net Zero"));
        Assert.False(ServerConfigManager.RenamePreset("missing", "x"));
        // A clone goes to the end; a rename keeps its place.
        Assert.Equal(["Net One", "Net Zero", "Net Two"], ServerConfigManager.ServerNames());
        // Names left out of the order follow the listed ones.
        ServerConfigManager.SetPresetOrder(["Net Two", "Net One"]);
        Assert.Equal(["Net Two", "Net One", "Net Zero"], ServerConfigManager.ServerNames());
        ServerConfigManager.RemovePresets(new LinkedList<string>(["Net One", "Net Zero"]));
        Assert.Equal(["Net Two"], ServerConfigManager.ServerNames());
        Assert.Equal("irc.example.org", ServerConfigManager.GrabServerParamsByName("Net Two").hostName);

        // With no default chosen, the name reads back as [default].
        Assert.Equal("[default]", ServerConfigManager.DefaultServer());
        ServerConfigManager.SetDefaultServer("Net Two");
        Assert.Equal("Net Two", ServerConfigManager.DefaultServer());
    }

    [Fact]
    public void MasterPasswordFileOpensOnlyWithTheRightPassword()
    {
        Fresh();
        PreferencesData p = PreferencesData.Defaults;
        p.fullName = "Secret Name";
        PreferencesManager.Set(p);

        PreferencesManager.SetMasterPassword("s3cret");
        Assert.DoesNotContain("Secret Name", Encoding.UTF8.GetString(File.ReadAllBytes(PrefsFile)));
        // Once the file is encrypted, neither an empty nor a wrong password opens it.
        Assert.False(PreferencesManager.SupplyMasterPassword(""));
        Assert.False(PreferencesManager.SupplyMasterPassword("wrong"));
        Assert.True(PreferencesManager.SupplyMasterPassword("s3cret"));
        Assert.Equal("Secret Name", PreferencesManager.Current.fullName);
        // Saved again after the unlock, the file stays encrypted.
        PreferencesManager.Set(PreferencesManager.Current);
        Assert.DoesNotContain("Secret Name", Encoding.UTF8.GetString(File.ReadAllBytes(PrefsFile)));

        // An empty password stores the file plain again.
        PreferencesManager.SetMasterPassword("");
        Assert.Contains("Secret Name", File.ReadAllText(PrefsFile));
        Assert.True(PreferencesManager.SupplyMasterPassword(""));
    }

    [Theory]
    [InlineData("1024-1030", 1024, 1030)]
    [InlineData("5000", 5000, 5000)]
    [InlineData("1030-1024", 0, 0)]
    [InlineData("0-10", 0, 0)]
    [InlineData("1024-70000", 0, 0)]
    public void PortRangeParses(string s, int first, int last)
    {
        NetUtils.PortRange? r = NetUtils.PortRange.Parse(s);
        Assert.Equal(first, r?.First ?? 0);
        Assert.Equal(last, r?.Last ?? 0);
    }
}
