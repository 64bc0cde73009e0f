/*
 * Delays an action and restarts the wait on every call, so only the last call made within the
 * delay window runs.
 */
using System;
using System.Threading;

namespace SYS_Tools
{
    /// <summary>
    /// 防抖动窗口
    /// </summary>
    public class DebounceDispatcher
    {
        System.Threading.Timer timer;

        /// <summary>
        /// 执行抖动方法
        /// </summary>
        /// <param name="action">要执行的操作</param>
        /// <param name="delay">方法执行延迟[毫秒]</param>
        public void Debounce(Action action, int delay)
        {
            timer?.Dispose();
            // Period Timeout.Infinite makes the timer fire once, and the action runs on a
            // thread-pool thread, not on the caller's thread.
            timer = new System.Threading.Timer(_ =>
            {
                action?.Invoke();
            }, null, delay, Timeout.Infinite);
        }
    }

}
