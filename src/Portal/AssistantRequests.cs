using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace NorriTo.Portal
{
    // Tracks pending assistant requests, each a TaskCompletionSource keyed by
    // id. The first completion wins; a later one is a harmless no-op.
    public sealed class AssistantRequests
    {
        private readonly ConcurrentDictionary<string, TaskCompletionSource<string?>> pending =
            new(StringComparer.Ordinal);

        // Checks IsEmpty rather than touching .Keys, which allocates a
        // snapshot of every pending id on each call.
        public bool HasPending => !pending.IsEmpty;

        public (string Id, Task<string?> Task) Begin()
        {
            var id = Guid.NewGuid().ToString("N");
            // Continuations run asynchronously so that TryComplete does not run the waiter's code
            // on the caller's thread.
            var tcs = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Each id is a fresh GUID, so an earlier entry is never overwritten in practice.
            pending[id] = tcs;
            return (id, tcs.Task);
        }

        // The answer for `id`. True only if a request was actually waiting;
        // a stale or duplicate answer is ignored.
        public bool TryComplete(string? id, string? result)
            => id is not null && pending.TryGetValue(id, out var tcs) && tcs.TrySetResult(result);

        // Remove the entry once the waiting side has finished with it, so
        // `pending` doesn't accumulate entries. TryComplete after this is a
        // harmless no-op: the id is gone.
        public void End(string? id) => pending.TryRemove(id!, out _);
    }
}
