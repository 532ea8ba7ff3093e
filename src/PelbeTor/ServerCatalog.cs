/*
 * Builds a fixed list of machine entries once and offers lookup and checks over it. Find resolves
 * a typed key to an entry, and RequireIdentity then rejects entries that are unconfirmed or carry
 * malformed pins. KnownCertificate answers whether a host and fingerprint pair appears anywhere in
 * the list. ValidPin is the shared format rule behind both checks.
 */
using System;
using System.Text.RegularExpressions;

namespace PelbeTor {
internal static class ServerCatalog {
    /// <summary>
    /// Built once, when the class is first used, and every lookup below scans this array in order.
    /// </summary>
    public static readonly ServerEntry[] Items=VerifiedIdentities.Create();
    /// <summary>
    /// A null key gives null, and the key is trimmed first. It then matches UserName or Account
    /// case-insensitively, or Id exactly, and the first hit in array order wins. For example, "
    /// PLAYER004 " finds entry 004, but "4" finds nothing because Id needs the full "004".
    /// </summary>
    public static ServerEntry Find(string key){if(key==null)return null;key=key.Trim();foreach(ServerEntry entry in Items)if(String.Equals(key,entry.UserName,StringComparison.OrdinalIgnoreCase)||key==entry.Id||String.Equals(key,entry.Account,StringComparison.OrdinalIgnoreCase))return entry;return null;}
    /// <summary>
    /// \A and \z anchor the whole string, so a trailing newline fails where $ would pass. It needs
    /// exactly 64 characters, and lowercase hex is rejected.
    /// </summary>
    public static bool ValidPin(string value){return value!=null&&Regex.IsMatch(value,"\\A[A-F0-9]{64}\\z");}
    /// <summary>
    /// The item must be non-null, since it is read without a check. The old pin is only required
    /// when OldHost is set, which matches when CertificateFor ever returns it.
    /// </summary>
    public static void RequireIdentity(ServerEntry item){
        if(!item.IdentityVerified)throw new InvalidOperationException("入口身份待核验，请联系管理员获取更新客户端");
        if(!ValidPin(item.Certificate)||(!String.IsNullOrEmpty(item.OldHost)&&!ValidPin(item.OldCertificate)))throw new InvalidOperationException("入口证书信息无效，已停止连接");
    }
    /// <summary>
    /// Only host and pin are compared, not port, so a pin matches on any port of that host.
    /// Rejecting invalid pins first also rules out null, so entries with no old endpoint, whose
    /// OldCertificate is null, never match on that side.
    /// </summary>
    public static bool KnownCertificate(string host,string pin){if(!ValidPin(pin))return false;foreach(ServerEntry e in Items)if((e.NewHost==host&&e.Certificate==pin)||(e.OldHost==host&&e.OldCertificate==pin))return true;return false;}
}
/// <summary>
/// A new array comes back on each call. Entries 001 to 003 pair a second host with the same port
/// and pin as their first. The rest leave OldHost empty, with OldPort 0 and OldCertificate null,
/// and the checks above skip those fields.
/// </summary>
internal static class VerifiedIdentities {
    public static ServerEntry[] Create(){
        return new ServerEntry[]{
new ServerEntry{Id="001",UserName="player001",Domain="",NewHost="203.0.113.10",NewPort=51651,Certificate="736DF2BB00966ED7F36097D9AFF9BDDFE393971FDF1E28C06537703A7AE1D674",IdentityVerified=true,OldHost="203.0.113.20",OldPort=51651,OldCertificate="736DF2BB00966ED7F36097D9AFF9BDDFE393971FDF1E28C06537703A7AE1D674"},
new ServerEntry{Id="002",UserName="player002",Domain="",NewHost="203.0.113.10",NewPort=58627,Certificate="51BA19AF03263EB40D5BBC5FCB7AA696D168690A84B954B6D6FD914A26DF93CA",IdentityVerified=true,OldHost="203.0.113.20",OldPort=58627,OldCertificate="51BA19AF03263EB40D5BBC5FCB7AA696D168690A84B954B6D6FD914A26DF93CA"},
new ServerEntry{Id="003",UserName="player003",Domain="",NewHost="203.0.113.10",NewPort=57679,Certificate="A159A3ACDC3783425CF84A358FCCD4314EAA06AEA238D9C1EFB5D63F0CDD7828",IdentityVerified=true,OldHost="203.0.113.20",OldPort=57679,OldCertificate="A159A3ACDC3783425CF84A358FCCD4314EAA06AEA238D9C1EFB5D63F0CDD7828"},
new ServerEntry{Id="004",UserName="player004",Domain="",NewHost="203.0.113.10",NewPort=51654,Certificate="E78170BA6139BD38973F36641A16F208A6607711DE56344B1B93C6E427D242C8",IdentityVerified=true},
new ServerEntry{Id="005",UserName="player005",Domain="",NewHost="203.0.113.10",NewPort=51655,Certificate="155227E6146C5DAD7712EFCDFF7923364E9038C74EB5CBCD601F81E216B369E7",IdentityVerified=true},
new ServerEntry{Id="006",UserName="player006",Domain="",NewHost="203.0.113.10",NewPort=51656,Certificate="9531E2CBF49F7D6A13827E05ADD8E86AF10126955C5C1DA95A9F8C3AE0AFE23B",IdentityVerified=true},
new ServerEntry{Id="007",UserName="player007",Domain="",NewHost="203.0.113.10",NewPort=51657,Certificate="EF4E5D09D72667701B69984A1F9214489C7E3DD11A59B9AB41CEF106AC6A4D30",IdentityVerified=true},
new ServerEntry{Id="008",UserName="player008",Domain="",NewHost="203.0.113.10",NewPort=51658,Certificate="5F479934472C3F8CF6D6E0BDD2756F8B3836F1EEE81D7A195B496808E8AF1FD1",IdentityVerified=true},
new ServerEntry{Id="009",UserName="player009",Domain="",NewHost="203.0.113.10",NewPort=51659,Certificate="F53ED39DA63A78FF0CA5104DDD4533AF68D9352F640E22BC2A26591CF4CBDFFD",IdentityVerified=true},
new ServerEntry{Id="010",UserName="player010",Domain="",NewHost="203.0.113.10",NewPort=51660,Certificate="DD69080F16EFF1828B548C8D4C532A54B7F64D9FAFE37046BDB7908406427304",IdentityVerified=true},
new ServerEntry{Id="011",UserName="player011",Domain="",NewHost="203.0.113.10",NewPort=51661,Certificate="B1B8CE75CA548C59901D49C696FEB7A44C5A930B19BEE7793243BD06053ABA6C",IdentityVerified=true},
new ServerEntry{Id="012",UserName="player012",Domain="ZALSAVIK-VM12",NewHost="203.0.113.30",NewPort=51659,Certificate="E56A5FC4FCA016E3923F4E491C410F39706BEE13BDCAD3ED7BF46436A3A3194A",IdentityVerified=true},
new ServerEntry{Id="013",UserName="player013",Domain="ZALSAVIK-VM13",NewHost="203.0.113.30",NewPort=51660,Certificate="43838E01AC72CBFD552ACC34F08CE122A9BE1B38CD68C5FBA98CE8CFA13396B6",IdentityVerified=true},
new ServerEntry{Id="014",UserName="player014",Domain="ZALSAVIK-VM14",NewHost="203.0.113.30",NewPort=51661,Certificate="D5C79992C86180CC4C4C60D30682A6A4604E74DC676D8139546C15A41DDE28B4",IdentityVerified=true},
new ServerEntry{Id="015",UserName="player015",Domain="ZALSAVIK-VM15",NewHost="203.0.113.30",NewPort=51662,Certificate="4F173F8D4C23F66EAE722636054DF2982BA63E9216CE1853AA60F1C003004234",IdentityVerified=true}};}
}
}
