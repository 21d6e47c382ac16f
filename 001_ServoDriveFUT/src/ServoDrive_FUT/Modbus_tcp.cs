/*
 * Keeps one Modbus TCP connection to the CM and reads and writes 32-bit parameters over it; Test
 * pings the CM. Modbus_Connect reuses a live connection or else rebuilds both the client and the
 * master. The parameter calls use master directly, so they need a successful connect first.
 */
using System;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Constant;
using Modbus.Device;

namespace ServoDrive_FUT
{
    /// <summary>
    /// Modbus TCP master to the CM. A parameter is 32 bits in two holding registers, low word
    /// first. Reads and writes throw on failure.
    /// </summary>
    static class Modbus_tcp
    {
        private static TcpClient tcp_client;
        internal static ModbusIpMaster master;

        public static bool Modbus_Connect()
        {
            if (master != null && tcp_client.Connected)
            {
                return true;
            }
            // Half-open objects are dropped before new ones are built.
            Modbus_Disconnect();
            try
            {
                tcp_client = new TcpClient();
                // A connect that does not finish within 3 s counts as a timeout.
                if (!tcp_client.ConnectAsync(FWUpg.cm_ip_addr, Sys_const.kMbsTcpPort).Wait(3000))
                {
                    throw new TimeoutException("Modbus TCP connect to " + FWUpg.cm_ip_addr + " timed out");
                }
                master = ModbusIpMaster.CreateIp(tcp_client);
                return true;
            }
            catch (Exception e)
            {
                FWUpg.PushErrorToList(e);
                Modbus_Disconnect();
                return false;
            }
        }

        public static void Modbus_Disconnect()
        {
            if (master != null) { master.Dispose(); master = null; }
            if (tcp_client != null) { tcp_client.Close(); tcp_client = null; }
        }

        public static void Modbus_WriteParaMeter(int station, ushort address, int value)
        {
            // 0x12345678 is written as {0x5678, 0x1234}, and a negative value keeps its
            // two's-complement bits.
            master.WriteMultipleRegisters((byte)station, address, new ushort[] { (ushort)(value & 0xFFFF), (ushort)((value >> 16) & 0xFFFF) });
        }

        public static void Modbus_ReadParaMeter(int station, ushort address, ref int value)
        {
            ushort[] regs = master.ReadHoldingRegisters((byte)station, address, 2);
            // {0x5678, 0x1234} gives 0x12345678; a high word of 0x8000 or more gives a negative
            // int.
            value = regs[0] | (regs[1] << 16);
        }
    }

    static class Test
    {
        /// <summary>
        /// The CM answers a ping at cm_ip_addr.
        /// </summary>
        public static bool NetConnectionTest()
        {
            try
            {
                using (Ping ping = new Ping())
                {
                    // A ping times out after 3 s, and an exception such as a bad address yields
                    // false.
                    return ping.Send(FWUpg.cm_ip_addr, 3000).Status == IPStatus.Success;
                }
            }
            catch (Exception e)
            {
                FWUpg.PushErrorToList(e);
                return false;
            }
        }
    }
}
