namespace filesize
{
  using System;
  using System.Collections.ObjectModel;
  using System.Diagnostics;
  using System.IO;
  using System.Linq;
  using Microsoft.Ccr.Core;

  internal class Program
  {
    // This delegate encapsulates a method that takes a string, 
    // returns a long and has a reference to a collection of exceptions
    // This we can use as the signature for a method group of DirectorySize calculating methods
    private delegate long DirectorySizeWithErrorHandling(
      string path,
      Collection<Exception> errors);

    private static void Main(string[] args)
    {
      // With no argument, the current working directory is measured.
      string path = args.Length >= 1 ? args[0] : ".";

      // Show calling these methods explicitly as an method group can be used
      PrintDirectorySize(SerialRecursiveDirectorySize, path);

      // Both methods accept just a path 
      PrintDirectorySize(ParallelDirectorySize, path);

      PrintDirectorySizeWithErrorHandling(
        SerialRecursiveDirectorySizeErrorHandling,
        path);

      PrintDirectorySizeWithErrorHandling(
        ParallelDirectorySizeWithErrorHandler,
        path);
    }

    /// <summary>
    /// Method to measure time to get directory size.
    /// This will swallow any UnauthorisedAccess.
    /// Use Func&lt;string, long&gt; method group so any  method can be passed in the signature has matches Func
    /// </summary>
    private static void PrintDirectorySize(Func<string, long> getDirectorySize, string path)
    {
      try
      {
        Console.WriteLine("Running {0}", getDirectorySize.Method.Name);
        var stopwatch = Stopwatch.StartNew();
        // The stopwatch covers only the size call, not the "Running" line written before it.
        long totalSize = getDirectorySize(path);
        TimeSpan elapsedTimeSpan = stopwatch.Elapsed;
        Console.WriteLine(
          "Directory Size = {0:N0} Bytes. TimeSpan = {1:N2} seconds",
          totalSize,
          elapsedTimeSpan.TotalSeconds);
      }
      catch (UnauthorizedAccessException unauthorizedAccessException)
      {
        Console.WriteLine(unauthorizedAccessException.Message);
      }
    }

    /// <summary>
    /// Total Size of directory using LINQ
    /// Use Func&lt;string, long&gt; method group so any  method can be passed in the signature has matches Func
    /// http://msdn.microsoft.com/en-us/library/bb513869.aspx
    /// Programming C# 4.0. Jesse Liberty and Bradley Jones.O'Reilly. Ch 19 pg 518.
    /// </summary>
    /// <param name="path">Root directory path</param>
    /// <returns>The size of the root path in bytes</returns>
    private static long SerialRecursiveDirectorySize(string path)
    {
      // Any UnauthorizedAccessException anywhere in the tree aborts the whole sum and reaches
      // PrintDirectorySize, which prints only the message.
      return TotalFileSize(path) +
             Directory.GetDirectories(path)
                      .Sum(SerialRecursiveDirectorySize);
    }

    /// <summary>
    /// Method to measure time to get directory size and print any collected errors.
    /// Can pass in any method that matches DirectorySizeWithErrorHandling.
    /// </summary>
    /// <param name="getDirectorySize">Method that matches DirectorySizeWithErrorHandling</param>
    /// <param name="path">Directory path</param>
    private static void PrintDirectorySizeWithErrorHandling(
      DirectorySizeWithErrorHandling getDirectorySize,
      string path)
    {
      Console.WriteLine("Running {0}", getDirectorySize.Method.Name);
      // A fresh collection per run keeps errors from different methods separate.
      var errors = new Collection<Exception>();

      Stopwatch stopwatch = Stopwatch.StartNew();

      // invoke parameter method with a path and errors parameters
      long totalSize = getDirectorySize(path, errors);

      // Elapsed time is taken before errors are printed, so printing them is not counted.
      TimeSpan elapsedTimeSpan = stopwatch.Elapsed;
      Console.WriteLine(
      "Directory Size = {0:N0} Bytes. TimeSpan = {1:N2} seconds",
      totalSize,
      elapsedTimeSpan.TotalSeconds);

      foreach (var exception in errors)
      {
        Console.WriteLine(exception.Message);
      }
    }

