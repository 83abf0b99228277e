/*
 * Holds the state behind the main window of a UHF RFID reader as bindable properties. It covers
 * serial and TCP settings, antennas, frequency selection, inventory parameters (session, target,
 * Q, RF mode), tag access fields, firmware choice and the tag lists. Most setters store the value
 * and raise PropertyChanged, some only when the value differs. Frequencies move between a fixed
 * master list and a sorted selected list, with each master item's IsEnabled flag showing whether
 * it is still free. Tag readings come in through UpdateInventoryTags, InsertInventoryTag and
 * UpdateDatabaseTags, which all key tags on the hyphenated hex text of their EPC bytes and put
 * unseen tags at the top. QValue, IsQStatic, IsQDynamic and SelectedQStaticValue share one Q
 * setting, with 0x0F marking dynamic Q.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Threading;
using ElsaBex.DLL2;
using ElsaBex.DLL2.Senders;
using ElsaBex.DLL2.DeviceProtocols.Vendors.Synorio.IQBoxUhfReader;
using System.Collections.Generic;

namespace ElsaBex;

public class vm0_Main : INotifyPropertyChanged
{
    /// <summary>
    /// Static, so it is shared by every instance: only the first instance that finds an
    /// IUhfReaderManager attaches the handler, and later instances skip it.
    /// </summary>
    static bool _subscribed = false;

    /// <summary>
    /// Reads App.AppData.SharedViewModel on every access, so this always returns whatever that
    /// shared object currently is.
    /// </summary>
    public vmMainWindow SharedViewModel => App.AppData.SharedViewModel;

    private Byte _DeviceId;
    public Byte DeviceId
    {
        get => _DeviceId;
        set
        {
            _DeviceId = value;
            OnPropertyChanged(nameof(DeviceId));
        }
    }

    /// <summary>
    /// Starts true while SpontaneousMode starts false; the two flags are independent, and nothing
    /// here keeps them exclusive.
    /// </summary>
    private bool _ContinuousMode = true;
    public bool ContinuousMode
    {
        get => _ContinuousMode;
        set
        {
            _ContinuousMode = value;
            OnPropertyChanged(nameof(ContinuousMode));
        }
    }


    private bool _SpontaneousMode;
    public bool SpontaneousMode
    {
        get => _SpontaneousMode;
        set
        {
            _SpontaneousMode = value;
            OnPropertyChanged(nameof(SpontaneousMode));
        }
    }

    /// <summary>
    /// Fills the fixed option lists and sets the default EPC memory bank. It sizes the block lists
    /// and hooks the manager event, so a new instance is ready to bind.
    /// </summary>
    public vm0_Main()
    {
        Serial_BaudRates = new ObservableCollection<int>
        {
            9600, 19200, 38400, 57600, 115200
        };
        Serial_DataBitsOptions = new ObservableCollection<int> { 7, 8 };
        Serial_StopBitsOptions = new ObservableCollection<int> { 1, 2 };
        Serial_ParityOptions = new ObservableCollection<string>
        {
            "None", "Even", "Odd"
        };

        // Antenne default: 4 antenne.
        Antennas = new ObservableCollection<AntennaViewModel>
        {
            new AntennaViewModel { Number = 1, Name = "Antenna 1" },
            new AntennaViewModel { Number = 2, Name = "Antenna 2" },
            new AntennaViewModel { Number = 3, Name = "Antenna 3" },
            new AntennaViewModel { Number = 4, Name = "Antenna 4" },
        };

        // Fifteen channels from 865.1 to 867.9 MHz in 0.2 steps, all enabled at first because none
        // are selected yet.
        AvailableFrequencies = new ObservableCollection<AvailableFrequencyItem>(
                new decimal[] { 865.100m, 865.300m, 865.500m, 865.700m, 865.900m, 866.100m, 866.300m, 866.500m, 866.700m, 866.900m, 867.100m, 867.300m, 867.500m, 867.700m, 867.900m }
                                .Select(f => new AvailableFrequencyItem { Value = f, IsEnabled = true })
        );

        // Starts empty; AddSelectedFrequency fills it from AvailableFrequencies.
        Frequencies = new ObservableCollection<decimal>();

        // Available memory banks
        AvailableMemoryBanks = new ObservableCollection<MemoryBankInfo>
        {
            new() { Id = (int)TagMemoryBank.Reserved, Name = "Reserved" },
            new() { Id = (int)TagMemoryBank.EPC, Name = "EPC" },
            new() { Id = (int)TagMemoryBank.TID, Name = "TID" },
            new() { Id = (int)TagMemoryBank.User, Name = "User" }
        };

        // Default: Read the EPC memory bank
        SelectedMemoryBank = AvailableMemoryBanks.FirstOrDefault(b => b.Id == (int)TagMemoryBank.EPC);

        // Both block counts start at 1, so each list gets one empty block with Index 1. These
        // calls are made directly because the count setters rebuild only when the value changes.
        UpdateWriteDataBlocks();
        UpdateReadDataBlocks();

        // If DeviceManager is not an IUhfReaderManager, nothing is attached and the flag stays
        // false, so a later instance will try again.
        if (!_subscribed && App.AppData.DeviceManager is IUhfReaderManager mgr)
        {
            mgr.SpontaneousMessage += Manager_SpontaneousMessage;
            _subscribed = true;
        }
    }


    /// <summary>
    /// Holds the Q chosen for static mode, kept apart from QValue so the choice survives while
    /// dynamic mode (QValue 0x0F) is active.
    /// </summary>
    private byte _selectedQStaticValue = 1;
    public byte SelectedQStaticValue
    {
        get => _selectedQStaticValue;
        set
        {
            // The value is copied into QValue only while static mode is on. For example, with
            // QValue at 0x0F, setting this to 4 leaves QValue at 0x0F, and a later IsQStatic =
            // true then sets QValue to 4.
            if (_selectedQStaticValue != value)
            {
                _selectedQStaticValue = value;

                // Update QValue only if fixed Q mode is enabled
                if (IsQStatic)
                {
                    QValue = value;
                }

                OnPropertyChanged(nameof(SelectedQStaticValue));
            }
        }
    }

    /// <summary>
    /// Enumerable.Range(0, 15) yields 0 through 14, so 15 (0x0F), the dynamic-Q marker, is never
    /// offered as a static value.
    /// </summary>
    public ObservableCollection<byte> QStaticValues { get; }
           = new ObservableCollection<byte>(Enumerable.Range(0, 15).Select(i => (byte)i));


    private void Manager_SpontaneousMessage(object? sender, SenderMessageReceivedEventArgs e)
    {
    }

    /// <summary>
    /// Fixed pairing of each RfMode with a label for a picker; it is a plain List, so changing it
    /// at run time would not notify bindings.
    /// </summary>
    public List<RfModeOption> RfModes { get; } = new()
        {
            new RfModeOption { Value = RfMode.ReadRate_MillerM2,   Description = "Read Rate ottimizzato, Reverse Link Miller M=2" },
            new RfModeOption { Value = RfMode.Etsi_MillerM2,       Description = "ETSI standard, Reverse Link Miller M=2" },
            new RfModeOption { Value = RfMode.EtsiDrm_MillerM4,    Description = "ETSI DRM, Reverse Link Miller M=4" },
            new RfModeOption { Value = RfMode.FccDrm_MillerM4,     Description = "FCC DRM, Reverse Link Miller M=4" },
            new RfModeOption { Value = RfMode.ReadRate_FM0,        Description = "Read Rate ottimizzato, Reverse Link FM0" },
            new RfModeOption { Value = RfMode.Etsi_MillerM2_2,     Description = "ETSI standard, Reverse Link Miller M=2" },
            new RfModeOption { Value = RfMode.Sensitivity_MillerM8,Description = "Sensitivity mode, Reverse Link Miller M=8" },
            new RfModeOption { Value = RfMode.ReadRate_MillerM4,   Description = "Read Rate ottimizzato, Reverse Link Miller M=4" }
        };

    /// <summary>
    /// The option lists are filled in the constructor; the matching Selected values start at 0 or
    /// null until the view or caller sets them.
    /// </summary>
    public ObservableCollection<int> Serial_BaudRates { get; set; }

    private int _Serial_SelectedBaudRate;
    public int Serial_SelectedBaudRate
    {
        get { return _Serial_SelectedBaudRate; }
        set
        {
            _Serial_SelectedBaudRate = value;
            OnPropertyChanged(nameof(Serial_SelectedBaudRate));
        }
    }

    public ObservableCollection<int> Serial_DataBitsOptions { get; set; }

    private int _Serial_SelectedDataBits;
    public int Serial_SelectedDataBits
    {
        get { return _Serial_SelectedDataBits; }
        set
        {
            _Serial_SelectedDataBits = value;
            OnPropertyChanged(nameof(Serial_SelectedDataBits));
        }
    }

    public ObservableCollection<int> Serial_StopBitsOptions { get; set; }

    private int _Serial_SelectedStopBits;
    public int Serial_SelectedStopBits
    {
        get { return _Serial_SelectedStopBits; }
        set
        {
            _Serial_SelectedStopBits = value;
            OnPropertyChanged(nameof(Serial_SelectedStopBits));
        }
    }

    public ObservableCollection<string> Serial_ParityOptions { get; set; }

    private string? _Serial_SelectedParity;
    /// <summary>
    /// Holds one of the strings in Serial_ParityOptions as text; mapping it to a parity setting
    /// happens outside this class.
    /// </summary>
    public string Serial_SelectedParity
    {
        get { return _Serial_SelectedParity; }
        set
        {
            _Serial_SelectedParity = value;
            OnPropertyChanged(nameof(Serial_SelectedParity));
        }
    }

    private string? _Tcp_Ip;
    public string? Tcp_Ip
    {
        get { return _Tcp_Ip; }
        set
        {
            _Tcp_Ip = value;
            OnPropertyChanged(nameof(Tcp_Ip));
        }
    }

    private string? _Tcp_SubNetMask;
    public string? Tcp_SubNetMask
    {
        get { return _Tcp_SubNetMask; }
        set
        {
            _Tcp_SubNetMask = value;
            OnPropertyChanged(nameof(Tcp_SubNetMask));
        }
    }


    private int _Tcp_Port;
    public int Tcp_Port
    {
        get { return _Tcp_Port; }
        set
        {
            _Tcp_Port = value;
            OnPropertyChanged(nameof(Tcp_Port));
        }
    }

    private ObservableCollection<AntennaViewModel>? _Antennas;
    public ObservableCollection<AntennaViewModel> Antennas
    {
        get { return _Antennas; }
        set
        {
            _Antennas = value;
            OnPropertyChanged(nameof(Antennas));
        }
    }

    public ObservableCollection<AvailableFrequencyItem> AvailableFrequencies { get; set; }

    private ObservableCollection<decimal>? _Frequencies;
    public ObservableCollection<decimal> Frequencies
    {
        get => _Frequencies;
        set { _Frequencies = value; OnPropertyChanged(nameof(Frequencies)); }
    }
    private int _DwellPerAntennaMs;
    public int DwellPerAntennaMs
    {
        get => _DwellPerAntennaMs;
        set { _DwellPerAntennaMs = value; OnPropertyChanged(nameof(DwellPerAntennaMs)); }
    }

    private int _DwellPerFrequencyMs;
    public int DwellPerFrequencyMs
    {
        get => _DwellPerFrequencyMs;
        set { _DwellPerFrequencyMs = value; OnPropertyChanged(nameof(DwellPerFrequencyMs)); }
    }


    /// <summary>
    /// Adds each selected item that is still enabled and not yet in Frequencies, and disables it in
    /// the master list so it cannot be picked twice. It then rebuilds Frequencies in ascending
    /// order. For example, with {866.1} already chosen, selecting 867.1 and 865.3 gives {865.3,
    /// 866.1, 867.1}.
    /// </summary>
    public void AddSelectedFrequency(List<AvailableFrequencyItem> selectedItems)
    {
        bool changed = false;

        foreach (var item in selectedItems)
        {
            // Both checks must pass. A disabled item, or a value already present, is skipped and
            // does not count as a change.
            if (item.IsEnabled && !Frequencies.Contains(item.Value))
            {
                Frequencies.Add(item.Value);
                item.IsEnabled = false;
                changed = true;
            }
        }

        if (changed)
        {
            // Sorting builds a new collection instead of reordering in place, so anyone holding
            // the old Frequencies instance keeps the unsorted list. The setter rebinds views to
            // the new one.
            Frequencies = new ObservableCollection<decimal>(Frequencies.OrderBy(f => f));
            OnPropertyChanged(nameof(Frequencies));
        }
    }

    /// <summary>
    /// Removes each given value that is present, re-enables its master item so it can be picked
    /// again, then re-sorts. Values not in Frequencies are ignored, and if none match, the
    /// collection instance stays the same.
    /// </summary>
    public void RemoveSelectedFrequency(List<decimal> selectedFrequencies)
    {
        bool changed = false;

        foreach (var freq in selectedFrequencies)
        {
            if (Frequencies.Contains(freq))
            {
                Frequencies.Remove(freq);

                // Ripristina IsEnabled nella lista master
                var item = AvailableFrequencies.FirstOrDefault(f => f.Value == freq);
                // Decimal equality ignores trailing zeros, so 865.1m matches the master value
                // 865.100m. A value with no master entry is only removed.
                if (item != null)
                {
                    item.IsEnabled = true;
                }

                changed = true;
            }
        }

        if (changed)
        {
            Frequencies = new ObservableCollection<decimal>(Frequencies.OrderBy(f => f));
            OnPropertyChanged(nameof(Frequencies));
        }
    }

    private bool _useAntennaPortAsIdentifier;
    public bool UseAntennaPortAsIdentifier
    {
        get => _useAntennaPortAsIdentifier;
        set
        {
            if (_useAntennaPortAsIdentifier != value)
            {
                _useAntennaPortAsIdentifier = value;
                OnPropertyChanged(nameof(UseAntennaPortAsIdentifier));
            }
        }
    }

    private bool _useTagMemoryAsIdentifier;
    public bool UseTagMemoryAsIdentifier
    {
        get => _useTagMemoryAsIdentifier;
        set
        {
            if (_useTagMemoryAsIdentifier != value)
            {
                _useTagMemoryAsIdentifier = value;
                OnPropertyChanged(nameof(UseTagMemoryAsIdentifier));
            }
        }
    }

    private RssiUsageMode _rssiUsageMode;
    public RssiUsageMode RssiUsageMode
    {
        get => _rssiUsageMode;
        set
        {
            if (_rssiUsageMode != value)
            {
                _rssiUsageMode = value;
                OnPropertyChanged(nameof(RssiUsageMode));
            }
        }
    }

    private SessionType _session;
    public SessionType Session
    {
        get => _session;
        set
        {
            if (_session != value)
            {
                _session = value;
                OnPropertyChanged(nameof(Session));
            }
        }
    }

    private TargetType _target;
    public TargetType Target
    {
        get => _target;
        set
        {
            if (_target != value)
            {
                _target = value;
                OnPropertyChanged(nameof(Target));
            }
        }
    }

    /// <summary>
    /// Starts at 0. Until QValue is set, a new instance therefore reports static Q with value 0,
    /// while SelectedQStaticValue is 1.
    /// </summary>
    private byte _qValue;
    public byte QValue
    {
        get => _qValue;
        set
        {
            if (_qValue != value)
            {
                _qValue = value;
                // IsQStatic and IsQDynamic are computed from QValue, so both are announced
                // whenever it changes.
                OnPropertyChanged(nameof(QValue));
                OnPropertyChanged(nameof(IsQStatic));
                OnPropertyChanged(nameof(IsQDynamic));
            }
        }
    }

    /// <summary>
    /// True for any QValue except 0x0F. Setting true copies SelectedQStaticValue into QValue.
    /// Setting false forces 0x0F, which is dynamic mode.
    /// </summary>
    public bool IsQStatic
    {
        get => QValue != 0x0F;
        set
        {
            if (value)
                QValue = SelectedQStaticValue;
            else
                QValue = 0x0F;

            OnPropertyChanged(nameof(IsQStatic));
            OnPropertyChanged(nameof(IsQDynamic));
        }
    }

    /// <summary>
    /// Setting true forces QValue to 0x0F. Setting false leaves QValue unchanged and only re-raises
    /// the notifications, so leaving dynamic mode is done through IsQStatic.
    /// </summary>
    public bool IsQDynamic
    {
        get => QValue == 0x0F;
        set
        {
            if (value)
                QValue = 0x0F;

            OnPropertyChanged(nameof(IsQDynamic));
            OnPropertyChanged(nameof(IsQStatic));
        }
    }

    private RfMode _rfMode;
    public RfMode RfMode
    {
        get => _rfMode;
        set
        {
            if (_rfMode != value)
            {
                _rfMode = value;
                OnPropertyChanged(nameof(RfMode));
            }
        }
    }

    private AntennaViewModel? _selectedAntenna;
    public AntennaViewModel SelectedAntenna
    {
        get => _selectedAntenna;
        set { if (_selectedAntenna != value) { _selectedAntenna = value; OnPropertyChanged(nameof(SelectedAntenna)); } }
    }

    private decimal? _selectedAntennaPowerLoss;
    public decimal? SelectedAntennaPowerLoss
    {
        get => _selectedAntennaPowerLoss;
        set
        {
            if (_selectedAntennaPowerLoss != value)
            {
                _selectedAntennaPowerLoss = value;
                OnPropertyChanged(nameof(SelectedAntennaPowerLoss));
            }
        }
    }

    private string? _FirmwareVersion;
    public string FirmwareVersion
    {
        get => _FirmwareVersion;
        set
        {
            if (_FirmwareVersion != value)
            {
                _FirmwareVersion = value;
                OnPropertyChanged(nameof(FirmwareVersion));
            }
        }
    }

    /// <summary>
    /// Always raises IsFirmwareSelected too, since that value is computed from the file name.
    /// </summary>
    private string? _FirmwareFileName;
    public string FirmwareFileName
    {
        get => _FirmwareFileName;
        set
        {
            _FirmwareFileName = value;
            OnPropertyChanged(nameof(FirmwareFileName));
            OnPropertyChanged(nameof(IsFirmwareSelected));
        }
    }

    /// <summary>
    /// False for null, empty or whitespace-only names.
    /// </summary>
    public bool IsFirmwareSelected => !string.IsNullOrWhiteSpace(FirmwareFileName);

    private ObservableCollection<InventoryTagInfo> _InventoryTags = new();
    /// <summary>
    /// The setter is private, so outside code changes the list only through the Update, Insert and
    /// Clear methods. Clearing swaps in a new instance rather than emptying this one.
    /// </summary>
    public ObservableCollection<InventoryTagInfo> InventoryTags
    {
        get => _InventoryTags;
        private set { _InventoryTags = value; OnPropertyChanged(nameof(InventoryTags)); }
    }

    private int _ActiveTagCount;

    /// <summary>
    /// UpdateInventoryTags overwrites this count, while InsertInventoryTag only adds to it, so the
    /// value reflects whichever method ran last.
    /// </summary>
    public int ActiveTagCount
    {
        get => _ActiveTagCount;
        private set
        {
            if (_ActiveTagCount != value)
            {
                _ActiveTagCount = value;
                OnPropertyChanged(nameof(ActiveTagCount));
            }
        }
    }

    private int _ObsoleteTagCount;

    public int ObsoleteTagCount
    {
        get => _ObsoleteTagCount;
        private set
        {
            if (_ObsoleteTagCount != value)
            {
                _ObsoleteTagCount = value;
                OnPropertyChanged(nameof(ObsoleteTagCount));
            }
        }
    }

    /// <summary>
    /// Merges a batch into InventoryTags by EPC. Tags already listed are marked active or obsolete
    /// depending on whether the batch contains them, batch EPCs not yet listed are added at the
    /// top, and both counts are recomputed. Example: listed A and B, batch B, C, C gives B active,
    /// A obsolete, and one C added, so ActiveTagCount is 2 and ObsoleteTagCount is 1. Obsolete tags
    /// stay in the list.
    /// </summary>
    public void UpdateInventoryTags(List<InventoryTagInfo> newlyRead)
    {
        // 1) Group new readings by EPC
        var incomingDict = newlyRead
            .GroupBy(t => BitConverter.ToString(t.Epc))
            .ToDictionary(
                g => g.Key,
                g => g.FirstOrDefault()!
            );

        int activeCount = 0;
        int obsoleteCount = 0;

        // 2) Pass over existing tags
        foreach (var existing in InventoryTags)
        {
            // BitConverter.ToString writes bytes as hex pairs joined by hyphens, for example
            // {0x30, 0x0A} gives "30-0A". Equal byte content therefore gives equal keys even
            // across different arrays.
            var key = BitConverter.ToString(existing.Epc);

            // The listed object is kept as it is, so the batch reading's antenna, RSSI and read
            // count for this EPC are dropped.
            if (incomingDict.ContainsKey(key))
            {
                // This tag is active
                existing.IsObsolete = false;
                activeCount++;

                // Remove from the dictionary to avoid adding duplicates later
                incomingDict.Remove(key);
            }
            else
            {
                // This tag did not appear in the new readings → obsolete
                existing.IsObsolete = true;
                obsoleteCount++;
            }
        }

        // 3) Any tags left in the dictionary are never seen before → add at the top
        foreach (var brandNew in incomingDict.Values)
        {
            // No need to change brandNew.IsObsolete (default = false)
            InventoryTags.Insert(0, brandNew);
            // New tags count as active. Each is inserted at index 0 in turn, so the last one
            // enumerated ends up first.
            activeCount++;
        }

        // 4) Update counts for the UI
        ActiveTagCount = activeCount;
        // Both counts are replaced, not added to, so they describe only this pass.
        ObsoleteTagCount = obsoleteCount;
    }

    /// <summary>
    /// Adds one reading. A known EPC has its read count raised, and an unknown one goes to the top
    /// with ReadCount 1. The scan is linear over the whole list on every call.
    /// </summary>
    public void InsertInventoryTag(InventoryTagInfo newTag)
    {
        string newKey = BitConverter.ToString(newTag.Epc);
        bool isDuplicate = false;

        // Check if this EPC already exists in the list
        foreach (var existing in this.InventoryTags)
        {
            string existingKey = BitConverter.ToString(existing.Epc);

            // The loop does not stop at the first match, so if the same EPC is listed more than
            // once, each copy is incremented.
            if (newKey == existingKey)
            {
                isDuplicate = true;
                // ReadCount is int?, so if it is null the sum stays null. A matched tag's
                // IsObsolete flag and the counts are left as they are.
                existing.ReadCount = existing.ReadCount + 1;
            }
        }

        // If this EPC is new, insert it at the top and initialize ReadCount = 1
        if (!isDuplicate)
        {
            // Fields passed in on the new object are overwritten here, so any ReadCount or
            // IsObsolete the caller set is discarded.
            newTag.IsObsolete = false;
            newTag.ReadCount = 1;
            this.InventoryTags.Insert(0, newTag);
            ActiveTagCount++;
        }
    }

    /// <summary>
    /// Replaces the collection and zeroes both counts, so views bound to InventoryTags switch to
    /// the new empty list.
    /// </summary>
    public void ClearInventoryTags()
    {
        InventoryTags = new ObservableCollection<InventoryTagInfo>();
        ActiveTagCount = 0;
        ObsoleteTagCount = 0;
    }

    private bool _GetRssiInfo;
    public bool GetRssiInfo
    {
        get => _GetRssiInfo;
        set { _GetRssiInfo = value; OnPropertyChanged(nameof(GetRssiInfo)); }
    }

    private bool _GetAntennaInfo;
    public bool GetAntennaInfo
    {
        get => _GetAntennaInfo;
        set { _GetAntennaInfo = value; OnPropertyChanged(nameof(GetAntennaInfo)); }
    }

    private bool _isInventoryReading;
    public bool IsInventoryReading
    {
        get => _isInventoryReading;
        set
        {
            if (_isInventoryReading != value)
            {
                _isInventoryReading = value;
                OnPropertyChanged(nameof(IsInventoryReading));
            }
        }
    }


    private string _TagId;
    public string TagId
    {
        get => _TagId;
        set { _TagId = value; OnPropertyChanged(nameof(TagId)); }
    }

    private string? _AccessPassword;
    public string AccessPassword
    {
        get => _AccessPassword;
        set { _AccessPassword = value; OnPropertyChanged(nameof(AccessPassword)); }
    }

    private string? _KillPassword;
    public string KillPassword
    {
        get => _KillPassword;
        set { _KillPassword = value; OnPropertyChanged(nameof(KillPassword)); }
    }

    private string? _NewEpc;
    public string NewEpc
    {
        get => _NewEpc;
        set { _NewEpc = value; OnPropertyChanged(nameof(NewEpc)); }
    }

    private int _StartAddress;
    public int StartAddress
    {
        get => _StartAddress;
        set { _StartAddress = value; OnPropertyChanged(nameof(StartAddress)); }
    }

    /// <summary>
    /// Changing the count resizes WriteDataBlocks at once. Setting the same value does nothing.
    /// </summary>
    private int _BlockWriteCount = 1;
    public int BlockWriteCount
    {
        get => _BlockWriteCount;
        set
        {
            if (_BlockWriteCount != value)
            {
                _BlockWriteCount = value;
                OnPropertyChanged(nameof(BlockWriteCount));
                UpdateWriteDataBlocks();
            }
        }
    }

    public ObservableCollection<DataBlockInfo> _WriteDataBlocks = new();
    public ObservableCollection<DataBlockInfo> WriteDataBlocks
    {
        get => _WriteDataBlocks;
        set
        {
            _WriteDataBlocks = value;
            OnPropertyChanged(nameof(WriteDataBlocks));
        }
    }

    /// <summary>
    /// Trims from the end or appends empty blocks until the list holds BlockWriteCount entries, and
    /// a negative count is treated as 0. Blocks that stay keep their values. For example, going
    /// from 1 to 3 keeps block 1 and adds blocks with Index 2 and 3.
    /// </summary>
    private void UpdateWriteDataBlocks()
    {
        int count = Math.Max(0, BlockWriteCount);

        // Remove excess
        while (WriteDataBlocks.Count > count)
        {
            WriteDataBlocks.RemoveAt(WriteDataBlocks.Count - 1);
        }

        // Add missing
        while (WriteDataBlocks.Count < count)
        {
            // Count is read before Add, so Index comes out 1-based and matches the block's
            // position.
            WriteDataBlocks.Add(new DataBlockInfo
            {
                Index = WriteDataBlocks.Count + 1,
                Value = string.Empty
            });
        }
    }


    private int _BlockReadCount = 1;
    public int BlockReadCount
    {
        get => _BlockReadCount;
        set
        {
            if (_BlockReadCount != value)
            {
                _BlockReadCount = value;
                OnPropertyChanged(nameof(BlockReadCount));
                UpdateReadDataBlocks();
            }
        }
    }

    public ObservableCollection<DataBlockInfo> _ReadDataBlocks = new();
    public ObservableCollection<DataBlockInfo> ReadDataBlocks
    {
        get => _ReadDataBlocks;
        set
        {
            _ReadDataBlocks = value;
            OnPropertyChanged(nameof(ReadDataBlocks));
        }
    }

    /// <summary>
    /// Works the same way as UpdateWriteDataBlocks, driven by BlockReadCount and resizing
    /// ReadDataBlocks.
    /// </summary>
    private void UpdateReadDataBlocks()
    {
        int count = Math.Max(0, BlockReadCount);

        // Remove excess
        while (ReadDataBlocks.Count > count)
        {
            ReadDataBlocks.RemoveAt(ReadDataBlocks.Count - 1);
        }

        // Add missing
        while (ReadDataBlocks.Count < count)
        {
            ReadDataBlocks.Add(new DataBlockInfo
            {
                Index = ReadDataBlocks.Count + 1,
                Value = string.Empty
            });
        }
    }

    /// <summary>
    /// The constructor sets it to the EPC entry, found by comparing Id with the enum value; if no
    /// entry matched it would be null.
    /// </summary>
    private MemoryBankInfo _SelectedMemoryBank;
    public MemoryBankInfo SelectedMemoryBank
    {
        get => _SelectedMemoryBank;
        set
        {
            _SelectedMemoryBank = value;
            OnPropertyChanged(nameof(SelectedMemoryBank));
        }
    }

    private ObservableCollection<MemoryBankInfo> _AvailableMemoryBanks;
    public ObservableCollection<MemoryBankInfo> AvailableMemoryBanks
    {
        get => _AvailableMemoryBanks;
        set
        {
            _AvailableMemoryBanks = value;
            OnPropertyChanged(nameof(AvailableMemoryBanks));
        }
    }


    private ObservableCollection<DatabaseTagInfo> _DatabaseTags = new();
    public ObservableCollection<DatabaseTagInfo> DatabaseTags
    {
        get => _DatabaseTags;
        private set
        {
            _DatabaseTags = value;
            OnPropertyChanged(nameof(DatabaseTags));
        }
    }

    /// <summary>
    /// Adds only EPCs not already in DatabaseTags, at the top. Unlike the inventory merge, it marks
    /// nothing obsolete and keeps no counts. DistinctBy runs before ToDictionary because
    /// ToDictionary throws on a repeated key.
    /// </summary>
    public void UpdateDatabaseTags(List<DatabaseTagInfo> newlyRead)
    {
        // 1) Index new readings by EPC; an EPC read twice in the batch is kept once
        var incomingDict = newlyRead
            .DistinctBy(t => BitConverter.ToString(t.Epc))
            .ToDictionary(
                t => BitConverter.ToString(t.Epc)
            );

        // Listed entries are not updated; a match only removes the EPC from the pending set.
        foreach (var existing in DatabaseTags)
        {
            var key = BitConverter.ToString(existing.Epc);

            if (incomingDict.ContainsKey(key))
            {
                // Remove from the dictionary to avoid adding duplicates later
                incomingDict.Remove(key);
            }
        }

        // 2) Any tags left in the dictionary are never seen before → add at the top
        foreach (var brandNew in incomingDict.Values)
        {
            // Each is inserted at index 0, so the new tags appear above the old ones in reverse
            // enumeration order.
            DatabaseTags.Insert(0, brandNew);
        }
    }

    /// <summary>
    /// Swaps in a new empty collection through the private setter, which notifies bindings.
    /// </summary>
    public void ClearDatabaseTags()
    {
        DatabaseTags = new ObservableCollection<DatabaseTagInfo>();
    }

    /// <summary>
    /// A byte, so the range is 0 to 255, starting at 1.
    /// </summary>
    private byte _MaxRecords = 1;
    public byte MaxRecords
    {
        get => _MaxRecords;
        set { _MaxRecords = value; OnPropertyChanged(nameof(MaxRecords)); }
    }

    private bool _DeleteAfterReading;
    public bool DeleteAfterReading
    {
        get => _DeleteAfterReading;
        set { _DeleteAfterReading = value; OnPropertyChanged(nameof(DeleteAfterReading)); }
    }

    private Int64 _RecordCount;
    public Int64 RecordCount
    {
        get => _RecordCount;
        set { _RecordCount = value; OnPropertyChanged(nameof(RecordCount)); }
    }


    /// <summary>
    /// Plain data with no change notification, so edits made in code to an existing antenna do not
    /// refresh bound views.
    /// </summary>
    public class AntennaViewModel
    {
        public byte Number { get; set; }
        public string Name { get; set; }
        public bool IsActive { get; set; }
        public decimal TxPower { get; set; }
        public decimal RxPower { get; set; }
    }

    /// <summary>
    /// One channel in the master list. IsEnabled is false while the channel sits in Frequencies and
    /// true when it is free.
    /// </summary>
    public class AvailableFrequencyItem : INotifyPropertyChanged
    {
        public decimal Value { get; set; }

        private bool _isEnabled;
        public bool IsEnabled
        {
            get => _isEnabled;
            set
            {
                // Raises the event on every assignment, even when the value is unchanged.
                _isEnabled = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsEnabled)));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }

    public class RfModeOption
    {
        public RfMode Value { get; set; }
        public string Description { get; set; }
    }

    private ViewsMain _selectedViewLevel1 = default!;
    public ViewsMain SelectedViewLevel1
    {
        get => _selectedViewLevel1;
        set
        {
            _selectedViewLevel1 = value;
            OnPropertyChanged(nameof(SelectedViewLevel1));
        }
    }

    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// CallerMemberName fills in the calling member's name when none is passed; the setters here
    /// pass nameof explicitly.
    /// </summary>
    protected void OnPropertyChanged([CallerMemberName] string name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>
    /// Sets IsBusy and then gives the UI thread a chance to process queued work before the caller
    /// continues. This lets a busy indicator appear before long work starts.
    /// </summary>
    public async Task ImpostaIsBusyTrue()
    {
        IsBusy = true;
        await Task.Delay(1);
        // Dispatcher.Yield at Background priority resumes only after higher-priority dispatcher
        // work, such as layout and rendering, has run. It works with the dispatcher of the current
        // thread, so it is meant to be awaited on the UI thread.
        await Dispatcher.Yield(DispatcherPriority.Background);
    }

    private bool _IsBusy;
    public bool IsBusy
    {
        get => _IsBusy;

        set
        {
            _IsBusy = value;
            OnPropertyChanged(nameof(IsBusy));
        }
    }

    /// <summary>
    /// One row of the inventory list. The EPC split and display strings are fixed at construction,
    /// while AntennaNumber, Rssi, ReadCount and IsObsolete notify changes.
    /// </summary>
    public class InventoryTagInfo : INotifyPropertyChanged
    {
        // Raw EPC byte array (PC + EPC data + CRC).
        public byte[] _Epc;
        public byte[] Epc
        {
            get => _Epc;
            set
            {
                // This compares array references, so assigning a new array with the same bytes
                // still counts as a change.
                if (_Epc != value)
                {
                    _Epc = value;
                    OnPropertyChanged(nameof(EpcPCDisplay));
                    OnPropertyChanged(nameof(EpcValueDisplay));
                    OnPropertyChanged(nameof(EpcCRCDisplay));
                }
            }
        }

        // Derived parts of the EPC:
        // First 2 bytes = PC
        public byte[] EpcPC { get; }

        // Middle bytes = EPC Value (customer-defined data)
        public byte[] EpcValue { get; }

        // Last 2 bytes = CRC
        public byte[] EpcCRC { get; }

        // The antenna number (1..N) or null if not specified.
        public byte? _AntennaNumber;
        public byte? AntennaNumber
        {
            get => _AntennaNumber;
            set
            {
                if (_AntennaNumber != value)
                {
                    _AntennaNumber = value;
                    OnPropertyChanged(nameof(AntennaNumber));
                }
            }
        }

        // The RSSI value (signed byte) if reported, else null.
        public byte? _Rssi;
        public byte? Rssi
        {
            get => _Rssi;
            set
            {
                if (_Rssi != value)
                {
                    _Rssi = value;
                    OnPropertyChanged(nameof(Rssi));
                }
            }
        }

        public int? _ReadCount;
        public int? ReadCount
        {
            get => _ReadCount;
            set
            {
                if (_ReadCount != value)
                {
                    _ReadCount = value;
                    OnPropertyChanged(nameof(ReadCount));
                    OnPropertyChanged(nameof(CountDisplay));
                }
            }
        }

        // Display-friendly strings for the UI
        public string EpcPCDisplay { get; }
        public string EpcValueDisplay { get; }
        public string EpcCRCDisplay { get; }
        public string RssiDisplay { get; }
        public string AntennaDisplay { get; }
        /// <summary>
        /// Computed on each read, so it follows ReadCount, and ReadCount's setter raises it.
        /// </summary>
        public string? CountDisplay => ReadCount.HasValue ? ReadCount.Value.ToString() : null;

        private bool _IsObsolete = false;
        public bool IsObsolete
        {
            get => _IsObsolete;
            set
            {
                if (_IsObsolete != value)
                {
                    _IsObsolete = value;
                    OnPropertyChanged(nameof(IsObsolete));
                }
            }
        }

        /// <summary>
        /// Splits the EPC into a 2-byte PC, the middle bytes and a 2-byte CRC, and formats each as
        /// space-separated hex. A 12-byte EPC gives 2, 8 and 2 bytes. A 3-byte EPC [A, B, C] gives
        /// PC "A B", an empty value and CRC "B C", because the first two and last two bytes
        /// overlap.
        /// </summary>
        public InventoryTagInfo(byte[] epc, byte? antennaNumber, byte? rssi)
        {
            // A null EPC becomes an empty array, so every part and display string is then empty
            // rather than throwing.
            Epc = epc ?? System.Array.Empty<byte>();
            AntennaNumber = antennaNumber;
            Rssi = rssi;

            // The first two bytes => PC
            EpcPC = Epc.Take(2).ToArray();
            // Middle portion => EPC Value
            EpcValue = Epc.Skip(2).SkipLast(2).ToArray();
            // Last two bytes => CRC
            EpcCRC = Epc.TakeLast(2).ToArray();

            // Human-readable strings
            EpcPCDisplay = string.Join(" ", EpcPC.Select(x => x.ToString("X2")));
            EpcValueDisplay = string.Join(" ", EpcValue.Select(x => x.ToString("X2")));
            EpcCRCDisplay = string.Join(" ", EpcCRC.Select(x => x.ToString("X2")));

            // The display strings are computed once here. Later changes to Epc, Rssi or
            // AntennaNumber do not refresh them. Rssi is a signed byte, so 200 (0xC8) prints as
            // "-56 dBm".
            RssiDisplay = Rssi.HasValue ? $"{(sbyte)Rssi.Value} dBm" : "N/A";
            AntennaDisplay = AntennaNumber?.ToString() ?? "N/A";
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged(string name) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>
    /// One editable block in the read or write lists. Index is its 1-based position, and Value
    /// notifies only when the text changes.
    /// </summary>
    public class DataBlockInfo : INotifyPropertyChanged
    {
        public int Index { get; set; }

        private string? _value;
        public string Value
        {
            get => _value;
            set
            {
                if (_value != value)
                {
                    _value = value;
                    OnPropertyChanged(nameof(Value));
                }
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged(string propName)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
    }

    /// <summary>
    /// Id holds a TagMemoryBank value cast to int, and Name is the label shown for it.
    /// </summary>
    public class MemoryBankInfo
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// One row of the database list, built like InventoryTagInfo but without read count or obsolete
    /// state.
    /// </summary>
    public class DatabaseTagInfo : INotifyPropertyChanged
    {
        // Raw EPC byte array (PC + EPC data + CRC).
        public byte[] _Epc;
        public byte[] Epc
        {
            get => _Epc;
            set
            {
                if (_Epc != value)
                {
                    _Epc = value;
                    OnPropertyChanged(nameof(EpcPCDisplay));
                    OnPropertyChanged(nameof(EpcValueDisplay));
                    OnPropertyChanged(nameof(EpcCRCDisplay));
                }
            }
        }

        // Derived parts of the EPC:
        // First 2 bytes = PC
        public byte[] EpcPC { get; }

        // Middle bytes = EPC Value (customer-defined data)
        public byte[] EpcValue { get; }

        // Last 2 bytes = CRC
        public byte[] EpcCRC { get; }

        // The antenna number (1..N) or null if not specified.
        public byte? _AntennaNumber;
        public byte? AntennaNumber
        {
            get => _AntennaNumber;
            set
            {
                if (_AntennaNumber != value)
                {
                    _AntennaNumber = value;
                    OnPropertyChanged(nameof(AntennaNumber));
                }
            }
        }

        // The RSSI value (signed byte) if reported, else null.
        public byte? _Rssi;
        public byte? Rssi
        {
            get => _Rssi;
            set
            {
                if (_Rssi != value)
                {
                    _Rssi = value;
                    OnPropertyChanged(nameof(Rssi));
                }
            }
        }


        // Display-friendly strings for the UI
        public string EpcPCDisplay { get; }
        public string EpcValueDisplay { get; }
        public string EpcCRCDisplay { get; }
        public string RssiDisplay { get; }
        public string AntennaDisplay { get; }

        /// <summary>
        /// Uses the same EPC split and formatting as InventoryTagInfo, including the overlap for
        /// EPCs shorter than 4 bytes and empty results for a null EPC.
        /// </summary>
        public DatabaseTagInfo(byte[] epc, byte? antennaNumber, byte? rssi)
        {
            Epc = epc ?? Array.Empty<byte>();
            AntennaNumber = antennaNumber;
            Rssi = rssi;

            // The first two bytes => PC
            EpcPC = Epc.Take(2).ToArray();
            // Middle portion => EPC Value
            EpcValue = Epc.Skip(2).SkipLast(2).ToArray();
            // Last two bytes => CRC
            EpcCRC = Epc.TakeLast(2).ToArray();

            // Human-readable strings
            EpcPCDisplay = string.Join(" ", EpcPC.Select(x => x.ToString("X2")));
            EpcValueDisplay = string.Join(" ", EpcValue.Select(x => x.ToString("X2")));
            EpcCRCDisplay = string.Join(" ", EpcCRC.Select(x => x.ToString("X2")));

            // This is computed once, like RssiDisplay in InventoryTagInfo. The byte prints
            // signed, -128..127.
            RssiDisplay = Rssi.HasValue ? $"{(sbyte)Rssi.Value} dBm" : "N/A";
            AntennaDisplay = AntennaNumber?.ToString() ?? "N/A";
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged(string name) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

}
