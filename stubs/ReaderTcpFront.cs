// Stand-in for the reader box's network side: a TCP listener on 127.0.0.1 that takes the framed
// commands (SOH, two ASCII-hex device-id characters, STX, body in ASCII hex, ETX, XOR checksum,
// CR), hands each body to StandInReader and answers in the same framing, and the HTTP firmware
// upload POST /ota_update_app on 127.0.0.1 port 80.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ElsaBex.Stubs;

public class ReaderTcpFront
{
    private const byte SOH = 0x01, STX = 0x02, ETX = 0x03, CR = 0x0D;

    private readonly TcpListener _listener;
    private readonly HttpListener _http = new HttpListener();

    public StandInReader Reader { get; }
    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    /// <summary>
    /// Port 0 takes any free port; Port tells which.
    /// </summary>
    public ReaderTcpFront(StandInReader reader, int port)
    {
        Reader = reader;
        _listener = new TcpListener(IPAddress.Loopback, port);
        _http.Prefixes.Add("http://127.0.0.1:80/");
    }

    public void Start()
    {
        _listener.Start();
        _http.Start();
        Task.Run(AcceptLoop);
        Task.Run(HttpLoop);
    }

    private async Task AcceptLoop()
    {
        while (true)
        {
            var client = await _listener.AcceptTcpClientAsync();
            _ = Task.Run(() => Serve(client));
        }
    }

    private async Task Serve(TcpClient client)
    {
        using (client)
        {
            var stream = client.GetStream();
            var pending = new List<byte>();
            byte[] chunk = new byte[1024];
            int read;
            try
            {
                while ((read = await stream.ReadAsync(chunk)) > 0)
                {
                    pending.AddRange(chunk.Take(read));
                    byte[] frame;
                    while ((frame = TakeFrame(pending)) != null)
                    {
                        byte[] reply = Answer(frame);
                        if (reply != null)
                            await stream.WriteAsync(reply);
                    }
                }
            }
            catch (IOException)
            {
                // The client went away.
            }
        }
    }

    /// <summary>
    /// Removes and returns the first whole frame (SOH to CR), or null until one has arrived.
    /// </summary>
    private static byte[] TakeFrame(List<byte> pending)
    {
        int start = pending.IndexOf(SOH);
        if (start < 0)
        {
            pending.Clear();
            return null;
        }

        int etx = pending.IndexOf(ETX, start);
        if (etx < 0 || etx + 2 >= pending.Count)
            return null;

        byte[] frame = pending.Skip(start).Take(etx + 3 - start).ToArray();
        pending.RemoveRange(0, etx + 3);
        return frame;
    }

    /// <summary>
    /// A frame with a bad checksum or bad hex is dropped unanswered, as the reader would.
    /// </summary>
    private byte[] Answer(byte[] frame)
    {
        if (frame.Length < 7 || frame[3] != STX || frame[^1] != CR || Checksum(frame.Take(frame.Length - 2)) != frame[^2])
            return null;

        byte[] body;
        try
        {
            body = Convert.FromHexString(Encoding.ASCII.GetString(frame, 4, frame.Length - 7));
        }
        catch (FormatException)
        {
            return null;
        }

        byte[] reply = Reader.Process(body);
        var packet = new List<byte> { SOH, frame[1], frame[2], STX };
        packet.AddRange(Encoding.ASCII.GetBytes(Convert.ToHexString(reply)));
        packet.Add(ETX);
        packet.Add(Checksum(packet));
        packet.Add(CR);
        return packet.ToArray();
    }

    /// <summary>
    /// XOR of SOH through ETX, raised by one where it would read as SOH, CR or EOT.
    /// </summary>
    private static byte Checksum(IEnumerable<byte> bytes)
    {
        byte crc = 0;
        foreach (byte b in bytes)
            crc ^= b;
        if (crc == 0x01 || crc == 0x0D || crc == 0x04)
            crc++;
        return crc;
    }

    private async Task HttpLoop()
    {
        while (true)
        {
            var context = await _http.GetContextAsync();
            var request = context.Request;
            if (request.HttpMethod == "POST" && request.Url.AbsolutePath == "/ota_update_app")
            {
                using var image = new MemoryStream();
                await request.InputStream.CopyToAsync(image);
                Reader.InstallFirmware(image.ToArray());
                context.Response.StatusCode = 200;
            }
            else
            {
                context.Response.StatusCode = 404;
            }
            context.Response.Close();
        }
    }
}