    /// <summary>
    /// Total Size of directory using LINQ and a collection to store exceptions
    /// http://msdn.microsoft.com/en-us/library/bb513869.aspx
    /// Programming C# 4.0. Jesse Liberty and Bradley Jones.O'Reilly. Ch 19 pg 518.
    /// </summary>
    /// <param name="path">Root directory path</param>
    /// <param name="errors">A referenced collection to add any UnauthorizedAccessException to</param>
    /// <returns>The size of the root path and all files in sub-directories in bytes.
    /// </returns>
    private static long SerialRecursiveDirectorySizeErrorHandling(string path, Collection<Exception> errors)
    {
      long totalFileSize = 0;
      string[] directories = {};
      try
      {
        // If the file listing throws, directories stays empty, so the whole subtree below this
        // path contributes zero and only one error is recorded.
        totalFileSize = TotalFileSize(path);
        directories = Directory.GetDirectories(path);
      }
      catch (UnauthorizedAccessException unauthorizedAccessException)
      {
        errors.Add(unauthorizedAccessException);
      }

      // Errors in deeper directories are caught at their own level, so one denied folder does not
      // stop its siblings from being summed.
      return totalFileSize +
             directories.Sum(p => SerialRecursiveDirectorySizeErrorHandling(p, errors));
    }

    /// <summary>
    /// Total Size of directory using CCR
    /// </summary>
    /// <param name="path">Root directory path</param>
    /// <returns>The size of the root path in bytes</returns>
    private static long ParallelDirectorySize(string path)
    {
      // Zero threads asks CCR for its default thread count; disposing the dispatcher ends its
      // threads, so the wait must finish inside this block.
      using (var dispatcher = new Dispatcher(0, "CCR Threads"))
      {
        // Allocate a DispatcherQueue (work queue) which will run in the dispatcher allocated above
        var queue = new DispatcherQueue("Pipeline DispatcherQueue", dispatcher);

        // This is the port that will receive the final result
        var outputPort = new Port<long>();

        // Start the asynchronous work
        ParallelDirectorySizeRecursive(path, queue, outputPort);

        // Wait for the result to come through
        return queue.WaitOnPort(outputPort);
      }
    }

    /// <summary>
    /// Total Size of directory using CCR
    /// </summary>
    /// <param name="directory">Root directory path</param>
    /// <param name="queue">DispatcherQueue to execute work items</param>
    /// <param name="outputPort">Port to post the final total size of the directory to</param>
    private static void ParallelDirectorySizeRecursive(
      string directory,
      DispatcherQueue queue,
      Port<long> outputPort)
    {
      // Listing runs before any task is queued, so an UnauthorizedAccessException here is thrown
      // to the caller of the top-level call, not into a CCR task.
      string[] subDirectories = Directory.GetDirectories(directory);

      // Create a port to receive the result of the recursive operation relating to just the current directory
      // This will be posted to asynchronously by the task below 
      var inputPort = new Port<long>();

      // The file-size task and the join are activated together; the join only fires once its count
      // is reached, so the order in which children post does not matter.
      Arbiter.Activate(
        queue,

        // Items to be scheduled as concurrent and asynchronous tasks must be encapsulated in 
        // ITask which is the interface for CCR done items to run against a DispatcherQueue. 
        // Method sizing files will run in own thread/task. The method without a lambda
        // will be coerced to a handler deligate type.
        // http://msdn.microsoft.com/en-us/library/bb648761.aspx
        Arbiter.FromHandler(
          () => inputPort.Post(TotalFileSize(directory))),

        // This arbiter will read from inputPort, join the results of each recursive task and return the longs sum 
        // to the output port - 
        // MultipleItemReceive makes sure all items are received before the handler is run.
        // http://mpftechpreviews.codeplex.com/wikipage?title=CCRMultipleItemReceive&referringTitle=CCR
        // The method takes a variable number of arguments. Therefore, the compiler takes any 
        // arguments you pass to the method and wraps them into an array for you. The compiler 
        // infers the array size based on the number of arguments sent to the method.
        Arbiter.MultipleItemReceive(
          false,
          inputPort,

          // number of items to join on the input port
          subDirectories.Length + 1,

          // This handler method is coerced to a VariableArgumentHandler type
          // http://msdn.microsoft.com/en-us/library/bb514125.aspx
          new VariableArgumentHandler<long>(subDirSize => outputPort.Post(subDirSize.Sum()))));

      // This is very effecient as walks the directory structure and only creates and blocks
      // on CCR tasks when there is a directory. This means don't need to wait for all files to be
      // processed first before repeating the process on directories.
      foreach (string subDirectory in subDirectories)
        ParallelDirectorySizeRecursive(subDirectory, queue, inputPort);
    }
    
    /// <summary>
    /// Total Size of directory using LINQ
    /// </summary>
    /// <param name="path">Root directory path</param>
    /// <returns>The size of the root path in bytes</returns>
    private static long TotalFileSize(string path)
    {
      // File lengths are read one at a time, so a file removed between listing and FileInfo can
      // change the total or throw.
      return
        Directory.GetFiles(path)
                 .Sum(fileName => new FileInfo(fileName).Length);
    }

