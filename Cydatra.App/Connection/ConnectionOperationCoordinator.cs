using System;
using System.Threading;
using System.Threading.Tasks;

namespace Cydatra.App
{
    /// <summary>
    /// Serialises the connect and disconnect operations that touch the shared connection
    /// resources (core process, tunnel, system proxy) and numbers the attempts with an epoch.
    /// Every connect, disconnect or crash advances the epoch; work and results that belong to
    /// an older epoch are dropped instead of overwriting what the newer attempt did.
    /// </summary>
    /// <remarks>
    /// Operations run one at a time, in the order they were queued, on pool threads, so the
    /// window never waits for a process to stop. <see cref="Owner"/> is the attempt that
    /// acquired the resources last: a cleanup is carried out only for that attempt, so a stale
    /// attempt never tears down what a newer one has started. An operation that itself asks
    /// for another one (a stop inside an abort) runs it in place.
    /// </remarks>
    public sealed class ConnectionOperationCoordinator
    {
        private readonly object _sync = new object();
        // Advance waits for an in-flight publish, so a result is never published for an epoch
        // that has just been left behind. A publish must not wait for the UI thread.
        private readonly object _publishSync = new object();
        /// <summary>
        /// Both start at 0, so before the first Advance epoch 0 is current and already the owner.
        /// </summary>
        private int _epoch;
        private int _owner;
        private bool _closed;
        /// <summary>
        /// A completed task, so the first operation starts at once. Each later one chains on the
        /// previous, in FIFO order.
        /// </summary>
        private Task _tail = Task.FromResult(true);
        /// <summary>
        /// 0 means no thread is executing.
        /// </summary>
        private int _executingThread;

        /// <summary>The latest attempt number.</summary>
        public int Epoch
        {
            get { lock (_sync) { return _epoch; } }
        }

        /// <summary>The attempt that holds the connection resources.</summary>
        public int Owner
        {
            get { lock (_sync) { return _owner; } }
        }

        /// <summary>True on the thread that is running a queued operation right now.</summary>
        public bool IsExecuting
        {
            // Only the running thread sees true. Other threads see false even while an operation
            // runs.
            get { return Volatile.Read(ref _executingThread) == Thread.CurrentThread.ManagedThreadId; }
        }

        /// <summary>
        /// Starts a new epoch and returns it. A terminal advance (the program is ending) also
        /// closes the coordinator: no epoch is current afterwards and nothing may acquire the
        /// resources again, while cleanups for the owner still run.
        /// </summary>
        public int Advance(bool terminal)
        {
            // The locks are taken in the order _publishSync then _sync, the same order
            // PublishIfCurrent uses, so the two cannot deadlock.
            lock (_publishSync)
            {
                lock (_sync)
                {
                    // After int.MaxValue the epoch wraps instead of throwing.
                    _epoch = unchecked(_epoch + 1);
                    if (terminal)
                    {
                        // Closing leaves _owner unchanged, so MayRun still lets the owner's
                        // cleanups through.
                        _closed = true;
                    }
                    return _epoch;
                }
            }
        }

        /// <summary>True while <paramref name="epoch"/> is the latest one and the coordinator is open.</summary>
        public bool IsCurrent(int epoch)
        {
            lock (_sync)
            {
                return IsCurrentLocked(epoch);
            }
        }

        /// <summary>
        /// Queued behind the operations already waiting (the previous owner's cleanup among
        /// them): a still-current attempt becomes the owner and gets true. A stale one gets
        /// false, and <paramref name="onStale"/> runs in its place in the queue.
        /// </summary>
        public Task<bool> AcquireAsync(int epoch, Action onStale)
        {
            return Schedule(delegate
            {
                lock (_sync)
                {
                    // This is checked when the operation's turn comes, so an advance while it
                    // waited makes it stale.
                    if (IsCurrentLocked(epoch))
                    {
                        _owner = epoch;
                        return true;
                    }
                }
                // This runs outside _sync. If it throws, the exception ends up in the returned
                // task.
                if (onStale != null)
                {
                    onStale();
                }
                return false;
            });
        }

