using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using IRCUtils;
using Nicks = IRCUtils.Nicks;

namespace monochrome {

public sealed class ChannelStatusRecord {
	public string Prefix;
	public DateTime Activity;
	public ChannelStatusRecord(string prefix = "")
	{
		this.Prefix = prefix;
		this.OnActivity();
	}
	public void OnActivity()
	{
		this.Activity = DateTime.UtcNow;
	}
} // class ChannelStatusRecord

/// <summary>
/// The connection is held weakly; once it is collected, Connection throws InvalidOperationException
/// and so do members that use it.
/// </summary>
public sealed class ChannelStatus : INotifyPropertyChanged {
	string m_channelName;
	WeakReference<ServerConnection> m_connection;

	string m_channelMode = "";
	string m_userMode = "";
	string m_topic = "";
	/// <summary>
	/// Keyed by the nick comparer, so lookups follow the network's nick equality, not plain string
	/// equality.
	/// </summary>
	Dictionary<string, ChannelStatusRecord> m_statusByNick = NewStatusMap();

	public
	ChannelStatus(ServerConnection connection, string channelName)
	{
		m_connection = new WeakReference<ServerConnection>(connection);
		m_channelName = channelName;
	}

	/// <summary>
	/// Gets the channel name.
	/// </summary>
	/// <value>The channel name.</value>
	public string ChannelName { get { return m_channelName; } }

	/// <see cref="INotifyPropertyChanged"/>
	public event PropertyChangedEventHandler PropertyChanged;

	/// <see cref="INotifyPropertyChanged"/>
	void NotifyPropertyChanged(string propertyName = "")
	{
		if (this.PropertyChanged != null) {
			this.PropertyChanged(this,
				new PropertyChangedEventArgs(propertyName));
		}
	}

	/// <see cref="ChannelUserPrefixChangedHandler"/>
	public event ChannelUserPrefixChangedHandler UserPrefixChanged;

	/// <see cref="ChannelUserPrefixChangedHandler"/>
	void NotifyPrefixChanged(string nick, string prefix)
	{
		if (this.UserPrefixChanged != null) {
			this.UserPrefixChanged(nick, prefix);
		}
	}

	/// <summary>
	/// Gets or sets the channel mode. For example "+stn".
	/// </summary>
	/// <value>The channel mode. For example "+stn".</value>
	public string ChannelMode
	{
		get { return m_channelMode; }
		set
		{
			// Taken before the assignment so CanSetTopic is notified only when its value actually
			// changes.
			bool couldSetTopic = this.CanSetTopic;
			m_channelMode = value;
			NotifyPropertyChanged("ChannelMode");
			if (couldSetTopic != this.CanSetTopic) {
				NotifyPropertyChanged("CanSetTopic");
			}
		}
	}

	/// <summary>
	/// Gets or sets the user mode (actually a set of user prefixes,
	/// previously known as the channel status). For example "@+".
	/// </summary>
	/// <value>The user mode (actually a set of user prefixes).
	/// For example "@+".</value>
	public string UserMode
	{
		get { return m_userMode; }
		set
		{
			if (m_userMode == value) {
				return;
			}
			bool haveOp = this.HaveOp;
			bool couldSetTopic = this.CanSetTopic;
			m_userMode = value;
			NotifyPropertyChanged("UserMode");
			if (this.CanSetTopic != couldSetTopic) {
				NotifyPropertyChanged("CanSetTopic");
			}
			if (this.HaveOp != haveOp) {
				NotifyPropertyChanged("HaveOp");
			}
		}
	}

	/// <summary>
	/// Gets a value indicating whether this instance has operator mode.
	/// </summary>
	/// <value><c>true</c> if this instance has operator mode;
	/// otherwise, <c>false</c>.</value>
	public bool
	HaveOp
	{
		// Counts '@' or '%' in our own prefixes as operator.
		get { return -1 != this.UserMode.IndexOfAny(new char[] {'@', '%'})
			;}
	}

