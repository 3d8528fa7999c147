using System.Text;
using Microsoft.Win32;
using Windows.Devices.Bluetooth;
using Windows.Devices.Radios;

namespace BluetoothReceiver;

/// <summary>
/// 修改蓝牙适配器名称。名称位于 HKEY_LOCAL_MACHINE，所以由程序以管理员身份运行的副本
/// （--set-bt-name）执行，退出码即结果。
/// </summary>
public static class BluetoothNameHelper
{
    // Exit codes: applied; written but the adapter could not be restarted, so a reboot is needed.
    public const int Applied = 0, Failed = 1, RebootRequired = 3010;

    /// <summary>Device instance id of a device interface id: \\?\USB#VID_x#y#{guid} gives USB\VID_x\y.</summary>
    public static string InstanceId(string deviceId) => string.Join(@"\", deviceId.Substring(4).Split('#').Take(3));

    public static int ApplyElevated(string instanceId, string name)
    {
        try
        {
            // Windows reads the radio's local name from this UTF-8 binary value.
            using var key = Registry.LocalMachine.CreateSubKey($@"SYSTEM\CurrentControlSet\Enum\{instanceId}\Device Parameters");
            key.SetValue("Local Name", Encoding.UTF8.GetBytes(name), RegistryValueKind.Binary);
        }
        catch (Exception)
        {
            return Failed;
        }
        try
        {
            // Turning the radio off and on again makes the adapter take the new name.
            var radio = BluetoothAdapter.GetDefaultAsync().AsTask().Result?.GetRadioAsync().AsTask().Result;
            if (radio != null
                && radio.SetStateAsync(RadioState.Off).AsTask().Result == RadioAccessStatus.Allowed
                && radio.SetStateAsync(RadioState.On).AsTask().Result == RadioAccessStatus.Allowed)
                return Applied;
        }
        catch (Exception) { }
        return RebootRequired;
    }
}
