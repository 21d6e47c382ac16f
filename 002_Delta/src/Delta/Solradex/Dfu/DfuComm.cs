using System;
using Delta.Communication.Connector;
using SOLRADEX_Firmware_Update_Tool;

namespace Delta.Solradex.Dfu
{
  public enum DfuArchitecture
  {
    _1DFU,
    _2DFU
  }

  /// <summary>
  /// DFU commands, sent as the command byte of HCT_USB.FlashCmd.
  /// </summary>
  public enum DfuCmd
  {
    Cpu1 = 0x01,
    Cpu2 = 0x02,
    Fpga = 0x03,
    Dfu1 = 0x04,
    Program_Erase = 0x10,
    Program_Write = 0x11,
    Program_Exit = 0x12,
    Program_Stamp = 0x13,
    Program_Verify = 0x14,
    EnablePanel = 0x20,
    Reset = 0x30
  }

  public class DfuException : Exception
  {
    public DfuException(string message) : base(message)
    {
    }
  }

  public class DfuConnectorEventArgs : EventArgs
  {
    public DfuConnectorType Type { get; private set; }
    public object Object { get; private set; }

    public DfuConnectorEventArgs(DfuConnectorType type, object obj)
    {
      this.Type = type;
      this.Object = obj;
    }
  }

  /// <summary>
  /// The link of an upgrader to the device, through the connector the controller sets.
  /// </summary>
  public class DfuComm
  {
    public ConnectorBase Connector { get; set; }

    /// <summary>
    /// Raised when the device moves to its serial boot port; the handler sets the new connector.
    /// </summary>
    public event EventHandler<DfuConnectorEventArgs> SetConnectorInvoked;

    internal HCT_USB Link
    {
      get { return this.Connector.Link; }
    }

    public void Open()
    {
      if (this.Connector == null)
      {
        throw new DfuException("No port is selected.");
      }
      this.Connector.Open();
    }

    public void Close()
    {
      if (this.Connector != null)
      {
        this.Connector.Close();
      }
    }

    public void InvokeSetConnector(DfuConnectorType type, object obj)
    {
      EventHandler<DfuConnectorEventArgs> handler = this.SetConnectorInvoked;
      if (handler != null)
      {
        handler(this, new DfuConnectorEventArgs(type, obj));
      }
    }
  }
}