	/// <summary>
	/// The channel's topic.
	/// </summary>
	/// <value>The topic.</value>
	public string
	Topic
	{
		get { return m_topic; }
		set
		{
			if (m_topic == value) {
				return;
			}
			m_topic = value;
			NotifyPropertyChanged("Topic");
		}
	}

	/// <summary>
	/// Gets a value indicating whether we can set the topic on this
	/// channel. Setting topics is a privilege given to operators when a
	/// channel has mode "+t".
	/// </summary>
	/// <value><c>true</c> if we can set the topic; otherwise, <c>false</c>.
	/// </value>
	public bool CanSetTopic
	{
		get {
			// Anyone can set the topic unless +t is set; also true when modes cannot be parsed,
			// since ChannelModeSet then returns false.
			return this.HaveOp ||
				!this.ChannelModeSet('t');
		}
	}

	public bool ChannelModeSet(char mode)
	{
		try {
			var modes = IRCUtils.Modes.Parse(
				this.ChannelMode,
				this.Connection.InstanceData.ModeSpecs);
			foreach (var it in modes) {
				if (it.action == mode) {
					// The first matching mode decides; a mode listed with a minus sign reads as
					// unset.
					return it.sign;
				}
			}
			return false;
		} catch {
			return false;
		}
	}

	static Dictionary<string, ChannelStatusRecord>
	NewStatusMap()
	{
		return new Dictionary<string, ChannelStatusRecord>(
			Nicks.Comparer);
	}

	public DateTime LastActivityOfNick(string nick)
	{
		var v = Getters.Get<string, ChannelStatusRecord>(
			m_statusByNick, nick);
		return v != null ? v.Activity : DateTime.MinValue;
	}

	public string PrefixOfNick(string nick)
	{
		var v = Getters.Get<string, ChannelStatusRecord>(
			m_statusByNick, nick);
		return v != null ? v.Prefix : "";
	}

	/// <summary>
	/// Clears the user list and replace it with the provided one. This is
	/// used to refresh the list of current users. When new users join, the
	/// new nick is added separately.
	/// </summary>
	/// <param name="namesWithPrefixes">The new nicks.</param>
	public void
	SetNameList(IEnumerable<string> namesWithPrefixes)
	{
		var list = NewStatusMap();
		if (namesWithPrefixes != null) {
			var modeMap = this.PrefixList;
			foreach (var nameWithPrefix in namesWithPrefixes) {
				var nick = Nicks.Undecorate(nameWithPrefix, modeMap);
				var status = Nicks.ExtractStatus(nameWithPrefix, modeMap);
				ChannelStatusRecord record;
				// Existing records are reused so activity times survive a name list refresh; only
				// the prefix is replaced.
				if (!m_statusByNick.TryGetValue(nick,
							out record))
				{
					record = new ChannelStatusRecord("");
				}
				record.Prefix = status;
				try {
					// A duplicate nick in the list throws; the exception is swallowed and the
					// first entry kept.
					list.Add(nick, record);
				} catch {
				}
			}
		}
		m_statusByNick = list;
		NotifyPropertyChanged("UserNicks");
		// Our own prefixes are reread from the new list; after SetNameList(null) this becomes "".
		this.UserMode = this.PrefixOfNick(Connection.ownNick);
	}

	/// <summary>
	/// Adds a nick to the current channel.
	/// </summary>
	/// <param name="nick">Nick.</param>
	public void
	AddNick(string nick, string status = "")
	{
		status = Connection.InstanceData.ModeSpecs.Prefixes.
			ResortPrefixes(status);
		// Removing first lets a rejoin replace the old record instead of throwing on a duplicate
		// key.
		m_statusByNick.Remove(nick);
		m_statusByNick.Add(nick, new ChannelStatusRecord(status));

		if (Nicks.Equals(nick, Connection.ownNick)) {
			this.UserMode = status;
		}
	}

	public bool HaveNick(string nick)
	{
		return m_statusByNick.ContainsKey(nick);
	}
	/// <summary>
	/// Removes the nick from the channel.
	/// </summary>
	/// <param name="nick">Nick.</param>
	public bool
	RemoveNick(string nick)
	{
		return m_statusByNick.Remove(nick);
	}

