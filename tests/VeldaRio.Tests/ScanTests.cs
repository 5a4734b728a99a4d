using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Xunit;

namespace VeldaRio.Tests;

/// <summary>
/// The scan and config jobs over loopback: tests/run gives them a network namespace of their own,
/// and the test plays the devices from a socket of its own on the target port.
/// </summary>
public class ScanTests
{
    private static byte[] Answer(uint deviceId, uint packetType = BoxBroadcast.FindDeviceRespond) =>
        new BoxBroadcast { PacketType = packetType, DeviceId = deviceId, DeviceType = 200, IP0 = 0x7F000001 }.ToBytes();

    [Fact]
    public async Task ScanReportsEachAnsweringDeviceOnce()
    {
        using var devices = new UdpClient(new IPEndPoint(IPAddress.Any, 0));
        var scanner = new UDPScanner();
        var found = new List<DeviceInfo>();
        var completed = 0;
        scanner.DeviceFound += (_, e) => found.Add(e.Device);
        scanner.ScanCompleted += (_, _) => completed++;
        var config = new ScanConfig
        {
            LocalIP = IPAddress.Loopback, LocalPort = 0,
            TargetPort = ((IPEndPoint)devices.Client.LocalEndPoint).Port, Timeout = 2000
        };

        var scan = scanner.StartScanAsync(config);
        var query = await devices.ReceiveAsync();
        foreach (var reply in new[] { Answer(1001), Answer(1001), Answer(1003).Take(55).ToArray(), Answer(1004, BoxBroadcast.FindDevice) })
            await devices.SendAsync(reply, reply.Length, query.RemoteEndPoint);
        // An answer after the first half-second of listening still counts.
        await Task.Delay(1000);
        await devices.SendAsync(Answer(1002), 184, query.RemoteEndPoint);

        Assert.False(await scanner.StartScanAsync(config));
        Assert.True(await scan);
        Assert.Equal(BoxBroadcast.FindDevice, BoxBroadcast.FromBytes(query.Buffer).PacketType);
        Assert.Equal(new uint[] { 1001, 1002 }, found.Select(d => d.DeviceId));
        Assert.Equal(IPAddress.Loopback, found[0].LANIP);
        Assert.Equal(1, completed);
    }

    [Fact]
    public async Task ConfigPacketCarriesCurrentAndNewSettings()
    {
        using var device = new UdpClient(new IPEndPoint(IPAddress.Any, 0));
        var scanner = new UDPScanner();
        var errors = new List<string>();
        scanner.ScanStatusChanged += (_, e) => { if (e.Status == ScanStatus.Error) errors.Add(e.Message); };
        var config = new DeviceConfig
        {
            DeviceId = 1002, DeviceType = 502, MAC0 = "00:1A:2B:3C:4D:02",
            TargetPort = ((IPEndPoint)device.Client.LocalEndPoint).Port,
            CurrentLANIP = IPAddress.Loopback, CurrentNetmask = IPAddress.Parse("255.0.0.0"), CurrentGateway = IPAddress.Parse("127.0.0.254"),
            LANIP = IPAddress.Parse("127.0.0.20"), Netmask = IPAddress.Parse("255.255.255.0"), Gateway = IPAddress.Parse("127.0.0.1"),
        };

        // The loopback-only namespace cannot route the last send, to 255.255.255.255.
        Assert.True(await scanner.SendConfigAsync(config));
        var packet = BoxBroadcast.FromBytes((await device.ReceiveAsync()).Buffer);

        Assert.Equal(BoxBroadcast.ChangeDevice, packet.PacketType);
        Assert.Equal(1002u, packet.DeviceId);
        Assert.Equal(new uint[] { 0x7F000001, 0xFF000000, 0x7F0000FE, 0x7F000014, 0xFFFFFF00, 0x7F000001 },
            new[] { packet.IP0, packet.Netmask0, packet.Gateway0, packet.IP1, packet.Netmask1, packet.Gateway1 });
        Assert.Equal(new byte[] { 0, 0x1A, 0x2B, 0x3C, 0x4D, 0x02 }, packet.MAC0);
        Assert.Single(errors);
    }

    [Fact]
    public void ConfigRefusesAnAddressWithAPartLeftOut() => Window.InEnglish(form =>
    {
        var device = new DeviceInfo { DeviceId = 1002, LANIP = IPAddress.Parse("10.77.0.3"), SourceIP = IPAddress.Loopback };
        // Closes the "Invalid LAN IP" message box that the refusal shows.
        using var closer = new System.Windows.Forms.Timer { Interval = 100 };
        closer.Tick += (_, _) => { foreach (var box in Application.OpenForms.Cast<Form>().Where(f => f != form).ToList()) box.Close(); };
        closer.Start();
        SynchronizationContext.SetSynchronizationContext(null);

        var validate = typeof(MainForm).GetMethod("ValidateAndUpdateDevice", BindingFlags.NonPublic | BindingFlags.Instance)!;
        var sent = (Task<bool>)validate.Invoke(form, new object[] { device, "10.77.5", "", "" })!;
        Window.PumpUntil(() => sent.IsCompleted);

        Assert.False(sent.Result);
        Assert.Equal(IPAddress.Parse("10.77.0.3"), device.LANIP);
    });

    [Fact]
    public void WindowCanScanAgainAfterAScanThatCouldNotBind() => Window.InEnglish(form =>
    {
        var scanButton = form.Controls.OfType<Button>().First();
        // An address of no interface here: the scanner cannot bind to it.
        form.Controls.OfType<GroupBox>().Single().Controls.OfType<ComboBox>().Single().Text = "192.0.2.1";

        // Mono posts to the thread of the first window the process made, which need not be this
        // test's: without a context, the click's continuation comes back through Invoke instead.
        SynchronizationContext.SetSynchronizationContext(null);
        scanButton.PerformClick();
        Window.PumpUntil(() => scanButton.Text == "Start Scan");

        Assert.Equal("Start Scan", scanButton.Text);
        Assert.StartsWith("Scan failed: ", form.Controls.OfType<Label>().Single().Text);
    });
}
