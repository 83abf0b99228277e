/*
 * Intro page that plays the logo splash, lets the user pick TCP, RS232 or CAN, and validates that
 * connection's fields from its vm0_Intro view model. For TCP and CAN it builds a
 * SynorioUhfReaderManager and stores it in the shared App.AppData. When a connection is confirmed,
 * it records the connection type and raises the bubbling Connected routed event for an ancestor to
 * handle. Bad input or a failed connection shows an error message instead, and RS232 only reports
 * that it is not supported.
 */
using ElsaBex.DLL2.DeviceProtocols.Vendors.Synorio.IQBoxUhfReader;
using ElsaBex.DLL2.Senders;
using ElsaBex.DLL2.Senders.CanJ1939;
using System;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace ElsaBex
{
    public partial class uc0_Intro : UserControl, IViewControl
    {
        /// <summary>
        /// Reports Views.Intro as this control's identity through IViewControl; the value is fixed
        /// and depends on no state.
        /// </summary>
        public Views Id
        {
            get
            {
                return Views.Intro;
            }
        }

        public uc0_Intro()
        {
            InitializeComponent();
            // Every button handler below reads its fields through this instance and does nothing
            // if DataContext is later replaced with something that is not a vm0_Intro.
            this.DataContext = new vm0_Intro();
        }

        private void RootGrid_Loaded(object sender, RoutedEventArgs e)
        {
            // The full splash plays only while the shared PerformAnimation flag is true; the flag
            // is cleared at the end of this branch, so later loads of the page take the short fade
            // in the else branch.
            if (App.AppData.PerformAnimation)
            {
                // To animate
                var splashOpacityAnimation = new DoubleAnimation()
                {
                    From = 0,
                    To = 1,
                    Duration = TimeSpan.FromMilliseconds(500),
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
                };

                LogoImage.BeginAnimation(OpacityProperty, splashOpacityAnimation);


                // Shared start delay: the logo fades in over the first 500 ms, holds, then slides
                // and shrinks together from 1500 ms.
                var beginSplashH = TimeSpan.FromMilliseconds(1500);

                // The logo moves up 240 units to its resting Y of 0 over 800 ms, on the same
                // timeline as the scale animation below.
                var logoYAnimation = new DoubleAnimation()
                {
                    From = 240,
                    To = 0,
                    BeginTime = beginSplashH,
                    Duration = TimeSpan.FromMilliseconds(800),
                    EasingFunction = new SineEase { EasingMode = EasingMode.EaseOut }
                };



                var logoScaleAnimation = new DoubleAnimation()
                {
                    From = 1.5,
                    To = 1,
                    BeginTime = beginSplashH,
                    Duration = TimeSpan.FromMilliseconds(800),
                    EasingFunction = new SineEase { EasingMode = EasingMode.EaseOut }
                };


                LogoTransform.BeginAnimation(TranslateTransform.YProperty, logoYAnimation);
                // One animation object drives both scale axes so the logo shrinks uniformly from
                // 1.5 to 1.
                LogoScale.BeginAnimation(ScaleTransform.ScaleXProperty, logoScaleAnimation);
                LogoScale.BeginAnimation(ScaleTransform.ScaleYProperty, logoScaleAnimation);




                var uiOpacityAnimation = new DoubleAnimation()
                {
                    From = 0,
                    To = 1,
                    BeginTime = TimeSpan.FromMilliseconds(beginSplashH.TotalMilliseconds + logoYAnimation.Duration.TimeSpan.Milliseconds + 1200),
                    Duration = TimeSpan.FromMilliseconds(300),
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
                };

                ContentPanel.BeginAnimation(OpacityProperty, uiOpacityAnimation);

                App.AppData.PerformAnimation = false;//to have it only once, otherwise it happens each time we meet intro page from the other.
            }
            else
            {
                // Blocca logo come finale visivamente
                LogoTransform.Y = 0;
                LogoScale.ScaleX = 1;
                LogoScale.ScaleY = 1;

                // Without the splash, the logo and the content fade in together, both starting at
                // 100 ms and lasting 500 ms, so returning to the page takes about 0.6 s.
                var logoOpacityAnimation = new DoubleAnimation()
                {
                    From = 0,
                    To = 1,
                    BeginTime = TimeSpan.FromMilliseconds(100),
                    Duration = TimeSpan.FromMilliseconds(500),
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
                };

                LogoImage.BeginAnimation(OpacityProperty, logoOpacityAnimation);

                // UI compare subito
                var uiOpacityAnimation = new DoubleAnimation()
                {
                    From = 0,
                    To = 1,
                    BeginTime = TimeSpan.FromMilliseconds(100),
                    Duration = TimeSpan.FromMilliseconds(500),
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
                };

                ContentPanel.BeginAnimation(OpacityProperty, uiOpacityAnimation);
            }
        }

        private void btnTcp_Click(object sender, RoutedEventArgs e)
        {
            if (this.DataContext is vm0_Intro vm)
                vm.SetVisibility("TCP");
        }

        private void btnRs232_Click(object sender, RoutedEventArgs e)
        {
            if (this.DataContext is vm0_Intro vm)
                vm.SetVisibility("RS232");
        }

        private void btnCan_Click(object sender, RoutedEventArgs e)
        {
            if (this.DataContext is vm0_Intro vm)
                vm.SetVisibility("CAN");
        }

        private void btnBack_Click(object sender, RoutedEventArgs e)
        {
            // The Back button passes an empty name to SetVisibility, unlike the TCP, RS232 and CAN
            // names used by the buttons above.
            if (this.DataContext is vm0_Intro vm)
                vm.SetVisibility("");
        }


        /// <summary>
        /// Async void handler, so the catch below must swallow every exception; otherwise it would
        /// escape to the dispatcher. Any exception hides the overlay and shows that the connection
        /// failed.
        /// </summary>
        async private void btnConnectTCP_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (this.DataContext is vm0_Intro vm)
                {
                    // byte.TryParse on the trimmed text rejects non-numbers and anything outside
                    // 0..255, so "256" or "abc" shows the error and stops here.
                    if (vm.Tcp_DeviceId == null
                        || !byte.TryParse(vm.Tcp_DeviceId.Trim(), out byte deviceId)
                        || deviceId < 0 || deviceId > 255)
                    {
                        App.ShowMessage("Invalid Id. must be a 0...255 value.", MessageType.Error);
                        return;
                    }

                    // The port text is parsed as an int and then bounded to 0..65535, so "70000"
                    // parses but is still rejected.
                    if (vm.Tcp_Port == null
                        || !int.TryParse(vm.Tcp_Port, out int portNumber)
                        || portNumber < 0 || portNumber > 65535)
                    {
                        App.ShowMessage("Invalid Port number. must be a 0...65535 value.", MessageType.Error);
                        return;
                    }

                    // Only the address format is checked here; whether a device answers is found
                    // out by Connect below.
                    if (!IPAddress.TryParse(vm.Tcp_Ip, out IPAddress? ipAddress))
                    {
                        App.ShowMessage("IP address format error.", MessageType.Error);
                        return;
                    }

                    // From this point every exit path collapses the overlay again, either in the
                    // branches below or in the catch.
                    LoadingOverlay.Visibility = Visibility.Visible;

                    // stagger
                    await Task.Delay(200);

                    // The awaited delay above hands control back to the dispatcher, so the overlay
                    // can be drawn before the manager is built and connected.
                    ISenderConfig config = new SenderConfigTcp(
                            deviceId,
                            ipAddress.ToString(), //IP address of the target device, eg: "192.168.1.10"
                            portNumber
                        );

                    // The shared ids and the ip:port text are written before the result of Connect
                    // is known, and the new manager replaces App.AppData.DeviceManager even when
                    // connecting then fails.
                    App.AppData.SharedViewModel.CurrentDeviceId = deviceId;
                    App.AppData.SharedViewModel.CurrentMasterId = 0; // UNSUPPORTED
                    App.AppData.SharedViewModel.CurrentTCPIpPort = ipAddress.ToString() + ":" + portNumber.ToString();
                    App.AppData.DeviceManager = new SynorioUhfReaderManager(config);
                    App.AppData.DeviceManager.Connect();

                    // For TCP, IsConnected alone decides success; the connection type is stored
                    // before OnConnected, so handlers can read it from App.AppData as well as from
                    // the event args.
                    if (App.AppData.DeviceManager.IsConnected)
                    {
                        App.AppData.CurrentConnectionType = ConnectionType.TCP;
                        LoadingOverlay.Visibility = Visibility.Collapsed;
                        OnConnected(App.AppData.CurrentConnectionType);
                    }
                    else
                    {
                        LoadingOverlay.Visibility = Visibility.Collapsed;
                        App.ShowMessage("Connection failed.", MessageType.Error);
                    }
                }
            }
            catch
            {
                // Any exception from building the config or manager, or from Connect, ends here
                // with the same message as a refused connection.
                LoadingOverlay.Visibility = Visibility.Collapsed;
                App.ShowMessage("Connection failed.", MessageType.Error);
            }
        }

        async private void btnConnectRS232_Click(object sender, RoutedEventArgs e)
        {
            // RS232 only shows the overlay for half a second and then reports that it is not
            // supported; nothing is validated or connected.
            LoadingOverlay.Visibility = Visibility.Visible;

            await Task.Delay(500);
            LoadingOverlay.Visibility = Visibility.Collapsed;
            App.ShowMessage("Not yet supported...", MessageType.Error);
        }

        async private void btnConnectCAN_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (this.DataContext is vm0_Intro vm)
                {
                    if (vm.Can_DeviceId == null
                        || !byte.TryParse(vm.Can_DeviceId.Trim(), out byte deviceId)
                        || deviceId < 0 || deviceId > 255)
                    {
                        App.ShowMessage("Invalid Id. must be a 0...255 value.", MessageType.Error);
                        return;
                    }

                    // The master id is validated like the device id and shows the same message;
                    // the TCP path has no master id and stores 0 instead.
                    if (vm.Can_MasterId == null
                        || !byte.TryParse(vm.Can_MasterId.Trim(), out byte masterId)
                        || masterId < 0 || masterId > 255)
                    {
                        App.ShowMessage("Invalid Id. must be a 0...255 value.", MessageType.Error);
                        return;
                    }

                    LoadingOverlay.Visibility = Visibility.Visible;


                    // stagger
                    await Task.Delay(200);

                    // Channel and baud rate come from the selected entries' Value fields; if no
                    // entry is selected, .Value throws and the catch below reports the failure.
                    ISenderConfig config = new SenderConfigCanJ1939(
                            masterId,
                            deviceId,
                            (SenderCanJ1939Channel)vm.CAN_SelectedChannel.Value,
                            (SenderCanJ1939Baudrate)vm.CAN_SelectedBaudRate.Value
                        );

                    App.AppData.SharedViewModel.CurrentDeviceId = deviceId;
                    App.AppData.SharedViewModel.CurrentMasterId = masterId;

                    App.AppData.DeviceManager = new SynorioUhfReaderManager(config);
                    App.AppData.DeviceManager.Connect();

                    if (App.AppData.DeviceManager.IsConnected)
                    {
                        // Unlike TCP, a CAN J1939 link counts as connected only if a firmware
                        // version request also succeeds; if it fails, the manager stays assigned
                        // but no Connected event is raised.
                        if (App.AppData.DeviceManager.GetFirmwareVersion().Success)
                        {
                            App.AppData.CurrentConnectionType = ConnectionType.CANJ1939;
                            LoadingOverlay.Visibility = Visibility.Collapsed;
                            OnConnected(App.AppData.CurrentConnectionType);
                        }
                        else
                        {
                            LoadingOverlay.Visibility = Visibility.Collapsed;
                            App.ShowMessage("Connection error...", MessageType.Error);
                        }
                    }
                    else
                    {
                        LoadingOverlay.Visibility = Visibility.Collapsed;
                        App.ShowMessage("Connection failed.", MessageType.Error);
                    }
                }
            }
            catch
            {
                LoadingOverlay.Visibility = Visibility.Collapsed;
                App.ShowMessage("Connection failed.", MessageType.Error);
            }
        }



        #region ConnectedEvent ----------------------------------------------
        /// <summary>
        /// Bubble routing lets any ancestor element, such as the hosting window, handle Connected
        /// from this control, either through AddHandler or through the CLR event below.
        /// </summary>
        public static readonly RoutedEvent ConnectedEvent =
            EventManager.RegisterRoutedEvent("Connected", RoutingStrategy.Bubble,
            typeof(EventHandler<ConnectedEventArgs>), typeof(uc0_Intro));


        /// <summary>
        /// The CLR event only wraps the routed event, so handlers are kept in the element's routed
        /// handler store rather than in a delegate field.
        /// </summary>
        public event EventHandler<ConnectedEventArgs> Connected
        {
            add { AddHandler(ConnectedEvent, value); }
            remove { RemoveHandler(ConnectedEvent, value); }
        }

        /// <summary>
        /// Called only from the TCP and CAN handlers after success, with this control as the source
        /// and the connection type in the args.
        /// </summary>
        private void OnConnected(ConnectionType connectionType)
        {
            RaiseEvent(new ConnectedEventArgs(ConnectedEvent, this, connectionType));
        }
        #endregion
    }

}
