// Stand-in for NModbus4 (not served by NuGet here): IModbusMessage and the Modbus TCP master
// members that ServoDrive_FUT calls, over a real TCP connection.
using System;
using System.IO;
using System.Net.Sockets;
using Modbus.Message;

namespace Modbus.Message
{
    public interface IModbusMessage
    {
        byte[] MessageFrame { get; }
        byte[] ProtocolDataUnit { get; }
        ushort TransactionId { get; set; }
        byte FunctionCode { get; set; }
        byte SlaveAddress { get; set; }
        void Initialize(byte[] frame);
    }
}

namespace Modbus.Device
{
    public class ModbusIpMaster : IDisposable
    {
        private readonly TcpClient client;
        private ushort transactionId;

        private ModbusIpMaster(TcpClient client)
        {
            this.client = client;
        }

        public static ModbusIpMaster CreateIp(TcpClient tcpClient)
        {
            return new ModbusIpMaster(tcpClient);
        }

        /// <summary>
        /// This stub does no range check on numberOfPoints; NModbus4 rejects counts outside 1 to
        /// 125 with an ArgumentException before it sends anything.
        /// </summary>
        public ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            byte[] frame = Exchange(slaveAddress, new byte[] { 0x03, (byte)(startAddress >> 8), (byte)startAddress, (byte)(numberOfPoints >> 8), (byte)numberOfPoints });
            ushort[] registers = new ushort[numberOfPoints];
            for (int i = 0; i < numberOfPoints; i++)
            {
                registers[i] = (ushort)((frame[3 + i * 2] << 8) | frame[4 + i * 2]);
            }
            return registers;
        }

        public void WriteMultipleRegisters(byte slaveAddress, ushort startAddress, ushort[] data)
        {
            byte[] pdu = new byte[6 + data.Length * 2];
            pdu[0] = 0x10;
            pdu[1] = (byte)(startAddress >> 8);
            pdu[2] = (byte)startAddress;
            pdu[3] = (byte)(data.Length >> 8);
            pdu[4] = (byte)data.Length;
            pdu[5] = (byte)(data.Length * 2);
            for (int i = 0; i < data.Length; i++)
            {
                pdu[6 + i * 2] = (byte)(data[i] >> 8);
                pdu[7 + i * 2] = (byte)data[i];
            }
            Exchange(slaveAddress, pdu);
        }

        public TResponse ExecuteCustomMessage<TResponse>(IModbusMessage request) where TResponse : IModbusMessage, new()
        {
            TResponse response = new TResponse();
            response.Initialize(Exchange(request.SlaveAddress, request.ProtocolDataUnit));
            return response;
        }

        /// <summary>
        /// Sends one request with its MBAP header and returns the answer's frame: the unit id,
        /// then the PDU. An exception answer throws.
        /// </summary>
        private byte[] Exchange(byte slaveAddress, byte[] pdu)
        {
            NetworkStream stream = client.GetStream();
            stream.ReadTimeout = 3000;
            ushort id = ++transactionId;
            byte[] request = new byte[7 + pdu.Length];
            request[0] = (byte)(id >> 8);
            request[1] = (byte)id;
            request[4] = (byte)((pdu.Length + 1) >> 8);
            request[5] = (byte)(pdu.Length + 1);
            request[6] = slaveAddress;
            Array.Copy(pdu, 0, request, 7, pdu.Length);
            stream.Write(request, 0, request.Length);

            byte[] header = ReadExactly(stream, 7);
            byte[] frame = new byte[((header[4] << 8) | header[5])];
            frame[0] = header[6];
            Array.Copy(ReadExactly(stream, frame.Length - 1), 0, frame, 1, frame.Length - 1);
            if (((header[0] << 8) | header[1]) != id)
            {
                throw new IOException("Modbus answer to another transaction");
            }
            // This stub turns an exception answer into an IOException, whereas NModbus4 throws a
            // SlaveException that carries the slave's exception code.
            if ((frame[1] & 0x80) != 0)
            {
                throw new IOException(string.Format("Modbus exception {0} to function {1}", frame[2], frame[1] & 0x7F));
            }
            return frame;
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            byte[] buffer = new byte[count];
            for (int read = 0; read < count;)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n == 0) { throw new IOException("Modbus connection closed"); }
                read += n;
            }
            return buffer;
        }

        /// <summary>
        /// This body is empty in the stub, so the TcpClient stays open; NModbus4 disposes its
        /// transport here.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
