/*
 * Reports the current connection type, None, Wifi or Mobile, with notification through
 * INotifyPropertyChanged.
 */
using System.ComponentModel;

namespace Lorvinix.Mobile
{
    public interface INetworkConnectivityService : INotifyPropertyChanged
    {
        NetworkConnectivityType ConnectivityType { get; }
    }

    public enum NetworkConnectivityType
    {
        None,
        Wifi,
        Mobile
    }
}
