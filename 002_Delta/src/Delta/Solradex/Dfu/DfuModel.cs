/*
 * Base for the device upgraders: it holds the model entry the loaded image resolved to, one device
 * link, and three bound properties (progress percent, current item name and detail log), each
 * raising PropertyChanged through the inherited helper on every set. Subclasses supply the file
 * filter, image loading, upgrade and verify steps. They resolve models with FindModel over the
 * static table, and IsImgModelMatch then compares a name against the entry chosen at load time.
 */
using System;
using System.Linq;
using Delta.Data;

namespace Delta.Solradex.Dfu
{
  /// <summary>
  /// The base of every upgrader: the loaded image's model, the progress and the detail log.
  /// </summary>
  public abstract class DfuModel : NotifyPropertyChangedModel, IDfu
  {
    /// <summary>
    /// The known models; Id is the FPGA type the device reports.
    /// </summary>
    protected static readonly ModelConfig[] Models = new ModelConfig[]
    {
      new ModelConfig { Name = "A3", Id = 1, DfuModel = ModelConfig.DfuModels.A3_M_L_F, FpgaZoneSize = 0x20000 },
      new ModelConfig { Name = "B3", Id = 2, DfuModel = ModelConfig.DfuModels.A3_M_L_F, FpgaZoneSize = 0x20000 },
      new ModelConfig { Name = "E3", Id = 3, DfuModel = ModelConfig.DfuModels.A3_E, FpgaZoneSize = 0x10000 },
      new ModelConfig { Name = "E3_L", Id = 4, DfuModel = ModelConfig.DfuModels.A3_E, FpgaZoneSize = 0x10000 },
      new ModelConfig { Name = "D3", Id = 5, DfuModel = ModelConfig.DfuModels.A3_M_L_F, FpgaZoneSize = 0x20000 },
      new ModelConfig { Name = "BANDING", Id = 6, DfuModel = ModelConfig.DfuModels.A3_E, FpgaZoneSize = 0x10000 },
    };

    /// <summary>
    /// Set by a subclass while it loads an img file. It stays null when the file names a model that
    /// is not in Models, and then IsImgModelMatch is false for every name.
    /// </summary>
    protected ModelConfig imgModel;
    protected int driveDSPType;
    private int progressValue;
    private string progressItemName = "";
    private string detailText = "";
    private readonly DfuComm comm = new DfuComm();

    public int ProgressValue
    {
      get { return this.progressValue; }
      // The helper raises PropertyChanged even for an unchanged value, so a repeated percentage
      // still notifies bound views.
      set { base.OnPropertyChanged(ref this.progressValue, value, () => this.ProgressValue); }
    }

    public string ProgressItemName
    {
      get { return this.progressItemName; }
      set { base.OnPropertyChanged(ref this.progressItemName, value, () => this.ProgressItemName); }
    }

    public string DetailText
    {
      get { return this.detailText; }
      // Callers append to the log with +=, so each append stores and announces the whole
      // accumulated text.
      set { base.OnPropertyChanged(ref this.detailText, value, () => this.DetailText); }
    }

    /// <summary>
    /// 1 for a TMS320F2838x drive DSP, 0 otherwise.
    /// </summary>
    public int DriveDSPType
    {
      get { return this.driveDSPType; }
      set { this.driveDSPType = value; }
    }

    public DfuComm Comm
    {
      get { return this.comm; }
    }

    public virtual string Name
    {
      get { return ""; }
    }

    public abstract string OpenFileFilter { get; }

    public abstract uint LoadImgFile(string filePath);

    public abstract void StartUpgrade(object o = null);

    public abstract bool StartVerify();

    public bool IsImgModelMatch(string name)
    {
      // Compares by exact, case-sensitive name, e.g. "E3_L" does not match a loaded "E3".
      return this.imgModel != null && this.imgModel.Name == name;
    }

    protected static ModelConfig FindModel(Func<ModelConfig, bool> match)
    {
      // Returns the first entry that satisfies match, or null when none does, so callers must
      // handle null.
      return Models.FirstOrDefault(match);
    }
  }
}
