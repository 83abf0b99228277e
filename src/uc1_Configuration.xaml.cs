/*
 * Reads, writes and resets four groups of a reader device's stored ROM parameters through
 * App.AppData.DeviceManager, and copies values between the device structures and the shared main
 * view model that the XAML binds to. The groups are general network and serial settings, antennas,
 * frequencies, and the tag and reader settings. Every Read, Write and Reset click handler first
 * pauses the spontaneous listener, then makes its synchronous device calls, then switches the
 * listener back on if it had been on. Write and Reset always finish by reading the same section
 * again, so the controls show what the device now holds. Failures are reported only through
 * App.ShowMessage.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using ElsaBex.DLL2.DeviceProtocols.Vendors.Synorio.IQBoxUhfReader;

namespace ElsaBex
{
    public partial class uc1_Configuration : UserControl
    {
        /// <summary>
        /// Shared main view model taken from App.AppData. It is also this control's DataContext, so
        /// XAML bindings and the code here read and change the same object.
        /// </summary>
        vm0_Main vm;

        public uc1_Configuration()
        {
            vm = (vm0_Main)App.AppData.ViewModelMain;
            InitializeComponent();
            // Set after InitializeComponent so every binding declared in the XAML resolves against
            // the shared view model.
            this.DataContext = vm;
        }


        #region GENERAL SECTION

        /// <summary>
        /// Returns the listener state as it was before the call. Only when the listener was on does
        /// it switch it off and then wait a fixed 500 ms. When it was already off, it returns false
        /// at once with no delay. Every caller keeps the result and must pass it to
        /// RestoreSpontaneousListener on each exit path.
        /// </summary>
        private async Task<bool> SuspendSpontaneousListener()
        {
            bool spontaneousListenerEnabledOld = App.AppData.DeviceManager.SpontaneousListenerEnabled;
            
            if (spontaneousListenerEnabledOld)
            {
                App.AppData.DeviceManager.SpontaneousListenerEnabled = false;
                await Task.Delay(500);
            }

            return spontaneousListenerEnabledOld;
        }

        /// <summary>
        /// Turns the listener back on only when the saved state was true, so a listener the user
        /// had switched off stays off. Re-enabling is followed by the same 500 ms pause.
        /// </summary>
        private async Task RestoreSpontaneousListener(bool spontaneousListenerEnabledOld)
        {
            if (spontaneousListenerEnabledOld)
            {
                App.AppData.DeviceManager.SpontaneousListenerEnabled = true;
                await Task.Delay(500);
            }
        }

        /// <summary>
        /// All input is checked before any device call. Each check that fails shows a message,
        /// restores the listener and returns, so a bad field never causes a partial write of the
        /// General section.
        /// </summary>
        private async void btnGeneralSection_Write_Click(object sender, RoutedEventArgs e)
        {
            bool spontaneousListenerEnabledOld = await SuspendSpontaneousListener();

            //-----------------------------------------------------------------

            ROMParameters_Generic romParameters = new ROMParameters_Generic();

            if (!System.Net.IPAddress.TryParse(vm.Tcp_Ip, out IPAddress ipAddress))
            {
                App.ShowMessage("IP address format error.", MessageType.Error);
                await RestoreSpontaneousListener(spontaneousListenerEnabledOld);
                return; //!!!!!!!!!!!!!!!!!!!!
            }

            // The subnet mask goes through the same parser as the IP address, so it is checked
            // only for address syntax.
            if (!System.Net.IPAddress.TryParse(vm.Tcp_SubNetMask, out IPAddress subnetMask))
            {
                App.ShowMessage("Subnet mask format error.", MessageType.Error);
                await RestoreSpontaneousListener(spontaneousListenerEnabledOld);
                return; //!!!!!!!!!!!!!!!!!!!!
            }

            // The accepted range is 0 to 65535 inclusive. For example, 65535 is written to the
            // device and 65536 is rejected.
            if (vm.Tcp_Port < 0 || vm.Tcp_Port > 65535)
            {
                App.ShowMessage("Tcp port error.", MessageType.Error);
                await RestoreSpontaneousListener(spontaneousListenerEnabledOld);
                return; //!!!!!!!!!!!!!!!!!!!!
            }

            // Converts the text chosen in the parity selector into the device enum. Any other
            // string, null included, falls to the default branch and aborts the write.
            ParityType serialParity = ParityType.None;
            switch (vm.Serial_SelectedParity)
            {
                case "None":
                    serialParity = ParityType.None;
                    break;
                case "Even":
                    serialParity = ParityType.Even;
                    break;
                case "Odd":
                    serialParity = ParityType.Odd;
                    break;
                default:
                    App.ShowMessage("Parity error.", MessageType.Error);
                    await RestoreSpontaneousListener(spontaneousListenerEnabledOld);
                    return; //!!!!!!!!!!!!!!!!!!!!
            }

            // Only values that passed the checks above reach the parameter object. The remaining
            // fields are copied from the view model unchanged.
            romParameters.DeviceAddress = vm.DeviceId;
            romParameters.Tcp_IpAddress = ipAddress;
            romParameters.Tcp_SubnetMask = subnetMask;
            romParameters.Tcp_Port = vm.Tcp_Port;

            romParameters.Serial_BaudRate = vm.Serial_SelectedBaudRate;
            romParameters.Serial_DataBits = vm.Serial_SelectedDataBits;
            romParameters.Serial_StopBits = vm.Serial_SelectedStopBits;
            romParameters.Serial_Parity = serialParity;

            romParameters.ContinuousMode = vm.ContinuousMode;
            romParameters.SpontaneousMode = vm.SpontaneousMode;

            // Connects on demand. The result of Connect is not inspected here; only the Success
            // flag of the write that follows decides whether an error is shown.
            if (!App.AppData.DeviceManager.IsConnected)
                App.AppData.DeviceManager.Connect();

            // On success, the section is read back so the controls show the values the device
            // actually stored.
            if (App.AppData.DeviceManager.WriteROMParameters<ROMParameters_Generic>(ROMSections.Generic, romParameters).Success)
            {
                GeneralSection_Read();
            }
            else
                App.ShowMessage("Connection error...", MessageType.Error); //!!!!!!!!!!!!!!!!!!!!

            //-----------------------------------------------------------------

            await RestoreSpontaneousListener(spontaneousListenerEnabledOld);

        }

        /// <summary>
        /// Plain read wrapped in the listener pause. GeneralSection_Read itself does not touch the
        /// listener.
        /// </summary>
        private async void btnGeneralSection_Read_Click(object sender, RoutedEventArgs e)
        {
            bool spontaneousListenerEnabledOld = await SuspendSpontaneousListener();

            //-----------------------------------------------------------------

            GeneralSection_Read();

            //-----------------------------------------------------------------

            await RestoreSpontaneousListener(spontaneousListenerEnabledOld);
        }

        /// <summary>
        /// Asks the device to restore its default values for the General section, then reads them
        /// back into the view model.
        /// </summary>
        private async void btnGeneralSection_Reset_Click(object sender, RoutedEventArgs e)
		{
	        bool spontaneousListenerEnabledOld = await SuspendSpontaneousListener();

	        //-----------------------------------------------------------------

			if (!App.AppData.DeviceManager.IsConnected)
				App.AppData.DeviceManager.Connect();

			if (App.AppData.DeviceManager.ResetROMParametersToDefault(ROMSections.Generic).Success)
			{
				GeneralSection_Read();
			}
			else
				App.ShowMessage("Connection error...", MessageType.Error); //!!!!!!!!!!!!!!!!!!!!

			//-----------------------------------------------------------------

			await RestoreSpontaneousListener(spontaneousListenerEnabledOld);
		}

        /// <summary>
        /// Shared by the Read, Write and Reset handlers, which handle the listener around it. It
        /// connects if needed, and only on success does it overwrite the view model fields.
        /// </summary>
        private void GeneralSection_Read()
        {
            if (!App.AppData.DeviceManager.IsConnected)
                App.AppData.DeviceManager.Connect();

            var res = App.AppData.DeviceManager.ReadROMParameters<ROMParameters_Generic>(ROMSections.Generic);

            if (res.Success)
            {
                vm.DeviceId = res.Data.DeviceAddress;

                vm.ContinuousMode = res.Data.ContinuousMode;
                vm.SpontaneousMode = res.Data.SpontaneousMode;

                // A missing address becomes an empty string, so the text box shows nothing rather
                // than failing on null.
                vm.Tcp_Ip = res.Data.Tcp_IpAddress?.ToString() ?? string.Empty;
                vm.Tcp_SubNetMask = res.Data.Tcp_SubnetMask?.ToString() ?? string.Empty;
                vm.Tcp_Port = res.Data.Tcp_Port;

                vm.Serial_SelectedBaudRate = res.Data.Serial_BaudRate;
                vm.Serial_SelectedDataBits = res.Data.Serial_DataBits;
                vm.Serial_SelectedStopBits = res.Data.Serial_StopBits;
                // Inverse of the mapping in the write handler. An enum value other than None, Even
                // or Odd is shown as "None", so writing the form back afterwards would send None.
                vm.Serial_SelectedParity = res.Data.Serial_Parity switch
                {
                    ParityType.None => "None",
                    ParityType.Even => "Even",
                    ParityType.Odd => "Odd",
                    _ => "None"
                };
            }
            else
                App.ShowMessage("Connection error...", MessageType.Error); //!!!!!!!!!!!!!!!!!!!!
        }

        #endregion

        //----------------------------------------------------------------------

        #region ANTENNAS SECTION

        private async void btnAntennasSection_Write_Click(object sender, RoutedEventArgs e)
        {
            // Same suspend, write, read back and restore sequence as the General section, applied
            // to the antenna list.
            bool spontaneousListenerEnabledOld = await SuspendSpontaneousListener();

            //-----------------------------------------------------------------

            ROMParameters_Antennas romParameters = new ROMParameters_Antennas();

            // Power values are sent as hundredths in a ushort. For example, 27.5 becomes 2750. The
            // cast drops anything past two decimals, so 27.555 becomes 2755.
            romParameters.Antennas = vm.Antennas.Select(antenna => new AntennaParameters
            {
                Number = antenna.Number,
                TxPower = (ushort)(antenna.TxPower * 100),
                RxPower = (ushort)(antenna.RxPower * 100),
                IsActive = antenna.IsActive,
            }).ToList();

            // Connects on demand. The write's Success flag decides the outcome.
            if (!App.AppData.DeviceManager.IsConnected)
                App.AppData.DeviceManager.Connect();

            // On success, reads back so the grid matches what the device stored.
            if (App.AppData.DeviceManager.WriteROMParameters<ROMParameters_Antennas>(ROMSections.Antennas, romParameters).Success)
            {
                AntennaSection_Read();
            }
            else
                App.ShowMessage("Connection error...", MessageType.Error); //!!!!!!!!!!!!!!!!!!!!

            //-----------------------------------------------------------------

            await RestoreSpontaneousListener(spontaneousListenerEnabledOld);
        }

        /// <summary>
        /// Read only, inside the listener pause.
        /// </summary>
        private async void btnAntennasSection_Read_Click(object sender, RoutedEventArgs e)
        {
            bool spontaneousListenerEnabledOld = await SuspendSpontaneousListener();

            //-----------------------------------------------------------------

            AntennaSection_Read();

            //-----------------------------------------------------------------

            await RestoreSpontaneousListener(spontaneousListenerEnabledOld);
        }

        /// <summary>
        /// Resets the Antennas section to device defaults and shows the result by reading it back.
        /// </summary>
        private async void btnAntennasSection_Reset_Click(object sender, RoutedEventArgs e)
        {
            bool spontaneousListenerEnabledOld = await SuspendSpontaneousListener();

            //-----------------------------------------------------------------

            if (!App.AppData.DeviceManager.IsConnected)
                App.AppData.DeviceManager.Connect();

            // Reset failure and connection failure produce the same message.
            if (App.AppData.DeviceManager.ResetROMParametersToDefault(ROMSections.Antennas).Success)
            {
                AntennaSection_Read();
            }
            else
                App.ShowMessage("Connection error...", MessageType.Error); //!!!!!!!!!!!!!!!!!!!!

            //-----------------------------------------------------------------

            await RestoreSpontaneousListener(spontaneousListenerEnabledOld);
        }

        /// <summary>
        /// Replaces the whole Antennas collection rather than editing the existing items, sorted by
        /// antenna number, with names built from that number.
        /// </summary>
        private void AntennaSection_Read()
        {
            if (!App.AppData.DeviceManager.IsConnected)
                App.AppData.DeviceManager.Connect();

            var res = App.AppData.DeviceManager.ReadROMParameters<ROMParameters_Antennas>(ROMSections.Antennas);

            if (res.Success)
            {
                // Device hundredths are turned back into decimals, so 2750 becomes 27.50. Inactive
                // antennas are shown with 0 power whatever the device holds, so a later write
                // sends 0 for them.
                vm.Antennas = new ObservableCollection<vm0_Main.AntennaViewModel>(
                    res.Data.Antennas.Select(x => new vm0_Main.AntennaViewModel
                    {
                        Number = x.Number,
                        Name = "Antenna " + x.Number.ToString(),
                        TxPower = x.IsActive ? (decimal)x.TxPower / 100 : 0,
                        RxPower = x.IsActive ? (decimal)x.RxPower / 100 : 0,
                        IsActive = x.IsActive
                    }).OrderBy(x => x.Number).ToList());
            }
            else
                App.ShowMessage("Connection error...", MessageType.Error); //!!!!!!!!!!!!!!!!!!!!
        }

        #endregion

        //----------------------------------------------------------------------

        #region FREQUENCIES SECTION

        private void btnFrequenciesAdd_Click(object sender, RoutedEventArgs e)
        {
            // The selection is copied to a list before clearing, because the view model receives
            // the items and the control's selection is then emptied.
            var selected = lstAvailable.SelectedItems.Cast<vm0_Main.AvailableFrequencyItem>().ToList();
            vm.AddSelectedFrequency(selected);
            lstAvailable.SelectedItems.Clear();
        }

        private void btnFrequenciesRemove_Click(object sender, RoutedEventArgs e)
        {
            // Items in the selected list are plain decimal frequency values, cast directly.
            var selected = lstSelected.SelectedItems.Cast<decimal>().ToList();
            vm.RemoveSelectedFrequency(selected);
        }

        /// <summary>
        /// Writes the frequency list and the two dwell times as one section, then reads it back.
        /// </summary>
        private async void btnFrequenciesSection_Write_Click(object sender, RoutedEventArgs e)
        {
            bool spontaneousListenerEnabledOld = await SuspendSpontaneousListener();

            //-----------------------------------------------------------------

            ROMParameters_FrequenciesChannels romParameters = new ROMParameters_FrequenciesChannels();

            // Frequencies are sent as uint thousandths. For example, 865.7 becomes 865700. Any
            // finer fraction is dropped by the cast.
            romParameters.Frequencies = vm.Frequencies.Select(x => (uint)(x * 1000)).ToList();
            // Both dwell times are narrowed to ushort for the device structure.
            romParameters.DwellPerFrequencyMs = (ushort)vm.DwellPerFrequencyMs;
            romParameters.DwellPerAntennaMs = (ushort)vm.DwellPerAntennaMs;

            if (!App.AppData.DeviceManager.IsConnected)
                App.AppData.DeviceManager.Connect();

            // On success, re-reading also refreshes which available frequencies are enabled.
            if (App.AppData.DeviceManager.WriteROMParameters<ROMParameters_FrequenciesChannels>(ROMSections.ChannelsFrequencies, romParameters).Success)
            {
                FrequenciesSection_Read();
            }
            else
                App.ShowMessage("Connection error...", MessageType.Error); //!!!!!!!!!!!!!!!!!!!!

            //-----------------------------------------------------------------

            await RestoreSpontaneousListener(spontaneousListenerEnabledOld);
        }

        /// <summary>
        /// Read only, inside the listener pause.
        /// </summary>
        private async void btnFrequenciesSection_Read_Click(object sender, RoutedEventArgs e)
        {
            bool spontaneousListenerEnabledOld = await SuspendSpontaneousListener();

            //-----------------------------------------------------------------

            FrequenciesSection_Read();

            //-----------------------------------------------------------------

            await RestoreSpontaneousListener(spontaneousListenerEnabledOld);
        }

        /// <summary>
        /// Resets the frequency and channel section to defaults and reads the result back.
        /// </summary>
        private async void btnFrequenciesSection_Reset_Click(object sender, RoutedEventArgs e)
        {
            bool spontaneousListenerEnabledOld = await SuspendSpontaneousListener();

            //-----------------------------------------------------------------

            if (!App.AppData.DeviceManager.IsConnected)
                App.AppData.DeviceManager.Connect();

            if (App.AppData.DeviceManager.ResetROMParametersToDefault(ROMSections.ChannelsFrequencies).Success)
            {
                FrequenciesSection_Read();
            }
            else
                App.ShowMessage("Connection error...", MessageType.Error); //!!!!!!!!!!!!!!!!!!!!

            //-----------------------------------------------------------------

            await RestoreSpontaneousListener(spontaneousListenerEnabledOld);
        }

        /// <summary>
        /// Loads the frequency list and dwell times from the device and synchronises the available
        /// list with them.
        /// </summary>
        private void FrequenciesSection_Read()
        {
            if (!App.AppData.DeviceManager.IsConnected)
                App.AppData.DeviceManager.Connect();

            var res = App.AppData.DeviceManager.ReadROMParameters<ROMParameters_FrequenciesChannels>(ROMSections.ChannelsFrequencies);

            if (res.Success)
            {
                // Device thousandths become decimals, so 865700 becomes 865.7. The list is sorted
                // ascending no matter what order the device returned.
                vm.Frequencies = new ObservableCollection<decimal>(res.Data.Frequencies.Select(x => (decimal)x / 1000).OrderBy(x => x).ToList());
                vm.DwellPerFrequencyMs = res.Data.DwellPerFrequencyMs;
                vm.DwellPerAntennaMs = res.Data.DwellPerAntennaMs;

                // Each available frequency already present in the selected list is marked not
                // enabled, and every other one is marked enabled. This pass must run after
                // Frequencies is replaced, because it checks against the new list.
                foreach (var freq in vm.AvailableFrequencies)
                    freq.IsEnabled = !vm.Frequencies.Contains(freq.Value);
            }
            else
                App.ShowMessage("Connection error...", MessageType.Error); //!!!!!!!!!!!!!!!!!!!!
        }

        #endregion

        //----------------------------------------------------------------------

        #region TAG AND READER SECTIONS

        private void RadioRfMode_Checked(object sender, RoutedEventArgs e)
        {
            // Only radio buttons whose Tag holds an RfMode value change the view model. Any other
            // sender is ignored.
            if (sender is RadioButton rb && rb.Tag is RfMode rfMode)
            {
                vm.RfMode = rfMode;
            }
        }

        /// <summary>
        /// Writes two device sections from one form: the Tags section and the Reader section.
        /// </summary>
        private async void btnTagAndReaderSections_Write_Click(object sender, RoutedEventArgs e)
        {
            bool spontaneousListenerEnabledOld = await SuspendSpontaneousListener();

            //-----------------------------------------------------------------

            ROMParameters_TAGSection romParameters_tag = new ROMParameters_TAGSection();

            romParameters_tag.Session = vm.Session;
            romParameters_tag.Target = vm.Target;
            romParameters_tag.RfMode = vm.RfMode;
            // 15 is the value used for dynamic Q. When static Q is selected, the chosen value is
            // sent instead. On reading, 15 is always shown as dynamic, so a static 15 comes back
            // as dynamic.
            romParameters_tag.QValue = vm.IsQStatic ? vm.SelectedQStaticValue : (byte)15;

            //-----------------------------------------------------------------

            ROMParameters_Reader romParameters_reader = new ROMParameters_Reader();

            // Reader-section flags are copied from the view model unchanged.
            romParameters_reader.UseAntennaPortAsIdentifier = vm.UseAntennaPortAsIdentifier;
            romParameters_reader.RssiUsageMode = vm.RssiUsageMode;
            romParameters_reader.UseTagMemoryAsIdentifier = vm.UseTagMemoryAsIdentifier;

            //-----------------------------------------------------------------

            if (!App.AppData.DeviceManager.IsConnected)
                App.AppData.DeviceManager.Connect();

            // Both writes are attempted even if the first fails. Their results are checked only
            // after the read-back.
            var res_tag = App.AppData.DeviceManager.WriteROMParameters<ROMParameters_TAGSection>(ROMSections.Tags, romParameters_tag);
            var res_reader = App.AppData.DeviceManager.WriteROMParameters<ROMParameters_Reader>(ROMSections.Reader, romParameters_reader);

            // Reading back happens regardless of the write results, so the form shows whatever
            // each section now holds before any error message appears.
            TagAndReaderSections_Read();

            // One combined message covers a failure of either write.
            if (!res_tag.Success || !res_reader.Success)
                App.ShowMessage("Connection error...", MessageType.Error); //!!!!!!!!!!!!!!!!!!!!

            //-----------------------------------------------------------------

            await RestoreSpontaneousListener(spontaneousListenerEnabledOld);
        }

        private async void btnTagAndReaderSections_Read_Click(object sender, RoutedEventArgs e)
        {
            bool spontaneousListenerEnabledOld = await SuspendSpontaneousListener();

            //-----------------------------------------------------------------

            TagAndReaderSections_Read();

            //-----------------------------------------------------------------

            await RestoreSpontaneousListener(spontaneousListenerEnabledOld);
        }

        /// <summary>
        /// Resets both sections to defaults. Both resets are attempted, the form is refreshed, and
        /// then a single message reports either failure.
        /// </summary>
        private async void btnTagAndReaderSections_Reset_Click(object sender, RoutedEventArgs e)
        {
            bool spontaneousListenerEnabledOld = await SuspendSpontaneousListener();

            //-----------------------------------------------------------------

            if (!App.AppData.DeviceManager.IsConnected)
                App.AppData.DeviceManager.Connect();

            var res_tag = App.AppData.DeviceManager.ResetROMParametersToDefault(ROMSections.Tags);
            var res_reader = App.AppData.DeviceManager.ResetROMParametersToDefault(ROMSections.Reader);

            TagAndReaderSections_Read();

            if (!res_tag.Success || !res_reader.Success)
                App.ShowMessage("Connection error...", MessageType.Error); //!!!!!!!!!!!!!!!!!!!!

            //-----------------------------------------------------------------

            await RestoreSpontaneousListener(spontaneousListenerEnabledOld);
        }

        /// <summary>
        /// Reads the two sections independently. A failed Tags read still lets the Reader read run,
        /// so two error messages can appear.
        /// </summary>
        private void TagAndReaderSections_Read()
        {
            if (!App.AppData.DeviceManager.IsConnected)
                App.AppData.DeviceManager.Connect();

            var res_tag = App.AppData.DeviceManager.ReadROMParameters<ROMParameters_TAGSection>(ROMSections.Tags);

            if (res_tag.Success)
            {
                vm.Session = res_tag.Data.Session;
                vm.Target = res_tag.Data.Target;
                vm.RfMode = res_tag.Data.RfMode;

                // QValue keeps the raw device value. The static and dynamic flags below are
                // derived from it.
                vm.QValue = res_tag.Data.QValue;
                // 15 selects dynamic mode and leaves SelectedQStaticValue unchanged. Any other
                // value becomes the static selection.
                if (vm.QValue == 15)
                {
                    vm.IsQDynamic = true;
                }
                else
                {
                    vm.SelectedQStaticValue = vm.QValue;
                    vm.IsQStatic = true;
                }

                vm.RfMode = res_tag.Data.RfMode;
            }
            else
                App.ShowMessage("Connection error...", MessageType.Error); //!!!!!!!!!!!!!!!!!!!!

            //-----------------------------------------------------------------

            var res_reader = App.AppData.DeviceManager.ReadROMParameters<ROMParameters_Reader>(ROMSections.Reader);

            // Reader flags are copied only on success. On failure, the previous view model values
            // stay in place.
            if (res_reader.Success)
            {
                vm.UseAntennaPortAsIdentifier = res_reader.Data.UseAntennaPortAsIdentifier;
                vm.RssiUsageMode = res_reader.Data.RssiUsageMode;
                vm.UseTagMemoryAsIdentifier = res_reader.Data.UseTagMemoryAsIdentifier;
            }
            else
                App.ShowMessage("Connection error...", MessageType.Error); //!!!!!!!!!!!!!!!!!!!!
        }

        #endregion
    }
}
