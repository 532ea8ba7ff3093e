/*
 * Checks ServerCatalog's rules. Find accepts an id, a user name in upper case with surrounding
 * spaces, or a domain-qualified account, but rejects a partial id and returns null for null.
 * KnownCertificate needs the exact uppercase pin. CertificateFor returns a pin only for an entry's
 * own host and port pairs.
 */
using System;
using Xunit;

namespace PelbeTor.Tests {
public class ServerCatalogTests {
    [Fact]
    public void FindMatchesIdUserNameOrAccount() {
        Assert.Equal("004", ServerCatalog.Find(" PLAYER004 ").Id);
        Assert.Null(ServerCatalog.Find("4"));
        Assert.Equal("012", ServerCatalog.Find(@"ZALSAVIK-VM12\player012").Id);
        Assert.Null(ServerCatalog.Find(null));
    }

    [Fact]
    public void KnownCertificateNeedsTheExactUppercasePin() {
        ServerEntry entry = ServerCatalog.Find("001");
        Assert.True(ServerCatalog.KnownCertificate(entry.OldHost, entry.OldCertificate));
        Assert.False(ServerCatalog.KnownCertificate(entry.OldHost, entry.OldCertificate.ToLowerInvariant()));
    }

    [Fact]
    public void CertificateForAnswersOnlyThePinnedPairs() {
        var entry = new ServerEntry { NewHost = "127.0.0.1", NewPort = 3389, Certificate = "NEW", OldHost = "127.0.0.2", OldPort = 3390, OldCertificate = "OLD" };
        Assert.Equal("NEW", entry.CertificateFor("127.0.0.1", 3389));
        Assert.Equal("OLD", entry.CertificateFor("127.0.0.2", 3390));
        // Mixing one endpoint's host with the other's port is refused, so a pin is never chosen by
        // host or by port alone.
        var ex = Assert.Throws<InvalidOperationException>(() => entry.CertificateFor("127.0.0.1", 3390));
        Assert.StartsWith("入口不在固定映射中", ex.Message);
        Assert.Throws<InvalidOperationException>(() => entry.CertificateFor("127.0.0.2", 3389));
    }
}
}
