using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ElsaBex.DLL2.DeviceProtocols.Vendors.Synorio.IQBoxUhfReader;
using Microsoft.Win32;

namespace ElsaBex
{
    /// <summary>
    /// Interaction logic for Uc1_Maintenance.xaml
    /// </summary>
    public partial class uc1_Maintenance : UserControl
    {
        #region Globals

        private vm0_Main vm;
        private DispatcherTimer countdownTimer;
        private double restartCountdownValue;
        private double restartAfterUpgradeCountdownValue;
        #endregion


        public uc1_Maintenance()
        {
            // The view model is the app-wide main instance, so values set here are shared with
            // other views bound to it.
            vm = (vm0_Main)App.AppData.ViewModelMain;

            InitializeComponent();

            // The progress panel is hidden until an upgrade starts and is shown at 0%.
            pnlFirmwareUpdateprogress.Visibility = Visibility.Hidden;
            pbFirmwareUpdateProgress.Value = 0;
            lblFirmwareUpdateProgress.Text = "0%";

            // The busy flag is cleared whenever the panel is constructed.
            vm.IsBusy = false;
            this.DataContext = vm;
        }


        #region Buttons

        #region Reflected Power (Read)

        /// <summary>
        /// This returns the listener state from before the call, so the caller re-enables it only
        /// if it was on. The 500 ms pause gives the listener time to stop before a command is sent.
        /// </summary>
        private async Task<bool> SuspendSpontaneousListener()
        {
            // Sometimes we need to suspend the spontaneous messages as they cause troubles
            var spontaneousListenerEnabledOld = App.AppData.DeviceManager.SpontaneousListenerEnabled;
            if (spontaneousListenerEnabledOld)
            {
                App.AppData.DeviceManager.SpontaneousListenerEnabled = false;
                await Task.Delay(500);
            }

            return spontaneousListenerEnabledOld;
        }
        /// <summary>
        /// This is the counterpart of SuspendSpontaneousListener. It only acts when the saved state
        /// was true and waits 500 ms after re-enabling.
        /// </summary>
        private async Task RestoreSpontaneousListener(bool spontaneousListenerEnabledOld)
        {
            // We restore the spontaneous answers if needed
            if (spontaneousListenerEnabledOld)
            {
                App.AppData.DeviceManager.SpontaneousListenerEnabled = true;
                await Task.Delay(500);
            }
        }

        private async void btnReflectedPower_Read_Click(object sender, RoutedEventArgs e)
        {
            bool spontaneousListenerEnabledOld = false;
            try
            {
                // We suspend the spontaneous messages as they cause troubles
                spontaneousListenerEnabledOld = await this.SuspendSpontaneousListener();


                // We set IsBusy and wait to ensure the system had to update UI
                await vm.ImpostaIsBusyTrue();


                // We make sure the device is connected
                if (!App.AppData.DeviceManager.IsConnected)
                {
                    App.AppData.DeviceManager.Connect();
                }

                // The antenna is checked after the connection attempt, so Connect can run even
                // when no antenna is selected.
                if (vm.SelectedAntenna == null)
                {
                    App.ShowMessage("You need to select an Antenna first.", MessageType.Error);
                    return;
                }

                var res = App.AppData.DeviceManager.ReadReflectedPower(vm.SelectedAntenna.Number);
                if (res.Success)
                {
                    // The reader's return-loss value is what the panel shows as power loss.
                    vm.SelectedAntennaPowerLoss = res.Data.ReturnLoss;
                }
                else
                {
                    //message error
                    App.ShowMessage("Error. Cannot execute the command.", MessageType.Error);
                }
            }
            catch (Exception ex)
            {
                App.ShowMessage("An error occurred...", MessageType.Error);
            }
            finally
            {
                // The listener is restored and IsBusy cleared in finally, so every exit path,
                // including the no-antenna return, restores both.
                await this.RestoreSpontaneousListener(spontaneousListenerEnabledOld);
                vm.IsBusy = false;
            }
        }

        #endregion

        #region Firmware Version (Read)

