/*
 * Runs the main window of a UDP device discovery tool: the user picks a local IPv4 address and a
 * timeout, UDPScanner broadcasts a scan, and each reported device is cached and shown as a row.
 * Scanner events can arrive off the UI thread, so their handlers marshal back with Invoke before
 * touching controls. The _devices list and the ListView rows hold the same devices, and any row
 * can be rebuilt from the cache. From a selected row the user can copy or view details, or edit
 * its LAN IP, mask and gateway and send them through the scanner. Localization supplies the
 * visible text, and UpdateUI reapplies it when the language changes.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Text;

namespace VeldaRio;

/// <summary>
/// 主窗体 - Obdedor UDP设备扫描工具
/// 支持UDP设备发现和网络配置
/// </summary>
public class MainForm : Form
{
    /// <summary>
    /// One scanner serves the whole form: it runs discovery and also sends configuration packets.
    /// </summary>
    private readonly UDPScanner _scanner;
    /// <summary>
    /// Decides what the scan button does: true while a scan runs, so a click stops it instead of
    /// starting another; OnScanCompleted sets it back to false.
    /// </summary>
    private bool _isScanning;
    
    // 配置控件
    private GroupBox _configGroup = null!;
    /// <summary>
    /// Editable drop-down: the user can pick a detected address or type one; both paths update
    /// _localIP.
    /// </summary>
    private ComboBox _localIPComboBox = null!;
    /// <summary>
    /// Seconds, limited to 1 to 30, turned into milliseconds when a scan starts.
    /// </summary>
    private NumericUpDown _timeoutUpDown = null!;
    private Button _scanButton = null!;
    private Button _clearButton = null!;
    private Button _languageButton = null!;
    private Label _statusLabel = null!;
    
    // 设备列表
    private ListView _devicesListView = null!;
    /// <summary>
    /// The context menu is attached to the ListView, so its actions work on the selected row.
    /// </summary>
    private ContextMenuStrip _contextMenuStrip = null!;
    private ToolStripMenuItem _copyMenuItem = null!;
    private ToolStripMenuItem _refreshMenuItem = null!;
    
    // 当前设置
    private IPAddress _localIP = null!;
    
    // 常量定义
    private const int LOCAL_PORT = 34462;
    /// <summary>
    /// Discovery broadcasts and configuration packets both go to this port.
    /// </summary>
    private const int TARGET_PORT = 34462;
    /// <summary>
    /// Used as the scan destination and as the configuration target when a device's source address
    /// is unknown.
    /// </summary>
    private const string BROADCAST_ADDRESS = "255.255.255.255";
    
    // 设备列表缓存
    private readonly List<DeviceInfo> _devices = new();
    
    /// <summary>
    /// Order matters: controls must exist before handlers attach to them, and LoadLocalIP runs last
    /// so that selecting its first entry also goes through the combo box handlers.
    /// </summary>
    public MainForm()
    {
        _scanner = new UDPScanner();
        InitializeComponent();
        SetupEventHandlers();
        LoadLocalIP();
    }
    
    /// <summary>
    /// Builds every control at a fixed pixel position. The window icon comes from the first of
    /// three candidate paths that exists and loads, otherwise from the system default. The English
    /// texts set here are placeholders: UpdateUI at the end replaces them with strings from
    /// Localization.
    /// </summary>
    private void InitializeComponent()
    {
        SuspendLayout();
        
        // 窗体设置
        Text = "VeldaRio v1.0.1";
        Size = new Size(1000, 700);
        StartPosition = FormStartPosition.CenterScreen;
        
        // 尝试设置窗口图标 - 优先尝试程序同目录的图标文件
        try 
        {
            // 尝试多个可能的图标路径
            var iconPaths = new[] {
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "vigoscan.ico"),
                Path.Combine(Application.StartupPath, "vigoscan.ico"),
                "vigoscan.ico"
            };
            
            bool iconLoaded = false;
            foreach (var iconPath in iconPaths)
            {
                if (File.Exists(iconPath))
                {
                    try
                    {
                        Icon = new Icon(iconPath);
                        iconLoaded = true;
                        break;
                    }
                    catch
                    {
                    }
                }
            }
            
            // 如果都没找到，使用默认图标
            if (!iconLoaded)
            {
                Icon = SystemIcons.Application;
            }
        }
        catch
        {
            // 最后保险，使用默认图标
            Icon = SystemIcons.Application;
        }
        Font = new Font("Microsoft YaHei", 9F, FontStyle.Regular, GraphicsUnit.Point);
        
        // 配置组
        _configGroup = new GroupBox
        {
            Text = "Scan Configuration",
            Location = new Point(12, 12),
            Size = new Size(300, 110),
            Font = new Font("Microsoft YaHei", 9F, FontStyle.Bold)
        };
        
        var localIPLabel = new Label
        {
            Name = "localIPLabel",
            Text = "Local IP:",
            Location = new Point(10, 30),
            Size = new Size(60, 23)
        };
        
        _localIPComboBox = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDown,
            Location = new Point(75, 28),
            Size = new Size(210, 23),
            Font = new Font("Consolas", 9F)
        };
        
        var timeoutLabel = new Label
        {
            Name = "timeoutLabel",
            Text = "Scan Timeout (sec):",
            Location = new Point(10, 60),
            Size = new Size(100, 23)
        };
        
        _timeoutUpDown = new NumericUpDown
        {
            Minimum = 1,
            Maximum = 30,
            Value = 10,
            Location = new Point(110, 58),
            Size = new Size(70, 23),
            Font = new Font("Consolas", 9F)
        };
        
        _configGroup.Controls.AddRange(new Control[] {
            localIPLabel, _localIPComboBox,
            timeoutLabel, _timeoutUpDown
        });
        
        // 扫描按钮
        _scanButton = new Button
        {
            Text = "Start Scan",
            Location = new Point(12, 130),
            Size = new Size(120, 35),
            BackColor = Color.FromArgb(102, 126, 234),
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat,
            Font = new Font("Microsoft YaHei", 9F, FontStyle.Bold)
        };
        
        // 清空按钮
        _clearButton = new Button
        {
            Text = "Clear Results",
            Location = new Point(142, 130),
            Size = new Size(120, 35),
            BackColor = Color.FromArgb(108, 117, 125),
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat,
            Font = new Font("Microsoft YaHei", 9F, FontStyle.Bold)
        };
        
        // 语言切换按钮
        _languageButton = new Button
        {
            Text = "English",
            Location = new Point(880, 130),
            Size = new Size(80, 35),
            BackColor = Color.FromArgb(75, 75, 75),
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat,
            Font = new Font("Microsoft YaHei", 9F, FontStyle.Bold)
        };
        
        // 状态标签
        _statusLabel = new Label
        {
            Text = "Ready",
            Location = new Point(12, 175),
            Size = new Size(400, 23),
            BackColor = Color.LightGray,
            Padding = new Padding(5, 2, 5, 2)
        };
        
        // 设备列表
        _devicesListView = new ListView
        {
            Location = new Point(12, 245),
            Size = new Size(960, 400),
            View = View.Details,
            FullRowSelect = true,
            GridLines = true,
            Font = new Font("Consolas", 9F, FontStyle.Regular),
            BackColor = Color.White
        };
        
        _devicesListView.Columns.AddRange(new[] {
            new ColumnHeader { Text = "Device ID", Width = 80 },
            new ColumnHeader { Text = "Device Type", Width = 150 },
            new ColumnHeader { Text = "LAN IP", Width = 120 },
            new ColumnHeader { Text = "Source IP", Width = 120 },
            new ColumnHeader { Text = "Subnet Mask", Width = 120 },
            new ColumnHeader { Text = "Gateway", Width = 120 },
            new ColumnHeader { Text = "WWW Port", Width = 80 },
            new ColumnHeader { Text = "MAC Address 0", Width = 150 }
        });
        
        // 右键菜单
        _contextMenuStrip = new ContextMenuStrip();
        _copyMenuItem = new ToolStripMenuItem(Localization.GetString("CopyDeviceInfo"), null, CopyDeviceInfo_Click);
        _refreshMenuItem = new ToolStripMenuItem(Localization.GetString("RefreshList"), null, RefreshList_Click);
        var separator = new ToolStripSeparator();
        var configMenuItem = new ToolStripMenuItem(Localization.GetString("NetworkConfig"), null, ConfigDevice_Click);
        
        _contextMenuStrip.Items.AddRange(new ToolStripItem[] {
            _copyMenuItem, _refreshMenuItem, separator, configMenuItem
        });
        
        _devicesListView.ContextMenuStrip = _contextMenuStrip;
        
        // 添加控件到窗体
        Controls.AddRange(new Control[] {
            _configGroup, _scanButton, _clearButton, _languageButton, _statusLabel, _devicesListView
        });
        
        ResumeLayout(false);
        UpdateUI();
    }
    
    private void SetupEventHandlers()
    {
        // Scanner events may be raised on a worker thread; each handler checks InvokeRequired
        // itself.
        _scanner.DeviceFound += OnDeviceFound;
        _scanner.ScanStatusChanged += OnScanStatusChanged;
        _scanner.ScanCompleted += OnScanCompleted;
        
        _scanButton.Click += ScanButton_Click;
        _clearButton.Click += ClearButton_Click;
        _languageButton.Click += LanguageButton_Click;
        _devicesListView.DoubleClick += DevicesListView_DoubleClick;
        // Two handlers because picking an item and typing text raise different events; both write
        // _localIP.
        _localIPComboBox.SelectedValueChanged += LocalIPComboBox_SelectedValueChanged;
        _localIPComboBox.TextChanged += LocalIPComboBox_TextChanged;
        
        // Stops a running scan when the window closes.
        FormClosing += MainForm_FormClosing;
        
        // 订阅语言变化事件
        Localization.LanguageChanged += OnLanguageChanged;
    }
    
    /// <summary>
    /// Fills the address drop-down and sets _localIP, first from active non-loopback interfaces,
    /// then from the host's DNS entry if that found nothing.
    /// </summary>
    private void LoadLocalIP()
    {
        var localIPs = new List<IPAddress>();
        
        try
        {
            // 获取所有网络接口
            foreach (var networkInterface in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Interfaces that are down or are loopback cannot reach devices on the LAN, so
                // they are skipped.
                if (networkInterface.OperationalStatus == OperationalStatus.Up &&
                    networkInterface.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                {
                    var ipProperties = networkInterface.GetIPProperties();
                    foreach (var address in ipProperties.UnicastAddresses)
                    {
                        // Only IPv4 is kept; IPv6 unicast addresses on the same interface are
                        // ignored.
                        if (address.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                        {
                            if (!IPAddress.IsLoopback(address.Address))
                            {
                                localIPs.Add(address.Address);
                            }
                        }
                    }
                }
            }
            
            // 如果没找到，使用传统方法
            if (localIPs.Count == 0)
            {
                // Fallback used only when no interface produced an address; it keeps the same IPv4
                // and non-loopback filter.
                var host = Dns.GetHostEntry(Dns.GetHostName());
                foreach (var ip in host.AddressList)
                {
                    if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && !IPAddress.IsLoopback(ip))
                    {
                        localIPs.Add(ip);
                    }
                }
            }
        }
        catch (Exception)
        {
            // 如果都失败了，添加几个常见的网段
            localIPs.Add(IPAddress.Parse("192.168.1.100"));
            // Any exception above lands here; addresses found before the failure stay in the list
            // next to these three fixed entries.
            localIPs.Add(IPAddress.Parse("192.168.0.100"));
            localIPs.Add(IPAddress.Parse("10.0.0.100"));
        }
        
        // 去重并排序
        var uniqueIPs = localIPs.Distinct().OrderBy(ip => ip.ToString()).ToList();
        
        _localIPComboBox.Items.Clear();
        foreach (var ip in uniqueIPs)
        {
            _localIPComboBox.Items.Add(ip.ToString());
        }
        
        if (_localIPComboBox.Items.Count > 0)
        {
            // Selects the first entry and sets _localIP directly as well, so it holds a value even
            // if no handler parses the item.
            _localIPComboBox.SelectedIndex = 0;
            _localIP = IPAddress.Parse(_localIPComboBox.SelectedItem?.ToString() ?? "192.168.1.100");
        }
        else
        {
            // 如果都没找到，添加默认值
            _localIPComboBox.Items.Add("192.168.1.100");
            // Reached only when neither source produced an address and no exception occurred.
            _localIPComboBox.SelectedIndex = 0;
            _localIP = IPAddress.Parse("192.168.1.100");
        }
    }
    
    /// <summary>
    /// Toggles: during a scan a click stops it; otherwise it builds a ScanConfig from the current
    /// settings and starts a new scan.
    /// </summary>
    private async void ScanButton_Click(object? sender, EventArgs e)
    {
        if (_isScanning)
        {
            _scanner.StopScan();
            return;
        }
        
        // Timeout example: 10 in the spinner gives 10 * 1000 = 10000 ms.
        var config = new ScanConfig
        {
            LocalPort = LOCAL_PORT,
            TargetPort = TARGET_PORT,
            LocalIP = _localIP,
            BroadcastIP = IPAddress.Parse(BROADCAST_ADDRESS),
            Timeout = (int)_timeoutUpDown.Value * 1000
        };
        
        // The flag and the red "stop" look are set before awaiting, so a click during the scan
        // takes the stop branch.
        _isScanning = true;
        _scanButton.Text = Localization.GetString("StopScan");
        _scanButton.BackColor = Color.FromArgb(220, 53, 69);
        
        // Results from the previous scan are discarded from both the rows and the cache so they
        // stay in step.
        _devicesListView.Items.Clear();
        _devices.Clear();
        
        // A scan that fails before it listens (an address that cannot be bound) raises no
        // ScanCompleted, so the button is reset here.
        if (!await _scanner.StartScanAsync(config))
            OnScanCompleted(_scanner, EventArgs.Empty);
    }
    
    /// <summary>
    /// Clears results only; it does not stop a running scan, so devices can still arrive
    /// afterwards.
    /// </summary>
    private void ClearButton_Click(object? sender, EventArgs e)
    {
        _devicesListView.Items.Clear();
        _devices.Clear();
        _statusLabel.Text = Localization.GetString("Ready");
        _statusLabel.BackColor = Color.LightGray;
    }
    
    /// <summary>
    /// Adds each reported device to the cache and the list as it arrives, not only at the end of
    /// the scan.
    /// </summary>
    private void OnDeviceFound(object? sender, DeviceFoundEventArgs e)
    {
        if (InvokeRequired)
        {
            // Re-runs this method on the UI thread; Invoke waits until it has finished.
            Invoke(new Action<object?, DeviceFoundEventArgs>(OnDeviceFound), sender, e);
            return;
        }
        
        _devices.Add(e.Device);
        AddDeviceToListView(e.Device);
    }
    
    /// <summary>
    /// Shows the scanner's message and colours the label by status; any other status keeps the
    /// current colour.
    /// </summary>
    private void OnScanStatusChanged(object? sender, ScanStatusEventArgs e)
    {
        if (InvokeRequired)
        {
            Invoke(new Action<object?, ScanStatusEventArgs>(OnScanStatusChanged), sender, e);
            return;
        }
        
        _statusLabel.Text = e.Message;
        
        switch (e.Status)
        {
            case ScanStatus.Scanning:
                _statusLabel.BackColor = Color.FromArgb(255, 193, 7);
                break;
            case ScanStatus.Completed:
                _statusLabel.BackColor = Color.FromArgb(40, 167, 69);
                break;
            case ScanStatus.Error:
                _statusLabel.BackColor = Color.FromArgb(220, 53, 69);
                break;
        }
    }
    
    /// <summary>
    /// Restores the start state. It runs from the scanner's event or directly from ScanButton_Click
    /// when StartScanAsync reports failure.
    /// </summary>
    private void OnScanCompleted(object? sender, EventArgs e)
    {
        if (InvokeRequired)
        {
            Invoke(new Action<object?, EventArgs>(OnScanCompleted), sender, e);
            return;
        }
        
        _isScanning = false;
        _scanButton.Text = Localization.GetString("StartScan");
        _scanButton.BackColor = Color.FromArgb(102, 126, 234);
    }
    
    /// <summary>
    /// Cell order must match the eight columns created in InitializeComponent; missing addresses
    /// show the localized "Unknown".
    /// </summary>
    private void AddDeviceToListView(DeviceInfo device)
    {
        var item = new ListViewItem(new[]
        {
            device.DeviceId.ToString(),
            device.DeviceTypeName,
            device.LANIP?.ToString() ?? Localization.GetString("Unknown"),
            device.SourceIP?.ToString() ?? Localization.GetString("Unknown"),
            device.Netmask?.ToString() ?? Localization.GetString("Unknown"),
            device.Gateway?.ToString() ?? Localization.GetString("Unknown"),
            device.WwwPort.ToString(),
            device.MAC0
        })
        {
            // The row keeps its DeviceInfo so the menu and double-click handlers can get it back
            // from the selection.
            Tag = device
        };
        
        _devicesListView.Items.Add(item);
    }
    
    /// <summary>
    /// Copies the first selected device as text, including RTSP port, second MAC and discovery
    /// time, which have no column.
    /// </summary>
    private void CopyDeviceInfo_Click(object? sender, EventArgs e)
    {
        if (_devicesListView?.SelectedItems.Count > 0)
        {
            // The cast depends on every row being created by AddDeviceToListView with a DeviceInfo
            // in Tag.
            var device = (DeviceInfo)_devicesListView.SelectedItems[0].Tag!;
            var info = $"{Localization.GetString("DeviceID")}: {device.DeviceId}\n" +
                      $"{Localization.GetString("DeviceType")}: {device.DeviceTypeName}\n" +
                      $"LAN IP: {device.LANIP}\n" +
                      $"{Localization.GetString("SourceIP")}: {device.SourceIP}\n" +
                      $"{Localization.GetString("Netmask")}: {device.Netmask}\n" +
                      $"{Localization.GetString("Gateway")}: {device.Gateway}\n" +
                      $"{Localization.GetString("WWWPort")}: {device.WwwPort}\n" +
                      $"{Localization.GetString("RTSPPort")}: {device.RtspPort}\n" +
                      $"{Localization.GetString("MACAddress0")}: {device.MAC0}\n" +
                      $"{Localization.GetString("MACAddress1")}: {device.MAC1}\n" +
                      $"{Localization.GetString("DiscoverTime")}: {device.DiscoverTime}";
            
            Clipboard.SetText(info);
            MessageBox.Show(Localization.GetString("DeviceInfoCopied"), Localization.GetString("Tip"), MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
    
    /// <summary>
    /// Rebuilds every row from the _devices cache so edited values or a new language show; the
    /// cache itself is unchanged.
    /// </summary>
    private void RefreshList_Click(object? sender, EventArgs e)
    {
        _devicesListView.Items.Clear();
        foreach (var device in _devices)
        {
            AddDeviceToListView(device);
        }
    }
    
    /// <summary>
    /// Opens the details box for the first selected row; a double-click on empty space selects
    /// nothing and does nothing.
    /// </summary>
    private void DevicesListView_DoubleClick(object? sender, EventArgs e)
    {
        if (_devicesListView?.SelectedItems.Count > 0)
        {
            var device = (DeviceInfo)_devicesListView.SelectedItems[0].Tag!;
            ShowDeviceDetails(device);
        }
    }
    
    /// <summary>
    /// Shows more than the grid: the numeric device type next to its name, the source port, and the
    /// discovery time to the second.
    /// </summary>
    private void ShowDeviceDetails(DeviceInfo device)
    {
        var details = $"{Localization.GetString("DeviceDetails")}\n\n" +
                     $"{Localization.GetString("DeviceID")}: {device.DeviceId}\n" +
                     $"{Localization.GetString("DeviceType")}: {device.DeviceTypeName} ({device.DeviceType})\n" +
                     $"LAN IP: {device.LANIP}\n" +
                     $"{Localization.GetString("SourceIP")}: {device.SourceIP}:{device.SourcePort}\n" +
                     $"{Localization.GetString("Netmask")}: {device.Netmask}\n" +
                     $"{Localization.GetString("Gateway")}: {device.Gateway}\n" +
                     $"{Localization.GetString("WWWPort")}: {device.WwwPort}\n" +
                     $"{Localization.GetString("RTSPPort")}: {device.RtspPort}\n" +
                     $"{Localization.GetString("MACAddress0")}: {device.MAC0}\n" +
                     $"{Localization.GetString("MACAddress1")}: {device.MAC1}\n" +
                     $"{Localization.GetString("DiscoverTime")}: {device.DiscoverTime:yyyy-MM-dd HH:mm:ss}";
        
        MessageBox.Show(details, Localization.GetString("DeviceDetails"), MessageBoxButtons.OK, MessageBoxIcon.Information);
    }
    
    /// <summary>
    /// Runs when an item is picked; text that does not parse leaves _localIP unchanged.
    /// </summary>
    private void LocalIPComboBox_SelectedValueChanged(object? sender, EventArgs e)
    {
        if (_localIPComboBox?.SelectedItem != null)
        {
            var selectedIP = _localIPComboBox.SelectedItem.ToString();
            if (IPAddress.TryParse(selectedIP, out var ip))
            {
                _localIP = ip;
            }
        }
    }
    
    /// <summary>
    /// Fires on every keystroke, so partly typed text such as "192.168" fails TryParseAddress and
    /// _localIP keeps its last valid value until the address is complete.
    /// </summary>
    private void LocalIPComboBox_TextChanged(object? sender, EventArgs e)
    {
        if (_localIPComboBox?.Text != null)
        {
            var enteredIP = _localIPComboBox.Text;
            if (TryParseAddress(enteredIP, out var ip))
            {
                _localIP = ip;
            }
        }
    }
    
    /// <summary>
    /// IPAddress.TryParse also takes an IPv4 address with parts left out ("10.77.5" gives
    /// 10.77.0.5), so an IPv4 address counts only with all four parts.
    /// </summary>
    private static bool TryParseAddress(string text, out IPAddress ip) =>
        IPAddress.TryParse(text, out ip) &&
        (ip.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork || text.Split('.').Length == 4);
    
    /// <summary>
    /// Opens the edit dialog for the first selected device; with nothing selected the menu item
    /// does nothing.
    /// </summary>
    private async void ConfigDevice_Click(object? sender, EventArgs e)
    {
        if (_devicesListView?.SelectedItems.Count > 0)
        {
            var device = (DeviceInfo)_devicesListView.SelectedItems[0].Tag!;
            await ShowNetworkConfigDialog(device);
        }
    }
    
    private async Task ShowNetworkConfigDialog(DeviceInfo device)
    {
        var configForm = new Form
        {
            Text = $"{Localization.GetString("NetworkConfig")} - {Localization.GetString("DeviceID")}: {device.DeviceId}",
            Size = new Size(400, 250),
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            Font = new Font("Microsoft YaHei", 9F)
        };
        
        var lanIPLabel = new Label { Text = "LAN IP:", Location = new Point(20, 20), Size = new Size(80, 23) };
        var lanIPTextBox = new TextBox 
        { 
            Text = device.LANIP?.ToString() ?? "", 
            Location = new Point(100, 18), 
            Size = new Size(150, 23),
            Font = new Font("Consolas", 9F)
        };
        
        var netmaskLabel = new Label { Text = Localization.GetString("Netmask"), Location = new Point(20, 60), Size = new Size(80, 23) };
        var netmaskTextBox = new TextBox 
        { 
            Text = device.Netmask?.ToString() ?? "255.255.255.0", 
            Location = new Point(100, 58), 
            Size = new Size(150, 23),
            Font = new Font("Consolas", 9F)
        };
        
        var gatewayLabel = new Label { Text = Localization.GetString("Gateway"), Location = new Point(20, 100), Size = new Size(80, 23) };
        var gatewayTextBox = new TextBox 
        { 
            Text = device.Gateway?.ToString() ?? "", 
            Location = new Point(100, 98), 
            Size = new Size(150, 23),
            Font = new Font("Consolas", 9F)
        };
        
        // Setting DialogResult on the buttons makes a click close the modal dialog and return that
        // result from ShowDialog.
        var okButton = new Button 
        { 
            Text = Localization.GetString("OK"), 
            Location = new Point(100, 160), 
            Size = new Size(80, 30), 
            DialogResult = DialogResult.OK,
            BackColor = Color.FromArgb(102, 126, 234),
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat
        };
        var cancelButton = new Button 
        { 
            Text = Localization.GetString("Cancel"), 
            Location = new Point(200, 160), 
            Size = new Size(80, 30), 
            DialogResult = DialogResult.Cancel,
            BackColor = Color.FromArgb(108, 117, 125),
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat
        };
        
        configForm.Controls.AddRange(new Control[] {
            lanIPLabel, lanIPTextBox,
            netmaskLabel, netmaskTextBox,
            gatewayLabel, gatewayTextBox,
            okButton, cancelButton
        });
        
        // Input is checked and sent only after OK; Cancel or closing the dialog sends nothing.
        if (configForm.ShowDialog(this) == DialogResult.OK)
        {
            var success = await ValidateAndUpdateDevice(device, 
                lanIPTextBox.Text, netmaskTextBox.Text, gatewayTextBox.Text);
            
            if (success)
            {
                // Redraws the rows so the values written back into DeviceInfo show.
                RefreshList_Click(null, EventArgs.Empty);
                MessageBox.Show(Localization.GetString("DeviceConfigUpdated"), Localization.GetString("Success"), 
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
    }
    
    /// <summary>
    /// Rules: an empty field keeps the device's current value, a non-empty field must parse as an
    /// IPv4 address with all four parts or an IPv6 address. Only the form of the text is checked,
    /// not whether the mask or gateway fit the subnet. Returns true only when the scanner reports
    /// the send succeeded.
    /// </summary>
    private async Task<bool> ValidateAndUpdateDevice(DeviceInfo device, string lanIP, string netmask, string gateway)
    {
        // Each field is checked in turn and the first bad one stops here with its own message,
        // before anything is sent.
        if (!string.IsNullOrEmpty(lanIP) && !TryParseAddress(lanIP, out _))
        {
            MessageBox.Show(Localization.GetString("InvalidLANIP"), Localization.GetString("Error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }
        
        if (!string.IsNullOrEmpty(netmask) && !TryParseAddress(netmask, out _))
        {
            MessageBox.Show(Localization.GetString("InvalidNetmask"), Localization.GetString("Error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }
        
        if (!string.IsNullOrEmpty(gateway) && !TryParseAddress(gateway, out _))
        {
            MessageBox.Show(Localization.GetString("InvalidGateway"), Localization.GetString("Error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }
        
        // The packet carries the new values, with empty fields replaced by the current ones, and
        // also the current LAN IP, mask and gateway.
        try
        {
            // 创建网络配置对象
            var deviceConfig = new DeviceConfig
            {
                DeviceId = device.DeviceId,
                DeviceType = device.DeviceType,
                LANIP = string.IsNullOrEmpty(lanIP) ? device.LANIP : IPAddress.Parse(lanIP),
                Netmask = string.IsNullOrEmpty(netmask) ? device.Netmask : IPAddress.Parse(netmask),
                Gateway = string.IsNullOrEmpty(gateway) ? device.Gateway : IPAddress.Parse(gateway),
                WwwPort = device.WwwPort,
                RtspPort = device.RtspPort,
                MAC0 = device.MAC0,
                TargetIP = device.SourceIP ?? IPAddress.Parse(BROADCAST_ADDRESS),
                TargetPort = TARGET_PORT,
                CurrentLANIP = device.LANIP,
                CurrentNetmask = device.Netmask,
                CurrentGateway = device.Gateway
            };
            
            // Shown while the send is awaited; the outcome replaces it below.
            _statusLabel.Text = Localization.GetString("SendingConfig");
            _statusLabel.BackColor = Color.FromArgb(255, 193, 7);
            
            // Only a true result counts as success; the cached device is changed only on this
            // path.
            var success = await _scanner.SendConfigAsync(deviceConfig);
            
            // Fields left empty are not written back, matching the values used in the packet.
            if (success)
            {
                // 更新本地显示
                if (!string.IsNullOrEmpty(lanIP))
                    device.LANIP = IPAddress.Parse(lanIP);
                if (!string.IsNullOrEmpty(netmask))
                    device.Netmask = IPAddress.Parse(netmask);
                if (!string.IsNullOrEmpty(gateway))
                    device.Gateway = IPAddress.Parse(gateway);
                
                _statusLabel.Text = Localization.GetString("ConfigSentSuccess");
                _statusLabel.BackColor = Color.FromArgb(40, 167, 69);
                return true;
            }
            else
            {
                // A failed send leaves the cached device and its row as they were.
                _statusLabel.Text = Localization.GetString("ConfigSendFailed");
                _statusLabel.BackColor = Color.FromArgb(220, 53, 69);
                return false;
            }
        }
        catch (Exception ex)
        {
            // Exceptions from building or sending the packet end here; the error appears in the
            // status label and a message box.
            _statusLabel.Text = Localization.GetString("ConfigSendFailed") + ": " + ex.Message;
            _statusLabel.BackColor = Color.FromArgb(220, 53, 69);
            MessageBox.Show($"{Localization.GetString("ConfigSendFailed")}: {ex.Message}", Localization.GetString("Error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }
    }
    
    /// <summary>
    /// Asks the scanner to stop any running scan as the window closes.
    /// </summary>
    private void MainForm_FormClosing(object? sender, FormClosingEventArgs e)
    {
        _scanner?.StopScan();
    }
    
    /// <summary>
    /// Switches between the two languages; the other texts change through OnLanguageChanged when
    /// Localization raises LanguageChanged.
    /// </summary>
    private void LanguageButton_Click(object? sender, EventArgs e)
    {
        var newLanguage = Localization.CurrentLanguage == Language.Chinese ? Language.English : Language.Chinese;
        Localization.SetLanguage(newLanguage);
        _languageButton.Text = Localization.GetLanguageDisplayName(Localization.CurrentLanguage);
    }
    
    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        UpdateUI();
    }
    
    /// <summary>
    /// Reapplies localized text to every named control. Note that it resets the status label to
    /// "Ready", so a language switch replaces any scan or send message shown.
    /// </summary>
    private void UpdateUI()
    {
        // 更新窗体标题
        Text = Localization.GetString("FormTitle");
        
        // 更新组框标题
        if (_configGroup != null)
        {
            _configGroup.Text = Localization.GetString("ScanConfig");
        }
        
        // 更新按钮文本
        if (_scanButton != null)
        {
            // Chooses by _isScanning so a language switch during a scan still shows the stop text.
            _scanButton.Text = _isScanning ? Localization.GetString("StopScan") : Localization.GetString("StartScan");
        }
        
        if (_clearButton != null)
        {
            _clearButton.Text = Localization.GetString("ClearResults");
        }
        
        if (_languageButton != null)
        {
            _languageButton.Text = Localization.GetLanguageDisplayName(Localization.CurrentLanguage);
        }
        
        // 更新状态标签
        if (_statusLabel != null)
        {
            _statusLabel.Text = Localization.GetString("Ready");
        }
        
        // 更新标签
        if (_configGroup != null)
        {
            // The labels are local to InitializeComponent, so they are found by the Name given to
            // them there.
            var localIPLabel = _configGroup.Controls["localIPLabel"] as Label;
            if (localIPLabel != null)
            {
                localIPLabel.Text = Localization.GetString("LocalIP");
            }
            
            var timeoutLabel = _configGroup.Controls["timeoutLabel"] as Label;
            if (timeoutLabel != null)
            {
                timeoutLabel.Text = Localization.GetString("ScanTimeout");
            }
        }
        
        // 更新ListView列标题
        if (_devicesListView != null && _devicesListView.Columns.Count >= 8)
        {
            // Indexes follow the column order set in InitializeComponent and used by
            // AddDeviceToListView.
            _devicesListView.Columns[0].Text = Localization.GetString("DeviceID");
            _devicesListView.Columns[1].Text = Localization.GetString("DeviceType");
            _devicesListView.Columns[2].Text = Localization.GetString("LANIP");
            _devicesListView.Columns[3].Text = Localization.GetString("SourceIP");
            _devicesListView.Columns[4].Text = Localization.GetString("Netmask");
            _devicesListView.Columns[5].Text = Localization.GetString("Gateway");
            _devicesListView.Columns[6].Text = Localization.GetString("WWWPort");
            _devicesListView.Columns[7].Text = Localization.GetString("MACAddress0");
        }
        
        // 更新右键菜单
        if (_copyMenuItem != null)
        {
            _copyMenuItem.Text = Localization.GetString("CopyDeviceInfo");
        }
        
        if (_refreshMenuItem != null)
        {
            _refreshMenuItem.Text = Localization.GetString("RefreshList");
        }
        
        // 刷新设备列表以更新未知状态文本
        RefreshList_Click(null, EventArgs.Empty);
    }
}
