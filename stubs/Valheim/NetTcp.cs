// Stand-in for the game's transport: one TCP connection on loopback carrying length-prefixed packages.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

public class ZTcpSocket : ISocket
{
    private readonly TcpClient m_client;
    private readonly NetworkStream m_stream;
    private readonly ConcurrentQueue<ZPackage> m_received = new ConcurrentQueue<ZPackage>();
    private readonly string m_endPoint;
    private volatile string m_hostName;
    private volatile bool m_open = true, m_closed;

    // The client's side: connects and introduces itself by its player id (the first frame on the wire).
    public ZTcpSocket(string host, int port, string playerId)
    {
        IPAddress address = host == "localhost" ? IPAddress.Loopback : IPAddress.Parse(host);
        if (!IPAddress.IsLoopback(address)) throw new ArgumentException("Only loopback addresses are allowed: " + host);
        m_client = new TcpClient(address.AddressFamily) { NoDelay = true };
        m_client.Connect(address, port);
        m_stream = m_client.GetStream();
        m_hostName = host;
        m_endPoint = address + ":" + port;
        ZPackage hello = new ZPackage();
        hello.Write(playerId ?? "");
        Send(hello);
        StartReading(false);
    }

    // The server's side of an accepted connection: the host name is the id in the client's first frame.
    public ZTcpSocket(TcpClient accepted)
    {
        m_client = accepted;
        m_client.NoDelay = true;
        m_stream = m_client.GetStream();
        IPEndPoint remote = (IPEndPoint)m_client.Client.RemoteEndPoint;
        m_endPoint = remote.Address.MapToIPv4() + ":" + remote.Port;
        StartReading(true);
    }

    private void StartReading(bool expectHello) =>
        new Thread(() => ReadLoop(expectHello)) { IsBackground = true, Name = "net " + m_endPoint }.Start();

    private void ReadLoop(bool expectHello)
    {
        try
        {
            byte[] head = new byte[4];
            while (true)
            {
                ReadExactly(head);
                byte[] data = new byte[BitConverter.ToInt32(head, 0)];
                ReadExactly(data);
                ZPackage pkg = new ZPackage(data);
                if (expectHello) { m_hostName = pkg.ReadString(); expectHello = false; }
                else m_received.Enqueue(pkg);
            }
        }
        catch (Exception) { }
        m_open = false;
    }

    private void ReadExactly(byte[] buffer)
    {
        for (int got = 0, n; got < buffer.Length; got += n)
            if ((n = m_stream.Read(buffer, got, buffer.Length - got)) <= 0) throw new EndOfStreamException();
    }

    // Open until either side closes; packages that arrived before the other side closed are still handed out.
    public bool IsConnected() => m_open && !m_closed;
    public ZPackage Recv() => !m_closed && m_received.TryDequeue(out ZPackage pkg) ? pkg : null;
    public string GetHostName() => m_hostName ?? "";
    public string GetEndPointString() => m_endPoint;

    public void Send(ZPackage pkg)
    {
        if (!IsConnected()) return;
        byte[] data = pkg.GetArray();
        byte[] frame = new byte[data.Length + 4];
        BitConverter.GetBytes(data.Length).CopyTo(frame, 0);
        data.CopyTo(frame, 4);
        try { lock (m_stream) m_stream.Write(frame, 0, frame.Length); }
        catch (Exception) { m_open = false; }
    }

    // What was sent still reaches the other side before it sees the end of the stream.
    public void Close()
    {
        if (m_closed) return;
        m_closed = true;
        try { m_client.Client.Shutdown(SocketShutdown.Both); } catch (Exception) { }
        m_client.Close();
    }
}