    /// <summary>
    /// Total Size of directory using CCR and handle any possible exceptions
    /// </summary>
    /// <param name="path">Root directory path</param>
    /// <param name="errors">Collection to store any exceptions</param>
    /// <returns>The size of the root path in bytes</returns>
    private static long ParallelDirectorySizeWithErrorHandler(
      string path,
      Collection<Exception> errors)
    {
      using (var dispatcher = new Dispatcher(0, "CCR Threads"))
      {
        // Allocate a DispatcherQueue (work queue) which will run in the dispatcher allocated above
        var queue = new DispatcherQueue("Pipeline DispatcherQueue", dispatcher);

        // This port set will receive the final total size of directory 
        // and any exceptions that occured while calculating the size
        var outputPort = new PortSet<long, Exception>();

        // Start the asynchronous work
        ParallelDirectorySizeWithErrorHandlerRecursive(path, queue, outputPort);

        // Wait for the result to come through and collect any exceptions
        return queue.WaitOnPortWithErrorHandler(outputPort, errors);
      }
    }

    /// <summary>
    /// Total Size of directory using CCR
    /// </summary>
    /// <param name="directory">Root directory path</param>
    /// <param name="queue">DispatcherQueue to execute work items</param>
    /// <param name="outputPort">PortSet to post the final total size of the 
    /// directory and any exceptions when calculating to</param>
    private static void ParallelDirectorySizeWithErrorHandlerRecursive(
      string directory,
      DispatcherQueue queue,
      PortSet<long, Exception> outputPort)
    {
      string[] subDirectories = {};
      try
      {
        subDirectories = Directory.GetDirectories(directory);
      }
      catch (UnauthorizedAccessException unauthorizedAccessException)
      {
        // If exception then just post zero back to the parent so the calculation continues normally
        outputPort.P0.Post(0);
        // The zero still counts toward the parent's join, so the parent completes even when this
        // subtree cannot be listed.
        outputPort.P1.Post(unauthorizedAccessException);
        return;
      }

      // Create a port to receive the result of the recursive operation relating to just 
      // the current directory an any exceptions when calculating
      // This will be posted to asynchronously by the task below
      var inputPort = new PortSet<long, Exception>(new Port<long>(), outputPort.P1);

      Arbiter.Activate(
        queue,

        // Items to be scheduled as concurrent and asynchronous tasks must be encapsulated in 
        // ITask which is the interface for CCR done items to run against a DispatcherQueue. 
        // Method sizing files will run in own thread/task. The method without a lambda
        // will be coerced to a handler deligate type.
        // http://msdn.microsoft.com/en-us/library/bb648761.aspx
        Arbiter.FromHandler(
          () =>
          {
            // Stays zero if the files cannot be read, so the join below still gets exactly one
            // value for this directory.
            long DirectorySize = 0;
            try
            {
               DirectorySize = TotalFileSize(directory);
            }
            catch (UnauthorizedAccessException unauthorizedAccessException)
            {
              // The error goes to the shared exception port, while the finally block still posts
              // the size so the join count is met.
              outputPort.P1.Post(unauthorizedAccessException);
            }
            finally
            {
              // Post zero if UnauthorizedAccessException
              // However post TotalFileSize result if all good
              inputPort.P0.Post(DirectorySize);
            }
          }),

        // This arbiter will read from inputPort, join the results of each recursive task and return the longs sum 
        // to the output port - 
        // MultipleItemReceive makes sure all items are received before the handler is run.
        // http://mpftechpreviews.codeplex.com/wikipage?title=CCRMultipleItemReceive&referringTitle=CCR
        // The method takes a variable number of arguments. Therefore, the compiler takes any 
        // arguments you pass to the method and wraps them into an array for you. The compiler 
        // infers the array size based on the number of arguments sent to the method.
        Arbiter.MultipleItemReceive(
          false,
          inputPort.P0,

          // number of items to join on the input port
          subDirectories.Length + 1,

          // This handler method is coerced to a VariableArgumentHandler type
          // http://msdn.microsoft.com/en-us/library/bb514125.aspx
          new VariableArgumentHandler<long>(subDirSize => outputPort.P0.Post(subDirSize.Sum()))));

      // This is very effecient as walks the directory structure and only creates and blocks
      // on CCR tasks when there is a directory. This means don't need to wait for all files to be
      // processed first before repeating the process on directories.
      foreach (string subDirectory in subDirectories)
        ParallelDirectorySizeWithErrorHandlerRecursive(subDirectory, queue, inputPort);
    }
  }
}
