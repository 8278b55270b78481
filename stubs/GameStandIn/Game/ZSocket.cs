// Stand-in for Valheim (assembly_valheim): a connection to one peer (ZSocket), here a loopback TCP stream of
// length-prefixed frames. One reader thread per connection puts the frames on a queue that the frame loop drains.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.Threading;

public class ZSocket
{
    private readonly TcpClient tcp;
    private readonly BinaryWriter writer;
    private readonly BlockingCollection<byte[]> received = new BlockingCollection<byte[]>();

    public ZSocket(TcpClient tcp)
    {
        this.tcp = tcp;
        tcp.NoDelay = true;
        writer = new BinaryWriter(tcp.GetStream());
        new Thread(Read) { IsBackground = true, Name = "ZSocket reader" }.Start();
    }

    public static ZSocket Connect(string host, int port) => new ZSocket(new TcpClient(host, port));

    /// <summary>False once the other side has closed and every frame it sent has been taken.</summary>
    public bool IsConnected => !received.IsCompleted;

    public void Send(byte[] frame)
    {
        try
        {
            writer.Write(frame.Length);
            writer.Write(frame);
            writer.Flush();
        }
        catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidOperationException)
        {
            Close();
        }
    }

    /// <summary>The next frame received, waiting up to the given milliseconds (0: only what has arrived).</summary>
    public bool TryReceive(out byte[] frame, int waitMs = 0) => received.TryTake(out frame, waitMs);

    public void Close() => tcp.Close();

    private void Read()
    {
        try
        {
            var reader = new BinaryReader(tcp.GetStream());
            while (true) received.Add(reader.ReadBytes(reader.ReadInt32()));
        }
        catch (Exception)
        {
            // The connection closed (or was closed here).
        }
        received.CompleteAdding();
    }
}
