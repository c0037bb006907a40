using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace FennoNo.RogerClient.Application.Shared.Helpers;

public static class Retry
{
    public static Task DoAsync(Action action, TimeSpan retryInterval, int maxAttemptCount = 3)
    {
        return DoAsync<object>(() =>
        {
            action();

            return null;
        }, retryInterval, maxAttemptCount);
    }

    /// <summary>
    /// Method for easy cycling function retries.
    /// </summary>
    /// <param name="action">Function to be executed.</param>
    /// <param name="retryInterval">How long will be waited before next try.</param>
    /// <param name="maxAttemptCount">How much attempts will be tried (count of tries).</param>
    /// <typeparam name="T">Type of return value.</typeparam>
    /// <exception cref="AggregateException">We are trying to execute action 'maxAttemptCount', after not success -> throws.</exception>
    /// <returns>Result of function.</returns>
    public static async Task<T> DoAsync<T>(Func<T> action, TimeSpan retryInterval, int maxAttemptCount = 3)
    {
        var exceptions = new List<Exception>();

        for (var attempted = 0; attempted < maxAttemptCount; attempted++)
        {
            try
            {
                if (attempted > 0)
                {
                    await Task.Delay(retryInterval);
                }

                return action();
            }
            catch (Exception ex)
            {
                exceptions.Add(ex);
            }
        }

        throw new AggregateException(exceptions);
    }
}
