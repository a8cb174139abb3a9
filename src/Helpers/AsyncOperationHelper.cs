/*
 * Lets the cache worker await a Unity AsyncOperation, such as a bundle recompression.
 */
using System.Threading.Tasks;
using UnityEngine;

namespace FastAssetBundleLoader.Helpers;

internal static class AsyncOperationHelper
{
    public static Task WaitCompletionAsync(AsyncOperation operation)
    {
        if (operation.isDone)
        {
            return Task.CompletedTask;
        }

        var completion = new TaskCompletionSource<bool>();
        operation.completed += _ => completion.TrySetResult(true);
        return completion.Task;
    }
}
