/*
 * Abstract base that holds one login session and queues each login, restore, refresh and logout
 * behind a single-slot semaphore, so these operations never overlap. Subclasses supply the backend
 * calls, MakeLogin and MakeLogout, plus optional refresh, restore and demo variants. The base
 * stores the returned AuthData, calls the protected On* hooks and then raises the public events.
 * Expiry is derived from AuthorizationTime plus LifeTimeDuration, and an optional one-shot timer
 * either refreshes a refreshable session or raises Expired and logs out. In the login, restore and
 * refresh paths, a fault handler calls ForceLogout, which clears state without a backend call.
 */
using System.Runtime.CompilerServices;
using System.Security;

namespace SolmeTix.Session;

public abstract class SessionService<T> : ISessionService<T>
	where T : class
{
	/// <summary>
	/// Runs each operation's delegate on the exclusive half of _pair. Because HideScheduler is set,
	/// code after the delegate's first await no longer runs there, so _lock is what serialises
	/// whole operations.
	/// </summary>
	private readonly TaskFactory _factory;
	private readonly ConcurrentExclusiveSchedulerPair _pair = new();
	private readonly SemaphoreSlim _lock = new(1, 1);
	/// <summary>
	/// The refresh in flight, if any; a RefreshToken caller that finds it set awaits it instead of
	/// starting its own.
	/// </summary>
	private Task? _currentRefreshTask;
	
	private Timer? _sessionTimer;
	private TimeSpan? _lifeTimeDuration;


	public SessionService()
	{
		var factoryOptions = TaskCreationOptions.PreferFairness
			| TaskCreationOptions.HideScheduler;

		var continuationOptions = TaskContinuationOptions.PreferFairness
			| TaskContinuationOptions.AttachedToParent
			| TaskContinuationOptions.HideScheduler
			| TaskContinuationOptions.ExecuteSynchronously;

		_factory = new(CancellationToken.None, factoryOptions, continuationOptions, _pair.ExclusiveScheduler);
	}
	

	/// <summary>
	/// Called by Logout with the stored AuthData, except for demo sessions or when nobody is logged
	/// in.
	/// </summary>
	protected abstract Task MakeLogout(AuthData authData, CancellationToken token);
	

	/// <summary>
	/// Receives "credentials" or "default" from the matching Login overloads, or the caller's
	/// authType; Credentials is null for the overloads without a password.
	/// </summary>
	protected abstract Task<AuthData> MakeLogin(string authType, Credentials? credentials, CancellationToken token);
	

	#region ISessionService


	#region Factory

	public string? AuthentificatedAuthType => _authData?.AuthType;
	#endregion


	#region Авторизация

	/// <summary>
	/// Returns null once the session is expired, even though _authData still holds the token;
	/// GetOrRefreshToken refreshes first.
	/// </summary>
	public SecureString? Token => IsExpired ? null : _authData?.Token;
	

	public T? Data => IsExpired ? null : _authData?.Data;


	/// <summary>
	/// Lets subclasses read the stored AuthData even after expiry, when Token and Data already
	/// return null.
	/// </summary>
	protected AuthData? InternalData => _authData;
	

	public bool IsDemo { get; private set; }


	public bool IsAutentificated => _authData != null;
	

	public bool IsRefreshable => _authData?.Refreshable == true;
	

	
	public bool IsExpired
	{
		get
		{
			// A missing session counts as expired, so Token and Data are null then.
			if (!IsAutentificated)
			{
				return true; 
			}
				
			
			// Example: AuthorizationTime 10:00 and LifeTimeDuration 30 minutes give ExpirationDate
			// 10:30, so this returns true from 10:30 on; with no LifeTimeDuration, an
			// authenticated session never expires.
			if (LifeTimeDuration is { } && ExpirationDate is { })
			{
				return DateTime.Now >= ExpirationDate;
			}
			
			return false;
		}
	}
	

	
	public DateTime? ExpirationDate
	{
		get
		{
			if (_authData == null || LifeTimeDuration == null)
			{
				return null;
			}
			
			
			return _authData.AuthorizationTime + LifeTimeDuration.Value;
		}
	}


	public bool ForceLogoutIfLogoutFailedEnabled { get; set; }

	
	public TimeSpan? LifeTimeDuration
	{
		get => _lifeTimeDuration;
		
		set
		{
			if (_lifeTimeDuration == value)
			{
				return;
			}
		
		
			_lifeTimeDuration = value;

			
			if (value is not null)
			{
				// Change re-arms an existing timer to fire the full new duration from now, not
				// from AuthorizationTime; setting null leaves any running timer as it is.
				_sessionTimer?.Change(value.Value, Timeout.InfiniteTimeSpan);
			}
		}
	}
	

	public DateTime? AuthorizationTime => _authData?.AuthorizationTime; 
	

	public bool ExpirationTimerEnabled
	{
		get => _sessionTimer != null;
		set
		{
			// Setting true always replaces the timer, and creates none when LifeTimeDuration is
			// null, so the getter can still read false afterwards.
			if (value)
			{
				RestartTimer();
				return;
			}

			if (_sessionTimer == null)
			{
				return;
			}
			
			DisableTimer();
		}
	}
	
	private void RestartTimer()
	{
		DisableTimer();

		if (LifeTimeDuration is { } duration)
		{
			_sessionTimer = new Timer(OnTimerElapsed, null, duration, Timeout.InfiniteTimeSpan);
		}
	}

	/// <summary>
	/// Runs on a timer thread when the lifetime elapses; both branches start their operation
	/// without awaiting it, and that operation still queues on _lock.
	/// </summary>
	private void OnTimerElapsed(object? state)
	{
		if (IsRefreshable)
		{
			RefreshToken(CancellationToken.None).NoWarning();
		}
		else
		{
			// The timer is dropped before Expired is raised, so ExpirationTimerEnabled reads false
			// inside Expired handlers.
			DisableTimer();
			
			Expired?.Invoke();
			Logout(CancellationToken.None).NoWarning();
		}
	}
	
	private void DisableTimer()
	{
		// Clearing the field before Dispose means readers already see no timer while it is being
		// torn down.
		var localTimer = _sessionTimer;
		_sessionTimer = null;
		localTimer?.Dispose();
	}
	
	
	#endregion


	#region Refresh

	
	/// <summary>
	/// Concurrent callers share one refresh: the cold task is published through
	/// _currentRefreshTask, and only the caller that wins the slot starts it.
	/// </summary>
	public async Task RefreshToken(CancellationToken token)
	{
		var refreshTask = new Task<Task>(async () =>
		{
			await ScheduleTask(token, async () =>
			{
				if (IsDemo)
				{
					return;
				}
				
				
				if (IsRefreshable is false)
				{
					throw new NotSupportedException();
				}


				if (IsAutentificated is false)
				{
					throw new NotAutentificatedException();
				}
				
				
				// A session that has not yet expired is left as it is, so MakeTokenRefresh runs
				// only after ExpirationDate has passed.
				if (IsExpired is false)
				{
					return;
				}
				
				
				var newAuthData = await MakeTokenRefresh(_authData!, token);
				_authData = newAuthData;

				
				OnRefreshed();
				await OnRefreshedAsync();
				
				Refreshed?.Invoke(_authData.Token!);
			}).OnFault(async ex =>
			{
				await ForceLogout();
			});
		});

		var task = refreshTask.Unwrap();

		try
		{
			// CompareExchange returns the previous value; null means this call won the slot, and
			// ?? turns that into this call's own task.
			var currentTask = Interlocked.CompareExchange(ref _currentRefreshTask, task, null) ?? task;

			if (currentTask == task)
			{
				refreshTask.Start();
			}


			// A caller that lost the race awaits the other refresh, which runs under the winner's
			// token.
			await currentTask;
		}
		finally
		{
			// Clears the slot only if it still holds this call's task, so a losing caller never
			// removes the winner's entry.
			Interlocked.CompareExchange(ref _currentRefreshTask, null, task).NoWarning();	
		}

	}
	

	public async Task<SecureString?> GetOrRefreshToken(CancellationToken token)
	{
		// Expired includes not being logged in; after the refresh, Token is still null if the
		// session remains expired.
		if (IsExpired)
		{
			await RefreshToken(token);
		}

		return Token;
	}
	

	protected virtual Task<AuthData> MakeTokenRefresh(AuthData authData, CancellationToken token)
	{
		throw new NotSupportedException($"Переопределите метод {nameof(MakeTokenRefresh)} в реализации сервиса {nameof(SessionService<T>)}");
	}

	#endregion


	
	#region Login / Logout


	/// <summary>
	/// Restores a stored session through MakeRestoreAuthorization; a null result leaves the service
	/// logged out and returns false without raising Authentificated.
	/// </summary>
	public Task<bool> RestoreAuthorization(CancellationToken token)
	{
		var task = ScheduleTask(token, async () => 
		{
			if (IsAutentificated)
			{
				throw new AlreadyAutentificatedException();
			}


			var authData = await MakeRestoreAuthorization(token);

			_authData = authData;

			var success = IsAutentificated;

			if (success)
			{
				OnAuthentificated();
				await OnAuthentificatedAsync();
				
				Authentificated?.Invoke(_authData!.Token!, _authData.Data!);
			}

			return success;
		});

		// AlreadyAutentificatedException is excluded, so an existing session survives a second
		// restore attempt; any other failure triggers ForceLogout.
		return task.OnFault(async ex =>
		{
			if (ex is AlreadyAutentificatedException)
			{
				return;
			}

			await ForceLogout();
		});
	}

	public Task<bool> RestoreAuthorization(T data, CancellationToken token = default)
	{
		var task = ScheduleTask(token, async () =>
		{
			if (IsAutentificated)
			{
				throw new AlreadyAutentificatedException();
			}

			var authData = await MakeRestoreAuthorization(data, token);

			_authData = authData;

			var success = IsAutentificated;

			if (success)
			{
				OnAuthentificated();
				await OnAuthentificatedAsync();

				Authentificated?.Invoke(_authData!.Token!, _authData.Data!);
			}

			return success;
		});

		return task.OnFault(async ex =>
		{
			if (ex is AlreadyAutentificatedException)
			{
				return;
			}

			await ForceLogout();
		});
	}
	

	public Task Login(string login, SecureString password, CancellationToken token)
	{
		var task = ScheduleTask(token, async () => 
		{
			// There is no existing-session check here: a successful login simply replaces
			// _authData.
			var authData = await MakeLogin("credentials", new Credentials { Login = login, Password = password }, token);

			_authData = authData;

			
			OnAuthentificated();
			await OnAuthentificatedAsync();

			Authentificated?.Invoke(_authData.Token!, _authData.Data!);
		});
		
		return task.OnFault(async ex =>
		{
			await ForceLogout();
		});
	}
	
	
	public Task Login(CancellationToken token)
	{
		var task = ScheduleTask(token, async () => 
		{
			var authData = await MakeLogin("default", null, token);

			_authData = authData;

			
			OnAuthentificated();
			await OnAuthentificatedAsync();
			
			Authentificated?.Invoke(_authData.Token!, _authData.Data!);
		});
		

		return task.OnFault(async ex =>
		{
			await ForceLogout();
		});
	}

	
	public Task Login(string authType, string login, SecureString password, CancellationToken token)
	{
		var task = ScheduleTask(token, async () => 
		{
			var authData = await MakeLogin(authType, new Credentials { Login = login, Password = password }, token);

			_authData = authData;

			
			OnAuthentificated();
			await OnAuthentificatedAsync();

			Authentificated?.Invoke(_authData.Token!, _authData.Data!);
		});
		
		return task.OnFault(async ex =>
		{
			await ForceLogout();
		});
	}
	
	
	public Task Login(string authType, CancellationToken token)
	{
		var task = ScheduleTask(token, async () => 
		{
			var authData = await MakeLogin(authType, null, token);

			_authData = authData;

			
			OnAuthentificated();
			await OnAuthentificatedAsync();
			
			Authentificated?.Invoke(_authData.Token!, _authData.Data!);
		});
		

		return task.OnFault(async ex =>
		{
			await ForceLogout();
		});
	}

	
	
	protected virtual T? CreateDemoData()
	{
		return null;
	}
	
	
	/// <summary>
	/// Not refreshable, so when the expiration timer fires, a demo session gets Expired and Logout
	/// rather than a refresh.
	/// </summary>
	protected virtual Task<AuthData> MakeDemoLogin(CancellationToken token)
	{
		return Task.FromResult(new AuthData
		{
			Data = CreateDemoData(),
			Refreshable = false,
			AuthType = "Demo",
			Token = "DemoToken".ToSecureString(),
			AuthorizationTime = DateTime.Now
		});
	}
	
	
	public Task LoginAsDemo(CancellationToken token)
	{
		var task = ScheduleTask(token, async () => 
		{
			if (IsAutentificated)
			{
				throw new AlreadyAutentificatedException();
			}
			
			
			var authData = await MakeDemoLogin(token);

			_authData = authData;


			OnAuthentificated();
			await OnAuthentificatedAsync();
			
			Authentificated?.Invoke(_authData.Token!, _authData.Data!);

			// IsDemo becomes true only after the hooks and the Authentificated event have run, so
			// those still read it as false.
			IsDemo = true;
		});
		
		return task.OnFault(async ex =>
		{
			await ForceLogout();
		});
	}
	

	protected virtual Task<AuthData?> MakeRestoreAuthorization(CancellationToken token)
	{
		throw new NotSupportedException($"Переопределите метод {nameof(MakeRestoreAuthorization)} в реализации сервиса {nameof(SessionService<T>)}");
	}
	
	
	protected virtual Task<AuthData?> MakeRestoreAuthorization(T passedData, CancellationToken token)
	{
		throw new NotSupportedException($"Переопределите метод {nameof(MakeRestoreAuthorization)} в реализации сервиса {nameof(SessionService<T>)}");
	}
	
	
	public Task Logout(CancellationToken token)
	{
		var task = ScheduleTask(token, async () => 
		{
			// The finally block clears the session and raises Logouted even when MakeLogout throws
			// or is skipped for demo or absent sessions.
			try
			{
				if (IsDemo || !IsAutentificated)
				{
					return;
				}

				await MakeLogout(_authData!, token);
			}
			finally 
			{ 
				_authData = null;
				IsDemo = false;
				DisableTimer();
				
				OnLogouted();
				await OnLogoutedAsync();
				
				Logouted?.Invoke();
			}
		});

		// With this flag set, a failed Logout is followed by ForceLogout; otherwise the faulted
		// task is returned as it is.
		if (ForceLogoutIfLogoutFailedEnabled)
		{
			return task.OnFault(ex =>
			{
				ForceLogout();
			});
		}

		return task;
	}
	
	
	/// <summary>
	/// Clears local state without calling MakeLogout; with CancellationToken.None it waits its turn
	/// on _lock rather than being cancelled.
	/// </summary>
	public Task ForceLogout()
	{
		return ScheduleTask(CancellationToken.None, async () => 
		{
			_authData = null;
			IsDemo = false;

			DisableTimer();

			
			OnLogouted();
			await OnLogoutedAsync();
			
			Logouted?.Invoke();
		});
	}
	

	#endregion

	
	#endregion
	

	#region События
	

	public event Action<SecureString, T?>? Authentificated;
	

	public event Action<SecureString>? Refreshed;
	

	public event Action? Logouted;


	public event Action? Expired;

	#endregion

	#region Data

	protected class Credentials
	{
		public string? Login;
		public SecureString? Password;
	}


	/// <summary>
	/// What the Make* methods return; the base stores it and derives token, data, refreshability
	/// and expiry from it.
	/// </summary>
	protected class AuthData
	{
		public string? AuthType;
		public T? Data;
		public SecureString? Token;
		public bool Refreshable;
		/// <summary>
		/// Local time, matching the DateTime.Now comparison in IsExpired.
		/// </summary>
		public DateTime AuthorizationTime = DateTime.Now;
	}

	private AuthData? _authData;
	

	#endregion


	#region Events

	/// <summary>
	/// Each operation calls the synchronous hook, then its async twin, then raises the public
	/// event.
	/// </summary>
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	protected virtual void OnAuthentificated() {}
	
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	protected virtual Task OnAuthentificatedAsync() { return Task.CompletedTask; }
	
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	protected virtual void OnRefreshed() {}
	
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	protected virtual Task OnRefreshedAsync() { return Task.CompletedTask; }
	
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	protected virtual void OnLogouted() {}
	
	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	protected virtual Task OnLogoutedAsync() { return Task.CompletedTask; }
	#endregion


	#region Factory

	private async Task ScheduleTask(CancellationToken token, Action action)
	{
		token.ThrowIfCancellationRequested();
		await _factory.StartNew(action);
	}


	/// <summary>
	/// Cancellation is honoured only up to acquiring _lock; once the delegate starts, this method
	/// does not check the token again.
	/// </summary>
	private async Task ScheduleTask(CancellationToken token, Func<Task> factory)
	{
		token.ThrowIfCancellationRequested();
		await _lock.WaitAsync(token);

		try
		{
			// StartNew with a Func<Task> yields Task<Task>: the first await gets the delegate's
			// task, and the second waits for it to finish before the lock is released.
			var task = await _factory.StartNew(factory);
			await task;
		}
		finally
		{
			_lock.Release();
		}
	}
	
	
	private async Task<TResult> ScheduleTask<TResult>(CancellationToken token, Func<Task<TResult>> factory)
	{
		token.ThrowIfCancellationRequested();
		await _lock.WaitAsync(token);

		try
		{
			var task = await _factory.StartNew(factory);
			return await task;
		}
		finally
		{
			_lock.Release();
		}
	}

	#endregion
}
