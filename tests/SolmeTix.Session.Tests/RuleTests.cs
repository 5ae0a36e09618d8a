/*
 * Covers failures and edge cases through the same interface and TestSession. Each test asserts the
 * exception type and the state left afterwards. The cases that finish in the background wait on
 * TaskCompletionSources with a timeout.
 */
using Xunit;

namespace SolmeTix.Session.Tests;

// The error paths and branches that the jobs rest on.
public class RuleTests
{
	private readonly TestSession _session = new();

	private ISessionService<string> Service => _session;


	[Fact]
	public async Task RestoreAuthorizationWithNothingSavedOrWhenLoggedIn()
	{
		// Saved is null, so the restore override returns null and the call reports false without
		// logging in.
		Assert.False(await Service.RestoreAuthorization());
		Assert.False(Service.IsAutentificated);

		await Service.Login();

		// Restoring while logged in must throw and leave the current session intact.
		await Assert.ThrowsAsync<AlreadyAutentificatedException>(() => Service.RestoreAuthorization());
		Assert.True(Service.IsAutentificated);
	}


	[Fact]
	public async Task LoginAsDemoWhenLoggedIn()
	{
		await Service.Login();

		await Assert.ThrowsAsync<AlreadyAutentificatedException>(() => Service.LoginAsDemo());
	}


	[Fact]
	public async Task RefreshTokenOfSessionThatIsNotRefreshable()
	{
		await Service.Login();

		// Refreshable is false by default, so the refresh is refused and the session is expected
		// to end.
		await Assert.ThrowsAsync<NotSupportedException>(() => Service.RefreshToken());
		Assert.False(Service.IsAutentificated);
	}


	[Fact]
	public async Task CallersAtTheSameTimeShareOneRefresh()
	{
		_session.Refreshable = true;
		await Service.Login();
		Service.LifeTimeDuration = TimeSpan.Zero;

		// Both callers see the expired token, yet only one "refresh" entry is allowed, so the
		// second caller must reuse the first refresh.
		await Task.WhenAll(Service.GetOrRefreshToken(), Service.GetOrRefreshToken());

		Assert.Equal(["login default", "refresh"], _session.Calls);
	}


	[Fact]
	public async Task TimerRefreshesRefreshableSession()
	{
		var refreshed = new TaskCompletionSource();
		Service.Refreshed += token => refreshed.SetResult();
		_session.Refreshable = true;
		Service.LifeTimeDuration = TimeSpan.FromMilliseconds(30);
		await Service.Login();
		await Task.Delay(5);

		// The session is refreshable, so the timer is expected to refresh instead of logging out,
		// and Calls holds no logout entry.
		Service.ExpirationTimerEnabled = true;
		await refreshed.Task.WaitAsync(TimeSpan.FromSeconds(5));

		Assert.Equal(["login default", "refresh"], _session.Calls);
	}


	[Fact]
	public async Task LogoutThatFails()
	{
		var logouted = false;
		Service.Logouted += () => logouted = true;
		await Service.Login();
		_session.Error = new InvalidOperationException();

		var error = await Assert.ThrowsAsync<InvalidOperationException>(() => Service.Logout());

		// A failing MakeLogout surfaces its own exception, yet the session still ends locally and
		// Logouted is raised.
		Assert.Same(_session.Error, error);
		Assert.False(Service.IsAutentificated);
		Assert.True(logouted);
	}


	[Fact]
	public async Task LogoutThatFailsWithForceLogoutEnabled()
	{
		var logouts = 0;
		var forced = new TaskCompletionSource();
		Service.Logouted += () =>
		{
			// Two raises are expected: one from the failed logout and one from the forced logout
			// that follows in the background. The counter is atomic because the raises may come on
			// different threads.
			if (Interlocked.Increment(ref logouts) == 2)
			{
				forced.SetResult();
			}
		};
		Service.ForceLogoutIfLogoutFailedEnabled = true;
		await Service.Login();
		_session.Error = new InvalidOperationException();

		await Assert.ThrowsAsync<InvalidOperationException>(() => Service.Logout());
		await forced.Task.WaitAsync(TimeSpan.FromSeconds(5));
	}


	[Fact]
	public async Task CanceledToken()
	{
		var logouted = false;
		Service.Logouted += () => logouted = true;

		// A token already canceled must stop the login before MakeLogin runs, so Calls stays empty
		// and no logout is raised.
		await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Service.Login(new CancellationToken(true)));

		Assert.Empty(_session.Calls);
		Assert.False(logouted);
	}
}
