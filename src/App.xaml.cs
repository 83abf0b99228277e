using System.Windows;
using ElsaBex.DLL2.DeviceProtocols.Vendors.Synorio.IQBoxUhfReader;

namespace ElsaBex
{
    public partial class App : Application
    {
        /// <summary>
        /// What the views read and set, shared across the whole program.
        /// </summary>
        public static ApplicationData AppData { get; } = new ApplicationData();

        public static void ShowMessage(string text, MessageType messageType)
        {
            MessageBox.Show(text, "ElsaBex", MessageBoxButton.OK,
                messageType == MessageType.Error ? MessageBoxImage.Error : MessageBoxImage.Information);
        }

        public class ApplicationData
        {
            /// <summary>
            /// True until the intro's first splash has played.
            /// </summary>
            public bool PerformAnimation { get; set; } = true;
            public vmMainWindow SharedViewModel { get; } = new vmMainWindow();
            public IUhfReaderManager DeviceManager { get; set; }
            public ConnectionType CurrentConnectionType { get; set; }
            /// <summary>
            /// The vm0_Main of the current connection, made by MainWindow when the intro connects.
            /// </summary>
            public object ViewModelMain { get; set; }
        }
    }
}
