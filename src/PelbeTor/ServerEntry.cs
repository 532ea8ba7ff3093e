/*
 * Holds one machine's account and its pinned endpoints, and CertificateFor returns the fingerprint
 * pinned to an exact host and port pair, throwing for any other pair.
 */
using System;

namespace PelbeTor {
internal sealed class ServerEntry {
    public string Id, UserName, Domain, NewHost, OldHost;
    public string Certificate, OldCertificate;
    public int NewPort, OldPort;
    public bool IdentityVerified, RequiresVerifiedIdentity = true;
    /// <summary>
    /// Gives UserName alone when Domain is null or empty, otherwise Domain, a backslash, then
    /// UserName.
    /// </summary>
    public string Account{get{return string.IsNullOrEmpty(Domain)?UserName:(Domain+"\\"+UserName);}}
    public string CertificateFor(string host,int port){
        if(host==NewHost&&port==NewPort)return Certificate;
        if(!string.IsNullOrEmpty(OldHost)&&host==OldHost&&port==OldPort)return OldCertificate;
        throw new InvalidOperationException("入口不在固定映射中，已停止连接");
    }
}
}
