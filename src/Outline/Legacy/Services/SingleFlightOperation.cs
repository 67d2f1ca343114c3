/*
 * Lets concurrent callers share one in-flight asynchronous operation. The first call after a round
 * completes starts the factory under a lock, and later calls get the same task until it finishes.
 * The next call after that starts a fresh round. Each caller then waits through AwaitSharedAsync,
 * where its own token can abandon the wait without affecting the shared task.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Outline.Legacy.Services
{
    /// <summary>
    /// 让一组并发调用共享同一个进行中的异步操作，完成后清空状态以便下一轮重新开始。
    /// </summary>
    internal sealed class SingleFlightOperation<T>
    {
        private readonly object _gate = new object();
        /// <summary>
        /// Holds the current round's task. Once it completes, whether by success, fault or
        /// cancellation, the next call replaces it, so neither results nor failures are cached.
        /// </summary>
        private Task<T> _current;

        /// <summary>
        /// 同一时刻只执行一个 factory；所有并发调用得到同一个任务（成功与失败一致）。
        /// factory 返回 null 视为编程错误，统一转换为一次失败以便所有等待方一起结束。
        ///
        /// 调用方的 cancellationToken 可以在任务已并发执行时提前取消自己的等待。被取消的一方
        /// 抛出 OperationCanceledException，而共享任务继续完成（其它等待方仍可领取结果）。
        /// factory 本身不接收令牌，因此“令牌只取消等待、不取消实际操作”在构造上成立，
        /// 并发工作无法被任何一方半途打断。
        /// </summary>
        public Task<T> RunAsync(Func<Task<T>> factory, CancellationToken cancellationToken)
        {
            if (factory == null)
                throw new ArgumentNullException("factory");
            // 调用前已取消就不启动工作，直接拒绝（契约是“操作抛出取消异常”）。
            cancellationToken.ThrowIfCancellationRequested();
            Task<T> shared;
            lock (_gate)
            {
                // The check runs inside the lock, so exactly one caller starts each new round. A
                // faulted task is replaced rather than reused, so a failure is retried on the next
                // call.
                if (_current == null || _current.IsCompleted)
                {
                    try
                    {
                        // The factory's synchronous part runs while the lock is held, so other
                        // callers block until it returns its task.
                        _current = factory();
                    }
                    catch (Exception exception)
                    {
                        // 构造阶段同步抛出的异常转换为失败的任务，所有等待方收到同一个失败。
                        var failed = new TaskCompletionSource<T>();
                        failed.SetException(exception);
                        _current = failed.Task;
                    }

                    if (_current == null)
                    {
                        var failed = new TaskCompletionSource<T>();
                        failed.SetException(new InvalidOperationException("刷新操作未返回任务。"));
                        _current = failed.Task;
                    }
                }
                // The task is captured under the lock, so this caller awaits the round it saw even
                // if a later call replaces _current.
                shared = _current;
            }
            return AwaitSharedAsync(shared, cancellationToken);
        }

        private static async Task<T> AwaitSharedAsync(Task<T> shared, CancellationToken cancellationToken)
        {
            // 不可取消的令牌不需要注册（也避免为 CancellationToken.None 构造监听）。
            if (!cancellationToken.CanBeCanceled)
                return await shared.ConfigureAwait(false);

            var canceled = new TaskCompletionSource<bool>();
            using (cancellationToken.Register(() => canceled.TrySetResult(true)))
            {
                // WhenAny does not throw when shared faults; it only reports which task finished
                // first.
                var finished = await Task.WhenAny(shared, canceled.Task).ConfigureAwait(false);
                // 已取消时抛出调用方的令牌；共享任务继续独立完成。
                if (!ReferenceEquals(finished, shared))
                    cancellationToken.ThrowIfCancellationRequested();
            }
            // If shared wins the race, awaiting it here returns its result or rethrows its
            // exception. A token cancelled after that point no longer matters.
            return await shared.ConfigureAwait(false);
        }
    }
}
