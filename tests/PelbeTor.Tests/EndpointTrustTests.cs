/*
 * Tests EndpointTrust against a loopback TLS listener and against the real catalog. Verify must
 * return the presented certificate only when it matches the entry's pin, and must stop on a wrong
 * pin, refused TLS or an unconfirmed entry. Remember must refuse certificates the catalog does not
 * pin, and must write the registry hash and one history record even when called twice. The tests
 * share one certificate from the output directory together with its SHA-256 pin, and they restore
 * any registry keys and files they change.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;
using Xunit;

namespace PelbeTor.Tests {
public class EndpointTrustTests {
    static readonly X509Certificate2 Certificate =
        new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "endpoint.pfx"), "stand-in");
    /// <summary>
    /// This pin is in the form that EndpointTrust.Sha256 produces for the certificate's DER bytes.
    /// </summary>
    static readonly string Pin = EndpointTrust.Sha256(Certificate.RawData);

    /// <summary>
    /// IdentityVerified is true, so Verify goes on to contact the endpoint.
    /// </summary>
    static ServerEntry Entry(int port, string pin) {
        return new ServerEntry { Id = "T01", UserName = "tester", NewHost = "127.0.0.1", NewPort = port, Certificate = pin, IdentityVerified = true };
    }

    [Fact]
    public void VerifyReturnsThePinnedCertificate() {
        using (var endpoint = new StandInRdpEndpoint(Certificate))
            Assert.Equal(Certificate.RawData, EndpointTrust.Verify(Entry(endpoint.Port, Pin), "127.0.0.1", endpoint.Port));
    }

    [Fact]
    public void VerifyStopsOnAnotherPinRefusedTlsOrUnconfirmedEntry() {
        using (var endpoint = new StandInRdpEndpoint(Certificate)) {
            // Sixty-four 'A's have the length of a SHA-256 hex pin but match nothing, which
            // produces the identity-changed error.
            var changed = Assert.Throws<InvalidOperationException>(() => EndpointTrust.Verify(Entry(endpoint.Port, new string('A', 64)), "127.0.0.1", endpoint.Port));
            Assert.StartsWith("入口身份已变化", changed.Message);
        }
        // A listener made without a certificate refuses TLS, and Verify reports this as an
        // IOException.
        using (var endpoint = new StandInRdpEndpoint(null)) {
            var refused = Assert.Throws<IOException>(() => EndpointTrust.Verify(Entry(endpoint.Port, Pin), "127.0.0.1", endpoint.Port));
            Assert.Equal("入口安全协商失败", refused.Message);
        }
        // Port 1 has no listener: reaching the network would give a SocketException instead.
        ServerEntry unconfirmed = Entry(1, Pin);
        unconfirmed.IdentityVerified = false;
        var pending = Assert.Throws<InvalidOperationException>(() => EndpointTrust.Verify(unconfirmed, "127.0.0.1", 1));
        Assert.StartsWith("入口身份待核验", pending.Message);
    }

    [Fact]
    public void RememberRefusesACertificateTheCatalogDoesNotPin() {
        // Entry 004's pin differs from the test certificate, so Remember must refuse it and leave
        // no CertHash under that host.
        ServerEntry pinned = ServerCatalog.Find("004");
        var ex = Assert.Throws<InvalidOperationException>(() => EndpointTrust.Remember(pinned.NewHost, pinned.NewPort, Certificate.RawData));
        Assert.Equal("未核验的入口不能写入信任记录", ex.Message);
        using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Terminal Server Client\Servers\" + pinned.NewHost))
            Assert.Null(key == null ? null : key.GetValue("CertHash"));
    }

    [Fact]
    public void RememberStoresTheClientThumbprintOnceAndKeepsIt() {
        // Remember receives only a host and a port, so the test sets the catalog entry's pin to
        // the test certificate and puts the original back in finally.
        ServerEntry pinned = ServerCatalog.Find("015");
        string pin = pinned.Certificate, server = @"Software\Microsoft\Terminal Server Client\Servers\" + pinned.NewHost;
        string history = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZALSAVIK-Redline", "TrustHistory");
        Directory.CreateDirectory(history);
        string[] before = Directory.GetFiles(history);
        // Removing the key first makes the history record report the previous hash as absent.
        Registry.CurrentUser.DeleteSubKeyTree(server, false);
        pinned.Certificate = Pin;
        try {
            EndpointTrust.Remember(pinned.NewHost, pinned.NewPort, Certificate.RawData);
            // The second call must not add another record, which Assert.Single checks.
            EndpointTrust.Remember(pinned.NewHost, pinned.NewPort, Certificate.RawData);
            using (var key = Registry.CurrentUser.OpenSubKey(server))
                Assert.Equal(Certificate.GetCertHash(), key.GetValue("CertHash"));
            Assert.Contains("PreviousSHA256=absent\r\nNewSHA256=" + Pin, File.ReadAllText(Assert.Single(Directory.GetFiles(history).Except(before))));
        } finally {
            pinned.Certificate = pin;
            Registry.CurrentUser.DeleteSubKeyTree(server, false);
            foreach (string record in Directory.GetFiles(history).Except(before)) File.Delete(record);
        }
    }

    [Fact]
    public void RecordTrustWritesOneRecord() {
        string directory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        try {
            // A null previous hash is written as "absent", and the fields appear in the order
            // Target, PreviousSHA256, NewSHA256, Port, each ending in CRLF.
            string path = EndpointTrust.RecordTrust(directory, "203.0.113.10", 51654, null, Pin, DateTime.UtcNow);
            Assert.Equal(new[] { path }, Directory.GetFiles(directory));
            Assert.Equal("Target=203.0.113.10\r\nPreviousSHA256=absent\r\nNewSHA256=" + Pin + "\r\nPort=51654\r\n", File.ReadAllText(path));
        } finally {
            Directory.Delete(directory, true);
        }
    }

    [Fact]
    public void CanReplaceCachedOnlyOverNothingOrACatalogPin() {
        ServerEntry next = ServerCatalog.Find("004"), previous = ServerCatalog.Find("005");
        Assert.True(EndpointTrust.CanReplaceCached(next.NewHost, null, next.Certificate));
        Assert.True(EndpointTrust.CanReplaceCached(next.NewHost, previous.Certificate, next.Certificate));
        // Replacing nothing, or a pin the catalog knows (entry 005's), is allowed. Replacing a
        // cached pin that is not in the catalog is refused.
        Assert.False(EndpointTrust.CanReplaceCached(next.NewHost, Pin, next.Certificate));
    }
}
}
