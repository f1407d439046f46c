/*
 * Fetches cover images through the catalog service, shares one task per URL among all callers, and
 * caps how many downloads run at once. GetAsync caches the task and queues an Ask. Pump starts
 * queued asks while slots are free, and RunAsync frees its slot and pumps again when it ends. The
 * cache, the waiting list and the running count are shared between threads; the list and count
 * change only under _lock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using DaltaNex.Presentation.Catalog;

namespace DaltaNex.Presentation.Discover {
    public sealed class CoverLoader {
        ICatalogService _service;
        Action<string>? _log;
        /// <summary>
        /// Holds one task per URL. Tasks that end with null are removed, so only found files stay
        /// cached.
        /// </summary>
        readonly ConcurrentDictionary<string, Task<string?>> _covers;
        readonly object _lock = new();
        readonly List<Ask> _waiting;
        readonly int _parallel;
        int _running;

        public CoverLoader(ICatalogService service, Action<string>? log = null, int parallel = 12) {
            _service = service;
            _log = log;
            _covers = new(StringComparer.Ordinal);
            _waiting = [];
            // Forces at least one slot, so a zero or negative value can't stall the queue.
            _parallel = Math.Max(1, parallel);
        }

        public Task<string?> GetAsync(string? url, CancellationToken cancellationToken = default) {
            if (string.IsNullOrWhiteSpace(url)) {
                return Task.FromResult<string?>(null);
            }
            if (_covers.TryGetValue(url, out var known)) {
                // Reuses a pending task, or a finished one whose file is still on disk. A finished
                // task with a null result or a deleted file falls through and is fetched again.
                if (!known.IsCompletedSuccessfully || known.Result is { } made && File.Exists(made)) {
                    // A caller sharing a request still waiting keeps it wanted until its own token
                    // is cancelled too.
                    lock (_lock) {
                        // Only asks still in the queue are found; a caller joining a running
                        // download adds no token.
                        _waiting.Find(ask => ask.Result.Task == known)?.Unwanted.Add(cancellationToken);
                    }
                    return known;
                }
                // Removes the entry only while it still maps to this stale task, so a newer task
                // from another caller stays.
                _covers.TryRemove(new(url, known));
            }

            var job = new Ask(url, cancellationToken);
            var task = job.Result.Task;
            // Another caller won the race, so its task is shared and this job is never queued; one
            // that left the cache meanwhile is asked for again.
            if (!_covers.TryAdd(url, task)) {
                return GetAsync(url, cancellationToken);
            }
            // A null result drops the cache entry so the next call retries instead of reusing the
            // failure.
            task.ContinueWith(done => {
                if (done.Result is null) {
                    _covers.TryRemove(new(url, done));
                }
            }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            lock (_lock) {
                _waiting.Add(job);
            }
            Pump();
            return task;
        }

        void Pump() {
            while (true) {
                Ask? next = null;
                lock (_lock) {
                    while (_waiting.Count > 0 && _running < _parallel) {
                        // Takes the most recent request first, so covers just scrolled into view
                        // load before older ones.
                        var chosen = _waiting[^1];
                        _waiting.RemoveAt(_waiting.Count - 1);
                        // A request every caller cancelled completes with null without using a
                        // slot; a running download is not cancelled.
                        if (chosen.Unwanted.TrueForAll(token => token.IsCancellationRequested)) {
                            chosen.Result.TrySetResult(null);
                            continue;
                        }
                        next = chosen;
                        _running++;
                        break;
                    }
                }
                if (next is null) {
                    return;
                }
                // Not awaited: RunAsync catches errors itself and always frees its slot in
                // finally.
                _ = RunAsync(next);
            }
        }

        async Task RunAsync(Ask ask) {
            string? path = null;
            try {
                path = await _service.CoverAsync(ask.Url).ConfigureAwait(false);
                if (path is null || !File.Exists(path)) {
                    _log?.Invoke("Cover " + ask.Url + ": no file came.");
                    path = null;
                }
            } catch (Exception error) when (error is not OutOfMemoryException) {
                _log?.Invoke(error is CatalogException
                    ? "Cover " + ask.Url + ": " + error.Message
                    : $"Cover {ask.Url}: {error.GetType().Name}: {error.Message}");
                path = null;
            } finally {
                lock (_lock) {
                    // The slot is freed before the result is set and Pump runs, so the next ask
                    // can start.
                    _running--;
                }
                ask.Result.TrySetResult(path);
                Pump();
            }
        }

        sealed class Ask(string url, CancellationToken unwanted) {
            public string Url { get; } = url;
            /// <summary>One token per caller sharing the request.</summary>
            public List<CancellationToken> Unwanted { get; } = [unwanted];
            /// <summary>
            /// Continuations run asynchronously, so a caller's code never runs inside Pump's lock
            /// when TrySetResult is called there.
            /// </summary>
            public TaskCompletionSource<string?> Result { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        }
    }
}
