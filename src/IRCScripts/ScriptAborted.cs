using System;

namespace monochrome.IRCScripts
{
    /// <summary>
    /// Thrown to a script whose event stream was cancelled because the connection dropped.
    /// </summary>
    public class ScriptAborted : Exception
    {
        public ScriptAborted() : base("Script aborted") { }
    }
}
