// Stand-in for Microsoft's Concurrency and Coordination Runtime (CCR), which no registry here
// serves. It holds only the members that filesize calls and hands the work on to the framework's
// System.Threading.Tasks.Dataflow: a port is a buffer, a join is a batch, a handler is an action
// block on the dispatcher's scheduler.
namespace Microsoft.Ccr.Core
{
  using System;
  using System.Threading.Tasks;
  using System.Threading.Tasks.Dataflow;

  public delegate void Handler();

  public delegate void Handler<T>(T parameter);

  public delegate void VariableArgumentHandler<T>(params T[] parameters);

  /// <summary>
  /// Work that an arbiter starts on a dispatcher queue.
  /// </summary>
  public interface ITask
  {
    internal void Activate(DispatcherQueue queue);
  }

  /// <summary>
  /// A pool of threads that runs the work of its queues.
  /// </summary>
  public sealed class Dispatcher : IDisposable
  {
    private readonly ConcurrentExclusiveSchedulerPair threads;

    public Dispatcher(int threadCount, string threadPoolName)
    {
      // Zero threads means the default count: one for each processor.
      threads = new ConcurrentExclusiveSchedulerPair(
        TaskScheduler.Default,
        threadCount > 0 ? threadCount : Environment.ProcessorCount);
    }

    internal TaskScheduler Scheduler => threads.ConcurrentScheduler;

    /// <summary>
    /// Ends the threads: work already queued finishes, and no new work starts.
    /// </summary>
    public void Dispose() => threads.Complete();
  }

  /// <summary>
  /// A queue of work that runs on the threads of one dispatcher.
  /// </summary>
  public sealed class DispatcherQueue
  {
    private readonly ExecutionDataflowBlockOptions options;

    public DispatcherQueue(string name, Dispatcher dispatcher)
    {
      options = new ExecutionDataflowBlockOptions { TaskScheduler = dispatcher.Scheduler };
    }

    internal ActionBlock<T> Handle<T>(Action<T> handler) => new ActionBlock<T>(handler, options);
  }

  /// <summary>
  /// Items posted to a port wait there until a receiver takes them.
  /// </summary>
  public class Port<T>
  {
    internal readonly BufferBlock<T> Items = new BufferBlock<T>();

    public void Post(T item) => Items.Post(item);

    /// <summary>
    /// Takes one waiting item without blocking; false and default(T) when none waits.
    /// </summary>
    public bool Test(out T item) => Items.TryReceive(out item);
  }

  public class PortSet<T0, T1>
  {
    public PortSet()
      : this(new Port<T0>(), new Port<T1>())
    {
    }

    public PortSet(Port<T0> p0, Port<T1> p1)
    {
      P0 = p0;
      P1 = p1;
    }

    public Port<T0> P0 { get; }

    public Port<T1> P1 { get; }
  }

  public static class Arbiter
  {
    public static void Activate(DispatcherQueue queue, params ITask[] tasks)
    {
      foreach (ITask task in tasks)
      {
        task.Activate(queue);
      }
    }

    public static void ExecuteToCompletion(DispatcherQueue queue, ITask task) => task.Activate(queue);

    public static ITask FromHandler(Handler handler) =>
      new ArbiterTask(queue => queue.Handle<Handler>(h => h()).Post(handler));

    /// <summary>
    /// Runs the handler with one item, or with every item when persist is set.
    /// </summary>
    public static ITask Receive<T>(bool persist, Port<T> port, Handler<T> handler) =>
      new ArbiterTask(queue => port.Items.LinkTo(queue.Handle<T>(v => handler(v)), Take(persist, 1)));

    /// <summary>
    /// Runs the handler with an array of itemCount items as soon as that many have been posted;
    /// again for each further itemCount when persist is set.
    /// </summary>
    public static ITask MultipleItemReceive<T>(
      bool persist,
      Port<T> port,
      int itemCount,
      VariableArgumentHandler<T> handler) =>
      new ArbiterTask(
        queue =>
        {
          var join = new BatchBlock<T>(itemCount);
          join.LinkTo(queue.Handle<T[]>(items => handler(items)));
          port.Items.LinkTo(join, Take(persist, itemCount));
        });

    private static DataflowLinkOptions Take(bool persist, int itemCount) =>
      new DataflowLinkOptions { MaxMessages = persist ? DataflowBlockOptions.Unbounded : itemCount };

    private sealed class ArbiterTask : ITask
    {
      private readonly Action<DispatcherQueue> activate;

      internal ArbiterTask(Action<DispatcherQueue> activate)
      {
        this.activate = activate;
      }

      void ITask.Activate(DispatcherQueue queue) => activate(queue);
    }
  }
}
