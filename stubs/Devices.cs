// Stand-in for WinRT's Windows.Devices.* Bluetooth API, which Mono lacks: one adapter whose radio
// is on, off or missing by the setting BT_STANDIN_RADIO (on by default, off, none), and whose
// RFCOMM services listen on loopback TCP (see Networking.cs).
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;
using Windows.Devices.Radios;
using Windows.Foundation;
using Windows.Networking;
using Windows.Networking.Sockets;
using Windows.Storage.Streams;

namespace Windows.Devices.Radios
{
    public enum RadioState { Unknown, On, Off, Disabled }

    public enum RadioAccessStatus { Unspecified, Allowed, DeniedByUser, DeniedBySystem }

    public sealed class Radio
    {
        private static readonly Radio Instance = new() { State = Setting == "off" ? RadioState.Off : RadioState.On };

        private static string Setting => Environment.GetEnvironmentVariable("BT_STANDIN_RADIO") ?? "on";

        internal static Radio? Default => Setting == "none" ? null : Instance;

        public RadioState State { get; private set; }

        public IAsyncOperation<RadioAccessStatus> SetStateAsync(RadioState value)
        {
            State = value;
            return AsyncTask.From(RadioAccessStatus.Allowed);
        }
    }
}

namespace Windows.Devices.Bluetooth
{
    public sealed class BluetoothAdapter
    {
        public string DeviceId => @"\\?\STANDIN#BTH_ADAPTER#0#{92383b0e-f90e-4ac9-8d44-8c2d0d0ebda2}";

        public ulong BluetoothAddress => 0x00_1A_7D_DA_71_13;

        public static IAsyncOperation<BluetoothAdapter?> GetDefaultAsync() => AsyncTask.From(Radio.Default is null ? null : new BluetoothAdapter());

        public IAsyncOperation<Radio> GetRadioAsync() => AsyncTask.From(Radio.Default!);
    }

    public sealed class BluetoothDevice
    {
        public string Name { get; } = "";

        // Loopback TCP peers are no paired Bluetooth devices, so no device is found for them.
        public static IAsyncOperation<BluetoothDevice?> FromHostNameAsync(HostName hostName) => AsyncTask.From<BluetoothDevice?>(null);
    }
}

namespace Windows.Devices.Bluetooth.Rfcomm
{
    public sealed class RfcommServiceId(Guid uuid)
    {
        public static RfcommServiceId ObexObjectPush { get; } = new(new Guid("00001105-0000-1000-8000-00805f9b34fb"));

        public Guid Uuid { get; } = uuid;

        public string AsString() => Uuid.ToString("B");
    }

    public sealed class RfcommServiceProvider
    {
        private StreamSocketListener? _listener;

        private RfcommServiceProvider(RfcommServiceId serviceId) => ServiceId = serviceId;

        public RfcommServiceId ServiceId { get; }

        public IDictionary<uint, IBuffer> SdpRawAttributes { get; } = new Dictionary<uint, IBuffer>();

        public static IAsyncOperation<RfcommServiceProvider> CreateAsync(RfcommServiceId serviceId)
        {
            // As on Windows, no service can be created while the radio is off or missing.
            if (Radio.Default?.State != RadioState.On)
                throw new COMException("The device is not ready.", unchecked((int)0x80070015));
            return AsyncTask.From(new RfcommServiceProvider(serviceId));
        }

        public void StartAdvertising(StreamSocketListener listener, bool radioDiscoverable) => _listener = listener;

        public void StopAdvertising() => _listener?.Dispose();
    }
}

namespace Windows.Devices.Enumeration
{
    public sealed class DeviceInformation
    {
        private DeviceInformation(string name) => Name = name;

        public string Name { get; }

        // The adapter's name as Windows reports it: the radio's "Local Name" value (UTF-8) under its
        // device instance's key when present, else the machine name.
        public static IAsyncOperation<DeviceInformation> CreateFromIdAsync(string deviceId)
        {
            var instanceId = string.Join(@"\", deviceId.Substring(4).Split('#').Take(3));
            using var key = Registry.LocalMachine.OpenSubKey($@"SYSTEM\CurrentControlSet\Enum\{instanceId}\Device Parameters");
            var name = key?.GetValue("Local Name") is byte[] bytes ? Encoding.UTF8.GetString(bytes).TrimEnd('\0') : Environment.MachineName;
            return AsyncTask.From(new DeviceInformation(name));
        }
    }
}
