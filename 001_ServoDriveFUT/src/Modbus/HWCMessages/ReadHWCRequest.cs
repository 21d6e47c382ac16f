/*
 * Builds a Modbus Read File Record request (function 0x14) for one span of records in one file, as
 * bytes ready to send. MessageFrame puts the slave address in front of ProtocolDataUnit, which is
 * rebuilt on every read from the fields the constructor sets.
 */
namespace Modbus.HWCMessages
{
    using Modbus;
    using Modbus.Message;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Text;

    public class ReadHWCRequest : IModbusMessage
    {

        #region Fields

        private const byte _kFunctionCode = 0x14;
        private const byte _kRefTypeId    = 0x06;
        /// <summary>
        /// A byte count of 7 covers one sub-request: reference type (1) + file number (2) + record
        /// number (2) + record length (2).
        /// </summary>
        private const byte _kByteCount    = 0x07;



        private ushort _file_id;
        private byte _slaveAddress;
        private ushort _record_address;
        private ushort _record_num;
        private ushort _transactionId;

        #endregion
        #region Constructors
        public ReadHWCRequest(byte slaveAddress, ushort file_id, ushort record_address, ushort record_num)
        {
            _slaveAddress = slaveAddress;
            _file_id = file_id;
            _record_address = record_address;
            _record_num = record_num;
        }
        #endregion
        #region IModbusMessage Members

        public byte[] MessageFrame
        {
            get
            {
                var frame = new List<byte> { SlaveAddress };

                frame.AddRange(ProtocolDataUnit);

                return frame.ToArray();
            }
        }

        public byte[] ProtocolDataUnit
        {
            get
            {
                var pdu = new List<byte>
                {
                    _kFunctionCode,
                    _kByteCount,
                    _kRefTypeId
                };

                // Each ushort is reinterpreted as Int16, swapped to network byte order and split
                // into two bytes, so file_id 0x0102 becomes 0x01, 0x02 on any host. The whole PDU
                // is 10 bytes and the frame is 11.
                pdu.AddRange(BitConverter.GetBytes(IPAddress.HostToNetworkOrder((Int16)_file_id)));
                pdu.AddRange(BitConverter.GetBytes(IPAddress.HostToNetworkOrder((Int16)_record_address)));
                pdu.AddRange(BitConverter.GetBytes(IPAddress.HostToNetworkOrder((Int16)_record_num)));
                return pdu.ToArray();
            }
        }

        public ushort TransactionId
        {
            // The transaction id is only stored here; neither the frame nor the PDU includes it.
            get { return _transactionId; }
            set { _transactionId = value; }
        }

        public byte FunctionCode
        {
            get
            {
                return _kFunctionCode;
            }
            // Assignments are discarded, so the code stays 0x14.
            set
            {
            }
        }

        public byte SlaveAddress
        {
            get
            {
                return _slaveAddress;
            }
            set
            {
                _slaveAddress = value;
            }
        }

      

        public void Initialize(byte[] frame) {  }

        #endregion
    }
}
