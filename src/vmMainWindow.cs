/*
 * Main window view model that holds the ids, the TCP endpoint text and the selected view, which
 * other pages write and bindings read. Each setter stores the value and raises PropertyChanged
 * with the property name, even when the value is unchanged.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ElsaBex
{
    public class vmMainWindow : INotifyPropertyChanged
    {
        private byte _CurrentDeviceId;
        public byte CurrentDeviceId
        {
            get => _CurrentDeviceId;
            set
            {
                _CurrentDeviceId = value;
                OnPropertyChanged(nameof(CurrentDeviceId));
            }
        }

        private byte _CurrentMasterId;
        public byte CurrentMasterId
        {
            get => _CurrentMasterId;
            set
            {
                _CurrentMasterId = value;
                OnPropertyChanged(nameof(CurrentMasterId));
            }
        }

        private string _CurrentTCPIpPort;
        public string CurrentTCPIpPort
        {
            get => _CurrentTCPIpPort;
            set
            {
                _CurrentTCPIpPort = value;
                OnPropertyChanged(nameof(CurrentTCPIpPort));
            }
        }




        private Views _selectedView;
        public Views SelectedView
        {
            get => _selectedView;
            set
            {
                _selectedView = value;
                OnPropertyChanged(nameof(SelectedView));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string? name = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        public vmMainWindow()
        {
            // Starts on the intro view; the change event raised here reaches no listener, because
            // none can subscribe before construction ends.
            SelectedView = Views.Intro;
        }
    }
}
