// Stand-in for the Plugin.Geolocator library: the phone's location service. Location is on
// unless the simulated sensors file loaded by the Plugin.BluetoothLE stand-in says
// "location": false.
using Plugin.BluetoothLE;
using Plugin.Geolocator.Abstractions;

namespace Plugin.Geolocator.Abstractions
{
    public interface IGeolocator
    {
        bool IsGeolocationEnabled { get; }
    }
}

namespace Plugin.Geolocator
{
    public static class CrossGeolocator
    {
        public static IGeolocator Current { get; } = new SimulatedGeolocator();

        class SimulatedGeolocator : IGeolocator
        {
            public bool IsGeolocationEnabled => CrossBleAdapter.LocationEnabled;
        }
    }
}
