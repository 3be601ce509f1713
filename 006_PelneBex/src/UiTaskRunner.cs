/*
 * Runs actions and task continuations on the scheduler of the synchronization context that is
 * current when the runner is built. Each Continue method wraps the callback in a small handler
 * object, and the continuation calls that handler's Handle method. The TaskContinuationOptions
 * decide which outcome of the antecedent starts the continuation; any other outcome leaves the
 * returned task canceled.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

public sealed class UiTaskRunner
{
	private readonly TaskScheduler scheduler;

	public UiTaskRunner()
	{
		// Throws InvalidOperationException if no synchronization context is current, so the runner
		// has to be created on the thread whose context should run the work.
		this.scheduler = TaskScheduler.FromCurrentSynchronizationContext();
	}

	public TaskScheduler GetScheduler()
	{
		return this.scheduler;
	}

	public Task StartOnUi(Action action)
	{
		return Task.Factory.StartNew(action, CancellationToken.None, TaskCreationOptions.None, this.scheduler);
	}

	public void RunOnUiAndWait(Action action)
	{
		// Blocks the caller until the action has run; an exception from the action is rethrown
		// wrapped in an AggregateException.
		this.StartOnUi(action).Wait();
	}

	public Task ContinueWithUi(Task antecedent, Action action)
	{
		// Runs however the antecedent ended; the handler ignores the task, so its result or error
		// is not observed here.
		var handler = new ContinueHandler();
		handler.Callback = action;
		return antecedent.ContinueWith(new Action<Task>(handler.Handle), CancellationToken.None, TaskContinuationOptions.None, this.scheduler);
	}

	public Task ContinueWithUi<TResult>(Task<TResult> antecedent, Action action)
	{
		var handler = new ContinueHandler<TResult>();
		handler.Callback = action;
		return antecedent.ContinueWith(new Action<Task<TResult>>(handler.Handle), CancellationToken.None, TaskContinuationOptions.None, this.scheduler);
	}

	public Task ContinueOnSuccess(Task antecedent, Action action)
	{
		var handler = new SuccessHandler();
		handler.Callback = action;
		return antecedent.ContinueWith(new Action<Task>(handler.Handle), CancellationToken.None, TaskContinuationOptions.OnlyOnRanToCompletion, this.scheduler);
	}

	public Task ContinueOnSuccess<TResult>(Task<TResult> antecedent, Action<TResult> action)
	{
		// Result is read only after successful completion, so it returns the value without
		// blocking or throwing.
		var handler = new ResultHandler<TResult>();
		handler.Callback = action;
		return antecedent.ContinueWith(new Action<Task<TResult>>(handler.Handle), CancellationToken.None, TaskContinuationOptions.OnlyOnRanToCompletion, this.GetScheduler());
	}

	public Task ContinueOnFault(Task antecedent, Action<Exception> action)
	{
		// Passes task.Exception, an AggregateException wrapping the antecedent's errors, not the
		// inner exception itself.
		var handler = new FaultedHandler();
		handler.Callback = action;
		return antecedent.ContinueWith(new Action<Task>(handler.Handle), CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, this.GetScheduler());
	}

	public Task ContinueOnFault<TResult>(Task<TResult> antecedent, Action<Exception> action)
	{
		var handler = new FaultedHandler<TResult>();
		handler.Callback = action;
		return antecedent.ContinueWith(new Action<Task<TResult>>(handler.Handle), CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, this.GetScheduler());
	}

	public Task ContinueOnCancel(Task antecedent, Action action)
	{
		var handler = new CanceledHandler();
		handler.Callback = action;
		return antecedent.ContinueWith(new Action<Task>(handler.Handle), CancellationToken.None, TaskContinuationOptions.OnlyOnCanceled, this.GetScheduler());
	}

	public Task ContinueOnCancel<TResult>(Task<TResult> antecedent, Action action)
	{
		var handler = new CanceledHandler<TResult>();
		handler.Callback = action;
		return antecedent.ContinueWith(new Action<Task<TResult>>(handler.Handle), CancellationToken.None, TaskContinuationOptions.OnlyOnCanceled, this.GetScheduler());
	}

	/// <summary>
	/// Each handler keeps its callback in a public field that must be set before the continuation
	/// runs; Handle then invokes it, passing the result, the exception or nothing.
	/// </summary>
	private sealed class ResultHandler<T>
	{
		public Action<T> Callback;

		public void Handle(Task<T> task)
		{
			this.Callback.Invoke(task.Result);
		}
	}

	private sealed class SuccessHandler
	{
		public Action Callback;

		public void Handle(Task task)
		{
			this.Callback.Invoke();
		}
	}

	private sealed class ContinueHandler<T>
	{
		public Action Callback;

		public void Handle(Task<T> task)
		{
			this.Callback.Invoke();
		}
	}

	private sealed class CanceledHandler<T>
	{
		public Action Callback;

		public void Handle(Task<T> task)
		{
			this.Callback.Invoke();
		}
	}

	private sealed class CanceledHandler
	{
		public Action Callback;

		public void Handle(Task task)
		{
			this.Callback.Invoke();
		}
	}

	private sealed class ContinueHandler
	{
		public Action Callback;

		public void Handle(Task task)
		{
			this.Callback.Invoke();
		}
	}

	private sealed class FaultedHandler<T>
	{
		public Action<Exception> Callback;

		public void Handle(Task<T> task)
		{
			this.Callback.Invoke(task.Exception);
		}
	}

	private sealed class FaultedHandler
	{
		public Action<Exception> Callback;

		public void Handle(Task task)
		{
			this.Callback.Invoke(task.Exception);
		}
	}
}
