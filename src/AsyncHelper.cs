namespace ObriZa;

/// <summary>
/// Runs an async method to its end from synchronous code (a constructor). The work runs on the
/// thread pool, so awaiting inside it never waits for the blocked UI thread.
/// </summary>
public static class AsyncHelper
{
    public static T RunSync<T>(Func<Task<T>> func) => Task.Run(func).GetAwaiter().GetResult();

    public static void RunSync(Func<Task> func) => Task.Run(func).GetAwaiter().GetResult();
}
