// Stand-in for the LED destination panels of the bus (front, side, rear) on the LAN, which are not
// here. It listens on one UDP port for the pictures the launcher's external panels send, one
// datagram each: the panel (0 front, 1 side, 2 rear), the width and the height in one byte each,
// then width × height bytes row by row (0 dark, anything else lit). Each picture is appended to the
// record file as a line "<panel> <width>x<height>" and one line per row ('#' lit, '.' dark); a
// datagram of another shape is recorded as "rejected <length> bytes". Runs until stopped.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace LanPanels;

internal static class Program
{
    private static readonly string[] Panels = ["front", "side", "rear"];

    private static int Main(string[] args)
    {
        if (args.Length != 2 || !int.TryParse(args[0], out int port))
        {
            Console.Error.WriteLine("LanPanels <port> <record file>");
            return 2;
        }

        using var socket = new UdpClient(new IPEndPoint(IPAddress.Any, port));
        Console.WriteLine($"Listening on UDP {port}, recording into {args[1]}");
        var sender = new IPEndPoint(IPAddress.Any, 0);
        while (true)
        {
            byte[] datagram = socket.Receive(ref sender);
            File.AppendAllText(args[1], Describe(datagram));
        }
    }

    private static string Describe(byte[] datagram)
    {
        if (datagram.Length < 3 || datagram[0] >= Panels.Length || datagram.Length != 3 + datagram[1] * datagram[2])
        {
            return $"rejected {datagram.Length} bytes\n";
        }

        int width = datagram[1], height = datagram[2];
        var text = new StringBuilder($"{Panels[datagram[0]]} {width}x{height}\n");
        for (int row = 0; row < height; row++)
        {
            for (int column = 0; column < width; column++)
            {
                text.Append(datagram[3 + row * width + column] != 0 ? '#' : '.');
            }

            text.Append('\n');
        }

        return text.ToString();
    }
}
