using System.Windows.Forms;
using Delta.Data;

namespace Delta.Windows.Mvc
{
  /// <summary>
  /// A model bound to a form; dispatcher is the control whose thread owns the UI, or null when
  /// the model runs headless.
  /// </summary>
  public class DispatcherBase : NotifyPropertyChangedModel
  {
    protected Control dispatcher;

    public DispatcherBase(Control dispatcher)
    {
      this.dispatcher = dispatcher;
    }
  }
}
