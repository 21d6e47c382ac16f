/*
 * Lists the two user operations, flash and verify, with display descriptions.
 */
using System.ComponentModel;

namespace SOLRADEX_Firmware_Update_Tool
{
  public enum Operations
  {
    [Description("Flash")]
    Flash = 0,
    [Description("Verify")]
    Verify
  }
}
