/*
 * Helpers for awaiting tasks. NoWarning discards a task without awaiting it. OnFault awaits the
 * task, runs a handler when it faults, then rethrows the same exception.
 */
namespace SolmeTix.Session;

internal static class TaskExtensions
{
	public static void NoWarning(this Task? task)
	{
	}


	public static async Task OnFault(this Task task, Func<Exception, Task> handler)
	{
		// A canceled task fails the IsFaulted filter, so the handler runs only for faults; in
		// every case the exception still propagates.
		try
		{
			await task;
		}
		catch (Exception ex) when (task.IsFaulted)
		{
			await handler(ex);
			throw;
		}
	}


	public static async Task<TResult> OnFault<TResult>(this Task<TResult> task, Func<Exception, Task> handler)
	{
		try
		{
			return await task;
		}
		catch (Exception ex) when (task.IsFaulted)
		{
			await handler(ex);
			throw;
		}
	}


	public static Task OnFault(this Task task, Action<Exception> handler)
	{
		return task.OnFault(ex =>
		{
			handler(ex);
			return Task.CompletedTask;
		});
	}
}
