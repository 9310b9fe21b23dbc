using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Shared.Extensions;
using Shared.Vpn;

namespace Shared.Ssl;

/// <summary>
/// Stands in for the native TLS shim library: a gateway tunnel is TLS over TCP (SslStream) whatever
/// protocol is asked for, kept in a handle table; packing is zlib. The p12 argument is a base64
/// PKCS#12 without password, the CA a PEM or base64 DER certificate and the only one trusted. It
/// checks no CRL and sends no single packet authorization knock.
/// </summary>
public static class SslWrapper
{
    public delegate void LogCallback(string message);

    public enum ShimLogLevel
    {
        Level0,
        Level1,
        Level2,
        Level3
    }

    public enum ShimMumResult
    {
        OK,
        NotSupported
    }

    private sealed record Tunnel(TcpClient Tcp, SslStream Tls);

    private const int Zlib = 2;
    private static readonly ConcurrentDictionary<uint, Tunnel> Tunnels = new();
    private static int _lastTunnel;
    private static LogCallback? _logCallback;
    private static ShimLogLevel _logLevel;

    public static string shim_get_ssl_version() => $"SslStream on {RuntimeInformation.FrameworkDescription}";

    public static void shim_set_log_callback(LogCallback callback, ShimLogLevel level)
    {
        _logCallback = callback;
        _logLevel = level;
    }

    /// <summary>Multi-user mode needs the native per-user tunnel service, which this stand-in lacks.</summary>
    public static ShimMumResult shim_mum_enable() => ShimMumResult.NotSupported;

    public static void shim_log_device(string message) => Write(ShimLogLevel.Level1, message);

