using System;
using System.Threading;
using IRCUtils;

namespace monochrome.IRCScripts
{
	/// <summary>
	/// What a script may do on its connection (ServerConnection.ScriptContextImpl).
	/// </summary>
	internal interface IScriptContext
	{
		CancellationToken GetAborter();
		void Command(IRCCommand cmd);
		void CommandFloodable(IRCCommand cmd);
		EventStream MakeEventStream();
		void Done();
		void DoneQuiet();
		void Failure(Exception e);
		string GetOwnNick();
		void OnAborted();
		object Tag { get; }
		void PrintOutput(string message);
		string ServerHostName();
	}
}
