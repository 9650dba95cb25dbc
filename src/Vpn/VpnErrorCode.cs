using System.Runtime.InteropServices;
using Shared.Client.Resources;
using Shared.Ssl.Exceptions;

namespace Shared.Vpn;

/// <summary>
/// Error codes of the native shim and of the VPN driver's RPC errors.
/// </summary>
public enum VpnErrorCode
{
    None = 0,
    ConnectionFailed = 1,
    ConnectionRefused = 2,
    ConnectionTimeout = 3,
    BadServerCertificate = 10,
    BadCACertificate = 11,
    ServerNameError = 12,
    BadClientCertificate = 13,
    CrlMissing = 14,
    CrlCertRevoked = 15
}

/// <summary>
/// The native shim's error report. The layout is shared with vpn_driver_error in stubs/shim/shim.c.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
public struct VpnDriverError
{
    public VpnErrorCode VpnErrorCode;

    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
    public string Message;

    public string ToLogString() => $"Error '{VpnErrorCode}': {Message}";
}

public static class VpnErrorCodeExtensions
{
    /// <summary>
    /// Server certificate errors become <see cref="CertificateInvalidException"/>, where a server
    /// certificate that the CA does not sign marks the CA as invalid; everything else is a
    /// connection failure.
    /// </summary>
    public static Exception ToException(this VpnErrorCode code) => code switch
    {
        VpnErrorCode.BadServerCertificate or VpnErrorCode.BadCACertificate => new CertificateInvalidException(true),
        VpnErrorCode.ServerNameError or VpnErrorCode.CrlMissing or VpnErrorCode.CrlCertRevoked => new CertificateInvalidException(false),
        _ => new SslConnectException($"{I18NHelper.Localize("Exception.ConnectionFail")} ({code})")
    };

    public static bool IsBadClientCertificate(this VpnErrorCode code) => code == VpnErrorCode.BadClientCertificate;
}
