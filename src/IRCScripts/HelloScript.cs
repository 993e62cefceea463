using IRCUtils;

namespace monochrome.IRCScripts
{
    /// <summary>
    /// /HELLO: sends a small ascii image of a shocked face to a user or channel, one notice per
    /// line, through flood control.
    /// </summary>
    internal static class HelloScript
    {
        private static readonly string[] Image =
        {
            "   .-\"\"\"\"-.",
            "  /  O  O  \\",
            " |    __    |",
            " |   /  \\   |",
            "  \\  \\__/  /",
            "   '-....-'",
        };

        public static void Run(IScriptContext ctx, string target)
        {
            foreach (var line in Image)
                ctx.CommandFloodable(new IRCCommand("NOTICE", target, line));
            ctx.DoneQuiet();
        }
    }
}
