/*
 * Keeps one SSH session to the CM and runs shell commands over it. Login must succeed first.
 * Without a connected session, every command helper reports failure or an empty result instead of
 * throwing, and SSH.NET exceptions are recorded in FWUpg.error_history. The step runners take
 * their command lines from Scripts. The _Line helpers run one given command and differ only in
 * what they return: nothing, its output text, or whether it exited with status 0.
 */
using System;
using Constant;
using Renci.SshNet;

namespace ServoDrive_FUT
{
    /// <summary>
    /// Remote shell on the CM at FWUpg.cm_ip_addr. Each command runs on its own channel of one
    /// SSH session.
    /// </summary>
    static class Shell_cmd
    {
        public const string kUser = "root";
        public const string kPassword = "root";
        private const int kTimeoutSec = 10;

        public enum ssh_error
        {
            connected,
            success,
            no_msg_output,
            connect_fail,
            cmd_fail,
        }

        public enum result
        {
            exchange_ok,
            exchange_fail,
        }

        private static SshClient ssh_client;

        public static ssh_error Login()
        {
            // A live session is reused and reported the same as a new one.
            if (IsSshClientExisted())
            {
                return ssh_error.connected;
            }
            // A client that exists but has lost its connection is disposed before a new one is
            // made.
            Logout();
            try
            {
                ssh_client = new SshClient(FWUpg.cm_ip_addr, kUser, kPassword);
                // The connection timeout is 10 s, the same as each command's.
                ssh_client.ConnectionInfo.Timeout = TimeSpan.FromSeconds(kTimeoutSec);
                ssh_client.Connect();
                return ssh_error.connected;
            }
            catch (Exception e)
            {
                FWUpg.PushErrorToList(e);
                // Leaves ssh_client null, so the helpers see no session.
                Logout();
                return ssh_error.connect_fail;
            }
        }

        public static void Logout()
        {
            if (ssh_client != null)
            {
                // Disconnect is called only on a connected client, but the client is always
                // disposed.
                if (ssh_client.IsConnected) { ssh_client.Disconnect(); }
                ssh_client.Dispose();
                ssh_client = null;
            }
        }

        public static bool IsSshClientExisted()
        {
            return ssh_client != null && ssh_client.IsConnected;
        }

        /// <summary>
        /// Runs one command line; null when there is no session or the command could not run.
        /// </summary>
        private static SshCommand Run(string cmd)
        {
            if (!IsSshClientExisted()) { return null; }
            try
            {
                SshCommand command = ssh_client.CreateCommand(cmd);
                // A command that runs longer than 10 s throws, and the catch below turns that into
                // null.
                command.CommandTimeout = TimeSpan.FromSeconds(kTimeoutSec);
                // Only an exception counts as failure here; a non-zero exit status still returns
                // the command.
                command.Execute();
                return command;
            }
            catch (Exception e)
            {
                FWUpg.PushErrorToList(e);
                return null;
            }
        }

        /// <summary>
        /// Runs the step's lines in order and stops at the first one that cannot run.
        /// </summary>
        public static ssh_error Cmd_Send(Scripts.steps step)
        {
            foreach (string line in Scripts.GetScript(step))
            {
                // A command with a non-zero exit status still counts as success, and the lines
                // after one that failed to run are skipped.
                if (Run(line) == null) { return ssh_error.cmd_fail; }
            }
            return ssh_error.success;
        }

        /// <summary>
        /// Like Cmd_Send, and no_msg_output when the step printed nothing.
        /// </summary>
        public static ssh_error Cmd_SendwAckCheck(Scripts.steps step)
        {
            string output = "";
            foreach (string line in Scripts.GetScript(step))
            {
                SshCommand command = Run(line);
                if (command == null) { return ssh_error.cmd_fail; }
                // Output is joined across lines, so one line printing "ready" is enough for
                // success.
                output += command.Result;
            }
            return output == "" ? ssh_error.no_msg_output : ssh_error.success;
        }

        public static void Cmd_Send_Line(string cmd)
        {
            // The output and exit status are discarded.
            Run(cmd);
        }

        public static string Cmd_SendwStrCheck_Line(string cmd)
        {
            SshCommand command = Run(cmd);
            // No session and no output both give "".
            return command == null ? "" : command.Result;
        }

        public static result Cmd_SendwAckCheck_Line(string cmd)
        {
            SshCommand command = Run(cmd);
            return (command != null && command.ExitStatus == 0) ? result.exchange_ok : result.exchange_fail;
        }
    }
}
