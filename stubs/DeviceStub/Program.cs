// A stand-in for one video encoder/decoder box, for running the program where no real box can be
// had. It is not the device's firmware: one process is one device, whose state comes from its
// arguments. It answers each FindDevice packet with that state and takes new LAN settings from a
// ChangeDevice packet that names its id, speaking the project's own BoxBroadcast format.
using System.Net;
using System.Net.Sockets;

namespace VeldaRio.Stubs;

internal static class Program
{
    private const int Port = 34462;

    private static int Main(string[] args)
    {
        if (args.Length < 6)
        {
            Console.Error.WriteLine("usage: DeviceStub.exe DEVICE_ID DEVICE_TYPE LAN_IP NETMASK GATEWAY MAC0 [WWW_PORT RTSP_PORT]");
            return 2;
        }

        var state = new BoxBroadcast
        {
            PacketType = BoxBroadcast.FindDeviceRespond,
            DeviceId = uint.Parse(args[0]),
            DeviceType = uint.Parse(args[1]),
            IP0 = ToUInt(args[2]),
            Netmask0 = ToUInt(args[3]),
            Gateway0 = ToUInt(args[4]),
            MAC0 = args[5].Split(':', '-').Select(part => Convert.ToByte(part, 16)).ToArray(),
            WwwPort = args.Length > 6 ? uint.Parse(args[6]) : 80,
            RtspPort = args.Length > 7 ? uint.Parse(args[7]) : 554
        };

        // ReuseAddress before the bind lets several stand-ins share the port, each getting every broadcast.
        using var socket = new UdpClient();
        socket.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        socket.Client.Bind(new IPEndPoint(IPAddress.Any, Port));
        Console.WriteLine($"device {state.DeviceId}: listening on UDP {Port} as {Describe(state)}");

        while (true)
        {
            var sender = new IPEndPoint(IPAddress.Any, 0);
            var packet = BoxBroadcast.FromBytes(socket.Receive(ref sender));
            if (packet.PacketType == BoxBroadcast.FindDevice)
            {
                var answer = state.ToBytes();
                socket.Send(answer, answer.Length, sender);
                Console.WriteLine($"device {state.DeviceId}: FindDevice from {sender}, answered as {Describe(state)}");
            }
            else if (packet.PacketType == BoxBroadcast.ChangeDevice && packet.DeviceId == state.DeviceId)
            {
                state.IP0 = packet.IP1;
                state.Netmask0 = packet.Netmask1;
                state.Gateway0 = packet.Gateway1;
                Console.WriteLine($"device {state.DeviceId}: ChangeDevice from {sender}, LAN0 changed to {Describe(state)}");
            }
            else
            {
                Console.WriteLine($"device {state.DeviceId}: packet type {packet.PacketType} for device {packet.DeviceId} from {sender} ignored");
            }
        }
    }

    private static uint ToUInt(string address)
    {
        var bytes = IPAddress.Parse(address).GetAddressBytes();
        return (uint)(bytes[0] << 24 | bytes[1] << 16 | bytes[2] << 8 | bytes[3]);
    }

    private static string Describe(BoxBroadcast box) =>
        $"IP {DeviceInfo.UIntToIPAddress(box.IP0)}, netmask {DeviceInfo.UIntToIPAddress(box.Netmask0)}, gateway {DeviceInfo.UIntToIPAddress(box.Gateway0)}";
}