    public static uint shim_connect(string name, string host, string ip, int port, int timeoutSeconds, bool verifyServerName,
                                    bool dtls, bool quic, string? p12, string? ca, string? spaMode, string? spaName,
                                    string? spaKey, string? serverName, string clientVersion, out VpnDriverError error)
    {
        X509Certificate2 client, trusted;
        try
        {
            client = X509CertificateLoader.LoadPkcs12(Convert.FromBase64String(p12 ?? ""), null);
            if (!client.HasPrivateKey)
            {
                return Fail(out error, VpnErrorCode.BadClientCertificate, "no private key");
            }
        }
        catch (Exception e) when (e is FormatException or CryptographicException)
        {
            return Fail(out error, VpnErrorCode.BadClientCertificate, e.Message);
        }
        try
        {
            trusted = ca?.StartsWith("-----BEGIN") == true
                ? X509Certificate2.CreateFromPem(ca)
                : X509CertificateLoader.LoadCertificate(Convert.FromBase64String(ca ?? ""));
        }
        catch (Exception e) when (e is FormatException or CryptographicException)
        {
            return Fail(out error, VpnErrorCode.BadCACertificate, e.Message);
        }

        var verdict = VpnErrorCode.None;
        var tcp = new TcpClient { ReceiveTimeout = timeoutSeconds * 1000, SendTimeout = timeoutSeconds * 1000 };
        try
        {
            var connecting = tcp.BeginConnect(ip, port, null, null);
            if (!connecting.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(timeoutSeconds)))
            {
                throw new TimeoutException($"no connection within {timeoutSeconds} s");
            }
            tcp.EndConnect(connecting);
            var tls = new SslStream(tcp.GetStream());
            tls.AuthenticateAsClient(new SslClientAuthenticationOptions
            {
                TargetHost = serverName ?? (host != "" ? host : ip),
                LocalCertificateSelectionCallback = (_, _, _, _, _) => client,
                RemoteCertificateValidationCallback = (_, certificate, _, errors) =>
                    (verdict = Verify(certificate, errors, trusted, verifyServerName)) == VpnErrorCode.None
            });
            tcp.ReceiveTimeout = 0;

            var tunnel = (uint)Interlocked.Increment(ref _lastTunnel);
            Tunnels[tunnel] = new Tunnel(tcp, tls);
            Write(ShimLogLevel.Level2, $"{name}: tunnel {tunnel} to {ip}:{port} over {tls.SslProtocol}, client {clientVersion}");
            error = new VpnDriverError(VpnErrorCode.None, "");
            return tunnel;
        }
        catch (Exception e) when (e is AuthenticationException or IOException or SocketException or TimeoutException)
        {
            tcp.Dispose();
            var code = verdict != VpnErrorCode.None ? verdict
                : e is AuthenticationException ? VpnErrorCode.BadClientCertificate
                : VpnErrorCode.ConnectionFailed;
            return Fail(out error, code, $"{name}: {ip}:{port}: {e.GetMessage()}");
        }
    }

    public static int shim_write(uint tunnel, byte[] buffer, int length)
    {
        if (!Tunnels.TryGetValue(tunnel, out var t))
        {
            return -1;
        }
        try
        {
            lock (t)
            {
                t.Tls.Write(buffer, 0, length);
                t.Tls.Flush();
            }
            return length;
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException or InvalidOperationException)
        {
            Write(ShimLogLevel.Level1, $"write to tunnel {tunnel} failed: {e.Message}");
            return -1;
        }
    }

    /// <summary>Reads exactly length bytes; 0 once the tunnel is closed. The proxy stand-in reads tunnels with it.</summary>
    internal static int shim_read(uint tunnel, byte[] buffer, int offset, int length)
    {
        if (!Tunnels.TryGetValue(tunnel, out var t))
        {
            return 0;
        }
        try
        {
            t.Tls.ReadExactly(buffer, offset, length);
            return length;
        }
        catch (Exception e) when (e is IOException or ObjectDisposedException or InvalidOperationException)
        {
            return 0;
        }
    }

    public static int shim_disconnect(uint tunnel)
    {
        if (!Tunnels.TryRemove(tunnel, out var t))
        {
            return -1;
        }
        t.Tls.Dispose();
        t.Tcp.Dispose();
        return 0;
    }

    /// <summary>Compresses src[0..length) into dst at offset; -1 when the result does not fit dstLength.</summary>
    public static int shim_pack(int type, byte[] src, int length, byte[] dst, int offset, int dstLength)
    {
        if (type != Zlib)
        {
            return -1;
        }
        using var packed = new MemoryStream();
        using (var zlib = new ZLibStream(packed, CompressionLevel.Optimal, leaveOpen: true))
        {
            zlib.Write(src, 0, length);
        }
        if (packed.Length > dstLength)
        {
            return -1;
        }
        Buffer.BlockCopy(packed.GetBuffer(), 0, dst, offset, (int)packed.Length);
        return (int)packed.Length;
    }

    /// <summary>Decompresses src[offset..offset+length) into dst; -1 when it is not zlib or does not fit dstLength.</summary>
    public static int shim_unpack(int type, byte[] src, int offset, int length, byte[] dst, int dstLength)
    {
        if (type != Zlib)
        {
            return -1;
        }
        try
        {
            using var zlib = new ZLibStream(new MemoryStream(src, offset, length), CompressionMode.Decompress);
            var n = zlib.ReadAtLeast(dst.AsSpan(0, dstLength), dstLength, throwOnEndOfStream: false);
            return n < dstLength || zlib.ReadByte() == -1 ? n : -1;
        }
        catch (InvalidDataException)
        {
            return -1;
        }
    }

    private static VpnErrorCode Verify(X509Certificate? certificate, SslPolicyErrors errors, X509Certificate2 trusted, bool verifyServerName)
    {
        if (certificate == null)
        {
            return VpnErrorCode.BadServerCertificate;
        }
        if (verifyServerName && errors.HasFlag(SslPolicyErrors.RemoteCertificateNameMismatch))
        {
            return VpnErrorCode.ServerNameError;
        }
        using var chain = new X509Chain();
        chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        chain.ChainPolicy.CustomTrustStore.Add(trusted);
        chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        return chain.Build(X509CertificateLoader.LoadCertificate(certificate.GetRawCertData()))
            ? VpnErrorCode.None
            : VpnErrorCode.BadServerCertificate;
    }

    private static uint Fail(out VpnDriverError error, VpnErrorCode code, string message)
    {
        error = new VpnDriverError(code, message);
        Write(ShimLogLevel.Level1, error.ToLogString());
        return 0;
    }

    private static void Write(ShimLogLevel level, string message)
    {
        if (level <= _logLevel)
        {
            _logCallback?.Invoke(message);
        }
    }
}
