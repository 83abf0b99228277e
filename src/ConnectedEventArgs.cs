using System.Windows;

namespace ElsaBex
{
    /// <summary>
    /// Raised by uc0_Intro once a connection has succeeded.
    /// </summary>
    public class ConnectedEventArgs : RoutedEventArgs
    {
        public ConnectionType ConnectionType { get; }

        public ConnectedEventArgs(RoutedEvent routedEvent, object source, ConnectionType connectionType)
            : base(routedEvent, source)
        {
            ConnectionType = connectionType;
        }
    }
}
