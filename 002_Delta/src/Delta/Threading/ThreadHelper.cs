using System;
using System.Threading;

namespace Delta.Threading
{
  public static class ThreadHelper
  {
    /// <summary>
    /// Runs the action on a new background thread.
    /// </summary>
    public static Thread Start(Action action)
    {
      Thread thread = new Thread(() => action()) { IsBackground = true };
      thread.Start();
      return thread;
    }
  }
}
