/*
 * Runs an action again and again, blocking the calling thread between attempts, until its result
 * meets a condition or the attempts run out.
 */
using System;

namespace CALVATOR.Helpers
{
    public static class RetryHelper
    {
        public static TResult? TryUntilSuccess<TResult>(Func<TResult> action, Func<TResult, bool> successCondition, int maxAttempts, TimeSpan delay, Action<int>? onAttempt = null)
        {
            for (int attempt = 1; attempt <= maxAttempts; attempt++)
            {
                onAttempt?.Invoke(attempt);
                var result = action();
                // A null result counts as a failure without calling successCondition, so the
                // condition never receives null.
                if (result != null && successCondition(result))
                    return result;
                // There is no sleep after the last attempt. With 3 attempts and a 100 ms delay,
                // the total wait is at most 200 ms.
                if (attempt < maxAttempts)
                    System.Threading.Thread.Sleep(delay);
            }
            // When every attempt fails, this returns default, which is null for a nullable result
            // such as CanResultCode?. If maxAttempts is zero or less, it returns default without
            // running the action.
            return default;
        }
    }
}
