using System.Windows;
using System.Windows.Controls;

namespace ElsaBex
{
    /// <summary>
    /// Shows the view selected in the shared view model: the intro at start, the main view once
    /// connected, and the intro again after a device reset.
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            App.AppData.SharedViewModel.PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == nameof(vmMainWindow.SelectedView))
                    ShowSelectedView();
            };
            AddHandler(uc0_Intro.ConnectedEvent, new EventHandler<ConnectedEventArgs>(Intro_Connected));
            AddHandler(uc1_Maintenance.DeviceResetEvent, new RoutedEventHandler(Maintenance_DeviceReset));
            ShowSelectedView();
        }

        private void ShowSelectedView()
        {
            ViewHost.Content = App.AppData.SharedViewModel.SelectedView == Views.Main
                ? new uc0_Main()
                : (UserControl)new uc0_Intro();
        }

        /// <summary>
        /// The main view model is made after the device manager is set, so it subscribes to it,
        /// and before the main view's controls read it.
        /// </summary>
        private void Intro_Connected(object sender, ConnectedEventArgs e)
        {
            App.AppData.ViewModelMain = new vm0_Main();
            App.AppData.SharedViewModel.SelectedView = Views.Main;
        }

        /// <summary>
        /// The device restarts, so the user connects again from the intro.
        /// </summary>
        private void Maintenance_DeviceReset(object sender, RoutedEventArgs e)
        {
            App.AppData.DeviceManager.Disconnect();
            App.AppData.SharedViewModel.SelectedView = Views.Intro;
        }
    }
}
