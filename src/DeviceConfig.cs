using System.Net;

namespace VeldaRio
{
    /// <summary>
    /// 存储设备配置信息的类
    /// </summary>
    public class DeviceConfig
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
        /// 设备的IP地址（LAN0）
        /// </summary>
        public IPAddress? LANIP { get; set; }

        /// <summary>
        /// 设备的子网掩码（LAN0）
        /// </summary>
        public IPAddress? Netmask { get; set; }

        /// <summary>
        /// 设备的网关地址（LAN0）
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
        /// 设备的MAC地址（LAN0）
        /// </summary>
        public string? MAC0 { get; set; }

        /// <summary>
        /// 目标设备IP（用于发送修改命令）
        /// </summary>
        public IPAddress? TargetIP { get; set; }

        /// <summary>
        /// 目标设备端口（用于发送修改命令）
        /// </summary>
        public int TargetPort { get; set; } = 34462; // 默认端口

        /// <summary>
        /// 当前设备的IP地址（用于比较）
        /// </summary>
        public IPAddress? CurrentLANIP { get; set; }

        /// <summary>
        /// 当前设备的子网掩码（用于比较）
        /// </summary>
        public IPAddress? CurrentNetmask { get; set; }

        /// <summary>
        /// 当前设备的网关地址（用于比较）
        /// </summary>
        public IPAddress? CurrentGateway { get; set; }
    }
}
