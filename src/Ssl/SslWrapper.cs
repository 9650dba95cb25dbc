/*
 * Declares P/Invoke entry points into the native 'shim' library, all using the Cdecl convention,
 * for connection handles, reads and writes, certificate helpers, compression, DNS rewriting and
 * logging. shim_connect is the managed entry for connecting: it packs its flat parameter list into
 * a ConnectArgs and a SpaArgs struct and passes both by reference to the native function. It
 * returns the handle, and SslSocket treats a handle of 0 as failure. The uint handle from connect
 * is the value passed to read, write, get_last_error, get_nat_mode and disconnect.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Shared.Vpn;

namespace Shared.Ssl;

public static class SslWrapper
{
    private const string DLLNAME = "shim";

    /// <summary>
    /// The native shim_connect is exposed as shim_connect_native, and the managed wrapper named
    /// shim_connect below builds its struct arguments.
    /// </summary>
    [DllImport(DLLNAME, EntryPoint = "shim_connect", CallingConvention = CallingConvention.Cdecl)]
    public static extern uint shim_connect_native(ref ConnectArgs args, ref SpaArgs spa, out VpnDriverError vpnDriverError);

    [DllImport(DLLNAME, CallingConvention = CallingConvention.Cdecl)]
    public static extern void shim_disconnect(uint handle);

    [DllImport(DLLNAME, CallingConvention = CallingConvention.Cdecl)]
    public static extern void shim_get_last_error(uint handle, out VpnDriverError error);

    /// <summary>
    /// This import is private and returns IntPtr so that shim_get_nat_mode can handle a null
    /// pointer and copy the text itself, without the marshaller releasing the native string.
    /// </summary>
    [DllImport(DLLNAME, EntryPoint = "shim_get_nat_mode", CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr shim_get_nat_mode_native(uint handle);

    [DllImport(DLLNAME, CallingConvention = CallingConvention.Cdecl)]
    public static extern int shim_fd_read(int fd, byte[] buf, int len, int timeout);

    [DllImport(DLLNAME, CallingConvention = CallingConvention.Cdecl)]
    public static extern int shim_read(uint handle, byte[] buf, int len, int timeout);

    [DllImport(DLLNAME, CallingConvention = CallingConvention.Cdecl)]
    public static extern int shim_write(uint handle, byte[] buf, int len, int timeout);

    /// <summary>
    /// With a string return type, the interop marshaller reads the returned pointer as a native
    /// string and releases it with CoTaskMemFree, so the native side must allocate it in a way that
    /// release accepts.
    /// </summary>
    [DllImport(DLLNAME, CallingConvention = CallingConvention.Cdecl)]
    public static extern string shim_pkcs12_create(
        [MarshalAs(UnmanagedType.LPStr)] string clientCertificate, [MarshalAs(UnmanagedType.LPStr)] string clientPrivateKey);

    [DllImport(DLLNAME, CallingConvention = CallingConvention.Cdecl)]
    public static extern string shim_rsa_keygen(int keySize);

    /// <summary>
    /// Native code calls back through this delegate, so the caller must keep the delegate instance
    /// referenced while it is registered, or the garbage collector can collect it while native code
    /// still holds the pointer.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate void LogCallback(string output);

    /// <summary>
    /// NoLog is -1 and the two levels are 1 and 2; the enum is passed as an int to
    /// shim_set_log_callback.
    /// </summary>
    public enum ShimLogLevel : int
    {
        NoLog = -1,
        Level1 = 1,
        Level2 = 2,
    }

    [DllImport(DLLNAME, CallingConvention = CallingConvention.Cdecl)]
    public static extern void shim_set_log_callback(
        [MarshalAs(UnmanagedType.FunctionPtr)] LogCallback callbackPointer,
        ShimLogLevel logLevel);

    [DllImport(DLLNAME, CallingConvention = CallingConvention.Cdecl)]
    public static extern string shim_get_ssl_version();

    [DllImport(DLLNAME, CallingConvention = CallingConvention.Cdecl)]
    public static extern int shim_read_packet(uint handle, byte[] buf, int len, int timeout);

    /// <summary>
    /// Each side takes an offset on one buffer only: unpack reads inbuf from inpos, and pack writes
    /// outbuf from outpos, with inlen and outlen as lengths.
    /// </summary>
    [DllImport(DLLNAME, CallingConvention = CallingConvention.Cdecl)]
    public static extern int shim_unpack(byte compressionAlgorithm,
                                         byte[] inbuf, int inpos, int inlen,
                                         byte[] outbuf, int outlen);

    [DllImport(DLLNAME, CallingConvention = CallingConvention.Cdecl)]
    public static extern int shim_pack(byte compressionAlgorithm,
                                       byte[] inbuf, int inlen,
                                       byte[] outbuf, int outpos, int outlen);

    [DllImport(DLLNAME, CallingConvention = CallingConvention.Cdecl)]
    public static extern void shim_log_device(string msg);

    /// <summary>
    /// Field order and the one-byte bool marshalling must match the native struct, because C#
    /// structs are laid out sequentially by default and this one is passed by reference.
    /// </summary>
    public struct ConnectArgs
    {
        [MarshalAs(UnmanagedType.LPStr)] public string id;
        [MarshalAs(UnmanagedType.LPStr)] public string hostname;
        [MarshalAs(UnmanagedType.LPStr)] public string ip;
        public int port;
        public int timeout;
        [MarshalAs(UnmanagedType.I1)] public bool tunnel;
        [MarshalAs(UnmanagedType.I1)] public bool dtls;
        [MarshalAs(UnmanagedType.I1)] public bool quic;
        [MarshalAs(UnmanagedType.I1)] public bool no_crl;
        [MarshalAs(UnmanagedType.LPStr)] public string p12;
        [MarshalAs(UnmanagedType.LPStr)] public string ca;
        [MarshalAs(UnmanagedType.LPStr)] public string realip;
        [MarshalAs(UnmanagedType.LPStr)] public string clientVersion;
        [MarshalAs(UnmanagedType.LPStr)] public string connectionBrokers;
    }

    public struct SpaArgs
    {
        [MarshalAs(UnmanagedType.LPStr)] public string mode;
        [MarshalAs(UnmanagedType.LPStr)] public string name;
        [MarshalAs(UnmanagedType.LPStr)] public string key;
    }

    /// <summary>
    /// Result of shim_mum_enable: 0 is success, and negative values name the failure.
    /// </summary>
    public enum ShimMumResult : int
    {
        OK = 0,
        NO_SYSTEM_DIR = -1,
        NO_DLL = -2,
        BAD_DLL = -3,
        FILTER_INIT = -4,
        UNKNOWN = -99,
    }

    [DllImport(DLLNAME, CallingConvention = CallingConvention.Cdecl)]
    public static extern ShimMumResult shim_mum_enable();

    [DllImport(DLLNAME, CallingConvention = CallingConvention.Cdecl)]
    public static extern int shim_mum_add_mapping(
        [MarshalAs(UnmanagedType.LPStr)] string ip);

    [DllImport(DLLNAME, CallingConvention = CallingConvention.Cdecl)]
    public static extern int shim_mum_remove_mapping();

    /// <summary>
    /// Returns a native context that shim_dns_rewrite_request and shim_dns_rewrite_reply take;
    /// shim_dns_rewrite_destroy releases it, after which the pointer must not be used.
    /// </summary>
    [DllImport(DLLNAME, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr shim_dns_rewrite_create(
            [MarshalAs(UnmanagedType.LPStr)] string dns_servers,
            [MarshalAs(UnmanagedType.LPStr)] string search_domains);

    [DllImport(DLLNAME, CallingConvention = CallingConvention.Cdecl)]
    public static extern void shim_dns_rewrite_request(IntPtr ctx, byte[] pkt, int pktlen);

    [DllImport(DLLNAME, CallingConvention = CallingConvention.Cdecl)]
    public static extern void shim_dns_rewrite_reply(IntPtr ctx, byte[] pkt, int pktlen);

    [DllImport(DLLNAME, CallingConvention = CallingConvention.Cdecl)]
    public static extern void shim_dns_rewrite_destroy(IntPtr ctx);

    /// <summary>
    /// Always sends no_crl as false, passes overrideSrcIp as realip and passes the CA certificate
    /// as ca.
    /// </summary>
    public static uint shim_connect(string id, string hostname, string ip, int port, int timeout, bool tunnel,
        bool dtls, bool quic, string clientP12, string caCertificate, string spaMode, string spaName, string spaKey,
        string overrideSrcIp, string clientVersion, string connectionBrokers, out VpnDriverError vpnDriverError)
    {
        var cargs = new ConnectArgs
        {
            id = id,
            hostname = hostname,
            ip = ip,
            port = port,
            timeout = timeout,
            tunnel = tunnel,
            dtls = dtls,
            quic = quic,
            no_crl = false,
            p12 = clientP12,
            ca = caCertificate,
            realip = overrideSrcIp,
            clientVersion = clientVersion,
            connectionBrokers = connectionBrokers
        };

        var spa = new SpaArgs
        {
            mode = spaMode,
            name = spaName,
            key = spaKey
        };

        return shim_connect_native(ref cargs, ref spa, out vpnDriverError);
    }

    /// <summary>
    /// Returns null when the native call gives a null pointer, and otherwise a managed copy of the
    /// ANSI string.
    /// </summary>
    public static string shim_get_nat_mode(uint handle)
    {
        var ptr = shim_get_nat_mode_native(handle);
        return (ptr == IntPtr.Zero) ? null : Marshal.PtrToStringAnsi(ptr);
    }
}