	/// <summary>
	/// Gets a value indicating whether we are on the channel.
	/// </summary>
	/// <value><c>true</c> if we are on the channel; otherwise,
	/// <c>false</c>.</value>
	public bool IsOn { get {
		return this.HaveNick(Connection.ownNick);
	}}

	private ChannelStatusRecord
	makeRecord(string nick)
	{
		ChannelStatusRecord info;
		if (!m_statusByNick.TryGetValue(nick, out info)) {
			info = new ChannelStatusRecord("");
			m_statusByNick.Add(nick, info);
		}
		return info;
	}

	private void
	togglePrefix(string who, char prefix, bool sign)
	{
		var nick = Nicks.Extract(who);
		// A nick not yet known gets a record, so a mode for an unlisted user still stores its
		// prefix.
		var info = this.makeRecord(nick);
		var status = info.Prefix;
		if (sign) {
			// Adding a prefix already held, or removing one not held, changes nothing and raises
			// no events.
			if (status.IndexOf(prefix) < 0) {
				status += prefix;
			} else {
				return;
			}
		} else {
			var i = status.IndexOf(prefix);
			if (i >= 0) {
				status = status.Remove(i, 1);
			} else {
				return;
			}
		}
		// Prefixes are kept in the server's order, for example "@+" not "+@", so rankPrefix and
		// UserMode stay consistent.
		status = Connection.InstanceData.ModeSpecs.Prefixes.
			ResortPrefixes(status);
		info.Prefix = status;
		if (Nicks.Equals(nick, Connection.ownNick)) {
			this.UserMode = status;
		}
		this.NotifyPrefixChanged(nick, status);
	}

	public void
	HandleActivity(string nick)
	{
		ChannelStatusRecord v;
		if (m_statusByNick.TryGetValue(nick, out v)) {
			v.OnActivity();
		}
	}

	/// <summary>
	/// Handle a channel mode change.
	/// </summary>
	/// <param name="ev">The mode change message.</param>
	public void
	HandleMode(IRCEvent ev, ServerModeSpecs modeSpecs)
	{
		// parse modes
		var modeChanges = Modes.Parse(ev, modeSpecs);

		LinkedList<Modes.Mode> chModes;
		try {
			chModes = Modes.Parse(this.ChannelMode, modeSpecs);
		} catch (Exception e) {
			this.Connection.printContextOutput(
				this.ChannelName,
				"Could not parse channel modes: " + e.Message);
			return;
		}

		bool chanModeChanged = false;
		foreach (var m in modeChanges) {
			char userPrefix;
			// Modes that map to a user prefix change that nick's status and never the channel mode
			// string; they must carry a nick, else ArgumentException.
			if (modeSpecs.Prefixes.ModeToPrefix(m.action,
				out userPrefix))
			{
				if (m.param == null) {
					throw new ArgumentException();
				}
				this.togglePrefix(m.param, userPrefix, m.sign);
				continue;
			}

			chanModeChanged = true;

			// normal modes
			// exists?
			var existingmode = false;

			// Every existing entry with the same letter and opposite sign is removed; "-k" after
			// "+k" clears it. One with the same sign takes the new parameter, e.g. "+l 20".
			var node = chModes.First;
			while (node != null) {
				var next = node.Next;
				if (node.Value.action == m.action) {
					existingmode = true;
					if (m.sign != node.Value.sign) {
						chModes.Remove(node);
					} else {
						node.Value = m;
					}
				}
				node = next;
			}

			// A minus mode not yet present is not stored.
			if (!existingmode && m.sign) {
				chModes.AddLast(m);
			}
		}
		if (chanModeChanged) {
			this.ChannelMode =
				Modes.MakeString(chModes, modeSpecs, true);
		}
	} // HandleMode()

	public void NickChanged(string oldNick, string newNick)
	{
		ChannelStatusRecord v;
		if (m_statusByNick.TryGetValue(oldNick, out v)) {
			// If the new nick already exists the add throws and the old record is lost; the next
			// name list restores it.
			m_statusByNick.Remove(oldNick);
			try {
				m_statusByNick.Add(newNick, v);
			} catch {
				// whatever
				// at least the use list is refreshed regullary
			}
		}
	}

