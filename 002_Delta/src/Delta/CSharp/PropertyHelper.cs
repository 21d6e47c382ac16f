using System;
using System.Linq.Expressions;

namespace Delta.CSharp
{
  public static class PropertyHelper
  {
    /// <summary>
    /// The name of the property the expression reads, e.g. () => this.DetailText gives "DetailText".
    /// </summary>
    public static string GetPropertyName<T>(Expression<Func<T>> property)
    {
      return ((MemberExpression)property.Body).Member.Name;
    }
  }
}
