// Stand-in for the servo drive: its file system under one folder, its parameters and the
// upgrade it runs after a file exchange.
namespace ServoDrive;

class Device
{
    public const ushort CP2000 = 0x200, CP2001 = 0x202, CP2002 = 0x204, CP2003 = 0x206;
    private static readonly Dictionary<int, string> ImageNames = new()
    {
        [4] = "mot_fw.bin", [5] = "cm_fpga_fw.bin", [6] = "dm_mcu_fw.bin", [7] = "dm_fpga_fw.bin",
    };
    private const int NoFilePresent = 0, NotSupport = 1, CanBeUpload = 2, CanBeDownload = 5;

    public string Root { get; }
    public ushort InstalledDMNum { get; init; }
    public bool ServoOn { get; init; }
    public string FailCode { get; init; }
    private readonly Dictionary<ushort, ushort> registers = new();
    private readonly object sync = new();

    public Device(string root) => Root = root;

    /// <summary>
    /// The folders and files of a device that was never upgraded.
    /// </summary>
    public void Prepare()
    {
        foreach (string dir in new[] { "media/ram", "home/data", "home/root", "lib/firmware" })
            Directory.CreateDirectory(Path.Combine(Root, dir));
        foreach (string file in new[] { "home/root/run.sh", "home/root/mac_check.sh", "home/root/log_file_mon.sh",
                                        "lib/firmware/W3_LinuxBoot", "lib/firmware/ASDA_W3_R5F_0_0.img", "lib/firmware/MultiDrive_Linux" })
            if (!File.Exists(Path.Combine(Root, file))) File.WriteAllText(Path.Combine(Root, file), "factory " + file + "\n");
    }

    /// <summary>
    /// The host path of a device path; nothing outside the root is reached.
    /// </summary>
    public string Map(string devicePath, string cwd = "/home/root")
    {
        string full = Path.GetFullPath(Path.Combine(Root, Path.Combine(cwd, devicePath).TrimStart('/')));
        if (full != Root && !full.StartsWith(Root + "/")) throw new UnauthorizedAccessException(devicePath);
        return full;
    }

    public ushort Read(ushort address)
    {
        lock (sync)
        {
            if (address == CP2003 && ServoOn) return 1;
            return registers.GetValueOrDefault(address);
        }
    }

    public void Write(ushort address, ushort value)
    {
        lock (sync) registers[address] = value;
        if (address == CP2001 + 1) Command(registers.GetValueOrDefault(CP2001) | (value << 16));
    }

    private void SetFileStatus(int status)
    {
        lock (sync) { registers[CP2002] = 0; registers[CP2002 + 1] = (ushort)status; }
    }

    /// <summary>
    /// CP2001 holds the file exchange command: command, file type, status, sub node, one byte each.
    /// </summary>
    private void Command(int dword)
    {
        int cmd = dword & 0xFF, type = (dword >> 8) & 0xFF, subNode = (dword >> 24) & 0xFF;
        if (!ImageNames.TryGetValue(type, out string name)) { SetFileStatus(NotSupport); return; }
        switch (cmd)
        {
            case 1: // upload_req
                SetFileStatus(CanBeUpload);
                break;
            case 2: // upload_ok
                SetFileStatus(NoFilePresent);
                _ = Task.Run(() => Upgrade(name, subNode));
                break;
            case 4: // download_req
                string installed = Map("/home/data/firmware/" + name);
                if (File.Exists(installed))
                {
                    File.Copy(installed, Map("/media/ram/" + Path.GetFileNameWithoutExtension(name) + "_rd.bin"), true);
                    SetFileStatus(CanBeDownload);
                }
                else SetFileStatus(NotSupport);
                break;
            case 5: // download_ok
                SetFileStatus(NoFilePresent);
                break;
        }
    }

    private async Task Upgrade(string name, int subNode)
    {
        string image = Map("/media/ram/" + name);
        await Task.Delay(300);
        Log($"enter upgrade mode: {name}, sub node {subNode}");
        await Task.Delay(300);
        if (!File.Exists(image))
        {
            Log("no image in /media/ram");
            Result("NG 0x0101");
            return;
        }
        Log($"programming {new FileInfo(image).Length} bytes");
        Directory.CreateDirectory(Map("/home/data/firmware"));
        File.Copy(image, Map("/home/data/firmware/" + name), true);
        await Task.Delay(300);
        if (FailCode != null)
        {
            Log("programming failed");
            Result("NG " + FailCode);
            return;
        }
        Log("upgrade done");
        Result("OK");
    }

    private void Log(string text)
    {
        string log = Map("/home/root/fw_upg_log.txt");
        int stamp = File.Exists(log) ? File.ReadAllLines(log).Length + 1 : 1;
        File.AppendAllText(log, $"[{stamp}] {text}\n");
    }

    private void Result(string text) => File.WriteAllText(Map("/home/root/fw_upg_result.txt"), text + "\n");

    public ushort HardwareConfig(ushort fileId, ushort record) => InstalledDMNum;
}
