/*
 * Wraps a TCP connection, optionally under TLS, as one stream that is either opened as a client or
 * accepted as a single incoming connection. Open resolves the host and tries each resolved address
 * in turn until one connects. With TLS, the network stream is wrapped in an SslStream whose
 * certificate check follows the verifySSL setting. SendAsync and ReadAsync pass straight through
 * to the current stream, Close releases both client and stream, and the static helpers resolve
 * names for display and choose an address for DCC.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Net.Security;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using IRCUtils;

namespace monochrome
{
   class NetStream : IDisposable
   {
      TcpClient?    client;
      Stream?       stream;


      /// <summary>
      /// Each part is closed separately with its errors ignored, and both fields are cleared, so
      /// Close can be called repeatedly.
      /// </summary>
      public void Close()
      {
         if (client != null)
            try { client.Close(); }
            catch { }
         client = null;

         if (stream != null)
            try { stream.Close(); }
            catch { }
         stream = null;
      }


      bool RemoteCertificateValidationCallbackImpl(
                                          object sender,
                                          X509Certificate? certificate,
                                          X509Chain? chain,
                                          SslPolicyErrors sslPolicyErrors)
      {
         // Accepts the certificate only when the platform reports no policy errors.
         return sslPolicyErrors == SslPolicyErrors.None;
      }

      bool RemoteCertificateValidationCallbackDummy(
                                          object sender,
                                          X509Certificate? certificate,
                                          X509Chain? chain,
                                          SslPolicyErrors sslPolicyErrors)
      {
         // Used when verifySSL is off: every certificate is accepted.
         return true;
      }


      public async Task Accept(IPAddress address, int port, CancellationToken token)
      {
         TcpListener listener = new TcpListener(address, port);
         try
         {
            // A backlog of one is enough, because only the first connection is taken and the
            // listener is stopped afterwards in every case.
            listener.Start(1);

            Task<TcpClient> accept = listener.AcceptTcpClientAsync();
            // The infinite delay completes only on cancellation, so this wait ends when a client
            // arrives or the token fires, and the next line throws in the second case.
            await Task.WhenAny(accept, Task.Delay(Timeout.Infinite, token));
            token.ThrowIfCancellationRequested();
            this.client = accept.Result;
            this.client.NoDelay = true;

            this.stream = this.client.GetStream();
         }
         finally
         {
            listener.Stop();
         }
      }

      // async
      public async Task Open(NetStreamArg arg, CancellationToken token)
      {
         IPHostEntry hostEntry = await ResolveHostNameInner(arg.remoteHost);
         token.ThrowIfCancellationRequested();

         if (hostEntry.AddressList.Length == 0)
            throw new Exception("DNS failure - empty address list");

         Exception? rethrow_me = null;
         // Addresses are tried in DNS order and a failure moves on to the next one. The first
         // failure is kept, so if no address connects, the error from the first address is thrown.
         foreach(IPAddress address in hostEntry.AddressList)
         {
            try
            {
               await openEndPoint(new IPEndPoint(address, arg.remotePort), arg);
            }
            catch(Exception e)
            {
               if(rethrow_me == null)
                  rethrow_me = e;
               continue;
            }
            return; // successfully opened
         }

         if (rethrow_me != null)
            throw rethrow_me;
      }

      private async Task openEndPoint(IPEndPoint endPoint, NetStreamArg arg)
      {
         try
         {
            this.client = new TcpClient(endPoint.AddressFamily);

            await this.client.ConnectAsync(endPoint.Address, endPoint.Port);
            this.client.NoDelay = true;

            this.stream = this.client.GetStream();

            if (arg.useSSL)
            {
               RemoteCertificateValidationCallback certificateValidation;
               RemoteCertificateValidationCallback impl_callback =
                  new RemoteCertificateValidationCallback(RemoteCertificateValidationCallbackImpl);
               RemoteCertificateValidationCallback dummy_callback =
                  new RemoteCertificateValidationCallback(RemoteCertificateValidationCallbackDummy);

               if (arg.verifySSL)
                  certificateValidation = impl_callback;
               else
                  certificateValidation = dummy_callback;

               var secureStream = new SslStream(this.stream, false, certificateValidation);
               // The TLS stream replaces the plain one so later reads and writes are encrypted,
               // and the server certificate is checked against the remote host name.
               this.stream = secureStream;

               await secureStream.AuthenticateAsClientAsync(arg.remoteHost);
            }
         }
         catch
         {
            // A failure while connecting or handshaking closes whatever was opened, so the next
            // address attempt starts from empty fields.
            Close();
            throw;
         }
      }

      public async Task SendAsync(byte[] buffer, int offset, int count, CancellationToken token)
      {
         await this.stream.WriteAsync(buffer, offset, count, token);
      }

      public async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken token)
      {
         return await this.stream.ReadAsync(buffer, offset, count, token);
      }

      void IDisposable.Dispose()
      {
         Close();
      }

      public static async Task<string> ResolveHostName(string inHostName)
      {
         IPHostEntry hostEntry = await ResolveHostNameInner(inHostName);
         string output = "";

         string netAddressList = ArrayHelper.MakeListString(hostEntry.AddressList);
         // When the address list renders exactly as the input and a host name is known, only the
         // host name is returned; otherwise the addresses are listed, followed by the host name if
         // it differs from the input.
         if (netAddressList == inHostName && hostEntry.HostName != null)
         {
            output += hostEntry.HostName;
         }
         else
         {
            output += netAddressList;

            if (hostEntry.HostName != null && hostEntry.HostName != inHostName)
               output += "; Host Name: " + hostEntry.HostName;
         }

         return output;
      }

      private static async Task<IPHostEntry> ResolveHostNameInner(string hostName)
      {
         IPAddress? parsedIP;
         if (IPAddress.TryParse(hostName, out parsedIP))
         {
            var hostEntryIPBypass = new IPHostEntry();
            hostEntryIPBypass.AddressList = new IPAddress[] { parsedIP };
            return hostEntryIPBypass;
         }
         else
            return await Dns.GetHostEntryAsync(hostName);
      }

      public static async Task<string> ResolveHostNameForDCC(string hostName)
      {
         IPHostEntry hostEntry = await ResolveHostNameInner(hostName);

         // IPv4 is preferred and passed through the DCC formatter; failing that, the first IPv6
         // address is returned as text, and failing that, the first address of any family.
         foreach (IPAddress address in hostEntry.AddressList)
         {
            if (address.AddressFamily == AddressFamily.InterNetwork)
               return Formatting.formatDCCIP(address.ToString());
         }

         foreach (IPAddress address in hostEntry.AddressList)
         {
            if (address.AddressFamily == AddressFamily.InterNetworkV6)
               return address.ToString();
         }

         foreach (IPAddress address in hostEntry.AddressList)
         {
            return address.ToString();
         }
            
         // Reached only when the address list is empty.
         throw new Exception("Could not resolve own address"); 
      }
   }
}
