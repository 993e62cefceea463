using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace monochrome.MonoSys
{
    /// <summary>
    /// Ident answers (RFC 1413) for the connection about to be made. Bump opens a listener on
    /// port 113, or keeps the open one, for the next two minutes; every query in that time is
    /// answered with the given name: "&lt;ports&gt; : USERID : UNIX : &lt;name&gt;".
    /// If the port can't be opened, the server simply gets no ident answer. The listener runs
    /// off the UI thread.
    /// </summary>
    internal static class IdentManager
    {
        private const int IdentPort = 113;
        private static readonly TimeSpan ListenTime = TimeSpan.FromMinutes(2);

        private static string s_identName = "";
        private static CancellationTokenSource? s_listening;

        public static void Bump(string identName)
        {
            s_identName = identName;
            if (s_listening != null)
            {
                s_listening.CancelAfter(ListenTime);
                return;
            }

            var listener = new TcpListener(IPAddress.Any, IdentPort);
            try
            {
                listener.Start();
            }
            catch (SocketException)
            {
                return;
            }
            s_listening = new CancellationTokenSource(ListenTime);
            Listen(listener, s_listening);
        }

        private static async void Listen(TcpListener listener, CancellationTokenSource listening)
        {
            try
            {
                while (true)
                    Answer(await listener.AcceptTcpClientAsync(listening.Token).ConfigureAwait(false));
            }
            catch (Exception)
            {
            }
            listener.Stop();
            s_listening = null;
        }

        private static async void Answer(TcpClient client)
        {
            using (client)
            {
                try
                {
                    var stream = client.GetStream();
                    using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                    var ports = await new StreamReader(stream, Encoding.ASCII).ReadLineAsync(timeout.Token).ConfigureAwait(false);
                    if (ports == null)
                        return;
                    var reply = Encoding.ASCII.GetBytes(ports.Trim() + " : USERID : UNIX : " + s_identName + "\r\n");
                    await stream.WriteAsync(reply, timeout.Token).ConfigureAwait(false);
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
