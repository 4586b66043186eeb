/*
 * A producer-consumer queue: a named worker thread takes the queued items one by one and hands
 * each to onDequeued. The queue holds at most capacity items; TryEnqueue refuses more.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace SOLNOTEC.Support
{
  public class PCQueue<T> : IDisposable
  {
    public Action<T> onDequeued;

    private readonly BlockingCollection<T> items;
    private readonly CancellationTokenSource stop = new CancellationTokenSource();

    public PCQueue(string name, ThreadPriority priority, int capacity)
    {
      items = new BlockingCollection<T>(new ConcurrentQueue<T>(), capacity);
      new Thread(Run) { Name = name, Priority = priority, IsBackground = true }.Start();
    }

    public bool TryEnqueue(T item)
    {
      try { return !stop.IsCancellationRequested && items.TryAdd(item); }
      catch (ObjectDisposedException) { return false; }
    }

    public void Clear()
    {
      while (items.TryTake(out _)) { }
    }

    private void Run()
    {
      try
      {
        foreach (var item in items.GetConsumingEnumerable(stop.Token))
          onDequeued?.Invoke(item);
      }
      catch (OperationCanceledException) { }
    }

    public void Dispose()
    {
      stop.Cancel();
    }
  }
}
