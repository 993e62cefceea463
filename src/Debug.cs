/*
 * Debug.WriteLine accepts a line of text and discards it, because its body is empty.
 */
namespace monochrome
{
    class Debug
    {
        public static void WriteLine(string line)
        {
        }
    }
}
