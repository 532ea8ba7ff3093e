/*
 * Stand-in for a remote machine's RDP listener, compiled into the tests only. It takes one
 * connection on 127.0.0.1, answers the X.224 Connection Request with a Connection Confirm that
 * selects TLS, then completes a TLS 1.2 handshake with its certificate (endpoint.pfx, self-signed).
 * Made without a certificate it answers with a negotiation failure ("SSL not allowed by server").
 */
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace PelbeTor.Tests {
internal sealed class StandInRdpEndpoint : IDisposable {
    readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
    readonly X509Certificate2 certificate;

    public StandInRdpEndpoint(X509Certificate2 certificate) {
        this.certificate = certificate;
        listener.Start();
        Task.Run(() => Serve());
    }

    public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

    void Serve() {
        try {
            using (TcpClient client = listener.AcceptTcpClient()) {
                NetworkStream stream = client.GetStream();
                byte[] header = Read(stream, 4);
                Read(stream, header[2] * 256 + header[3] - 4);
                // TPKT, X.224 Connection Confirm, then the RDP negotiation response (2, TLS) or failure (3, code 2).
                byte[] confirm = certificate != null
                    ? new byte[] { 3, 0, 0, 19, 14, 0xD0, 0, 0, 0, 0, 0, 2, 0, 8, 0, 1, 0, 0, 0 }
                    : new byte[] { 3, 0, 0, 19, 14, 0xD0, 0, 0, 0, 0, 0, 3, 0, 8, 0, 2, 0, 0, 0 };
                stream.Write(confirm, 0, confirm.Length);
                if (certificate == null) return;
                using (var ssl = new SslStream(stream)) ssl.AuthenticateAsServer(certificate, false, SslProtocols.Tls12, false);
            }
        } catch (IOException) {
        } catch (AuthenticationException) {
        } catch (SocketException) {
        } catch (ObjectDisposedException) {
        }
    }

    static byte[] Read(Stream s, int n) {
        var b = new byte[n];
        for (int o = 0, r; o < n; o += r) if ((r = s.Read(b, o, n - o)) <= 0) throw new IOException("closed");
        return b;
    }

    public void Dispose() { listener.Stop(); }
}
}
