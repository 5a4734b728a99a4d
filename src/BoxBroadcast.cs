/*
 * Converts a fixed-size device broadcast packet between a byte buffer and typed fields: eleven
 * 32-bit values, two 6-byte MAC addresses and a 128-byte reserved block, 184 bytes in all.
 * FromBytes and ToBytes walk the same field order with a running offset, so a field added or moved
 * in one must be mirrored in the other to keep round trips aligned. Both use BitConverter, which
 * follows the host's byte order rather than a fixed one.
 */
using System;

namespace VeldaRio
{
    /// <summary>
    /// BOXMSG_BROADCAST结构体的C#实现
    /// 对应C头文件中的BOXMSG_BROADCAST
    /// </summary>
    public class BoxBroadcast
    {
        // 广播包类型常量
        public const uint FindDevice = 100;              // 设备发现
        public const uint FindDeviceRespond = 101;       // 设备应答
        public const uint ChangeDevice = 102;            // 修改设备参数

        // 数据包结构中的所有字段,必须顺序和C代码一致
        public uint PacketType { get; set; }            // 广播包类型
        public uint DeviceId { get; set; }              // 设备ID
        public uint DeviceType { get; set; }            // 设备类型
        public uint IP0 { get; set; }                   // LAN0IP地址
        public uint Netmask0 { get; set; }              // LAN0子网掩码
        public uint Gateway0 { get; set; }              // LAN0默认网关
        public uint IP1 { get; set; }                   // LAN1IP地址
        public uint Netmask1 { get; set; }              // LAN1子网掩码
        public uint Gateway1 { get; set; }              // LAN1默认网关
        public uint WwwPort { get; set; }               // Http监听端口
        public uint RtspPort { get; set; }              // Rtsp监听端口

        /// <summary>
        /// Allocated up front so FromBytes can copy into them; ToBytes copies exactly 6 bytes from
        /// each, so assigning an array shorter than 6 makes Array.Copy throw.
        /// </summary>
        public byte[] MAC0 { get; set; } = new byte[6];          // LAN0MAC地址
        public byte[] MAC1 { get; set; } = new byte[6];          // LAN1MAC地址

        /// <summary>
        /// FromBytes fills only as much of this as the input supplies, and ToBytes writes at most
        /// 128 bytes of it, leaving the rest of the output zero if the array is shorter.
        /// </summary>
        public byte[] Reserved { get; set; } = new byte[128];  // 保留字段

        /// <summary>
        /// 从字节数组解析BoxBroadcast结构
        /// </summary>
        /// <param name="data">原始数据字节数组</param>
        /// <returns>解析后的BoxBroadcast对象</returns>
        public static BoxBroadcast FromBytes(byte[] data)
        {
            // 56 bytes covers the eleven uints (44) plus both MACs (12); shorter input yields an
            // all-default object instead of an exception, so a caller cannot tell a short packet
            // from one whose fields are all zero.
            if (data.Length < 56) // 最小长度
                return new BoxBroadcast();

            BoxBroadcast result = new BoxBroadcast();
            int offset = 0;

            // 按顺序读取每个字段（小端序）
            result.PacketType = BitConverter.ToUInt32(data, offset);
            offset += sizeof(uint);
            result.DeviceId = BitConverter.ToUInt32(data, offset);
            offset += sizeof(uint);
            result.DeviceType = BitConverter.ToUInt32(data, offset);
            offset += sizeof(uint);
            result.IP0 = BitConverter.ToUInt32(data, offset);
            offset += sizeof(uint);
            result.Netmask0 = BitConverter.ToUInt32(data, offset);
            offset += sizeof(uint);
            result.Gateway0 = BitConverter.ToUInt32(data, offset);
            offset += sizeof(uint);
            result.IP1 = BitConverter.ToUInt32(data, offset);
            offset += sizeof(uint);
            result.Netmask1 = BitConverter.ToUInt32(data, offset);
            offset += sizeof(uint);
            result.Gateway1 = BitConverter.ToUInt32(data, offset);
            offset += sizeof(uint);
            result.WwwPort = BitConverter.ToUInt32(data, offset);
            offset += sizeof(uint);
            result.RtspPort = BitConverter.ToUInt32(data, offset);
            offset += sizeof(uint);

            // 读取MAC地址
            Array.Copy(data, offset, result.MAC0, 0, 6);
            offset += 6;
            Array.Copy(data, offset, result.MAC1, 0, 6);
            offset += 6;

            // 读取保留字段
            if (data.Length > offset)
            {
                // Reserved starts at byte 56; a 100-byte packet copies min(128, 44) = 44 bytes and
                // leaves the rest zero, while bytes beyond 184 are ignored.
                int reservedLength = Math.Min(128, data.Length - offset);
                Array.Copy(data, offset, result.Reserved, 0, reservedLength);
            }

            return result;
        }

        /// <summary>
        /// 转换为字节数组
        /// </summary>
        /// <returns>字节数组</returns>
        public byte[] ToBytes()
        {
            // 184 = 11 × 4 + 6 + 6 + 128, the same layout FromBytes reads.
            byte[] result = new byte[184];
            int offset = 0;

            // 按顺序写入每个字段（小端序）
            BitConverter.GetBytes(PacketType).CopyTo(result, offset);
            offset += sizeof(uint);
            BitConverter.GetBytes(DeviceId).CopyTo(result, offset);
            offset += sizeof(uint);
            BitConverter.GetBytes(DeviceType).CopyTo(result, offset);
            offset += sizeof(uint);
            BitConverter.GetBytes(IP0).CopyTo(result, offset);
            offset += sizeof(uint);
            BitConverter.GetBytes(Netmask0).CopyTo(result, offset);
            offset += sizeof(uint);
            BitConverter.GetBytes(Gateway0).CopyTo(result, offset);
            offset += sizeof(uint);
            BitConverter.GetBytes(IP1).CopyTo(result, offset);
            offset += sizeof(uint);
            BitConverter.GetBytes(Netmask1).CopyTo(result, offset);
            offset += sizeof(uint);
            BitConverter.GetBytes(Gateway1).CopyTo(result, offset);
            offset += sizeof(uint);
            BitConverter.GetBytes(WwwPort).CopyTo(result, offset);
            offset += sizeof(uint);
            BitConverter.GetBytes(RtspPort).CopyTo(result, offset);
            offset += sizeof(uint);

            // 写入MAC地址
            Array.Copy(MAC0, 0, result, offset, 6);
            offset += 6;
            Array.Copy(MAC1, 0, result, offset, 6);
            offset += 6;

            // 写入保留字段
            Array.Copy(Reserved, 0, result, offset, Math.Min(Reserved.Length, result.Length - offset));

            return result;
        }
    }
}
