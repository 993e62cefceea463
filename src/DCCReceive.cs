using System;
using System.Buffers.Binary;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using IRCUtils;
using static IRCUtils.DCC;

namespace monochrome;

/// <summary>
/// Receives an offered file: connects to the sender, writes what arrives and acknowledges the
/// number of bytes the file holds after each piece (32 bits, big-endian, wrapping around). Runs on
/// the connection's thread.
/// </summary>
public class DCCReceive : IDisposable
{
    const int BufferSize = 16384;

    readonly ServerConnection m_connection;
    readonly IDCCReceiveDelegate m_delegate;
    readonly PreferencesData m_prefs;
    // Set while receiving; null before, after the end, and after Dispose.
    CancellationTokenSource? m_cancel;
    // Bytes the file holds, counting those it had before a resume.
    ulong m_position;
    bool m_resumeRequested;
    bool m_failed;

    public DCCReceive(ServerConnection conn, DCCDescription desc, IDCCReceiveDelegate del, PreferencesData prefs)
    {
        m_connection = conn;
        Description = desc;
        m_delegate = del;
        m_prefs = prefs;
        m_delegate.MainText = del.FileSize == ~0UL
            ? $"{desc.Nick} offers {desc.FileName}"
            : $"{desc.Nick} offers {desc.FileName} ({del.FileSize} bytes)";
        conn.DCCReceiveAdd(this);
    }

    public DCCDescription Description { get; private set; }

    /// <summary>
    /// The offered name in the default directory when that is usable, else null.
    /// </summary>
    public string? AutoAcceptFileName => m_prefs.xferAAAvailable ? Path.Combine(m_prefs.xferDefaultDirectory, Description.FileName) : null;

    public string SaveDialogFileName => AutoAcceptFileName ?? Description.FileName;

    public void Start()
    {
        m_position = 0;
        _ = run(false);
    }

    /// <summary>
    /// Asks the sender to continue at the offset; ResumeAccepted goes on when they agree.
    /// </summary>
    public void InitiateResume(ulong offset)
    {
        m_position = offset;
        m_resumeRequested = true;
        m_connection.addCommand(Commands.CTCP(Description.Nick, "DCC", "RESUME "
            + Commands.EncloseFilename(Description.FileName) + " " + Description.Port + " " + offset));
        m_delegate.StatusText = $"Asking {Description.Nick} to resume at byte {offset}";
    }

    /// <summary>
    /// False unless this receive asked to resume at that offset.
    /// </summary>
    public bool ResumeAccepted(ulong offset)
    {
        if (!m_resumeRequested || offset != m_position)
            return false;
        m_resumeRequested = false;
        _ = run(true);
        return true;
    }

    /// <summary>
    /// A new offer of the same file after this receive failed resumes it after what the file
    /// already holds.
    /// </summary>
    public bool TryInitiateResume(DCCDescription desc)
    {
        if (!m_failed)
            return false;
        m_failed = false;
        Description = desc;
        InitiateResume(m_position);
        return true;
    }

    public void Dispose()
    {
        m_cancel?.Cancel();
        m_cancel = null;
        m_connection.DCCReceiveRemove(this);
    }

    async Task run(bool append)
    {
        var cancel = m_cancel = new CancellationTokenSource();
        var token = cancel.Token;
        var net = new NetStream();
        try
        {
            ulong size = m_delegate.FileSize;
            using (IDCCFileWriter file = append ? await m_delegate.AppendFile() : await m_delegate.CreateFile())
            {
                m_delegate.StatusText = $"Connecting to {Description.Host}:{Description.Port}";
                await net.Open(new NetStreamArg { remoteHost = Description.Host, remotePort = Description.Port }, token);
                m_delegate.ToggleRunning(true);

                var buffer = new byte[BufferSize];
                var ack = new byte[4];
                while (m_position < size)
                {
                    int n = await net.ReadAsync(buffer, 0, buffer.Length, token);
                    if (n == 0)
                    {
                        // Without an announced size the sender closing ends the file.
                        if (size != ~0UL)
                            throw new EndOfStreamException($"{Description.Nick} closed the connection");
                        break;
                    }
                    await file.WriteAsync(buffer, n, token);
                    m_position += (ulong)n;
                    BinaryPrimitives.WriteUInt32BigEndian(ack, (uint)m_position);
                    await net.SendAsync(ack, 0, 4, token);
                    ReportProgress(m_delegate, m_position, size);
                }
            }
            m_cancel = null;
            ReportFinished(m_delegate, null);
        }
        catch (Exception e)
        {
            // After Dispose nobody is told.
            if (!token.IsCancellationRequested)
            {
                m_cancel = null;
                m_failed = true;
                ReportFinished(m_delegate, e);
            }
        }
        finally
        {
            ((IDisposable)net).Dispose();
        }
    }
}