        /// <summary>
        /// Queues <paramref name="operation"/>; the task says whether it ran. A cleanup runs
        /// while <paramref name="epoch"/> still owns the resources, even if it is no longer
        /// current; any other operation also needs the epoch to be current.
        /// </summary>
        public Task<bool> RunAsync(int epoch, Action operation, bool cleanup)
        {
            if (operation == null)
            {
                throw new ArgumentNullException("operation");
            }
            return Schedule(delegate
            {
                // A non-owner never runs, not even a cleanup.
                if (!MayRun(epoch, cleanup))
                {
                    return false;
                }
                operation();
                return true;
            });
        }

        /// <summary>
        /// Queues <paramref name="operation"/> under the same rule; a skipped operation yields
        /// <paramref name="skipped"/>.
        /// </summary>
        public Task<T> RunAsync<T>(int epoch, Func<T> operation, T skipped, bool cleanup)
        {
            if (operation == null)
            {
                throw new ArgumentNullException("operation");
            }
            return Schedule(delegate
            {
                return MayRun(epoch, cleanup) ? operation() : skipped;
            });
        }

        /// <summary>
        /// Hands <paramref name="action"/> to <paramref name="post"/> (the UI marshaller) while
        /// the epoch is current; the action checks again when it finally runs. False when the
        /// epoch was already stale.
        /// </summary>
        public bool PostIfCurrent(int epoch, Action<Action> post, Action action)
        {
            if (post == null)
            {
                throw new ArgumentNullException("post");
            }
            if (action == null)
            {
                throw new ArgumentNullException("action");
            }
            // This early check spares a UI post for a stale attempt. The check inside covers
            // advances while the post waits.
            if (!IsCurrent(epoch))
            {
                return false;
            }
            post(delegate
            {
                if (IsCurrent(epoch))
                {
                    action();
                }
            });
            return true;
        }

        /// <summary>
        /// Runs <paramref name="publish"/> on the calling thread only while the epoch is
        /// current, with no advance in between. False (and nothing published) for a stale epoch:
        /// the caller stops.
        /// </summary>
        public bool PublishIfCurrent(int epoch, Action publish)
        {
            if (publish == null)
            {
                throw new ArgumentNullException("publish");
            }
            // _publishSync is held through publish, which keeps Advance out until it returns. A
            // publish that waits on a thread calling Advance would deadlock.
            lock (_publishSync)
            {
                if (!IsCurrent(epoch))
                {
                    return false;
                }
                publish();
                return true;
            }
        }

        private bool IsCurrentLocked(int epoch)
        {
            return !_closed && epoch == _epoch;
        }

        private bool MayRun(int epoch, bool cleanup)
        {
            lock (_sync)
            {
                if (epoch != _owner)
                {
                    return false;
                }
                return cleanup || IsCurrentLocked(epoch);
            }
        }

        private Task<T> Schedule<T>(Func<T> body)
        {
            // Awaiters resume off the queue thread, so they neither hold up the next operation nor
            // count as executing.
            var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            // A nested call runs inline, so its task is already complete when returned.
            if (IsExecuting)
            {
                // Asked from inside a running operation: waiting for the queue would wait for ourselves.
                Execute(body, done);
                return done.Task;
            }
            lock (_sync)
            {
                // The chain continues whatever the previous task's outcome. Execute never throws,
                // so the chain never breaks. Appending under _sync keeps concurrent calls in
                // order.
                _tail = _tail.ContinueWith(delegate { Execute(body, done); }, CancellationToken.None,
                    TaskContinuationOptions.None, TaskScheduler.Default);
            }
            return done.Task;
        }

        private void Execute<T>(Func<T> body, TaskCompletionSource<T> done)
        {
            // The previous id is kept for a nested Execute on the same thread, so the outer
            // operation still counts as executing afterwards.
            int previous = Interlocked.Exchange(ref _executingThread, Thread.CurrentThread.ManagedThreadId);
            try
            {
                done.TrySetResult(body());
            }
            catch (Exception ex)
            {
                // A failure goes to this operation's task only, and the queue moves on.
                done.TrySetException(ex);
            }
            finally
            {
                Volatile.Write(ref _executingThread, previous);
            }
        }
    }
}
