/*
 * Finds devices on the local network over UDP and sends them new network settings. StartScanAsync
 * binds a fresh UdpClient, broadcasts a FindDevice query, then polls for replies until the
 * timeout. Replies of the FindDeviceRespond type become DeviceInfo entries, and duplicates by
 * DeviceId are dropped. SendConfigAsync uses its own short-lived client to send a ChangeDevice
 * packet to several candidate addresses. Progress and errors go out through ScanStatusChanged;
 * because awaits do not use ConfigureAwait, handlers run on the caller's context when there is
 * one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Sockets;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Text;

namespace VeldaRio
{
    public class UDPScanner
    {
        /// <summary>
        /// Created per scan in StartScanAsync and closed and nulled by StopScan, so it is non-null
        /// only while a scan is running.
        /// </summary>
        private UdpClient _udpClient;
        private bool _isScanning;
        /// <summary>
        /// Cleared at the start of each scan and filled only by ReceiveResponsesAsync; it holds no
        /// two entries with the same DeviceId.
        /// </summary>
        private readonly List<DeviceInfo> _foundDevices = new();
        
        public event EventHandler<DeviceFoundEventArgs> DeviceFound;
        public event EventHandler<ScanStatusEventArgs> ScanStatusChanged;
        public event EventHandler ScanCompleted;
        
        /// <summary>
        /// Returns false at once if a scan is already running, and false if setup or sending
        /// throws. The finally block calls StopScan on every path, so the socket never outlives the
        /// call. ScanCompleted is raised only when the receive phase is reached; an early failure,
        /// such as the local port being taken, ends with only an Error status.
        /// </summary>
        public async Task<bool> StartScanAsync(ScanConfig config)
        {
            if (_isScanning) return false;
            
            _isScanning = true;
            _foundDevices.Clear();
            
            try
            {
                ScanStatusChanged?.Invoke(this, new ScanStatusEventArgs(Localization.GetString("InitializingUDPClient"), ScanStatus.Scanning));
                
                // Force release any existing resources
                _udpClient?.Close();
                _udpClient = null;
                
                // Wait a bit to allow system to fully release port
                await Task.Delay(100);
                
                // 创建新的UDP客户端
                if (config.LocalIP != null)
                {
                    // A null LocalIP binds to all interfaces on LocalPort; otherwise the socket is
                    // bound to that one address.
                    var localEP = new IPEndPoint(config.LocalIP, config.LocalPort);
                    _udpClient = new UdpClient(localEP);
                }
                else
                {
                    _udpClient = new UdpClient(config.LocalPort);
                }
                
                _udpClient.EnableBroadcast = true;
                _udpClient.Client.ReceiveTimeout = config.Timeout;
                
                ScanStatusChanged?.Invoke(this, new ScanStatusEventArgs(Localization.GetString("SendingBroadcastPacket"), ScanStatus.Scanning));
                
                // 发送广播查询包
                await SendBroadcastAsync(config);
                
                // Wait a bit to ensure broadcast packet is sent
                await Task.Delay(200);
                
                ScanStatusChanged?.Invoke(this, new ScanStatusEventArgs(Localization.GetString("ListeningForResponses"), ScanStatus.Scanning));
                
                // 接收响应
                await ReceiveResponsesAsync(config);
                
                return true;
            }
            catch (Exception ex)
            {
                ScanStatusChanged?.Invoke(this, new ScanStatusEventArgs(string.Format(Localization.GetString("ScanFailed"), ex.Message), ScanStatus.Error));
                return false;
            }
            finally
            {
                StopScan();
            }
        }
        
        private async Task SendBroadcastAsync(ScanConfig config)
        {
            if (_udpClient == null)
                throw new InvalidOperationException("UDP client not initialized");
                
            // Every address, port and MAC field is zero; only PacketType marks this as a query.
            var query = new BoxBroadcast
            {
                PacketType = BoxBroadcast.FindDevice,
                DeviceId = 0,
                DeviceType = 0,
                IP0 = 0,
                Netmask0 = 0,
                Gateway0 = 0,
                IP1 = 0,
                Netmask1 = 0,
                Gateway1 = 0,
                WwwPort = 0,
                RtspPort = 0,
                MAC0 = new byte[6],  // 空MAC地址
                MAC1 = new byte[6],  // 空MAC地址
                Reserved = new byte[128]  // 空保留字段
            };
            
            var bytes = query.ToBytes();
            var endpoint = new IPEndPoint(config.BroadcastIP, config.TargetPort);
            
            await _udpClient.SendAsync(bytes, bytes.Length, endpoint);
        }
        
        private async Task ReceiveResponsesAsync(ScanConfig config)
        {
            if (_udpClient == null)
                throw new InvalidOperationException("UDP client not initialized");
                
            // Timeout sets the total listening time here, and it is also set as the socket's
            // ReceiveTimeout above. With the default 10000 this is about 10 seconds of polling.
            var endTime = DateTime.Now.AddMilliseconds(config.Timeout);
            var lastProgressUpdate = DateTime.Now;
            Task<UdpReceiveResult>? pendingReceive = null;
            
            while (DateTime.Now < endTime)
            {
                try
                {
                    // When the delay wins, the pending receive is kept and awaited again on the next
                    // pass, so a late answer does not go to a receive that nothing awaits.
                    var receiveTask = pendingReceive ?? _udpClient.ReceiveAsync();
                    pendingReceive = null;
                    // Each pass waits at most 500 ms, so the loop checks endTime and the progress
                    // timer at least about twice a second even when nothing arrives.
                    var delayTask = Task.Delay(500);
                    
                    if (await Task.WhenAny(receiveTask, delayTask) == receiveTask)
                    {
                        var result = await receiveTask;
                        
                        // Datagrams shorter than 56 bytes are skipped without a status message;
                        // ParseDeviceResponse makes the same check again.
                        if (result.Buffer.Length >= 56)
                        {
                            var device = ParseDeviceResponse(result.Buffer, result.RemoteEndPoint);
                            // The first reply for a DeviceId wins. Later replies from the same
                            // device, even from a different address, are ignored and raise no
                            // event.
                            if (device != null && !_foundDevices.Exists(d => d.DeviceId == device.DeviceId))
                            {
                                _foundDevices.Add(device);
                                DeviceFound?.Invoke(this, new DeviceFoundEventArgs(device));
                                ScanStatusChanged?.Invoke(this, new ScanStatusEventArgs(string.Format(Localization.GetString("Scanning"), _foundDevices.Count), ScanStatus.Scanning));
                            }
                        }
                    }
                    else
                    {
                        // The progress message is raised only when more than 2 seconds have
                        // passed, so with no replies it shows about every 2.5 seconds.
                        pendingReceive = receiveTask;
                        // 更新进度
                        if (DateTime.Now - lastProgressUpdate > TimeSpan.FromSeconds(2))
                        {
                            ScanStatusChanged?.Invoke(this, new ScanStatusEventArgs(string.Format(Localization.GetString("Scanning"), _foundDevices.Count), ScanStatus.Scanning));
                            lastProgressUpdate = DateTime.Now;
                        }
                    }
                }
                catch (SocketException ex)
                {
                    // Timeouts keep the loop going; any other socket error ends listening, but the
                    // completion messages below are still raised.
                    if (ex.SocketErrorCode == SocketError.TimedOut)
                        continue;
                    ScanStatusChanged?.Invoke(this, new ScanStatusEventArgs(string.Format(Localization.GetString("NetworkError"), ex.Message), ScanStatus.Error));
                    break;
                }
                catch (Exception ex)
                {
                    ScanStatusChanged?.Invoke(this, new ScanStatusEventArgs(string.Format(Localization.GetString("ReceiveDataError"), ex.Message), ScanStatus.Error));
                    break;
                }
            }
            
            // This is reached whether the deadline passed or the loop broke on an error.
            ScanStatusChanged?.Invoke(this, new ScanStatusEventArgs(string.Format(Localization.GetString("ScanCompleted"), _foundDevices.Count), ScanStatus.Completed));
            ScanCompleted?.Invoke(this, EventArgs.Empty);
        }
        
        /// <summary>
        /// Returns null for short buffers and for packets of any other type, such as FindDevice
        /// queries. A parse exception is reported as an Error status, but the scan goes on.
        /// </summary>
        private DeviceInfo ParseDeviceResponse(byte[] buffer, IPEndPoint remoteEndPoint)
        {
            try
            {
                if (buffer.Length < 56) return null;
                
                var packet = BoxBroadcast.FromBytes(buffer);
                if (packet.PacketType == BoxBroadcast.FindDeviceRespond)
                {
                    // Convert to DeviceInfo with IP address and port from remote endpoint
                    return DeviceInfo.FromBoxBroadcast(packet, remoteEndPoint.Address, remoteEndPoint.Port);
                }
            }
            catch (Exception ex)
            {
                ScanStatusChanged?.Invoke(this, new ScanStatusEventArgs(string.Format(Localization.GetString("ParseDeviceDataError"), ex.Message), ScanStatus.Error));
            }
            
            return null;
        }
        
        /// <summary>
        /// Safe to call more than once; a second call finds the client already null.
        /// </summary>
        public void StopScan()
        {
            _isScanning = false;
            _udpClient?.Close();
            _udpClient = null;
        }
        
        /// <summary>
        /// Uses its own unbound client, separate from the scan socket, so it can run while a scan
        /// is going. Each target gets one send with a 50 ms gap. A failure at one target is
        /// reported and the next target is tried. The method returns true whenever the packet was
        /// built, since a send succeeding does not confirm the change. Failures outside the loop
        /// are rethrown as a plain Exception with a localized message.
        /// </summary>
        public async Task<bool> SendConfigAsync(DeviceConfig config)
        {
            try
            {
                using var udpClient = new UdpClient();
                udpClient.EnableBroadcast = true;
                
                var configPacket = BuildConfigPacket(config);
                
                // Reads the first two 32-bit values of the built packet in host byte order; they
                // are used only in the status text below.
                var packetType = BitConverter.ToUInt32(configPacket, 0);
                var deviceId = BitConverter.ToUInt32(configPacket, 4);
                
                var targetAddresses = GetTargetAddresses(config);
                
                foreach (var targetIP in targetAddresses)
                {
                    try
                    {
                        var endpoint = new IPEndPoint(targetIP, config.TargetPort);
                        await udpClient.SendAsync(configPacket, configPacket.Length, endpoint);
                        
                        // Report each send attempt
                        ScanStatusChanged?.Invoke(this, new ScanStatusEventArgs(
                            string.Format(Localization.GetString("SendingConfigPacket"), 
                                targetIP, config.TargetPort, deviceId, packetType, config.LANIP), 
                            ScanStatus.Scanning));
                        
                        await Task.Delay(50); // Small delay between attempts
                    }
                    catch (Exception ex)
                    {
                        ScanStatusChanged?.Invoke(this, new ScanStatusEventArgs(
                            string.Format(Localization.GetString("NetworkError"), ex.Message), 
                            ScanStatus.Error));
                    }
                }
                
                // Actual success will be determined by device response
                return true;
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format(Localization.GetString("SendConfigError"), ex.Message));
            }
        }
        
        private List<IPAddress> GetTargetAddresses(DeviceConfig config)
        {
            var addresses = new List<IPAddress>();
            
            // Priority 1: Current LAN IP (device's current IP address)
            if (config.CurrentLANIP != null)
            {
                addresses.Add(config.CurrentLANIP);
            }
            
            // Priority 2: Target IP if specified (usually same as current LAN IP, but may differ for relay scenarios)
            if (config.TargetIP != null)
            {
                addresses.Add(config.TargetIP);
            }
            
            // Priority 3: If config LAN IP differs from current device network, try the broadcast address of the new network
            if (config.LANIP != null && config.CurrentLANIP != null)
            {
                // Check if config.LANIP is in a different network than config.CurrentLANIP
                if (!IsSameNetwork(config.LANIP, config.CurrentLANIP))
                {
                    var newNetworkBroadcast = GetBroadcastAddress(config.LANIP);
                    if (newNetworkBroadcast != null && !addresses.Contains(newNetworkBroadcast))
                    {
                        addresses.Add(newNetworkBroadcast);
                    }
                }
            }

            // Priority 4: Global broadcast (last resort)
            var globalBroadcast = IPAddress.Broadcast;
            if (!addresses.Contains(globalBroadcast))
            {
                addresses.Add(globalBroadcast);
            }

            // Removes the duplicate that appears when CurrentLANIP and TargetIP are equal, as
            // IPAddress compares by value.
            return addresses.Distinct().ToList();
        }
        
        /// <summary>
        /// Treats both addresses as /24 and compares only the first three octets. Null or non-IPv4
        /// input counts as a different network, so the broadcast step then runs, and
        /// GetBroadcastAddress returns null for IPv6.
        /// </summary>
        private bool IsSameNetwork(IPAddress ip1, IPAddress ip2)
        {
            if (ip1 == null || ip2 == null)
                return false;
            
            var bytes1 = ip1.GetAddressBytes();
            var bytes2 = ip2.GetAddressBytes();
            
            if (bytes1.Length != 4 || bytes2.Length != 4)
                return false;
            
            // Compare first 3 bytes (assuming /24 network)
            return bytes1[0] == bytes2[0] && bytes1[1] == bytes2[1] && bytes1[2] == bytes2[2];
        }
        
        private IPAddress GetBroadcastAddress(IPAddress ip)
        {
            try
            {
                var bytes = ip.GetAddressBytes();
                if (bytes.Length == 4)
                {
                    // For /24 network (standard for LAN), broadcast is last byte = 255
                    bytes[3] = 255;
                    return new IPAddress(bytes);
                }
            }
            catch
            {
                // Ignore parsing errors
            }
            
            return null;
        }
        
        /// <summary>
        /// Fields ending in 0 carry the device's current settings and fields ending in 1 carry the
        /// new ones. Unset addresses become 0 through IPAddressToUInt.
        /// </summary>
        private byte[] BuildConfigPacket(DeviceConfig config)
        {
            var packet = new BoxBroadcast
            {
                PacketType = BoxBroadcast.ChangeDevice,
                DeviceId = config.DeviceId,
                DeviceType = config.DeviceType,
                IP0 = IPAddressToUInt(config.CurrentLANIP),  // Current device IP
                Netmask0 = IPAddressToUInt(config.CurrentNetmask), // Current device netmask
                Gateway0 = IPAddressToUInt(config.CurrentGateway), // Current device gateway
                IP1 = IPAddressToUInt(config.LANIP), // New IP
                Netmask1 = IPAddressToUInt(config.Netmask), // New netmask
                Gateway1 = IPAddressToUInt(config.Gateway), // New gateway
                WwwPort = config.WwwPort,
                RtspPort = config.RtspPort
            };
            
            // If no MAC address is provided, use default valid MAC (based on test sample)
            if (!string.IsNullOrEmpty(config.MAC0))
            {
                // When a MAC is given, both MAC fields get the same six-byte array.
                var mac0Bytes = ParseMACAddress(config.MAC0);
                if (mac0Bytes.Length == 6)
                {
                    packet.MAC0 = mac0Bytes;
                    packet.MAC1 = mac0Bytes;
                }
            }
            else
            {
                // Use default MAC address (based on sample: 00:1A:2B:3C:4D:5E)
                packet.MAC0 = ParseMACAddress("00:1A:2B:3C:4D:5E");
                // Without a MAC, two fixed addresses are used, which differ only in the last byte.
                packet.MAC1 = ParseMACAddress("00:1A:2B:3C:4D:5F");
            }
            
            var packetBytes = packet.ToBytes();
            
            // Debug: Report packet details
            ScanStatusChanged?.Invoke(this, new ScanStatusEventArgs(
                string.Format(Localization.GetString("ConfigPacketBuilt"), 
                    config.DeviceId, config.LANIP), 
                ScanStatus.Scanning));
            
            return packetBytes;
        }
        
        private uint IPAddressToUInt(IPAddress ip)
        {
            if (ip == null) return 0;
            var bytes = ip.GetAddressBytes();
            // Ensure correct byte order (big-endian)
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(bytes);
            }
            return BitConverter.ToUInt32(bytes, 0);
        }
        
        /// <summary>
        /// Accepts ':' or '-' as separators and always returns six bytes. Fields that are missing
        /// or not hex stay 0, and parts after the sixth are ignored, so "AA-BB-ZZ" gives AA BB 00
        /// 00 00 00.
        /// </summary>
        private byte[] ParseMACAddress(string mac)
        {
            var parts = mac.Split(':', '-');
            byte[] result = new byte[6];
            for (int i = 0; i < Math.Min(parts.Length, 6); i++)
            {
                if (byte.TryParse(parts[i], System.Globalization.NumberStyles.HexNumber, null, out byte b))
                {
                    result[i] = b;
                }
            }
            return result;
        }
        
        /// <summary>
        /// Returns a new list, so callers cannot change the scanner's own list; the DeviceInfo
        /// objects are shared.
        /// </summary>
        public List<DeviceInfo> GetFoundDevices() => new List<DeviceInfo>(_foundDevices);
    }
    
    /// <summary>
    /// 扫描配置
    /// </summary>
    public class ScanConfig
    {
        public IPAddress LocalIP { get; set; }
        /// <summary>
        /// Sending and listening use the same port by default, 34462.
        /// </summary>
        public int LocalPort { get; set; } = 34462;
        public int TargetPort { get; set; } = 34462;
        public IPAddress BroadcastIP { get; set; }
        /// <summary>
        /// Given in milliseconds; it is both the listening window and the socket receive timeout.
        /// </summary>
        public int Timeout { get; set; } = 10000;
        
        public ScanConfig()
        {
            BroadcastIP = IPAddress.Broadcast;
        }
    }
    
    /// <summary>
    /// 设备发现事件参数
    /// </summary>
    public class DeviceFoundEventArgs : EventArgs
    {
        public DeviceInfo Device { get; }
        
        public DeviceFoundEventArgs(DeviceInfo device)
        {
            Device = device;
        }
    }
    
    /// <summary>
    /// 扫描状态事件参数
    /// </summary>
    public class ScanStatusEventArgs : EventArgs
    {
        public string Message { get; }
        public ScanStatus Status { get; }
        
        public ScanStatusEventArgs(string message, ScanStatus status)
        {
            Message = message;
            Status = status;
        }
    }
    
    /// <summary>
    /// 扫描状态枚举
    /// </summary>
    public enum ScanStatus
    {
        /// <summary>
        /// Sent while a scan or config send is in progress, including every progress and per-send
        /// message.
        /// </summary>
        Scanning,
        Completed,
        /// <summary>
        /// May be raised in the middle of a scan for a parse error, after which scanning goes on;
        /// it is not always the last status.
        /// </summary>
        Error
    }
}
