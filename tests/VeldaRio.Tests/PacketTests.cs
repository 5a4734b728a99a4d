/*
 * Checks BoxBroadcast's byte layout and how DeviceInfo reads it. A packet is 184 bytes and
 * round-trips every field. A datagram under 56 bytes decodes to a zeroed packet, while 56 bytes
 * already bring back the device id. DeviceInfo turns the packed addresses, MAC and type number
 * into display values.
 */
using System.Net;
using Xunit;

namespace VeldaRio.Tests;

public class PacketTests
{
    [Fact]
    public void ToBytesAndFromBytesRoundTripEveryField()
    {
        var box = new BoxBroadcast
        {
            PacketType = BoxBroadcast.FindDeviceRespond, DeviceId = 1001, DeviceType = 502,
            IP0 = 0x0A4D0002, Netmask0 = 0xFFFFFF00, Gateway0 = 0x0A4D0001,
            IP1 = 0x0A4D0014, Netmask1 = 0xFFFF0000, Gateway1 = 0x0A4D00FE,
            WwwPort = 80, RtspPort = 554,
            MAC0 = new byte[] { 0, 0x1A, 0x2B, 0x3C, 0x4D, 0x5E },
            MAC1 = new byte[] { 0, 0x1A, 0x2B, 0x3C, 0x4D, 0x5F },
        };
        // Marks the reserved block at index 0 and index 127, so the round trip checks more than
        // just its start.
        box.Reserved[0] = 7;
        box.Reserved[127] = 9;

        var bytes = box.ToBytes();
        var back = BoxBroadcast.FromBytes(bytes);

        Assert.Equal(184, bytes.Length);
        // The packet type is stored least significant byte first: 101 becomes 101, 0, 0, 0.
        Assert.Equal(new byte[] { 101, 0, 0, 0 }, bytes.Take(4));
        Assert.Equal(
            new object[] { box.PacketType, box.DeviceId, box.DeviceType, box.IP0, box.Netmask0, box.Gateway0,
                box.IP1, box.Netmask1, box.Gateway1, box.WwwPort, box.RtspPort },
            new object[] { back.PacketType, back.DeviceId, back.DeviceType, back.IP0, back.Netmask0, back.Gateway0,
                back.IP1, back.Netmask1, back.Gateway1, back.WwwPort, back.RtspPort });
        Assert.Equal(box.MAC0, back.MAC0);
        Assert.Equal(box.MAC1, back.MAC1);
        Assert.Equal(box.Reserved, back.Reserved);
    }

    [Fact]
    public void DatagramShorterThan56BytesGivesAnEmptyPacket()
    {
        var bytes = new BoxBroadcast { PacketType = BoxBroadcast.FindDeviceRespond, DeviceId = 5 }.ToBytes();

        // At 55 bytes the datagram is one short of the minimum, so the type and id come back as 0.
        var back = BoxBroadcast.FromBytes(bytes.Take(55).ToArray());

        Assert.Equal(0u, back.PacketType);
        Assert.Equal(0u, back.DeviceId);
        Assert.Equal(1001u, BoxBroadcast.FromBytes(new BoxBroadcast { DeviceId = 1001 }.ToBytes().Take(56).ToArray()).DeviceId);
    }

    [Fact]
    public void DeviceInfoTurnsPacketFieldsIntoAddressesMacTextAndTypeName()
    {
        var box = new BoxBroadcast
        {
            DeviceId = 1002, DeviceType = 4242,
            IP0 = 0xC0A80164, Netmask0 = 0xFFFFFF00, Gateway0 = 0,
            MAC0 = new byte[] { 0, 0x1A, 0x2B, 0x3C, 0x4D, 0x5E },
        };

        // Addresses are packed with the first octet highest: 0xC0A80164 splits into C0, A8, 01,
        // 64, which is 192.168.1.100. A gateway of 0 gives null, the MAC becomes upper-case
        // colon-separated hex, and an unlisted type number shows as Unknown(n).
        var device = DeviceInfo.FromBoxBroadcast(box, IPAddress.Loopback, 34462);

        Assert.Equal(IPAddress.Parse("192.168.1.100"), device.LANIP);
        Assert.Equal(IPAddress.Parse("255.255.255.0"), device.Netmask);
        Assert.Null(device.Gateway);
        Assert.Equal("00:1A:2B:3C:4D:5E", device.MAC0);
        Assert.Equal("Unknown(4242)", device.DeviceTypeName);
        Assert.Equal("HI3516CV610 HDMIx1", DeviceInfo.GetDeviceTypeName(502));
    }
}
