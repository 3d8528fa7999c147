/*
 * With --set-bt-name and two values it only runs BluetoothNameHelper.ApplyElevated and returns its
 * code; otherwise it starts MainForm, passing whether --autorun was given.
 */
namespace BluetoothReceiver;

static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        // 以管理员身份重启时，--set-bt-name 子命令会直接修改蓝牙名称，随后退出
        if (args.Length >= 3 && args[0] == "--set-bt-name")
            return BluetoothNameHelper.ApplyElevated(args[1], args[2]);

        ApplicationConfiguration.Initialize();
        var autoRun = args.Any(a => a.Equals("--autorun", StringComparison.OrdinalIgnoreCase));
        Application.Run(new MainForm(autoRun));
        return 0;
    }
}