        private async void btnFirmwareVersionr_Read_Click(object sender, RoutedEventArgs e)
        {
            bool spontaneousListenerEnabledOld = false;
            try
            {
                // We suspend the spontaneous messages as they cause troubles
                spontaneousListenerEnabledOld = await this.SuspendSpontaneousListener();


                // We set IsBusy and wait to ensure the system had to update UI
                await vm.ImpostaIsBusyTrue();


                // We make sure the device is connected
                if (!App.AppData.DeviceManager.IsConnected)
                {
                    App.AppData.DeviceManager.Connect();
                }


                var res = App.AppData.DeviceManager.GetFirmwareVersion();
                if (res.Success)
                {
                    vm.FirmwareVersion = res.Data.Version;
                }
                else
                {
                    //message error
                    App.ShowMessage("Error. Cannot execute the command.", MessageType.Error);
                }
                return;
            }
            catch (Exception ex)
            {
                App.ShowMessage("An error occurred...", MessageType.Error);
            }
            finally
            {
                // Restoring later listener
                await this.RestoreSpontaneousListener(spontaneousListenerEnabledOld);
                vm.IsBusy = false;
            }
        }

        #endregion

        #region Device Reset

        /// <summary>
        /// This is a bubbling routed event, so any ancestor element in the visual tree can handle
        /// it.
        /// </summary>
        public static readonly RoutedEvent DeviceResetEvent = EventManager.RegisterRoutedEvent("DeviceReset", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(uc1_Maintenance));



        // Provide CLR accessors for the event
        public event RoutedEventHandler DeviceReset
        {
            add { AddHandler(DeviceResetEvent, value); }
            remove { RemoveHandler(DeviceResetEvent, value); }
        }
        /// <summary>
        /// IsBusy is not cleared in finally. It is cleared by the failure branch, by an exception
        /// or when the countdown reaches zero, so the panel stays busy during the restart wait.
        /// </summary>
        private async void btnDeviceReset_Click(object sender, RoutedEventArgs e)
        {
            bool spontaneousListenerEnabledOld = false;
            try
            {
                // We suspend the spontaneous messages as they cause troubles
                spontaneousListenerEnabledOld = await this.SuspendSpontaneousListener();


                // We set IsBusy and wait to ensure the system had to update UI
                await vm.ImpostaIsBusyTrue();


                // We make sure the device is connected
                if (!App.AppData.DeviceManager.IsConnected)
                {
                    App.AppData.DeviceManager.Connect();
                }


                // The reset is confirmed by the device before the countdown starts. On failure, no
                // countdown or DeviceReset event is raised.
                if (App.AppData.DeviceManager.DeviceReset().Success)
                {
                    // Iniziamo il countdown
                    restartCountdownValue = 10.0; // Tempo di countdown in secondi
                    txtRestartCountdown.Text = restartCountdownValue.ToString("0.0");
                    txtRestartCountdown.Visibility = Visibility.Visible;
                    // This shares the countdownTimer field with the post-upgrade countdown.
                    countdownTimer = new DispatcherTimer();
                    countdownTimer.Interval = TimeSpan.FromMilliseconds(100); // Intervallo di aggiornamento: 100 ms
                    countdownTimer.Tick += (c, d) =>
                    {
                        // This counts down from 10.0 in 0.1 steps every 100 ms, about 100 ticks in
                        // all. Rounding error means zero is reached by <=, not by equality.
                        restartCountdownValue -= 0.1; // Decrementa di 0.1 secondi ad ogni tick
                        if (restartCountdownValue <= 0)
                        {

                            // Countdown terminato
                            vm.IsBusy = false;
                            countdownTimer.Stop();
                            // DeviceReset is raised only after the countdown, so listeners act
                            // once the device has had time to restart.
                            OnDeviceReset();
                            txtRestartCountdown.Visibility = Visibility.Hidden;
                        }
                        else
                        {
                            txtRestartCountdown.Text = restartCountdownValue.ToString("0.0"); // Mostra il countdown aggiornato
                        }
                    };
                    countdownTimer.Start();
                }
                else
                {
                    //message error
                    vm.IsBusy = false;
                    App.ShowMessage("Error. Cannot execute the command.", MessageType.Error);
                }
            }
            catch (Exception ex)
            {
                vm.IsBusy = false;
                App.ShowMessage("An error occurred...", MessageType.Error);

            }
            finally
            {
                // Restoring later listener
                await this.RestoreSpontaneousListener(spontaneousListenerEnabledOld);
            }
        }

        #endregion

        #region Deactivate and Activate

