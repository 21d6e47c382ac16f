/*
 * Four subclasses of UpgraderA3 override only the open-file filter and the display name, so each
 * one inherits the whole A3 flow. Each filter has the form "description|pattern" with a trailing
 * semicolon, which MainForm trims. A file such as fw.b36 matches *.b3?, and MainForm.ModelKey
 * turns it into B3, the same text as Name.
 */
namespace Delta.Solradex.Dfu
{
  /// <summary>
  /// The A3 flow for the B3 series.
  /// </summary>
  public class UpgraderB3 : UpgraderA3
  {
    public override string OpenFileFilter
    {
      get { return "B3 img files (*.b3?)|*.b3?;"; }
    }

    public override string Name
    {
      get { return "B3"; }
    }
  }

  public class UpgraderE3 : UpgraderA3
  {
    public override string OpenFileFilter
    {
      get { return "E3 img files (*.e3?)|*.e3?;"; }
    }

    public override string Name
    {
      get { return "E3"; }
    }
  }

  public class UpgraderD3 : UpgraderA3
  {
    public override string OpenFileFilter
    {
      get { return "D3 img files (*.d3?)|*.d3?;"; }
    }

    public override string Name
    {
      get { return "D3"; }
    }
  }

  public class UpgraderBandingMachine : UpgraderA3
  {
    public override string OpenFileFilter
    {
      get { return "BANDING img files (*.banding)|*.banding;"; }
    }

    public override string Name
    {
      get { return "BANDING"; }
    }
  }
}
