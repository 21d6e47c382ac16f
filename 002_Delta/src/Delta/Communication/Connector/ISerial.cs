/*
 * Exposes read-write baud rate and stop-bit settings for serial connectors.
 */
using System.IO.Ports;

namespace Delta.Communication.Connector
{
  internal interface ISerial
  {
    int BaudRate { get; set; }
    StopBits StopBits { get; set; }
  }
}
