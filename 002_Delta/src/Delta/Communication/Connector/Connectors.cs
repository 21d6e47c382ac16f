using System;
using System.IO;
using System.IO.Ports;
using SOLRADEX_Firmware_Update_Tool;

namespace Delta.Communication.Connector
{
  /// <summary>
  /// A link to the device over HCT_USB, on a serial port or the USB boot device.
  /// </summary>
  public abstract class ConnectorBase
  {
    internal readonly HCT_USB Link = new HCT_USB();

    public void Open()
    {
      if (!this.Link.Open())
      {
        throw new IOException(string.Format("{0} cannot be opened.", this));
      }
    }

    public void Close()
    {
      if (this.Link.IsOpen())
      {
        this.Link.Close();
      }
    }
  }

  public class SerialConnector : ConnectorBase, ISerial
  {
    private readonly SerialPort port;

    public SerialConnector(int baudRate, string portName)
    {
      this.port = new SerialPort(portName, baudRate) { ReadTimeout = 1000, WriteTimeout = 1000 };
      this.Link.init(1, this.port, Cons.USE_COM);
    }

    public int BaudRate
    {
      get { return this.port.BaudRate; }
      set { this.port.BaudRate = value; }
    }

    public StopBits StopBits
    {
      get { return this.port.StopBits; }
      set { this.port.StopBits = value; }
    }

    public override string ToString()
    {
      return this.port.PortName;
    }
  }

  /// <summary>
  /// The DSP's USB boot device; HCT_USB opens it by the boot loader's VID, PID and GUID.
  /// </summary>
  public class UsbConnector : ConnectorBase
  {
    private readonly string name;

    public UsbConnector(ushort vid, ushort pid, Guid guid, string name, string serialNumber)
    {
      this.name = string.Format("{0} (VID_{1:X4}&PID_{2:X4})", name, vid, pid);
      this.Link.init(1, null, Cons.USE_USB);
    }

    public override string ToString()
    {
      return this.name;
    }
  }
}
