/*
 * Provides two thread-safe events: one asks subscribers whether a slow folder load should be
 * cancelled, and the other announces that a load finished. Each event has its own lock, held
 * during subscription changes and also while subscribers run.
 */
using System;
using AlviZa.SoldaToServerBLL.Events.Models;
using AlviZa.SoldaToServerBLL.Events.ServerEventsEventArgs;

namespace AlviZa.SoldaToServerBLL
{
  public class SoldaToServerEvents
  {
    private readonly object _operationIsTakingTooLongLock = new object();
    private event Func<OperationIsTakingTooLongEventArgs, OperationIsTakingTooLongResult> _operationIsTakingTooLong;
    public event Func<OperationIsTakingTooLongEventArgs, OperationIsTakingTooLongResult> OperationIsTakingTooLong
    {
      add
      {
        lock(_operationIsTakingTooLongLock)
        {
          _operationIsTakingTooLong += value;
        }
      }
      remove
      {
        lock(_operationIsTakingTooLongLock)
        {
          _operationIsTakingTooLong -= value;
        }
      }
    }

    /// <summary>
    /// With several subscribers, the multicast call returns only the last one's result; with none,
    /// the answer is CancelOperation false. The lock is held during the call, so a subscriber that
    /// waits on user input blocks subscription changes and other invocations of this event until it
    /// returns.
    /// </summary>
    public OperationIsTakingTooLongResult InvokeOperationIsTakingTooLong(OperationIsTakingTooLongEventArgs args)
    {
      lock(_operationIsTakingTooLongLock)
      {
        var result = new OperationIsTakingTooLongResult{ CancelOperation = false };
        if (_operationIsTakingTooLong != null)
        {
          result = _operationIsTakingTooLong(args);
        }
        return result;
      }
    }
    
    private readonly object _operationIsDoneLock = new object();
    private event Action<string> _operationIsDone;
    public event Action<string> OperationIsDone
    {
      add
      {
        lock(_operationIsDoneLock)
        {
          _operationIsDone += value;
        }
      }
      remove
      {
        lock(_operationIsDoneLock)
        {
          _operationIsDone -= value;
        }
      }
    }

    public void InvokeOperationIsDone(string directoryPath)
    {
      lock(_operationIsDoneLock)
      {
        var handler = _operationIsDone;
        if (handler == null) return;
        handler(directoryPath);
      }
    }
  }
}
