/// <summary>
/// Holds the program's shared constants: its display name and version, integer codes for file,
/// user, thread, update-step, update-type, CPU-command, USB-device and update-status values, USB
/// IDs, transfer sizes, connection flags and fixed addresses. Every member is const, so each use
/// site gets its value compiled in, and none of them can change at run time.
/// </summary>
internal static class Cons
{
  #region Program Constants
  // Program Name
  public const string PRG_TXT = "SOLRADEX Firmware Update Tool";

  public const string VER = "1.33.3";
  #endregion // Program Constants

  #region File Types
  public const int FILE_TYP_UNKNOW = 0;
  public const int FILE_TYP_A3 = 1;
  public const int FILE_TYP_HEX = 2;
  public const int FILE_TYP_FPGA = 3;
  public const int FILE_TYP_A2 = 4;
  #endregion // File Types

  #region User Types
  public const int USER_TYP_CST = 0;
  public const int USER_TYP_FACT = 1;
  public const int USER_TYP_LAB = 2;
  public const int USER_TYP_RD = 3;
  public const int USER_TYP_GOD = 4;
  /// <summary>
  /// USER_TYP is fixed at 0, which equals USER_TYP_CST.
  /// </summary>
  public const int USER_TYP = 0;
  #endregion // User Types

  #region USB Ids
  public const ushort A3_VID = 1501;
  public const ushort A3_PID = 1539;
  public const ushort TI_VID = 7358;
  public const ushort TI_PID = 255;
  #endregion // USB Ids

  public const int FPGA_LEN = 78422;

  #region Thread Status
  public const int TRD_STS_STOP = 0;
  public const int TRD_STS_RUN = 1;
  public const int TRD_STS_ERR = 2;
  #endregion // Thread Status

  #region Transfer Sizes
  /// <summary>
  /// The USB size, 64, is twice the serial size, 32.
  /// </summary>
  public const int MAX_USB_TX_SIZE = 64;
  public const int MAX_COM_TX_SIZE = 32;
  #endregion // Transfer Sizes

  #region Update Steps
  /// <summary>
  /// Step codes run from 0 to 8 in the order declared, from idle to exit.
  /// </summary>
  public const int U_STEP_IDLE = 0;
  public const int U_STEP_WT = 1;
  public const int U_STEP_GETCMD = 2;
  public const int U_STEP_INIT = 3;
  public const int U_STEP_WRITE = 4;
  public const int U_STEP_ERASE = 5;
  public const int U_STEP_READ = 6;
  public const int U_STEP_END = 7;
  public const int U_STEP_EXIT = 8;
  #endregion // Update Steps

  #region Update Types
  public const int U_TYP_NONE = 0;
  public const int U_TYP_DSP = 1;
  public const int U_TYP_FPGA = 2;
  #endregion // Update Types

  #region CPU Commands
  /// <summary>
  /// Command codes 1 to 14 are distinct from each other. CPU_CPU_DUAL is 3, which is the sum of the
  /// CPU1 and CPU2 codes.
  /// </summary>
  public const int CPU_CPU1 = 1;
  public const int CPU_CPU2 = 2;
  public const int CPU_CPU_DUAL = 3;
  public const int CPU_CPU1_RAM = 4;
  public const int CPU_CPU1_NORMAL = 5;
  public const int CPU_CPU1_DFU = 6;
  public const int CPU_CPU2_NORMAL = 7;
  public const int CPU_CPU2_DFU = 8;
  public const int CPU_CPU1_VERIFY = 9;
  public const int CPU_CPU2_VERIFY = 10;
  public const int CPU_CPU1_RECOVER = 11;
  public const int CPU_CPU1_SECTA = 12;
  public const int CPU_CPU1_PROGALL = 13;
  public const int CPU_CPU1_VERIALL = 14;
  #endregion // CPU Commands

  #region USB Devices
  public const int USB_DEV_NULL = 0;
  public const int USB_DEV_TI = 1;
  public const int USB_DEV_DELTA = 2;
  #endregion // USB Devices

  #region Update Status
  public const int UPD_STS_IDLE = 0;
  public const int UPD_STS_BUSY = 1;
  public const int UPD_STS_DONE = 2;
  public const int UPD_STS_ERR = 3;
  #endregion // Update Status

  public const ushort ENC_PWD = 42330;

  #region Connection
  /// <summary>
  /// Both flags are const and therefore fixed at build time: USB is true and serial is false.
  /// </summary>
  public const bool USE_USB = true;
  public const bool USE_COM = false;
  #endregion // Connection

  public const string DEF_URL = "https://ims.example/IA/IMS/";

  #region Intel Hex
  public const byte ITEL_HEX_STR = 0;
  public const byte ITEL_HEX_BTNUM = 1;
  public const byte ITEL_HEX_CODE = 8;
  public const byte ITEL_HEX_DATA = 9;
  #endregion // Intel Hex

  /// <summary>
  /// VERIFY_BLK_NUM is a byte, so it can hold at most 255. DATA_NUM is 65536, one more than
  /// ushort.MaxValue.
  /// </summary>
  public const byte VERIFY_BLK_NUM = 50;
  public const int DATA_NUM = 65536;

  #region Addresses
  /// <summary>
  /// DEV_ID_SECTA_ADDR lies 4 above LDR_VER_ADDR and 4 below 0x82000, the second start address in
  /// SectorParser's map.
  /// </summary>
  public const int LDR_VER_ADDR = 532472;
  public const int DEV_ID_SECTA_ADDR = 532476;
  public const int DEV_ID_SECTN_ADDR = 780796;
  #endregion // Addresses
}
