/*
 * Moves the cache worker between threads: it starts off the loading thread, goes to Unity's main
 * thread for the engine calls that must run there, and back to a pool thread for slow file work.
 * The main thread is reached through the SynchronizationContext that Unity runs once a frame.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace FastAssetBundleLoader.Helpers;

internal static class AsyncHelper
{
    /// <summary>
    /// Captured on the main thread during the chainloader's initialization, before any bundle can
    /// be queued.
    /// </summary>
    private static SynchronizationContext? s_MainThreadContext;

    public static void InitializeMainThreadContext()
    {
        s_MainThreadContext = SynchronizationContext.Current;
    }

    /// <summary>
    /// The caller holds a lock on a loading thread, so the work starts on the pool; a failure
    /// that escapes it is logged, since nothing awaits the task.
    /// </summary>
    public static void Schedule(Func<Task> work)
    {
        Task.Run(work).ContinueWith(
            task => RuntimeHooks.Logger.LogError($"Asset bundle cache worker failed.{Environment.NewLine}{task.Exception}"),
            TaskContinuationOptions.OnlyOnFaulted);
    }

    public static ThreadSwitch SwitchToMainThread() => new(s_MainThreadContext);

    public static ThreadSwitch SwitchToThreadPool() => new(null);

    /// <summary>
    /// Awaited to continue through the target context, or on a pool thread when it is null.
    /// </summary>
    internal readonly struct ThreadSwitch(SynchronizationContext? target) : INotifyCompletion
    {
        public bool IsCompleted => target is not null && SynchronizationContext.Current == target;

        public ThreadSwitch GetAwaiter() => this;

        public void OnCompleted(Action continuation)
        {
            if (target is null)
            {
                ThreadPool.QueueUserWorkItem(_ => continuation());
            }
            else
            {
                target.Post(_ => continuation(), null);
            }
        }

        public void GetResult()
        {
        }
    }
}
