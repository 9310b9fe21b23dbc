using System.Net;
using System.Net.Sockets;

namespace Shared.Utility;

public static class DNSLookup
{
    /// <exception cref="SocketException">The lookup failed or the answer holds no address.</exception>
    /// <exception cref="IOException">No answer within the timeout.</exception>
    public static void Resolve(string host, int timeoutSeconds, out IPHostEntry entry)
    {
        var lookup = Dns.BeginGetHostEntry(host, null, null);
        if (!lookup.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(timeoutSeconds)))
        {
            throw new IOException($"no answer for {host} within {timeoutSeconds} s");
        }
        entry = Dns.EndGetHostEntry(lookup);
        if (entry.AddressList.Length == 0)
        {
            throw new SocketException((int)SocketError.HostNotFound);
        }
    }
}
