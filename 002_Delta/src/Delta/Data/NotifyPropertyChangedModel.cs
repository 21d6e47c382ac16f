using System;
using System.ComponentModel;
using System.Linq.Expressions;
using Delta.CSharp;

namespace Delta.Data
{
  public class NotifyPropertyChangedModel : INotifyPropertyChanged
  {
    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// Stores the value and raises PropertyChanged on every call, equal value or not.
    /// </summary>
    protected void OnPropertyChanged<T>(ref T field, T value, Expression<Func<T>> property)
    {
      field = value;
      PropertyChangedEventHandler handler = this.PropertyChanged;
      if (handler != null)
      {
        handler(this, new PropertyChangedEventArgs(PropertyHelper.GetPropertyName(property)));
      }
    }
  }
}
