namespace filesize
{
  /// <summary>
  /// http://msdn.microsoft.com/en-us/magazine/cc163485.aspx
  /// http://msdn.microsoft.com/en-us/library/bb648918.aspx
  /// </summary>
  using System;
  using System.Collections.ObjectModel;
  using System.Threading;
  using Microsoft.Ccr.Core;

  public static class PortExtension
  {
    /// <summary>
    /// This just listens to the port just for the one value
    /// and then completes execution - so Receive rather than
    /// Multiple Receive subscription methods.
    /// 
    /// http://msdn.microsoft.com/en-us/library/bb648918.aspx
    /// http://msdn.microsoft.com/en-us/magazine/cc163485.aspx
    /// http://msdn.microsoft.com/en-us/library/bb648761.aspx
    /// http://msdn.microsoft.com/en-us/library/bb514096.aspx
    /// 
    /// Because execution is scheduled by the CCR, the GetResult 
    /// method must not complete until execution has been 
    /// completed. If GetResult  completes and thread is closed 
    /// and disposed executions scheduled will not run.
    /// </summary>
    /// <typeparam name="T">Port data type</typeparam>
    /// <param name="queue">Dispatcher queue used to schedule the work</param>
    /// <param name="port">Port from which to get the result</param>
    /// <returns>The value returned from the Port handler result</returns>
    public static T WaitOnPort<T>(this DispatcherQueue queue, Port<T> port)
    {
      // Blocks the calling thread until the receive handler runs; without it the method would
      // return default(T) before any result was posted.
      using var complete = new ManualResetEvent(false);
      T result = default(T);

      // http://msdn.microsoft.com/en-us/library/bb514363.aspx
      Arbiter.ExecuteToCompletion(
        queue,
        Arbiter.Receive(
          false,
          port,
          // Lambda is coerced to the Handler<T> delegate type but
          // is defined as (T v) => {}
          (T v) => 
          {
            result = v;

            // Allow this method to complete so Dispatched thread
            // can complete and be disposed and executions therefore complete
            complete.Set();
          }));

      // This waits forever if nothing is ever posted to the port.
      complete.WaitOne();
      return result;
    }

    /// <summary>
    /// Wait for a PortSet to return a result or exceptions
    /// </summary>
    /// <typeparam name="T">PortSet data type</typeparam>
    /// <param name="queue">Dispatcher queue used to schedule the work</param>
    /// <param name="port">PortSet from which to get the result and exceptions</param>
    /// <param name="errors">Collections of errors to add any exceptions to</param>
    /// <returns>The value returned from the result port</returns>
    public static T WaitOnPortWithErrorHandler<T>(
      this DispatcherQueue queue,
      PortSet<T, Exception> port,
      Collection<Exception> errors)
    {
      // The total arrives only after every join has fired, and each error is posted before its
      // zero or size value, so by now all exceptions should already be queued on P1.
      T totalSize = queue.WaitOnPort(port.P0);

      Exception exception = null;
      do
      {
        // Test removes one item without blocking and leaves null when the port is empty, which
        // ends the loop.
        port.P1.Test(out exception);
        if (exception != null)
        {
          errors.Add(exception);
        }
      } while(exception != null);

      return totalSize;
    }
  }
}
