using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Hi.Common.ParallelBulkUtils
{
    /// <summary>
    /// Collects items from any thread and hands them, in order and in batches of at most the bulk size,
    /// to one write action running on a background task.
    /// </summary>
    public sealed class ParallelBulkWriter<T> : IDisposable
    {
        private readonly Action<List<T>> _write;
        private readonly int _bulkSize;
        private readonly object _sync = new();
        private List<T> _pending = new();
        private Task _running = Task.CompletedTask;
        private bool _disposed;

        public ParallelBulkWriter(Action<List<T>> write, int bulkSize)
        {
            _write = write ?? throw new ArgumentNullException(nameof(write));
            if (bulkSize < 1) throw new ArgumentOutOfRangeException(nameof(bulkSize));
            _bulkSize = bulkSize;
        }

        public void Enqueue(T item)
        {
            lock (_sync)
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                _pending.Add(item);
                if (_pending.Count >= _bulkSize) StartBatch();
            }
        }

        /// <summary>Writes what is pending and waits until every write has finished.</summary>
        public void Wait()
        {
            Task running;
            lock (_sync)
            {
                if (_pending.Count > 0) StartBatch();
                running = _running;
            }
            running.Wait();
        }

        public void Dispose()
        {
            if (_disposed) return;
            Wait();
            lock (_sync) _disposed = true;
        }

        private void StartBatch()
        {
            List<T> batch = _pending;
            _pending = new List<T>();
            // Each batch chains on the previous one, so batches are written in enqueue order.
            _running = _running.ContinueWith(_ => _write(batch), CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
        }
    }
}
