// Stand-in for SIPSorcery (not served here): RTP port range.
using System.Net;
using System.Net.Sockets;

namespace SIPSorcery.Sys;

public sealed class PortRange
{
    private readonly int _start, _end;
    private int _next;

    public PortRange(int startPort, int endPort) => (_start, _end, _next) = (startPort + (startPort & 1), endPort, startPort + (startPort & 1));

    /// <summary>Binds a UDP socket to the next free even port of the range.</summary>
    internal Socket Bind(IPAddress address)
    {
        for (var i = 0; i <= (_end - _start) / 2; i++)
        {
            int port;
            lock (this) (port, _next) = (_next, _next + 2 > _end ? _start : _next + 2);
            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            try { socket.Bind(new IPEndPoint(address, port)); return socket; }
            catch (SocketException) { socket.Dispose(); }
        }

        throw new SocketException((int)SocketError.AddressAlreadyInUse);
    }
}
