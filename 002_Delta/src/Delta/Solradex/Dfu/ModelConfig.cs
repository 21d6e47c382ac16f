/*
 * Describes one device model through settable properties: display name, numeric id, update model
 * variant and FPGA zone size.
 */
namespace Delta.Solradex.Dfu
{
  public class ModelConfig
  {
    #region Properties
    public string Name { get; set; }
    public int Id { get; set; }
    public DfuModels DfuModel { get; set; }
    public uint FpgaZoneSize { get; set; }
    #endregion

    #region Sub types
    public enum DfuModels
    {
      A3_M_L_F,
      A3_E
    }
    #endregion
  }
}