	public void
	Unsubscribe()
	{
		// clear
		this.ChannelMode = "";
		this.UserMode = "";

		this.SetNameList(null);
	}

	public IEnumerable<string>
	UserNicks { get { return m_statusByNick.Keys; } }

	int rankPrefix(string p)
	{
		// A nick with no known prefix sorts after every ranked one.
		if (p == null || p.Length == 0) {
			return int.MaxValue;
		}
		// Ranks by the highest prefix held: the lowest index in the server prefix list, so "@+"
		// ranks as '@'.
		int i = this.PrefixList.IndexOfAny(p.ToCharArray());
		return i < 0 ? int.MaxValue : i;
	}

	/// <summary>
	/// Gets the users sorted by ascending prefix status.
	/// </summary>
	/// <value>The users sorted by ascending prefix status.</value>
	public string[]
	UserNicksSorted { get {
		var ret = m_statusByNick.Keys.ToArray();
		var c1 = Comparer<Int32>.Default;
		var c2 = StringComparer.OrdinalIgnoreCase;
		/* Secondary key to be strictly balanced: */
		var c3 = StringComparer.Ordinal;
		Array.Sort(ret, (n1, n2) => {
			var s1 = rankPrefix(m_statusByNick[n1].Prefix);
			var s2 = rankPrefix(m_statusByNick[n2].Prefix);
			var ret1 = c1.Compare(s1, s2);
			if (ret1 == 0) {
				// Case-insensitive name first, then ordinal so names differing only in case still
				// get a fixed order.
				ret1 = c2.Compare(n1, n2);
			}
			if (ret1 == 0) {
				ret1 = c3.Compare(n1, n2);
			}
			return ret1;
		});
		return ret;
	}}

	static int
	StringCompare(string n1, string n2)
	{
		var ret = StringComparer.OrdinalIgnoreCase.Compare(n1, n2);
		if (ret == 0) {
			/* Secondary key for well-ordering.
			 * Nicks are *not* case-sensitive,
			 * so this can certainly happen:
			 * e.g. <small-star> and <small_star> */
			ret = StringComparer.Ordinal.Compare(n1, n2);
		}
		return ret;
	}

	public string[]
	UserNicksSortedBy(NickSortCriteria criteria,
		Dictionary<string, string> userHosts
		)
	{
		var ret = m_statusByNick.Keys.ToArray();
		Array.Sort(ret, (n1, n2) => {
		// Criteria apply in list order; the first one that differs decides, reversed if
		// descending.
		foreach (var it in criteria.Elems) {
			var cmp = 0;
			if (it.tag == NickSortCriteria.tagPrefix) {
				var s1 = rankPrefix(
					m_statusByNick[n1].Prefix);
				var s2 = rankPrefix(
					m_statusByNick[n2].Prefix);
				cmp = Comparer<Int32>.Default.Compare(s1, s2);
			} else if (it.tag == NickSortCriteria.tagNick) {
				cmp = StringCompare(n1, n2);
			} else if (it.tag == NickSortCriteria.tagUserHost &&
					userHosts != null) {
				var h1 = Getters.Get<string, string>(
					userHosts, n1) ?? "";
				var h2 = Getters.Get<string, string>(
					userHosts, n2) ?? "";
				cmp = StringCompare(h1, h2);
			}
			if (cmp != 0) {
				return it.descending ? -cmp : cmp;
			}
		}
		return 0;
		});
		return ret;
	}

	public ServerConnection
	Connection
	{
		get {
			ServerConnection ret;
			if (!m_connection.TryGetTarget(out ret)) {
				throw new InvalidOperationException();
			}
			return ret;
		}
	}

	IRCUtils.PrefixMap
	Prefixes { get {
		return this.Connection.InstanceData.ModeSpecs.Prefixes;
	}}

	string PrefixList { get { return this.Prefixes.PrefixList; }}
} // class ChannelStatus

}
