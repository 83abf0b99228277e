/*
 * Holds the connection settings a start screen edits for three link types (TCP, RS232 and CAN) and
 * raises PropertyChanged so bound controls follow each change. The constructor fills defaults and
 * option lists, then fills the COM port list from a WMI query and starts a WMI event watcher that
 * reruns that query whenever a matching device appears, changes or goes away. Both paths go
 * through RefreshComPorts, which rebuilds the shared AvailableComPorts collection on the UI
 * dispatcher. SetVisibility picks which settings panel and which button group are shown.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO.Ports;
using System.Management;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Linq;
using ElsaBex.DLL2.Senders.CanJ1939;

namespace ElsaBex
{
    /// <summary>
    /// Setters differ: some raise PropertyChanged on every assignment, while others first compare
    /// and stay silent when the new value equals the old one.
    /// </summary>
    public class vm0_Intro : INotifyPropertyChanged
    {
        //MODE
        private bool _isTCPVisible;
        /// <summary>
        /// SetVisibility sets this and its two siblings so that at most one of the three is true.
        /// </summary>
        public bool IsTCPVisible
        {
            get => _isTCPVisible;
            set { _isTCPVisible = value; OnPropertyChanged(nameof(IsTCPVisible)); }
        }

        private bool _isRS232Visible;
        public bool IsRS232Visible
        {
            get => _isRS232Visible;
            set { _isRS232Visible = value; OnPropertyChanged(nameof(IsRS232Visible)); }
        }

        private bool _isCANVisible;
        public bool IsCANVisible
        {
            get => _isCANVisible;
            set { _isCANVisible = value; OnPropertyChanged(nameof(IsCANVisible)); }
        }

        //TCP PROP
        public string _Tcp_DeviceId;
        public string Tcp_DeviceId
        {
            get => _Tcp_DeviceId;
            set { _Tcp_DeviceId = value; OnPropertyChanged(nameof(Tcp_DeviceId)); }
        }

        public string _Tcp_Ip;
        public string Tcp_Ip
        {
            get => _Tcp_Ip;
            set { _Tcp_Ip = value; OnPropertyChanged(nameof(Tcp_Ip)); }
        }

        public string _Tcp_Port;
        public string Tcp_Port
        {
            get => _Tcp_Port;
            set { _Tcp_Port = value; OnPropertyChanged(nameof(Tcp_Port)); }
        }

        //RS232 PROP
        public string _Rs232_Id { get; set; }
        public string Rs232_Id
        {
            get => _Rs232_Id;
            set { _Rs232_Id = value; OnPropertyChanged(nameof(Rs232_Id)); }
        }
        public ObservableCollection<ComPortInfo> _AvailableComPorts { get; set; }

        public ObservableCollection<ComPortInfo> AvailableComPorts
        {
            get => _AvailableComPorts;
            set { _AvailableComPorts = value; OnPropertyChanged(nameof(AvailableComPorts)); }
        }

        private ComPortInfo _selectedComPort;
        public ComPortInfo SelectedComPort
        {
            get => _selectedComPort;
            // With no argument, CallerMemberName fills in "SelectedComPort" as the property name.
            set { _selectedComPort = value; OnPropertyChanged(); }
        }

        private ObservableCollection<int> _baudRates;
        public ObservableCollection<int> BaudRates
        {
            get => _baudRates;
            // ObservableCollection does not overload ==, so this is a reference check: assigning
            // the same instance again raises nothing, and a new instance with equal items still
            // raises the event.
            set { if (_baudRates != value) { _baudRates = value; OnPropertyChanged(nameof(BaudRates)); } }
        }
        private int _selectedBaudRate;
        public int SelectedBaudRate
        {
            get => _selectedBaudRate;
            set { if (_selectedBaudRate != value) { _selectedBaudRate = value; OnPropertyChanged(nameof(SelectedBaudRate)); } }
        }

        private ObservableCollection<int> _dataBitsOptions;
        public ObservableCollection<int> DataBitsOptions
        {
            get => _dataBitsOptions;
            set { if (_dataBitsOptions != value) { _dataBitsOptions = value; OnPropertyChanged(nameof(DataBitsOptions)); } }
        }
        private int _selectedDataBits;
        public int SelectedDataBits
        {
            get => _selectedDataBits;
            set { if (_selectedDataBits != value) { _selectedDataBits = value; OnPropertyChanged(nameof(SelectedDataBits)); } }
        }

        private ObservableCollection<int> _stopBitsOptions;
        public ObservableCollection<int> StopBitsOptions
        {
            get => _stopBitsOptions;
            set { if (_stopBitsOptions != value) { _stopBitsOptions = value; OnPropertyChanged(nameof(StopBitsOptions)); } }
        }
        private int _selectedStopBits;
        public int SelectedStopBits
        {
            get => _selectedStopBits;
            set { if (_selectedStopBits != value) { _selectedStopBits = value; OnPropertyChanged(nameof(SelectedStopBits)); } }
        }

        private ObservableCollection<string> _parityOptions;
        public ObservableCollection<string> ParityOptions
        {
            get => _parityOptions;
            set { if (_parityOptions != value) { _parityOptions = value; OnPropertyChanged(nameof(ParityOptions)); } }
        }

        private string _selectedParity;
        public string SelectedParity
        {
            get => _selectedParity;
            // String == compares by value, so setting "None" again while it is already "None"
            // raises no event.
            set { if (_selectedParity != value) { _selectedParity = value; OnPropertyChanged(nameof(SelectedParity)); } }
        }

        private bool _showBackButton;
        public bool ShowBackButton
        {
            get => _showBackButton;
            set { _showBackButton = value; OnPropertyChanged(nameof(ShowBackButton)); }
        }

        /// <summary>
        /// Starts as true so the main buttons are visible before SetVisibility is ever called.
        /// </summary>
        private bool _showMainButtons = true;
        public bool ShowMainButtons
        {
            get => _showMainButtons;
            set { _showMainButtons = value; OnPropertyChanged(nameof(ShowMainButtons)); }
        }

        // CAN PROP
        public string _Can_DeviceId { get; set; }
        public string Can_DeviceId
        {
            get => _Can_DeviceId;
            set { _Can_DeviceId = value; OnPropertyChanged(nameof(Can_DeviceId)); }
        }

        public string _Can_MasterId { get; set; }
        public string Can_MasterId
        {
            get => _Can_MasterId;
            set { _Can_MasterId = value; OnPropertyChanged(nameof(Can_MasterId)); }
        }

        /// <summary>
        /// Plain auto property with no notification; the list is filled once in the constructor.
        /// </summary>
        public ObservableCollection<CAN_BaudrateInfo> CAN_AvailableBaudRates { get; set; }
        public CAN_BaudrateInfo _CAN_SelectedBaudRate { get; set; }
        public CAN_BaudrateInfo CAN_SelectedBaudRate
        {
            get => _CAN_SelectedBaudRate;
            set { _CAN_SelectedBaudRate = value; OnPropertyChanged(nameof(CAN_SelectedBaudRate)); }
        }

        public ObservableCollection<CAN_ChannelInfo> CAN_AvailableChannels { get; set; }
        public CAN_ChannelInfo _CAN_SelectedChannel { get; set; }
        public CAN_ChannelInfo CAN_SelectedChannel
        {
            get => _CAN_SelectedChannel;
            set { _CAN_SelectedChannel = value; OnPropertyChanged(nameof(CAN_SelectedChannel)); }
        }


        /// <summary>
        /// Order matters: AvailableComPorts must exist before RefreshComPorts runs, because the
        /// refresh clears and refills it. Each selected RS232 default (19200, 8, 1, "None") is one
        /// of the entries in its option list, and SelectedComPort starts as null.
        /// </summary>
        public vm0_Intro()
        {
            Tcp_DeviceId = "255";
            Tcp_Ip = "192.168.10.100";
            Tcp_Port = "3000";

            Can_DeviceId = "235";
            Can_MasterId = "20";

            AvailableComPorts = new ObservableCollection<ComPortInfo>();
            // RefreshComPorts reads Application.Current.Dispatcher, so this constructor needs a
            // running WPF Application; without one Application.Current is null and the call
            // throws.
            RefreshComPorts();
            // Started after the first refresh, so the list is already filled before any device
            // event can trigger a rebuild.
            StartComPortWatcher();

            BaudRates = new ObservableCollection<int> { 9600, 19200, 38400, 57600, 115200 };
            DataBitsOptions = new ObservableCollection<int> { 7, 8 };
            StopBitsOptions = new ObservableCollection<int> { 1, 2 };
            ParityOptions = new ObservableCollection<string> { "None", "Even", "Odd" };
            Rs232_Id = "255";
            SelectedBaudRate = 19200;
            SelectedDataBits = 8;
            SelectedStopBits = 1;
            SelectedParity = "None";

            // Value is the PCAN-Basic code for each CAN speed, and Name is the text shown to the
            // user.
            CAN_AvailableBaudRates = new ObservableCollection<CAN_BaudrateInfo>
            {
                new CAN_BaudrateInfo{ Value = (ushort)SenderCanJ1939Baudrate.BAUD_1M, Name = "1 MBit/s"}, 
                new CAN_BaudrateInfo{ Value = (ushort)SenderCanJ1939Baudrate.BAUD_800K, Name = "800 KBit/s" }, 
                new CAN_BaudrateInfo{ Value = (ushort)SenderCanJ1939Baudrate.BAUD_500K, Name = "500 kBit/s"}, 
                new CAN_BaudrateInfo{ Value = (ushort)SenderCanJ1939Baudrate.BAUD_250K, Name = "250 kBit/s"}, 
                new CAN_BaudrateInfo{ Value = (ushort)SenderCanJ1939Baudrate.BAUD_125K, Name = "125 kBit/s"}, 
                new CAN_BaudrateInfo{ Value = (ushort)SenderCanJ1939Baudrate.BAUD_47K, Name = "47,619 KBit/s"}, 
                new CAN_BaudrateInfo{ Value = (ushort)SenderCanJ1939Baudrate.BAUD_100K, Name = "100 kBit/s"}, 
                new CAN_BaudrateInfo{ Value = (ushort)SenderCanJ1939Baudrate.BAUD_50K, Name = "50 kBit/s"}, 
                new CAN_BaudrateInfo{ Value = (ushort)SenderCanJ1939Baudrate.BAUD_20K, Name = "20 kBit/s"}, 
                new CAN_BaudrateInfo{ Value = (ushort)SenderCanJ1939Baudrate.BAUD_10K, Name = "10 kBit/s"}, 
                new CAN_BaudrateInfo{ Value = (ushort)SenderCanJ1939Baudrate.BAUD_5K, Name = "5 kBit/s" }, 
                new CAN_BaudrateInfo{ Value = (ushort)SenderCanJ1939Baudrate.BAUD_83K, Name = "83,333 KBit/s" },  
                new CAN_BaudrateInfo{ Value = (ushort)SenderCanJ1939Baudrate.BAUD_33K, Name = "33,333 KBit/s"}, 
                new CAN_BaudrateInfo{ Value = (ushort)SenderCanJ1939Baudrate.BAUD_95K, Name = "95,238 KBit/s"}
            };

            // Value is the PCAN-Basic channel handle, PCI bus 1 to 8 and USB bus 1 to 8.
            CAN_AvailableChannels = new ObservableCollection<CAN_ChannelInfo>
            { 
                new CAN_ChannelInfo { Value = (ushort)SenderCanJ1939Channel.PCIBUS1, Name ="PCI Bus 1"},
                new CAN_ChannelInfo { Value = (ushort)SenderCanJ1939Channel.PCIBUS2, Name ="PCI Bus 2"},
                new CAN_ChannelInfo { Value = (ushort)SenderCanJ1939Channel.PCIBUS3, Name ="PCI Bus 3"},
                new CAN_ChannelInfo { Value = (ushort)SenderCanJ1939Channel.PCIBUS4, Name ="PCI Bus 4"},
                new CAN_ChannelInfo { Value = (ushort)SenderCanJ1939Channel.PCIBUS5, Name ="PCI Bus 5"},
                new CAN_ChannelInfo { Value = (ushort)SenderCanJ1939Channel.PCIBUS6, Name ="PCI Bus 6"},
                new CAN_ChannelInfo { Value = (ushort)SenderCanJ1939Channel.PCIBUS7, Name ="PCI Bus 7"},
                new CAN_ChannelInfo { Value = (ushort)SenderCanJ1939Channel.PCIBUS8, Name ="PCI Bus 8"},

                new CAN_ChannelInfo { Value = (ushort)SenderCanJ1939Channel.USBBUS1, Name ="USB Bus 1" },
                new CAN_ChannelInfo { Value = (ushort)SenderCanJ1939Channel.USBBUS2, Name ="USB Bus 2" },
                new CAN_ChannelInfo { Value = (ushort)SenderCanJ1939Channel.USBBUS3, Name ="USB Bus 3" },
                new CAN_ChannelInfo { Value = (ushort)SenderCanJ1939Channel.USBBUS4, Name ="USB Bus 4" },
                new CAN_ChannelInfo { Value = (ushort)SenderCanJ1939Channel.USBBUS5, Name ="USB Bus 5" },
                new CAN_ChannelInfo { Value = (ushort)SenderCanJ1939Channel.USBBUS6, Name ="USB Bus 6" },
                new CAN_ChannelInfo { Value = (ushort)SenderCanJ1939Channel.USBBUS7, Name ="USB Bus 7" },
                new CAN_ChannelInfo  { Value = (ushort)SenderCanJ1939Channel.USBBUS8, Name ="USB Bus 8" }
            };

            // First throws if no entry has this value. The entries for 250 kBit/s and USB bus 1
            // must stay in the lists above, or the constructor fails.
            CAN_SelectedBaudRate = CAN_AvailableBaudRates.First(x => x.Value == (ushort)SenderCanJ1939Baudrate.BAUD_250K);
            CAN_SelectedChannel = CAN_AvailableChannels.First(x => x.Value == (ushort)SenderCanJ1939Channel.USBBUS1);

        }
        /// <summary>
        /// Rebuilds the port list from WMI instead of the bare names SerialPort returns, so each
        /// entry carries the device description. Dispatcher.Invoke runs the whole body on the UI
        /// thread and blocks the caller until it ends; watcher events arrive on another thread, and
        /// the bound collection may only be changed on the UI thread.
        /// </summary>
        private void RefreshComPorts()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                SerialPort.GetPortNames();

                // LIKE '%(COM%' keeps any Plug and Play device whose name contains "(COM", for
                // example "USB Serial Device (COM3)".
                using var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_PnPEntity WHERE Name LIKE '%(COM%'");
                using var results = searcher.Get();
                // Names are deduplicated and sorted by text first, then reduced to port entries
                // and sorted again by port number. Distinct works on the full name, so two devices
                // with different names but the same COM number both stay in the list.
                var portInfos = results
                           .Cast<ManagementObject>()
                           .Select(mo => mo["Name"]?.ToString())
                           .Where(name => !string.IsNullOrWhiteSpace(name))
                           .Distinct()
                           .OrderBy(name => name)
                           .ToList()
                           .Select(desc =>
                           {
                               // Group 1 captures "COM" plus its digits inside parentheses, e.g.
                               // "COM12" from "Port (COM12)"; a name that passed the WMI filter
                               // but has no digits after "(COM" gives null and is dropped below.
                               var match = Regex.Match(desc, @"\((COM\d+)\)");
                               if (!match.Success)
                                   return null;
                               return new ComPortInfo
                               {
                                   PortName = match.Groups[1].Value,
                                   Description = desc
                               };
                           })
                           .Where(info => info != null)
                           .OrderBy(info => int.Parse(Regex.Match(info.PortName, @"\d+").Value))
                           .ToList();

                // Clearing and refilling inside the same Invoke means the bound list is never
                // changed from the watcher's thread. Each refresh creates new ComPortInfo objects.
                AvailableComPorts.Clear();
                foreach (var portInfo in portInfos)
                    AvailableComPorts.Add(portInfo);
            });
        }

        /// <summary>
        /// __InstanceOperationEvent covers creation, deletion and modification, and WITHIN 2 tells
        /// WMI to poll for them every 2 seconds. Each event triggers a full rebuild, not an update
        /// of the single changed entry. The watcher is held only by this local and by its handler
        /// and is never stopped here.
        /// </summary>
        private void StartComPortWatcher()
        {
            var query = new WqlEventQuery("SELECT * FROM __InstanceOperationEvent WITHIN 2 WHERE TargetInstance ISA 'Win32_PnPEntity' AND TargetInstance.Name LIKE '%(COM%'");
            var watcher = new ManagementEventWatcher(query);
            watcher.EventArrived += (s, e) =>
            {
                RefreshComPorts();
            };
            watcher.Start();
        }

        //END PROP

        public void SetVisibility(string mode)
        {
            // Matching is exact and case-sensitive: "CAN" shows the CAN panel and the back button
            // and hides the main buttons, while any other text, including null or "tcp", hides all
            // three panels and the back button and shows the main buttons.
            IsTCPVisible = (mode == "TCP");
            IsRS232Visible = (mode == "RS232");
            IsCANVisible = (mode == "CAN");
            ShowBackButton = (mode == "TCP" || mode == "RS232" || mode == "CAN");
            // Must come after ShowBackButton is set, because it reads that value; after this call
            // the two button groups are always opposite.
            ShowMainButtons = !ShowBackButton;
        }
        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// A null name is passed on as is, and the null-conditional call means raising an event
        /// with no listeners does nothing.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>
    /// Port entry built by RefreshComPorts, for example PortName "COM3" with Description "USB
    /// Serial Device (COM3)", which gives the DisplayName "COM3 - USB Serial Device (COM3)".
    /// </summary>
    public class ComPortInfo
    {
        public string PortName { get; set; }
        public string Description { get; set; }
        public string DisplayName => $"{PortName} - {Description}";
    }

    /// <summary>
    /// Plain data pair with no change notification; Value holds a SenderCanJ1939Baudrate member
    /// cast to ushort.
    /// </summary>
    public class CAN_BaudrateInfo
    {
        public ushort Value { get; set; }
        public string Name { get; set; }
    }
    /// <summary>
    /// Same shape as CAN_BaudrateInfo; Value holds a SenderCanJ1939Channel member cast to ushort.
    /// </summary>
    public class CAN_ChannelInfo
    {
        public ushort Value { get; set; }
        public string Name { get; set; }
    }
}
