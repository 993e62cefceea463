/*
 * Gathers the app's shell and settings helpers. Shell wraps Win32 and registry calls for opening
 * folders, files and links, switching autorun, and testing whether a rectangle lies on a monitor.
 * PreferencesData carries the user settings by value between windows. It starts from Defaults,
 * which zero-initializes the struct and then fills it through setDefaults and SetPlatformDefaults.
 * Its _Process method walks the persisted fields by name, and that one walk is reused with
 * different IPreferencesIO objects to write XML, read XML and build maps for equality, while the
 * remaining members derive colors, brushes, fonts, random messages and split word lists.
 */
namespace monochrome;

using System;
using System.Collections.Generic;
using System.Windows.Controls;
using Windows.UI.ViewManagement;
using System.Windows.Interop;
using System.Windows;
using System.Diagnostics;

using System.Runtime.InteropServices;
using System.Windows.Media;
using Microsoft.Win32;
using System.Reflection;

#region Shell class
/// <summary>
/// Shell extensions
/// </summary>
public class Shell
{
    /// <summary>
    /// Per-user autorun key; RunOnStartup stores one value here, named by AppName, whose data is
    /// the quoted executable path.
    /// </summary>
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>
    /// Builds a shell item ID list for a file system path; the returned pointer must be released
    /// with ILFree.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern nint ILCreateFromPathW(string pszPath);

    /// <summary>
    /// With cidl of 0, the shell treats pidlFolder as a full item, opens its parent folder and
    /// selects that item.
    /// </summary>
    [DllImport("shell32.dll")]
    private static extern Int32 SHOpenFolderAndSelectItems(
        nint pidlFolder,
        uint cidl,
        nint apidl,
        uint dwFlags);

    [DllImport("shell32.dll")]
    private static extern void ILFree(nint pidl);

    public static void OpenContainingFolder(string path)
    {
        nint pidl = ILCreateFromPathW(path);
        // A zero result means the path could not be turned into a shell item, so nothing opens and
        // no error is raised.
        if (pidl == nint.Zero)
            return;

        // The returned HRESULT is ignored, so a failed open is silent; the ID list is freed on the
        // next line either way.
        SHOpenFolderAndSelectItems(pidl, 0, IntPtr.Zero, 0);

        ILFree(pidl);
    }

