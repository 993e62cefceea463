/*
 * Turns a NetStream into a line-based text channel. Outgoing lines get CRLF and are encoded with
 * the configured encoding, and incoming bytes collect in a fixed 64 KB buffer that is scanned for
 * LF-terminated lines. ReadLinesLoop alternates network reads with ProcessIncoming, which decodes
 * each complete line, passes it to a callback and shifts the unused bytes to the front of the
 * buffer. ReadLine runs the same loop with a limit of one line.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;

namespace monochrome
{
   class NetStreamText : IDisposable
   {
      NetStream    impl;
      Encoding     textEncoding;
      Encoding     textEncodingIn;

      byte[]?      recvBuffer;
      int          recvBufferUsed;

      int          m_bufferParseOffset = 0;
      DateTime     m_lastRead;


      public NetStreamText(Encoding _textEncoding, NetStream? netStreamTakeOver = null)
      {
         textEncoding = _textEncoding;
         // A strict copy of the encoding that throws on invalid bytes, so DecodeString can detect
         // a bad line and switch to the fallback.
         textEncodingIn = Encoding.GetEncoding(_textEncoding.CodePage, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);

         recvBuffer = new byte[64*1024];
         impl = netStreamTakeOver ?? new NetStream();
      }


      // --------------
      // Main functions
      // --------------
      public async Task Accept(IPAddress address, int port, CancellationToken token)
      {
         await impl.Accept(address, port, token);
      }
      public async Task Open(NetStreamArg arg, CancellationToken token)
      {
         await impl.Open(arg, token);
      }

      public DateTime LastRead
      {
         get { lock (this) { return m_lastRead; } }
         set { lock (this) { m_lastRead = value; } }
      }

      public async Task CloseGracefully()
      {
         // attempt to absord whatever we're supposed to
         using (var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(2)))
            await ReadLinesLoop(delegate(string s) {}, cancel.Token);

         Close();
      }
      // ------------
      // Data functions
      // ------------

      // async
      public async Task SendLine(string Line)
      {
         await SendLine(Line, CancellationToken.None);
      }

      public async Task SendLine(string line, CancellationToken token)
      {
         line += "\r\n";
         byte[] bytes = textEncoding.GetBytes(line);

         await impl.SendAsync(bytes, 0, bytes.Length, token);
      }

      public void Close()
      {
         impl.Close();
      }

      void IDisposable.Dispose()
      {
         Close();
      }

      public async Task<string?> ReadLine(CancellationToken token)
      {
         string? ret = null;
         await ReadLinesLoop((string s) => {ret = s;}, token, 1);
         return ret;
      }

      public async Task ReadLinesLoop(Action<string> recv, CancellationToken token, int numRead = -1)
      {
         // Lines already in the buffer are handed on before the network is read again.
         ProcessIncoming(recv, token, ref numRead);
         // readRequested starts from the lines still wanted after the buffered ones are handled. A
         // value of -1 means no limit, because only positive counts are decremented, and 0 stops
         // the loop.
         for (int readRequested = numRead; readRequested != 0; )
         {
            token.ThrowIfCancellationRequested();
            try
            {
               // A full buffer with no line ending throws, and the catch below ends the loop; read
               // errors and a closed connection (count 0) end it the same way.
               if (recvBuffer.Length == recvBufferUsed)
                  throw new OverflowException();

               int count = await impl.ReadAsync(recvBuffer, recvBufferUsed, recvBuffer.Length - recvBufferUsed, token);
               if (count <= 0)
                  break;

               recvBufferUsed += count;
               LastRead = DateTime.Now;
            }
            catch
            {
               break;
            }

            // parse string
            ProcessIncoming(recv, token, ref readRequested);
         }
      }

      string DecodeString(byte[] bytes, int index, int count)
      {
         try
         {
            return textEncodingIn.GetString(bytes, index, count);
         }
         catch
         {
         }

         Encoding? fallback = null;
         // When strict decoding fails, the configured fallback encoding is used, or Latin-1 if
         // that name cannot be resolved; Latin-1 maps every byte to a character.
         try {fallback = Encoding.GetEncoding(ServerParams.fallbackCharEncodingName); } catch{}
         if(fallback == null)
            fallback = Encoding.Latin1;

         return fallback.GetString(bytes, index, count);
      }

      void ProcessIncoming(Action<string> recv, CancellationToken abort, ref int decrement)
      {
         // char scanning
         byte[] b = recvBuffer;
         int bufferUsed = recvBufferUsed;

         // newline scanning
         const byte ASCII_LF = 0x0a;
         const byte ASCII_CR = 0x0D;

         int lastOffset = 0;
         // Scanning resumes where the previous call stopped, so bytes already checked for LF are
         // not scanned again.
         int atAbs = m_bufferParseOffset;
         while (atAbs < bufferUsed)
         {
            int at = atAbs++;
            if (b[at] != ASCII_LF)
               continue;

            int bufferDelta = at + 1 - lastOffset;

            int lineLength = at - lastOffset;
            // Trailing CRs are trimmed, so "abc\r\n" yields "abc", and a bare LF also ends a line.
            for( ; lineLength > 0 && b[lastOffset + lineLength - 1] == ASCII_CR ; --lineLength)
               ;

            string str = DecodeString(b, lastOffset, lineLength);

            // invoke
            recv(str);

            lastOffset += bufferDelta;

            if (abort.IsCancellationRequested)
               break;

            if (decrement > 0)
            {
               if (--decrement == 0)
                  break;
            }
         }

         // Bytes scanned past the last full line stay in the buffer, and after the shift their
         // count is the new resume offset. For example, if 10 bytes were scanned and the last line
         // ended at 6, then 4 bytes move to the front and scanning resumes at 4.
         m_bufferParseOffset = atAbs - lastOffset;
         RecvBufferAdvance(lastOffset);

         abort.ThrowIfCancellationRequested();
      }

      private void RecvBufferAdvance(int delta)
      {
         if(delta > recvBufferUsed)
            throw new ArgumentOutOfRangeException();

         if (delta > 0)
         {
            // swap, since we're operating on bytes
            int take = recvBufferUsed - delta;

            // Copying in increasing index order is correct for this overlapping shift toward the
            // start of the buffer.
            for (int i = 0; i < take; ++i)
               recvBuffer[i] = recvBuffer[i + delta];

            recvBufferUsed = take;
         }
      }
   }
}