        /// <summary>
        /// RF deactivation does not suspend the spontaneous listener, unlike the read and reset
        /// commands.
        /// </summary>
        private async void btnRFDeactivate_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // We set IsBusy and wait to ensure the system had to update UI
                await vm.ImpostaIsBusyTrue();


                // We make sure the device is connected
                if (!App.AppData.DeviceManager.IsConnected)
                {
                    App.AppData.DeviceManager.Connect();
                }


                if (!App.AppData.DeviceManager.SetDeviceActivationState(false).Success)
                {
                    //message error
                    App.ShowMessage("Error. Cannot execute the command.", MessageType.Error);
                }
            }
            catch (Exception ex)
            {
                App.ShowMessage("An error occurred...", MessageType.Error);
            }
            finally
            {
                vm.IsBusy = false;
            }
        }

        private async void btnRFActivate_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // We set IsBusy and wait to ensure the system had to update UI
                await vm.ImpostaIsBusyTrue();
                // This extra yield at ContextIdle lets pending rendering finish before the
                // blocking device calls.
                await Dispatcher.Yield(DispatcherPriority.ContextIdle);

                // We make sure the device is connected
                if (!App.AppData.DeviceManager.IsConnected)
                {
                    App.AppData.DeviceManager.Connect();
                }




                if (!App.AppData.DeviceManager.SetDeviceActivationState(true).Success)
                {
                    //message error
                    App.ShowMessage("Error. Cannot execute the command.", MessageType.Error);
                }
            }
            catch (Exception ex)
            {
                App.ShowMessage("An error occurred...", MessageType.Error);
            }
            finally
            {
                vm.IsBusy = false;
            }
        }

        #endregion

        #region Autotuning

        private async void btnAutotuning_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Autotuning only reports that it is unsupported; no device command is sent.
                App.ShowMessage("Not yet supported...", MessageType.Error);
                return;
            }
            catch (Exception ex)
            {
                App.ShowMessage("An error occurred...", MessageType.Error);
            }
            finally
            {
                vm.IsBusy = false;
            }
        }

        #endregion

        #region Firmware Upgrade

        /// <summary>
        /// This is a bubbling routed event that is raised only after the post-upgrade reset
        /// countdown ends.
        /// </summary>
        public static readonly RoutedEvent FirmwareUpgradeEvent = EventManager.RegisterRoutedEvent("FirmwareUpgrade", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(uc1_Maintenance));

        // Provide CLR accessors for the event
        public event RoutedEventHandler FirmwareUpgrade
        {
            add { AddHandler(FirmwareUpgradeEvent, value); }
            remove { RemoveHandler(FirmwareUpgradeEvent, value); }
        }

        /// <summary>
        /// The path stays empty until a file is chosen in the selector.
        /// </summary>
        private string FirmwareFilePath = "";

        private void btnOpenFileSelector_Click(object sender, RoutedEventArgs e)
        {
            var openFileDialog = new OpenFileDialog();
            openFileDialog.Title = "Select a file";
            openFileDialog.Filter = "All files (*.*)|*.*";

            // ShowDialog returns bool?. Cancelling gives false and leaves the previous path and
            // name unchanged.
            if ((bool)openFileDialog.ShowDialog())
            {
                this.FirmwareFilePath = openFileDialog.FileName;
                // Only the file name is shown; the full path is kept privately for the upload.
                vm.FirmwareFileName = Path.GetFileName(this.FirmwareFilePath);
            }
        }

        private async void btnFirmwareUpgrade_Click(object sender, RoutedEventArgs e)
        {
            bool spontaneousListenerEnabledOld = false;
            try
            {
                // We suspend the spontaneous messages as they cause troubles
                spontaneousListenerEnabledOld = await this.SuspendSpontaneousListener();


                // We set IsBusy and wait to ensure the system had to update UI
                await vm.ImpostaIsBusyTrue();


                // We make sure the device is connected
                if (!App.AppData.DeviceManager.IsConnected)
                {
                    App.AppData.DeviceManager.Connect();
                }

                pnlFirmwareUpdateprogress.Visibility = Visibility.Visible;

                // The whole file is read into memory on the UI thread before the transfer starts, so
                // the upload works on a fixed byte snapshot.
                byte[] bytes = File.ReadAllBytes(this.FirmwareFilePath);
                // The upload runs on a thread-pool thread so the UI stays responsive, and the handler
                // awaits it, so its exceptions reach the catch below. IsBusy stays true until the
                // post-upgrade countdown ends or the failure branch or the catch clears it.
                await Task.Run(async () =>
                {
                    if (App.AppData.DeviceManager.FirmwareUpdate(bytes, progress =>
                    {
                        // The progress callback is raised off the UI thread, so every control update
                        // is posted back to the Dispatcher. BeginInvoke queues the update without
                        // making the upload wait for it.
                        Dispatcher.BeginInvoke(() =>
                        {
                            pbFirmwareUpdateProgress.Value = progress;
                            lblFirmwareUpdateProgress.Text = $"{progress}%";
                        });

                    }).Success)
                    {
                        // This waits one second after a successful transfer before the UI is told the
                        // upgrade finished and the reset is sent.
                        await Task.Delay(1000);
                        // Invoke blocks the worker until the UI thread has set 100% and started the
                        // reset sequence.
                        Dispatcher.Invoke(() =>
                        {
                            pbFirmwareUpdateProgress.Value = 100;
                            lblFirmwareUpdateProgress.Text = "100%";
                            Thread.Sleep(200);
                            OnFirmwareUpgrade();
                        });
                    }
                    else
                    {
                        Dispatcher.Invoke(() =>
                            {
                                vm.IsBusy = false;
                                App.ShowMessage("Connection error...", MessageType.Error);
                            });
                    }
                });
            }
            catch (Exception ex)
            {
                vm.IsBusy = false;
                App.ShowMessage("An error occurred...", MessageType.Error);
            }
            finally
            {
                // Restoring later listener
                await this.RestoreSpontaneousListener(spontaneousListenerEnabledOld);
            }
        }

        #endregion

        #endregion

        #region Events

        private void OnDeviceReset()
        {
            RaiseEvent(new RoutedEventArgs(DeviceResetEvent, this));
        }

        /// <summary>
        /// After an upgrade the device is reset and a 10 s countdown runs. When it ends,
        /// DeviceReset is raised first and then FirmwareUpgrade, so listeners see the reset before
        /// the upgrade notice.
        /// </summary>
        private async void OnFirmwareUpgrade()
        {
            if (!App.AppData.DeviceManager.IsConnected)
            {
                App.AppData.DeviceManager.Connect();
            }
            if (App.AppData.DeviceManager.DeviceReset().Success)
            {
                restartAfterUpgradeCountdownValue = 10.0; // Tempo di countdown in secondi

                txtRestartAfterUpgradeCountdown.Text = $"Restarting the device... " + restartAfterUpgradeCountdownValue.ToString("0.0");
                txtRestartAfterUpgradeCountdown.Visibility = Visibility.Visible;
                // This reuses the same countdownTimer field as the manual reset, so the field
                // always holds the most recently started countdown.
                countdownTimer = new DispatcherTimer();
                countdownTimer.Interval = TimeSpan.FromMilliseconds(100); // Intervallo di aggiornamento: 100 ms
                countdownTimer.Tick += async (sender, e) =>
                {
                    // 10.0 minus 0.1 per 100 ms tick gives about 100 ticks, roughly 10 s. Binary
                    // rounding means the value never lands exactly on zero, which is why the test
                    // is <= 0.
                    restartAfterUpgradeCountdownValue -= 0.1; // Decrementa di 0.1 secondi ad ogni tick
                    if (restartAfterUpgradeCountdownValue <= 0)
                    {
                        // Countdown terminato
                        vm.IsBusy = false;
                        countdownTimer.Stop();
                        OnDeviceReset();
                        txtRestartAfterUpgradeCountdown.Visibility = Visibility.Hidden;
                        RaiseEvent(new RoutedEventArgs(FirmwareUpgradeEvent, this));
                    }
                    else
                    {
                        txtRestartAfterUpgradeCountdown.Text =
                            $"Restarting the device... " + restartAfterUpgradeCountdownValue.ToString("0.0"); // Mostra il countdown aggiornato
                        // This yields at ContextIdle so the new countdown text can render before
                        // the next tick.
                        await Dispatcher.Yield(DispatcherPriority.ContextIdle);
                    }
                };
                countdownTimer.Start();
            }
            else
            {
                vm.IsBusy = false;
                App.ShowMessage("Please restart the device..", MessageType.Error);
            }
        }
        #endregion
    }
}
