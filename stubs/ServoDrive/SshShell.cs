// Stand-in for the servo drive's remote shell: an SSH server (login root/root) that runs the few
// commands ServoDrive_FUT sends against the device folder, one command line after another.
using System.Diagnostics;
using System.Net;
using System.Security.Claims;
using System.Text;
using Microsoft.DevTunnels.Ssh;
using Microsoft.DevTunnels.Ssh.Messages;
using Microsoft.DevTunnels.Ssh.Tcp;

namespace ServoDrive;

class SshShell(Device device)
{
    public Task StartAsync(IPAddress ip)
    {
        var config = new SshSessionConfiguration();
        var server = new SshServer(config, new TraceSource(nameof(SshServer)));
        server.Credentials = new[] { SshAlgorithms.PublicKey.RsaWithSha512.GenerateKeyPair() };
        server.SessionAuthenticating += (_, e) =>
        {
            bool ok = e.Username == "root" && e.Password == "root";
            e.AuthenticationTask = Task.FromResult(ok ? new ClaimsPrincipal(new ClaimsIdentity("password")) : null);
        };
        server.ChannelRequest += (sender, e) =>
        {
            if (sender is not SshChannel channel || e.RequestType != ChannelRequestTypes.Command) return;
            string command = e.Request.ConvertTo<CommandRequestMessage>().Command;
            e.IsAuthorized = e.Principal != null;
            _ = Task.Run(async () =>
            {
                var output = new StringBuilder();
                uint status = Execute(command, output);
                if (output.Length > 0)
                    await channel.SendAsync(Microsoft.DevTunnels.Ssh.Buffer.From(Encoding.UTF8.GetBytes(output.ToString())), CancellationToken.None);
                await channel.CloseAsync(status, CancellationToken.None);
            });
        };
        return server.AcceptSessionsAsync(22, ip);
    }

    /// <summary>
    /// Runs each line; the exit status is the last line's.
    /// </summary>
    public uint Execute(string command, StringBuilder output)
    {
        uint status = 0;
        foreach (string line in command.Split('\n').Select(l => l.Trim()).Where(l => l != ""))
        {
            try { status = Run(Words(line), output); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { status = 1; }
        }
        Console.WriteLine($"ssh> {command.Replace("\r\n", "; ")} -> {status}");
        return status;
    }

    /// <summary>
    /// Splits a line into words as a shell does for quotes and backslashes.
    /// </summary>
    private static List<string> Words(string line)
    {
        var words = new List<string>();
        var word = new StringBuilder();
        bool inWord = false;
        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            if (c == '\'')
            {
                int end = line.IndexOf('\'', i + 1);
                word.Append(line, i + 1, end - i - 1);
                i = end;
                inWord = true;
            }
            else if (c == '\\' && i + 1 < line.Length) { word.Append(line[++i]); inWord = true; }
            else if (char.IsWhiteSpace(c))
            {
                if (inWord) words.Add(word.ToString());
                word.Clear();
                inWord = false;
            }
            else { word.Append(c); inWord = true; }
        }
        if (inWord) words.Add(word.ToString());
        return words;
    }

    private IEnumerable<string> Expand(string path)
    {
        if (!path.Contains('*')) return [device.Map(path)];
        string dir = device.Map(Path.GetDirectoryName(path));
        return Directory.GetFiles(dir, Path.GetFileName(path)).Order();
    }

    private uint Run(List<string> words, StringBuilder output)
    {
        List<string> args = words.Skip(1).ToList();
        switch (words[0])
        {
            case "sync":
            case "export":
                return 0;
            case "stat":
                if (!File.Exists(device.Map(args[0])) && !Directory.Exists(device.Map(args[0]))) return 1;
                output.Append($"  File: {args[0]}\n");
                return 0;
            case "cat":
                if (!File.Exists(device.Map(args[0]))) return 1;
                output.Append(File.ReadAllText(device.Map(args[0])));
                return 0;
            case "rm":
                if (!File.Exists(device.Map(args[0]))) return 1;
                File.Delete(device.Map(args[0]));
                return 0;
            case "mkdir":
                if (Directory.Exists(device.Map(args[0]))) return 1;
                Directory.CreateDirectory(device.Map(args[0]));
                return 0;
            case "chmod":
                return File.Exists(device.Map(args[^1])) ? 0u : 1u;
            case "cp":
                string dest = device.Map(args[^1]);
                uint status = 0;
                foreach (string source in args.Take(args.Count - 1).SelectMany(Expand))
                {
                    if (!File.Exists(source)) { status = 1; continue; }
                    File.Copy(source, Directory.Exists(dest) ? Path.Combine(dest, Path.GetFileName(source)) : dest, true);
                }
                return status;
            case "./UpdatePart.sh":
                // Writes the image into the file that stands for partition N.
                Directory.CreateDirectory(device.Map("/boot"));
                File.Copy(device.Map(args[1]), device.Map($"/boot/part{args[0]}.img"), true);
                output.Append($"partition {args[0]} updated\n");
                return 0;
            default:
                return 127;
        }
    }
}
