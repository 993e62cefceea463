using System;
using System.Buffers.Binary;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using IRCUtils;
using static IRCUtils.DCC;

namespace monochrome;

/// <summary>
/// Offers a file to a nick and sends it once they connect. The receiver acknowledges with the
/// number of bytes of the file it holds (32 bits, big-endian, wrapping around); the send is done
/// when that reaches the size. Runs on the connection's thread.
/// </summary>
public class DCCSend : IDisposable
{
    const int BufferSize = 16384;

    readonly ServerConnection m_connection;
    readonly IDCCSendDelegate m_delegate;
    readonly ulong m_size;
    // Set while an offer waits or sends; null after it ended or was disposed.
    CancellationTokenSource? m_cancel;
    bool m_connected;
    ulong m_offset;

    public DCCSend(ServerConnection conn, DCCDescription desc, IDCCSendDelegate del, ulong fileSize)
    {
        m_connection = conn;
        Description = desc;
        m_delegate = del;
        m_size = fileSize;
        m_delegate.MainText = $"Sending {desc.FileName} ({fileSize} bytes) to {desc.Nick}";
        conn.DCCSendAdd(this);
        offer();
    }

    /// <summary>
    /// Its port is the one the current offer listens on.
    /// </summary>
    public DCCDescription Description { get; private set; }

    public void Resend()
    {
        offer();
    }

    /// <summary>
    /// Accepted while the offer waits for its connection: the send then starts at the offset.
    /// </summary>
    public bool TryResume(ulong offset)
    {
        if (m_cancel == null || m_connected || offset > m_size)
            return false;
        m_offset = offset;
        return true;
    }

    public void Dispose()
    {
        m_cancel?.Cancel();
        m_cancel = null;
        m_connection.DCCSendRemove(this);
    }

    void offer()
    {
        m_connected = false;
        m_offset = 0;
        m_cancel = new CancellationTokenSource();
        _ = run(m_cancel.Token);
    }

    async Task run(CancellationToken token)
    {
        var net = new NetStream();
        try
        {
            Task accepting = listen(net, token);
            m_connection.addCommand(Commands.CTCP(Description.Nick, "DCC", "SEND "
                + Commands.EncloseFilename(Description.FileName) + " " + m_connection.DCCIPString
                + " " + Description.Port + " " + m_size));
            m_delegate.StatusText = $"Waiting for {Description.Nick} to accept";
            await accepting;
            m_connected = true;
            m_delegate.ToggleRunning(true);

            IDCCFileReader file = await m_delegate.OpenFile();
            file.Seek(m_offset);
            Task acks = readAcks(net, token);
            var buffer = new byte[BufferSize];
            for (ulong pos = m_offset; pos < m_size; )
            {
                int n = await file.ReadAsync(buffer, token);
                if (n == 0)
                    throw new EndOfStreamException();
                await net.SendAsync(buffer, 0, n, token);
                pos += (ulong)n;
            }
            await acks;
            m_cancel = null;
            ReportFinished(m_delegate, null);
        }
        catch (Exception e)
        {
            // After Dispose nobody is told.
            if (!token.IsCancellationRequested)
            {
                m_cancel = null;
                ReportFinished(m_delegate, e);
            }
        }
        finally
        {
            ((IDisposable)net).Dispose();
        }
    }

    /// <summary>
    /// Listens on the first free port of the xferPortRange preference and puts it in Description.
    /// </summary>
    Task listen(NetStream net, CancellationToken token)
    {
        var range = NetUtils.PortRange.Parse(PreferencesManager.Current.xferPortRange)!;
        for (int port = range.First; port <= range.Last; port++)
        {
            // Accept starts listening before its first await, so a port in use fails here at once.
            Task accepting = net.Accept(IPAddress.Any, port, token);
            if (!accepting.IsFaulted)
            {
                Description = new DCCDescription(Description.Nick, Description.FileName, (ushort)port, Description.Mode, Description.Host);
                return accepting;
            }
        }
        throw new IOException($"No free port in {range.First}-{range.Last}");
    }

    async Task readAcks(NetStream net, CancellationToken token)
    {
        var ack = new byte[4];
        ulong acked = m_offset;
        while (acked < m_size)
        {
            for (int got = 0; got < 4; )
            {
                int n = await net.ReadAsync(ack, got, 4 - got, token);
                if (n == 0)
                    throw new EndOfStreamException($"{Description.Nick} closed the connection");
                got += n;
            }
            // Only the low 32 bits arrive; the rest carries over from the last count.
            acked += BinaryPrimitives.ReadUInt32BigEndian(ack) - (uint)acked;
            ReportProgress(m_delegate, acked, m_size);
        }
    }
}