    /// <summary>
    /// Open some external link
    /// </summary>
    /// <param name="link"></param>
    public static void OpenLink(string link)
    {
        // Shell execution lets Windows choose the handler, so a URL opens in the default browser
        // and a document in its associated program; with UseShellExecute left false, .NET would
        // try to run the string as an executable. Any exception, such as one for an empty or
        // unknown target, is swallowed and the call does nothing.
        try
        {
            ProcessStartInfo sInfo = new ProcessStartInfo(link);
            sInfo.UseShellExecute = true;
            Process.Start(sInfo);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Open local file
    /// </summary>
    /// <param name="path"></param>
    public static void OpenFile(string path)
    {
        // Local files take the same shell-execute route as links, so they open with their
        // associated program and failures are equally silent.
        OpenLink(path);
    }

    private static string AppName
    {
        get
        {
            // Suffixing the platform ID gives, for the WPF build, the value name Monochrome-WPF,
            // so each platform build has its own autorun entry.
            return $"Monochrome-{Platform.ID}";
        }
    }

    /// <summary>
    /// Autorun
    /// </summary>
    public static bool RunOnStartup
    {
        get
        {
            using RegistryKey rkey = Registry.CurrentUser.OpenSubKey(RunKey, true)!;
            // Reports true whenever a value with this name exists, without checking which
            // executable it points at.
            return rkey.GetValue(AppName) != null;
        }
        set
        {
            // ProcessPath is the running executable; the assembly location is used only when it is
            // null.
            string path = Environment.ProcessPath
                ?? Assembly.GetExecutingAssembly().Location;

            using RegistryKey rkey = Registry.CurrentUser.OpenSubKey(RunKey, true)!;
            // The path is wrapped in quotes so Windows reads a path containing spaces as one
            // command; DeleteValue with false does not throw when the value is already absent, so
            // turning autorun off twice is harmless.
            if (value)
                rkey.SetValue(AppName, $"\"{path}\"");
            else
                rkey.DeleteValue(AppName, false);
        }
    }

    /// <summary>
    /// Check a rect against all screens, return true if it's visible over any screen
    /// </summary>
    public static bool IsVisibleOnAnyScreen(Rect rect)
    {
        // Set from inside the callback, which runs synchronously during EnumDisplayMonitors, so
        // its value is final once that call returns.
        bool visible = false;

        // A null device context and clip rectangle enumerate every monitor with its bounds in
        // virtual-screen coordinates, where secondary monitors can have negative origins.
        EnumDisplayMonitors(
            IntPtr.Zero,
            IntPtr.Zero,
            (hMonitor, hdcMonitor, lprcMonitor, dwData) =>
            {
                // lprcMonitor points at a native RECT; the right and bottom edges are turned into
                // width and height, so a 1920x1080 monitor at the origin becomes Rect(0, 0, 1920,
                // 1080).
                var r = Marshal.PtrToStructure<RECT>(lprcMonitor);
                var monitorRect = new Rect(
                    r.Left,
                    r.Top,
                    r.Right - r.Left,
                    r.Bottom - r.Top);

                // IntersectsWith counts touching edges as an intersection, so a rectangle that
                // only touches a monitor's border counts as visible.
                if (monitorRect.IntersectsWith(rect))
                {
                    visible = true;
                    // Returning false stops the enumeration at the first overlapping monitor;
                    // returning true moves on to the next one.
                    return false;
                }
                return true;
            },
            IntPtr.Zero);

        return visible;
    }

    [DllImport("user32.dll")]
    private static extern bool EnumDisplayMonitors(
        IntPtr hdc,
        IntPtr lprcClip,
        MonitorEnumProc lpfnEnum,
        IntPtr dwData);

    /// <summary>
    /// Signature of the per-monitor callback: monitor handle, device context, pointer to the
    /// monitor rectangle and the caller's data value.
    /// </summary>
    private delegate bool MonitorEnumProc(
        IntPtr hMonitor,
        IntPtr hdcMonitor,
        IntPtr lprcMonitor,
        IntPtr dwData);

    /// <summary>
    /// Sequential layout of four ints matches the Win32 RECT, so PtrToStructure can copy it field
    /// for field.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }
}
#endregion

/// <summary>
/// Stub - data used by windows are complex and therefore are structrues, not just registry values
/// Instances of the class are used to pass data between windows
/// </summary>
public struct PreferencesData
{
    /// <summary>
    /// Each default message field holds one or more messages separated by line breaks;
    /// grabRandomMessage picks one of them per use.
    /// </summary>
    public string defaultQuitMessages;
    public string defaultPartMessages;
    public string defaultAwayMessages;
    public string defaultKickMessages;
    public string fullName;
    /// <summary>
    /// Font settings are kept as strings and handed over through fontDesc and listFontDesc; the
    /// size is parsed only when FontDesc.apply runs.
    /// </summary>
    public string fontName, fontStyle, fontSize;
    public string listFontName, listFontStyle, listFontSize;
    /// <summary>
    /// Text form of a port range; Valid depends on this field alone.
    /// </summary>
    public string xferPortRange;
    public bool xferAskForFileLocation;
    public bool xferHideOutgoing;
    public string xferDefaultDirectory, xferDefaultDirectoryToken;
    public string xferAAUsers;
    public string xferAAChannels;
    /// <summary>
    /// Word lists separated by spaces, commas, semicolons or line breaks, split by splitMaskList in
    /// getIgnoreList and getHalfIgnoreList.
    /// </summary>
    public string ignore, halfIgnore;
    public bool displayColors;
    public bool displayFormatting;
    public bool beepOnTrigger;
    public bool useLogging;
    public string loggingPath, loggingPathToken;
    public string timestampFormat, loggingTimestampFormat;
    public bool splitLogsByDays;
    /// <summary>
    /// A color left empty, with alpha 0, means no user choice; ForeColor and BackColor then fall
    /// back to the system text and background colors.
    /// </summary>
    public ColorDesc colorText;
    public ColorDesc colorBackground;
    public ColorDesc colorHighlight;
    public ColorDesc colorChanHighlight1;
    public ColorDesc colorChanHighlight2;
    public ColorDesc colorChanHighlight3;
    public ColorDesc colorUserJoin;
    public ColorDesc colorUserPart;
    public string triggerWords;
    public bool triggerWordsCaseSensitive;
    public bool useIdent;
    public string identName;
    public int splitLines;
    public bool unAwayOnActivity;
    public bool awayOnMinimize;
    public bool awayOnLock;
    public bool useTriggerLog;
    public bool useMessageLog;
    public bool flashOnTrigger;
    public bool useNickColors;
    public bool outgoingMsgSecurity;
    public bool defaultURLCopy;
    public int lineCountLimit;
    public string aliases;
    /// <summary>
    /// Free-text list of message type names, turned into an uppercase sorted set by
    /// hideMessageTypeList.
    /// </summary>
    public string hideMessageTypes;
    public string bsFilter;
    public bool hideVersion;
    public bool autoReadOnly;
    public bool encryptPasswords;
    public bool loadBacklog;
    public bool drawTheLine;

    /// <summary>
    /// Called last by setDefaults, so these font names and sizes are present in every Defaults
    /// instance, while both font styles stay null.
    /// </summary>
    public void SetPlatformDefaults()
    {
        fontName = "Consolas";
        fontSize = "10";
        listFontName = "Segoe UI";
        listFontSize = "10";
    }

    /// <summary>
    /// Actual foreground color to use in UI
    /// </summary>
    public ColorDesc ForeColor
    {
        get
        {
            // A freshly constructed struct has all-zero colors, which IsEmpty treats as unset, so
            // unless a color was loaded or chosen the system foreground is used.
            ColorDesc color = colorText;
            if (color.IsEmpty)
                color = UIColors.ForeColor;
            return color;
        }
    }

    /// <summary>
    /// Actual background color to use in UI
    /// </summary>
    public ColorDesc BackColor
    {
        get
        {
            // Same fallback as ForeColor, using the system background color.
            ColorDesc color = colorBackground;
            if (color.IsEmpty)
                color = UIColors.BackColor;
            return color;
        }
    }

    /// <summary>
    /// Actual foreground brush to use in UI
    /// </summary>
    public System.Windows.Media.Brush Foreground
    {
        get
        {
            // A new SolidColorBrush is built from the resolved color on every access, so it
            // follows system color changes while the preference is empty.
            return ForeColor.MediaBrush;
        }
    }

    /// <summary>
    /// Actual background brush to use in UI
    /// </summary>
    public System.Windows.Media.Brush Background
    {
        get
        {
            return BackColor.MediaBrush;
        }
    }

    /// <summary>
    /// Wether the preferences are valid
    /// </summary>
    public bool Valid
    {
        get
        {
            // Only the port range string is checked; no other field affects validity.
            return NetUtils.PortRange.IsValidString(xferPortRange);
        }
    }

    #region singleton behavior

    /// <summary>
    /// Fills the persisted fields except the colors, beepOnTrigger and the two font styles, which
    /// keep the zero values they got from the struct constructor.
    /// </summary>
    private void setDefaults()
    {
        defaultAwayMessages = "afk";
        defaultKickMessages = "";
        defaultPartMessages = "";
        defaultQuitMessages = "";
        fullName = ".";
        xferDefaultDirectory = "";
        xferDefaultDirectoryToken = "";
        xferPortRange = "1024-1030";
        xferAskForFileLocation = true;
        xferHideOutgoing = false;
        xferAAChannels = "";
        xferAAUsers = "";
        ignore = halfIgnore = "";
        displayColors = true;
        displayFormatting = true;
        useLogging = false;
        loggingPath = "";
        loggingPathToken = "";
        timestampFormat = "HH:mm";
        loggingTimestampFormat = "HH:mm";
        splitLogsByDays = true;
        triggerWords = "";
        triggerWordsCaseSensitive = false;
        useIdent = true;
        identName = "user";
        splitLines = 400;
        unAwayOnActivity = false;
        awayOnMinimize = false;
        awayOnLock = true;
        useTriggerLog = false;
        useMessageLog = false;
        flashOnTrigger = true;
        useNickColors = false;
        outgoingMsgSecurity = false;
        defaultURLCopy = false;
        lineCountLimit = 1337;
        aliases = "";
        hideMessageTypes = "";
        bsFilter = "";
        hideVersion = false;
        autoReadOnly = false;
        encryptPasswords = true;
        loadBacklog = false;
        drawTheLine = false;

        SetPlatformDefaults();
    }

    /// <summary>
    /// Load defaults
    /// </summary>
    public static PreferencesData Defaults
    {
        get
        {
            // new() zeroes every field, leaving strings null, before setDefaults replaces them.
            PreferencesData result = new();
            result.setDefaults();
            return result;
        }
    }

    #endregion

    #region Serialization

    /// <summary>
    /// Single list of the persisted fields and their key names. The same walk drives writing,
    /// reading and equality, so a field added to the struct but not listed here is neither saved,
    /// loaded nor compared, and changing a key string changes the key the IO objects receive.
    /// </summary>
    private void _Process(IPreferencesIO io)
    {
        io.Process(ref defaultQuitMessages, "defaultQuitMessages");
        io.Process(ref defaultPartMessages, "defaultPartMessages");
        io.Process(ref defaultAwayMessages, "defaultAwayMessages");
        io.Process(ref defaultKickMessages, "defaultKickMessages");
        io.Process(ref fullName, "fullName");
        io.Process(ref fontName, "fontName");
        io.Process(ref fontStyle, "fontStyle");
        io.Process(ref fontSize, "fontSize");
        io.Process(ref listFontName, "listFontName");
        io.Process(ref listFontStyle, "listFontStyle");
        io.Process(ref listFontSize, "listFontSize");
        io.Process(ref xferPortRange, "xferPortRange");
        io.Process(ref xferAskForFileLocation, "xferAskForFileLocation");
        io.Process(ref xferHideOutgoing, "xferHideOutgoing");
        io.Process(ref xferDefaultDirectory, "xferDefaultDirectory");
        io.Process(ref xferDefaultDirectoryToken, "xferDefaultDirectoryToken");
        io.Process(ref xferAAUsers, "xferAAUsers");
        io.Process(ref xferAAChannels, "xferAAChannels");
        io.Process(ref ignore, "ignore");
        io.Process(ref halfIgnore, "halfIgnore");
        io.Process(ref displayColors, "displayColors");
        io.Process(ref displayFormatting, "displayFormatting");
        io.Process(ref beepOnTrigger, "beepOnTrigger");
        io.Process(ref useLogging, "useLogging");
        io.Process(ref loggingPath, "loggingPath");
        io.Process(ref loggingPathToken, "loggingPathToken");
        io.Process(ref timestampFormat, "timestampFormat");
        io.Process(ref loggingTimestampFormat, "loggingTimestampFormat");
        io.Process(ref splitLogsByDays, "splitLogsByDays");
        io.Process(ref colorBackground, "colorBackground");
        io.Process(ref colorText, "colorText");
        io.Process(ref colorHighlight, "colorHighlight");
        io.Process(ref colorChanHighlight1, "colorChanHighlight1");
        io.Process(ref colorChanHighlight2, "colorChanHighlight2");
        io.Process(ref colorChanHighlight3, "colorChanHighlight3");
        io.Process(ref colorUserJoin, "colorUserJoin");
        io.Process(ref colorUserPart, "colorUserPart");
        io.Process(ref triggerWords, "triggerWords");
        io.Process(ref triggerWordsCaseSensitive, "triggerWordsCaseSensitive");
        io.Process(ref useIdent, "useIdent");
        io.Process(ref identName, "identName");
        io.Process(ref splitLines, "splitLines");
        io.Process(ref unAwayOnActivity, "unAwayOnActivity");
        io.Process(ref awayOnMinimize, "awayOnMinimize");
        io.Process(ref awayOnLock, "awayOnLock");
        io.Process(ref useTriggerLog, "useTriggerLog");
        io.Process(ref useMessageLog, "useMessageLog");
        io.Process(ref flashOnTrigger, "flashOnTrigger");
        io.Process(ref useNickColors, "useNickColors");
        io.Process(ref outgoingMsgSecurity, "outgoingMsgSecurity");
        io.Process(ref defaultURLCopy, "defaultURLCopy");
        io.Process(ref lineCountLimit, "lineCountLimit");
        io.Process(ref aliases, "aliases");
        io.Process(ref hideMessageTypes, "hideMessageTypes");
        io.Process(ref hideVersion, "hideVersion");
        io.Process(ref bsFilter, "bsFilter");
        io.Process(ref autoReadOnly, "autoReadOnly");
        io.Process(ref encryptPasswords, "encryptPasswords");
        io.Process(ref loadBacklog, "loadBacklog");
        io.Process(ref drawTheLine, "drawTheLine");
    }

    public void ToXML(PreferencesStore store)
    {
        // Writes into the root element named Preferences obtained from the store's document.
        var root = store.GetRootElem("Preferences");
        _Process(new PreferencesIO_Write_XML(store.Document, root));
    }

    public static PreferencesData FromXML(System.Xml.XmlNode root)
    {
        // Any exception during the read discards the values already read, since the catch returns
        // a fresh Defaults instead of the partly filled result.
        try
        {
            // Reading starts from Defaults, so any key absent from the XML keeps its default
            // value, and a missing Preferences node yields pure defaults.
            var result = Defaults;
            var node = root.SelectSingleNode("Preferences");
            if (node != null)
                result._Process(new PreferencesIO_Read_XML(node));
            return result;
        }
        catch (System.Exception)
        {
            // load defaults if import failed
            return Defaults;
        }
    }

    #endregion


    /// <summary>
    /// Pick a message from a list, if there are multiple entries, one is selected randomly and returned
    /// </summary>
    public static string? grabRandomMessage(string? list)
    {
        if (list == null)
            return null;
        // Only line breaks separate entries and empty lines are dropped, so a list of bye, an
        // empty line and later yields two candidates; a null list or one with no entries gives
        // null.
        string[] v = list.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries);
        if (v.Length == 0)
            return null;

        // A new Random is created per call; Next(n) returns 0 to n-1, so every pick is a valid
        // index and a single entry is always returned.
        Random r = new();
        return v[r.Next(v.Length)];
    }

    /// <summary>
    /// Quit message from default list, if more entries, they are selected randomly
    /// </summary>
    public string? defaultQuitMessage()
    {
        return grabRandomMessage(defaultQuitMessages);
    }

    /// <summary>
    /// Away message from default list, if more entries, they are selected randomly
    /// </summary>
    public string? defaultAwayMessage()
    {
        return grabRandomMessage(defaultAwayMessages);
    }

    /// <summary>
    /// Part message from default list, if more entries, they are selected randomly
    /// </summary>
    public string? defaultPartMessage()
    {
        return grabRandomMessage(defaultPartMessages);
    }

    /// <summary>
    /// Kick message from default list, if more entries, they are selected randomly
    /// </summary>
    public string? defaultKickMessage()
    {
        return grabRandomMessage(defaultKickMessages);
    }

    #region masklist

    /// <summary>
    /// Split masklist (into words), all spaces, ;, , are used as delimiters, result doesn't contain empty strings
    /// </summary>
    /// <param name="list"></param>
    /// <returns></returns>
    public static string[] splitMaskList(string list)
    {
        // For example "a, b;c" splits into a, b and c, because adjacent delimiters produce empty
        // pieces that are removed. A null list throws NullReferenceException.
        return list.Split([' ', ';', ',', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries);
    }

    public string[] triggerWordList
    {
        get
        {
            return splitMaskList(triggerWords);
        }
    }

    #endregion

    #region compare

    /// <summary>
    /// Each instance is walked by _Process into its own map and the two maps are compared, so only
    /// the fields listed in _Process take part in equality.
    /// </summary>
    public static Boolean Equals(PreferencesData item1, PreferencesData item2)
    {
        // we use the builder to compare prefs - it's to deep to write explicit comparison
        PreferencesIO_BuildMap map1 = new PreferencesIO_BuildMap();
        PreferencesIO_BuildMap map2 = new PreferencesIO_BuildMap();

        item1._Process(map1);
        item2._Process(map2);

        return PreferencesIO_BuildMap.Equals(map1, map2);
    }

    public override int GetHashCode()
    {
        // A constant hash is consistent with the map-based equality, since equal values must share
        // a hash, but every instance lands in the same bucket of a hash set or dictionary.
        return 0;
    }

    public override bool Equals(object? obj)
    {
        if (obj is PreferencesData)
        {
            PreferencesData item = (PreferencesData)obj;
            return Equals(this, item);
        }
        return false;
    }
    public static Boolean operator ==(PreferencesData item1, PreferencesData item2)
    {
        return PreferencesData.Equals(item1, item2);
    }
    public static Boolean operator !=(PreferencesData item1, PreferencesData item2)
    {
        return !PreferencesData.Equals(item1, item2);
    }

    #endregion

    /// <summary>
    /// Wether we have a valid dir for AA
    /// </summary>
    public bool xferAAAvailable
    {
        get
        {
            // An empty path returns false before touching the file system; otherwise the directory
            // must exist at the moment of the call.
            if (xferDefaultDirectory.Length == 0)
                return false;
            return System.IO.Directory.Exists(xferDefaultDirectory);
        }
    }

    /// <summary>
    /// Get list of xfer AA users, split
    /// </summary>
    public string[] getXferAAUsers()
    {
        return splitMaskList(xferAAUsers);
    }
    /// <summary>
    /// Get list of xfer AA channels, split
    /// </summary>
    public string[] getXferAAChannels()
    {
        return splitMaskList(xferAAChannels);
    }

    /// <summary>
    /// Get list of ignores, split
    /// </summary>
    public string[] getIgnoreList()
    {
        return splitMaskList(ignore);
    }

    /// <summary>
    /// Get list of half ignores, split
    /// </summary>
    public string[] getHalfIgnoreList()
    {
        return splitMaskList(halfIgnore);
    }

    /// <summary>
    /// Break filter into tokens
    /// </summary>
    public string[] bsFilterTokens
    {
        get
        {
            return splitMaskList(bsFilter);
        }
    }

    #region FontDesc conversions

    /// <summary>
    /// Fonts as font desc struct
    /// </summary>
    public FontDesc fontDesc
    {
        get
        {
            // Copies the three main font strings into a FontDesc; the setter copies them back, so
            // assigning a modified FontDesc updates the preferences.
            return new FontDesc { name = fontName, size = fontSize, style = fontStyle };
        }
        set
        {
            fontName = value.name;
            fontSize = value.size;
            fontStyle = value.style;
        }
    }

    /// <summary>
    /// Fonts as font desc struct
    /// </summary>
    public FontDesc listFontDesc
    {
        get
        {
            return new FontDesc { name = listFontName, size = listFontSize, style = listFontStyle };
        }
        set
        {
            listFontName = value.name;
            listFontSize = value.size;
            listFontStyle = value.style;
        }
    }

    #endregion

    /// <summary>
    /// Message types that are not shown in channel with messageType > 1, ordered. Strings are always uppercase.
    /// </summary>
    public SortedSet<string> hideMessageTypeList
    {
        get
        {
            // Uppercasing happens before splitting and the sorted set drops duplicates, so "join
            // part Join" becomes JOIN and PART.
            return new SortedSet<string>(splitMaskList(hideMessageTypes.ToUpper()));
        }
    }
}
