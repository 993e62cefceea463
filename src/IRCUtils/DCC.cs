namespace IRCUtils;

using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// What a DCC transfer asks of the page that shows it, and the files it reads and writes.
/// </summary>
public static class DCC
{
    public interface IDCCTransferDelegate
    {
        string MainText { get; set; }
        string StatusText { get; set; }
        void SetPercentDone(uint percentDone);
        void SetProgress(ulong bytesTransferred);
        void ToggleRunning(bool bRunning);
        /// <summary>
        /// Null on success, else the error that ended the transfer.
        /// </summary>
        void OnFinished(Exception? e);
    }

    public interface IDCCSendDelegate : IDCCTransferDelegate
    {
        Task<IDCCFileReader> OpenFile();
    }

    public interface IDCCReceiveDelegate : IDCCTransferDelegate
    {
        /// <summary>
        /// The announced size, ~0 when the offer gave none.
        /// </summary>
        ulong FileSize { get; }
        Task<IDCCFileWriter> CreateFile();
        Task<IDCCFileWriter> AppendFile();
    }

    /// <summary>
    /// Disposing it closes the file.
    /// </summary>
    public interface IDCCFileWriter : IDisposable
    {
        Task WriteAsync(byte[] buffer, int count, CancellationToken token);
    }

    /// <summary>
    /// The stream stays open: its owner hands it out again for a resend.
    /// </summary>
    public interface IDCCFileReader
    {
        void Seek(ulong offset);
        Task<int> ReadAsync(byte[] buffer, CancellationToken token);
    }

    public class FileWriterImpl : IDCCFileWriter
    {
        readonly FileStream m_file;

        public FileWriterImpl(FileStream file)
        {
            m_file = file;
        }

        public Task WriteAsync(byte[] buffer, int count, CancellationToken token) => m_file.WriteAsync(buffer, 0, count, token);

        public void Dispose() => m_file.Dispose();
    }

    public class FileReaderImpl : IDCCFileReader
    {
        readonly FileStream m_file;

        FileReaderImpl(FileStream file)
        {
            m_file = file;
        }

        public static IDCCFileReader Wrap(FileStream file) => new FileReaderImpl(file);

        public void Seek(ulong offset) => m_file.Position = (long)offset;

        public Task<int> ReadAsync(byte[] buffer, CancellationToken token) => m_file.ReadAsync(buffer, 0, buffer.Length, token);
    }

    internal static void ReportProgress(IDCCTransferDelegate del, ulong done, ulong size)
    {
        del.SetProgress(done);
        del.SetPercentDone(size == 0 ? 100 : (uint)(done * 100 / size));
        del.StatusText = size == ~0UL ? $"{done} bytes" : $"{done} of {size} bytes";
    }

    internal static void ReportFinished(IDCCTransferDelegate del, Exception? e)
    {
        del.ToggleRunning(false);
        del.StatusText = e == null ? "Done" : "Failed: " + e.Message;
        del.OnFinished(e);
    }
}
