namespace Shared.Ssl;

/// <summary>
/// Stands in for the native TLS shim library: only its multi-user switch, which AppSettings reads;
/// the [Proxy] issue brings the whole stand-in in this same file.
/// </summary>
public static class SslWrapper
{
    public enum ShimMumResult
    {
        OK,
        NotSupported
    }

    /// <summary>Multi-user mode needs the native per-user tunnel service, which this stand-in lacks.</summary>
    public static ShimMumResult shim_mum_enable() => ShimMumResult.NotSupported;
}
