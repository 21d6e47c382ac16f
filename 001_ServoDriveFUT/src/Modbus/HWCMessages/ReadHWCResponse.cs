/*
 * Wraps the reply to a hardware-configuration read so the Modbus master can return it as a typed
 * message. Initialize stores the raw frame and decodes its 16-bit values into Data. The other
 * properties read straight from that frame, so Initialize must run before FunctionCode or
 * SlaveAddress are used.
 */
namespace Modbus.HWCMessages
{
    using Modbus.Message;
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Answer to ReadHWCRequest: slave address, function code, byte count, record length,
    /// reference type, then the record's 16-bit values, each big-endian.
    /// </summary>
    public class ReadHWCResponse : IModbusMessage
    {
        private byte[] _frame = new byte[0];

        public ushort[] Data { get; private set; }

        public byte[] MessageFrame
        {
            get { return _frame; }
        }

        public byte[] ProtocolDataUnit
        {
            get
            {
                // The PDU is the frame without its first byte, the slave address.
                var pdu = new List<byte>(_frame);
                pdu.RemoveAt(0);
                return pdu.ToArray();
            }
        }

        public ushort TransactionId { get; set; }

        public byte FunctionCode
        {
            get { return _frame[1]; }
            set { }
        }

        public byte SlaveAddress
        {
            get { return _frame[0]; }
            set { _frame[0] = value; }
        }

        public void Initialize(byte[] frame)
        {
            _frame = frame;
            // The record length counts the reference type byte plus two bytes per value, so a
            // length of 3 gives one value read from frame[5] and frame[6].
            int count = (frame[3] - 1) / 2;
            Data = new ushort[count];
            for (int i = 0; i < count; i++)
            {
                // High byte first: frame[5]=0x01 and frame[6]=0x02 give 0x0102.
                Data[i] = (ushort)((frame[5 + i * 2] << 8) | frame[6 + i * 2]);
            }
        }
    }
}
