/*
 * Parses workspace files in the background on one loop task that Start launches and Stop ends. The
 * loop gets paths from NextPath, which serves Prioritize requests first, newest first, and then
 * any indexed file that has no state yet and was not found unreadable. Up to the worker count of
 * ParseFile tasks run at once. When none are running, the loop sleeps on a one-permit semaphore
 * that index changes, Prioritize, Start and Stop release, and it rechecks every second anyway.
 */
namespace BcplLsp.Workspace;

using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

/// <summary>Parses files that have not yet been visited by the index.</summary>
public sealed class BackgroundIndexer : IDisposable
{
    private readonly WorkspaceIndex _index;
    private readonly int _workers;
    private CancellationTokenSource? _cts;
    private Task? _runTask;
    private readonly object _lock = new();
    private readonly List<string> _priority = new();
    private readonly HashSet<string> _unreadable = new();
    /// <summary>
    /// A maximum count of 1 holds at most one pending wake-up, so many signals sent while the loop
    /// is busy collapse into a single extra pass.
    /// </summary>
    private readonly SemaphoreSlim _wake = new(0, 1);

    public BackgroundIndexer(WorkspaceIndex index, int workers = 2)
    {
        _index = index;
        _workers = workers;
    }

    public void Start()
    {
        // A second Start is ignored until Stop clears the task.
        if (_runTask is not null) return;
        _cts = new CancellationTokenSource();
        SignalWake();
        _index.AddListener(SignalWake);
        _runTask = Task.Run(() => RunLoop(_cts.Token));
    }

    public void Stop()
    {
        _index.RemoveListener(SignalWake);
        _cts?.Cancel();
        SignalWake();
        if (_runTask is not null)
        {
            // After five seconds the loop is no longer waited for, and the task reference is
            // dropped either way.
            _runTask.Wait(TimeSpan.FromSeconds(5));
            _runTask = null;
        }
        _cts?.Dispose();
        _cts = null;
    }

    public void Prioritize(string path)
    {
        lock (_lock)
        {
            // Removing before inserting moves an already queued path to the front instead of
            // listing it twice.
            _priority.Remove(path);
            _priority.Insert(0, path);
        }
        SignalWake();
    }

    public void Dispose()
    {
        Stop();
        _wake.Dispose();
    }

    private void SignalWake()
    {
        // The count check and the catch together cover the race where another thread releases
        // between this check and the Release below.
        if (_wake.CurrentCount == 0)
        {
            try { _wake.Release(); }
            catch (SemaphoreFullException) { /* another wake-up is already pending */ }
        }
    }

    private async Task RunLoop(CancellationToken ct)
    {
        var inflight = new HashSet<Task>();
        while (!ct.IsCancellationRequested)
        {
            while (inflight.Count < _workers && !ct.IsCancellationRequested)
            {
                var path = NextPath();
                if (path is null) break;
                inflight.Add(Task.Run(() => ParseFile(path), ct));
            }
            if (inflight.Count == 0)
            {
                try { await _wake.WaitAsync(TimeSpan.FromSeconds(1), ct); }
                catch (OperationCanceledException) { return; }
                continue;
            }
            Task done;
            try
            {
                done = await Task.WhenAny(inflight);
            }
            catch (OperationCanceledException) { return; }
            inflight.Remove(done);
            // Awaiting the finished task rethrows its exception, so a failed parse is logged
            // without ending the loop.
            try
            {
                await done;
            }
            catch (Exception ex) { Log($"Background parse failed: {ex.Message}"); }
        }
    }

    private string? NextPath()
    {
        lock (_lock)
        {
            if (_priority.Count > 0)
            {
                var p = _priority[0];
                _priority.RemoveAt(0);
                return p;
            }
            // A file that could not be read is not picked again, or the loop would read it forever.
            foreach (var p in _index.Files())
                if (_index.GetState(p) is null && !_unreadable.Contains(p)) return p;
        }
        return null;
    }

    private void ParseFile(string path)
    {
        // A path that gained state after NextPath handed it out is skipped.
        if (_index.GetState(path) is not null) return;
        string source;
        try { source = System.IO.File.ReadAllText(path); }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            Log($"Cannot read {path}");
            lock (_lock) _unreadable.Add(path);
            return;
        }
        _index.EnsureParsed(path, source);
        Log($"Background indexed {path}");
    }

    private static void Log(string message)
    {
    }
}
