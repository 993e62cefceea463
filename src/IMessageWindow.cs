using System;
using System.Collections.Generic;
using System.Windows.Controls;
using IRCUtils;

namespace monochrome
{
	/// <summary>
	/// A window that a connection prints into: the server page, a query or a channel.
	/// </summary>
	public interface IMessageWindow
	{
		void PrintOutputV2(TextLine line);
		void Close();
		void Clear();
		void SwitchTo();
		void Flash(int level);
		void HandleDisconnection();
		void HandleNickChange(string oldNick, string newNick, bool clash);
		void SetUserAway(string nick, bool isAway, string? reason);
		void UserHostHint(string nick, string userHost);
	}

	/// <summary>
	/// A channel's window, which also follows who is in the channel.
	/// </summary>
	public interface IChannelWindow : IMessageWindow
	{
		void HandleMode(IRCEvent ev, ServerModeSpecs specs);
		void OnBanList(char mode, LinkedList<BanDescription> list);
		void UserJoined(string userSource, bool isSelf);
		void UserParted(string nick, bool isSelf);
		void UserQuit(string userSource);
	}

	/// <summary>
	/// What a connection asks of the page that hosts it (PageServer).
	/// </summary>
	public interface IServerConnectionDelegate
	{
		void OnActivity();
		IMessageWindow NewQueryWindow(string user);
		IChannelWindow NewChannelWindow(string channel, ChannelStatus status);
		bool SwitchToWindowIndex(int index);
		void SwitchToWindowDelta(int delta);
		void MoveWindowDelta(IMessageWindow window, int delta);
		bool MoveWindowTo(IMessageWindow window, int index);
		bool CanExternalUpdatePreferences();
		void ExternalUpdatePreferences(PreferencesData prefs);
		void LogActivity(string? context, TextLine line, int level);
		void OpenFileForDCCSend(Action<object, string> callMe, IMessageWindow context);
		void BeginDCCSend(object pathObj, DCCDescription desc);
		void BeginDCCReceive(DCCDescription desc, ulong fileSize, PreferencesData prefs, bool autoAccept);
		void OnManualAway(bool isAway);
	}

	/// <summary>
	/// Something the main window shows: it builds its view when selected and lets it go after.
	/// </summary>
	public interface IPage
	{
		UserControl PrepareView();
		void RecycleView(UserControl view);
	}

	public interface IAutoCompleteSource
	{
		LinkedList<string>? GetACStrings();
		string GetACChanTypes();
	}

	public interface IAutoCompleteEditBox
	{
		void SetText(string text, int caret);
		int GetSelectionEnd();
		string GetText();
		string? GetTopic();
	}
}
