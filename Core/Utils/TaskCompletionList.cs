/*
 * Keeps one pending result per string id behind a single-slot semaphore. Each id is created, then
 * awaited with a timeout and completed by another caller, or removed.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Core.Utils;

public class TaskCompletionList<T> where T : class
{
    private readonly IDictionary<string, TaskCompletionSource<T>> _taskList;
    private readonly SemaphoreSlim _mutex;

    public TaskCompletionList()
    {
        _taskList = new Dictionary<string, TaskCompletionSource<T>>();
        _mutex = new SemaphoreSlim(1);
    }

    public async Task<bool> CreateTaskAsync(string id)
    {
        try
        {
            await _mutex.WaitAsync();

            if (_taskList.ContainsKey(id))
            {
                // A duplicate id leaves the existing entry in place and returns false.
                return false;
            }

            _taskList.Add(id, new TaskCompletionSource<T>());

            return true;
        }
        finally
        {
            _mutex.Release();
        }
    }

    private async Task<Task<T>> GetTaskAsync(string id)
    {
        try
        {
            await _mutex.WaitAsync();
            // The id must have been created and not yet completed or removed; otherwise the
            // indexer throws KeyNotFoundException.
            return _taskList[id].Task;
        }
        finally
        {
            _mutex.Release();
        }
    }

    public async Task<T> WaitForCompletionAsync(string id, int timeout, CancellationToken ct)
    {
        var task = await GetTaskAsync(id);

        // The timeout is in seconds, so 5 gives a five-second wait. On timeout or cancellation the
        // entry stays until it is removed.
        return await task.WaitAsync(TimeSpan.FromSeconds(timeout), ct);
    }

    public async Task<bool> SetResultAsync(string id, T result)
    {
        try
        {
            await _mutex.WaitAsync();

            if (!_taskList.TryGetValue(id, out var promise))
            {
                return false;
            }

            // Removing the entry before completing it makes each entry single-use, so a second
            // SetResultAsync for the same id returns false.
            _taskList.Remove(id);
            promise.SetResult(result);

            return true;
        }
        finally
        {
            _mutex.Release();
        }
    }
    
    public async Task<bool> TryRemoveAsync(string id)
    {
        try
        {
            await _mutex.WaitAsync();

            return _taskList.Remove(id);
        }
        finally
        {
            _mutex.Release();
        }
    }
}
