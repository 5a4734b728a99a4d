/*
 * Holds a display-oriented summary of one device, built from a parsed broadcast packet plus the
 * address and port the packet came from. FromBoxBroadcast copies the LAN0 addresses, ports and
 * both MACs, using UIntToIPAddress to turn packed addresses into IPAddress objects (or null for
 * zero) and GetDeviceTypeName to label the numeric type.
 */
using System;
using System.Net;

namespace VeldaRio
{
    /// <summary>
    /// 存储设备信息的简化类
    /// </summary>
    public class DeviceInfo
    {
        /// <summary>
        /// 设备ID
        /// </summary>
        public uint DeviceId { get; set; }

        /// <summary>
        /// 设备类型
        /// </summary>
        public uint DeviceType { get; set; }

        /// <summary>
        /// 设备类型显示名称
        /// </summary>
        public string DeviceTypeName { get; set; } = "";

        /// <summary>
        /// 设备的IP地址
        /// </summary>
        public IPAddress? LANIP { get; set; }

        /// <summary>
        /// 设备的子网掩码
        /// </summary>
        public IPAddress? Netmask { get; set; }

        /// <summary>
        /// 设备的网关地址
        /// </summary>
        public IPAddress? Gateway { get; set; }

        /// <summary>
        /// 设备的Web端口（HTTP）
        /// </summary>
        public uint WwwPort { get; set; }

        /// <summary>
        /// 设备的RTSP端口
        /// </summary>
        public uint RtspPort { get; set; }

        /// <summary>
        /// 数据包来源IP
        /// </summary>
        public IPAddress? SourceIP { get; set; }

        /// <summary>
        /// 数据包来源端口
        /// </summary>
        public int SourcePort { get; set; }

        /// <summary>
        /// 设备的MAC地址（LAN0）
        /// </summary>
        public string MAC0 { get; set; } = "";

        /// <summary>
        /// 设备的MAC地址（LAN1）
        /// </summary>
        public string MAC1 { get; set; } = "";

        /// <summary>
        /// 发现设备的时间
        /// </summary>
        public DateTime DiscoverTime { get; set; }

        /// <summary>
        /// 从BoxBroadcast结构创建DeviceInfo
        /// </summary>
        /// <param name="box">BoxBroadcast结构</param>
        /// <param name="sourceIP">数据包来源IP</param>
        /// <param name="sourcePort">数据包来源端口</param>
        /// <returns>设备信息</returns>
        public static DeviceInfo FromBoxBroadcast(BoxBroadcast box, IPAddress sourceIP, int sourcePort)
        {
            // Only the LAN0 IP, netmask and gateway are converted; the packet's LAN1 addresses are
            // not carried over. DiscoverTime is stamped with local time at the moment of the call.
            // BitConverter.ToString renders each MAC as uppercase hex pairs joined by dashes,
            // which are then swapped for colons, so bytes 00 1A 2B 3C 4D 5E become
            // "00:1A:2B:3C:4D:5E".
            return new DeviceInfo
            {
                DeviceId = box.DeviceId,
                DeviceType = box.DeviceType,
                DeviceTypeName = GetDeviceTypeName(box.DeviceType),
                LANIP = UIntToIPAddress(box.IP0),
                Netmask = UIntToIPAddress(box.Netmask0),
                Gateway = UIntToIPAddress(box.Gateway0),
                WwwPort = box.WwwPort,
                RtspPort = box.RtspPort,
                SourceIP = sourceIP,
                SourcePort = sourcePort,
                DiscoverTime = DateTime.Now,
                MAC0 = BitConverter.ToString(box.MAC0).Replace("-", ":"),
                MAC1 = BitConverter.ToString(box.MAC1).Replace("-", ":")
            };
        }

        /// <summary>
        /// 将uint类型的IP地址转换为网络字节序（大端序）的IPAddress对象
        /// </summary>
        /// <param name="ip">uint类型的IP地址</param>
        /// <returns>网络字节序格式的IPAddress对象</returns>
        public static IPAddress? UIntToIPAddress(uint ip)
        {
            // IP为0时返回null
            if (ip == 0)
            {
                // A zero address maps to null, so an unset field shows as missing rather than as
                // 0.0.0.0.
                return null;
            }
            byte[] bytes = BitConverter.GetBytes(ip);
            if (BitConverter.IsLittleEndian)
                Array.Reverse(bytes);  // 转换为大端序（网络字节序）
            return new IPAddress(bytes);
        }

        /// <summary>
        /// 获取设备类型的显示名称
        /// </summary>
        /// <param name="deviceType">设备类型</param>
        /// <returns>设备类型名称</returns>
        public static string GetDeviceTypeName(uint deviceType)
        {
            // Values not listed fall to the default arm and yield a label carrying the number,
            // e.g. 4 gives "Unknown(4)", so the method never returns null or an empty string.
            return deviceType switch
            {
                1 => "ObdedorNVS Default",
                2 => "ObdedorNVS MS01",
                3 => "ObdedorNVS HD02",
                8 => "ObdedorNVS HD08",
                11 => "ObdedorNVS T6",
                12 => "ObdedorNVS M5",
                100 => "HI3559AV100 HDMIx1",
                200 => "HI3520DV400 HDMIx1",
                201 => "HI3520DV400 HDMI_UVC",
                300 => "HI3531DV100 HDMIx4",
                301 => "HI3531DV100 HDMIx8",
                500 => "HI3516EV300 HDMIx1",
                501 => "GK7205V300 HDMIx1",
                502 => "HI3516CV610 HDMIx1",
                600 => "HI3520DV300 VGAx1",
                601 => "HI3520DV300 HDMI_CVBSx1",
                602 => "HI3520DV300 HDMIx1",
                700 => "HI3520DV200 HDMIx1",
                800 => "HI3516AV100 HDMIx1",
                801 => "HI3516AV100 SDIX1",
                900 => "HI3519V101 HDMIx1",
                1000 => "HI3536CV100 DECODER",
                1100 => "HI3798MV200 DECODER",
                1200 => "HI3531AV100 HDMIX1",
                1201 => "HI3531AV100 HDMIx4",
                1202 => "HI3531AV100 HDMIx8",
                1301 => "HI3531DV200 HDMIx4",
                1302 => "HI3531DV200 HDMIx8",
                1401 => "SS524 HDMIx1",
                1420 => "SS524 INP_OUTX1",
                1440 => "SS528 HDMIx4",
                1480 => "SS528 HDMIx8",
                1500 => "SSC378QE HDMIx1",
                2000 => "S6L55M HDMIx1",
                3000 => "SSR621Q DECODER",
                3001 => "SSR621Q PLAYER",
                5000 => "XILINX HDMIx1",
                6000 => "HI3536A DECODER",
                6100 => "SS528 TCODER",
                _ => $"Unknown({deviceType})"
            };
        }
    }
}
