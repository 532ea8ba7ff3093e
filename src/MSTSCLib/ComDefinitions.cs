/*
 * Declares, as embedded COM type-identified interfaces, just the Remote Desktop ActiveX control
 * members the launcher calls. Each Guid must equal the control's own interface id so the runtime
 * treats these as equivalent to the real types. Each interface extends the previous version, so a
 * later one exposes every earlier member.
 */
using System;
using System.Runtime.InteropServices;

namespace MSTSCLib {
[ComImport][TypeIdentifier][Guid("809945CC-4B3B-4A92-A6B0-DBF9B5F2EF2D")]
public interface IMsTscAdvancedSettings { }
/// <summary>
/// These are dispatch-based, so each property binds by its DispId. Changing a number reaches a
/// different property of the control.
/// </summary>
[ComImport][TypeIdentifier][Guid("3C65B4AB-12B3-465B-ACD4-B8DAD3BFF9E2")]
public interface IMsRdpClientAdvancedSettings : IMsTscAdvancedSettings {
    int RDPPort{[DispId(108)]get;[DispId(108)][param:In]set;}
    bool SmartSizing{[DispId(184)]get;[DispId(184)][param:In]set;}
    bool RedirectDrives{[DispId(191)]get;[DispId(191)][param:In]set;}
    bool RedirectPrinters{[DispId(192)]get;[DispId(192)][param:In]set;}
    bool RedirectPorts{[DispId(193)]get;[DispId(193)][param:In]set;}
}
[ComImport][TypeIdentifier][Guid("19CD856B-C542-4C53-ACEE-F127E3BE1A59")]
public interface IMsRdpClientAdvancedSettings3 : IMsRdpClientAdvancedSettings { }
[ComImport][TypeIdentifier][Guid("FBA7F64E-7345-4405-AE50-FA4A763DC0DE")]
public interface IMsRdpClientAdvancedSettings4 : IMsRdpClientAdvancedSettings3 {
    /// <summary>
    /// Unsigned, unlike the int-typed RDPPort and PerformanceFlags, so values must fit uint.
    /// </summary>
    uint AuthenticationLevel{[DispId(212)]get;[DispId(212)][param:In]set;}
}
[ComImport][TypeIdentifier][Guid("FBA7F64E-6783-4405-DA45-FA4A763DABD0")]
public interface IMsRdpClientAdvancedSettings5 : IMsRdpClientAdvancedSettings4 {
    int ContainerHandledFullScreen{[DispId(173)]get;[DispId(173)][param:In]set;} bool DisplayConnectionBar{[DispId(187)]get;[DispId(187)][param:In]set;}
    int PerformanceFlags{[DispId(200)]get;[DispId(200)][param:In]set;}
    bool ConnectionBarShowMinimizeButton{[DispId(210)]get;[DispId(210)][param:In]set;} bool ConnectionBarShowRestoreButton{[DispId(211)]get;[DispId(211)][param:In]set;}
    uint AudioRedirectionMode{[DispId(215)]get;[DispId(215)][param:In]set;}
}
[ComImport][TypeIdentifier][Guid("26036036-4010-4578-8091-0DB9A1EDF9C3")]
public interface IMsRdpClientAdvancedSettings7 : IMsRdpClientAdvancedSettings5 { }
[ComImport][TypeIdentifier][Guid("89ACB528-2557-4D16-8625-226A30E97E9A")]
public interface IMsRdpClientAdvancedSettings8 : IMsRdpClientAdvancedSettings7 { bool BandwidthDetection{[DispId(236)]get;[DispId(236)][param:In]set;} }
[TypeIdentifier][ComImport][Guid("F50FA8AA-1C7D-4F59-B15C-A90CACAE1FCB")][InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IMsRdpClientNonScriptable4 { }
/// <summary>
/// This interface is IUnknown-only and carries no DispIds, so each member binds by its position in
/// declaration order. Reordering or inserting members calls the wrong slot.
/// </summary>
[TypeIdentifier][ComImport][Guid("4F6996D5-D7B1-412C-B0FF-063718566907")][InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IMsRdpClientNonScriptable5 : IMsRdpClientNonScriptable4 {
    /// <summary>
    /// Write-only, so a password can be set but never read back through this interface. It is
    /// marshalled as a BSTR.
    /// </summary>
    string ClearTextPassword {[param:In][param:MarshalAs(UnmanagedType.BStr)]set;}
    bool PromptForCredentials {get;[param:In]set;} bool NegotiateSecurityLayer {get;[param:In]set;}
    bool EnableCredSspSupport {get;[param:In]set;} bool AllowCredentialSaving {get;[param:In]set;}
    bool PromptForCredsOnClient {get;[param:In]set;} bool AllowPromptingForCredentials {get;[param:In]set;}
}
[ComImport][TypeIdentifier][Guid("92B4A539-7115-4B7C-A5A9-E5D9EFC2780A")]
public interface IMsRdpClient {
    string Server{[DispId(1)]get;[DispId(1)][param:In]set;} string Domain{[DispId(2)]get;[DispId(2)][param:In]set;}
    string UserName{[DispId(3)]get;[DispId(3)][param:In]set;}
    string DisconnectedText{[DispId(4)]get;[DispId(4)][param:In]set;} string ConnectingText{[DispId(5)]get;[DispId(5)][param:In]set;}
    short Connected{[DispId(6)]get;}
    int DesktopWidth{[DispId(12)]get;[DispId(12)][param:In]set;} int DesktopHeight{[DispId(13)]get;[DispId(13)][param:In]set;}
    string FullScreenTitle{[DispId(19)][param:In]set;}
    [DispId(30)]void Connect(); [DispId(31)]void Disconnect();
    int ColorDepth{[DispId(100)]get;[DispId(100)][param:In]set;}
    IMsRdpClientAdvancedSettings AdvancedSettings2{[DispId(101)][return:MarshalAs(UnmanagedType.Interface)]get;}
    bool FullScreen{[DispId(104)]get;[DispId(104)][param:In]set;}
}
[ComImport][TypeIdentifier][Guid("91B7CBC5-A72E-4FA0-9300-D647D7E897FF")]
public interface IMsRdpClient3 : IMsRdpClient { }
/// <summary>
/// DispId 400 returns the settings object, typed as IMsRdpClientAdvancedSettings4 so its inherited
/// members are reachable.
/// </summary>
[ComImport][TypeIdentifier][Guid("095E0738-D97D-488B-B9F6-DD0E8D66C0DE")] public interface IMsRdpClient4 : IMsRdpClient3 { IMsRdpClientAdvancedSettings4 AdvancedSettings5{[DispId(400)][return:MarshalAs(UnmanagedType.Interface)]get;} }
[ComImport][TypeIdentifier][Guid("4247E044-9271-43A9-BC49-E2AD9E855D62")]
public interface IMsRdpClient8 : IMsRdpClient4 { }
/// <summary>
/// All seven values go by value as uint, in this fixed order, under DispId 802.
/// </summary>
[ComImport][TypeIdentifier][Guid("28904001-04B6-436C-A55B-0AF1A0883DC9")]
public interface IMsRdpClient9 : IMsRdpClient8 { [DispId(802)]void UpdateSessionDisplaySettings([In]uint ulDesktopWidth,[In]uint ulDesktopHeight,[In]uint ulPhysicalWidth,[In]uint ulPhysicalHeight,[In]uint ulOrientation,[In]uint ulDesktopScaleFactor,[In]uint ulDeviceScaleFactor); }
}
