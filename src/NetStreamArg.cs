namespace monochrome
{
    /// <summary>
    /// Where NetStream.Open connects, and whether over TLS.
    /// </summary>
    public class NetStreamArg
    {
        public string remoteHost = "";
        public int remotePort;
        public bool useSSL;
        public bool verifySSL;
    }
}
