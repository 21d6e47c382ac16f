/*
 * Defines a firmware-update contract: load an image, upgrade, verify, report progress and expose
 * communication.
 */
namespace Delta.Solradex.Dfu
{
  public enum DfuConnectorType
  {
    Comport = 0,
    UsbBulk
  }

  public interface IDfu
  {
    int ProgressValue { get; set; }
    string ProgressItemName { get; set; }
    DfuComm Comm { get; }

    uint LoadImgFile(string filePath);
    void StartUpgrade(object o = null);
    bool StartVerify();
  }
}
