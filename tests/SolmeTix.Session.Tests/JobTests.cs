/*
 * Drives a TestSession only through ISessionService<string>. Each scenario checks both the state
 * the service exposes and the ordered entries that TestSession's overrides wrote to Calls. Event
 * handlers capture into locals or TaskCompletionSources, so the timer tests can wait with a
 * timeout instead of sleeping. xUnit builds a new instance for every fact, so each test starts
 * with an empty Calls list and a logged-out session.
 */
using System.Collections.Concurrent;
using System.Reflection;
using System.Security;
using SolmeTix.Trimming;
using Xunit;

namespace SolmeTix.Session.Tests;

// One test for each job that the library does for a caller, through ISessionService<T> as a caller uses it.
public class JobTests
{
	private readonly TestSession _session = new();

	/// <summary>
	/// Calls go through the interface, while Calls, Error, Saved and Refreshable are set and read
	/// on the concrete class.
	/// </summary>
	private ISessionService<string> Service => _session;


	[Fact]
	public async Task LoginWithCredentials()
	{
		string? raised = null;
		// The handler turns the token back into plain text, so the last raise can be compared with
		// the final Token.
		Service.Authentificated += (token, data) => raised = $"{TestSession.Plain(token)} {data}";

		await Service.Login("alice", TestSession.Secure("secret"));
		await Service.Login("ldap", "bob", TestSession.Secure("pass"), default);

		// Login without an auth type is recorded as "credentials". Each entry joins the auth type,
		// login and plain password with spaces.
		Assert.Equal(["login credentials alice secret", "login ldap bob pass"], _session.Calls);
		Assert.True(Service.IsAutentificated);
		Assert.Equal("ldap", Service.AuthentificatedAuthType);
		Assert.Equal("bob", Service.Data);
		Assert.NotNull(Service.AuthorizationTime);
		// raised holds only the second raise, so it matches the token left by the ldap login.
		Assert.Equal($"{TestSession.Plain(Service.Token)} bob", raised);
	}


	[Fact]
	public async Task LoginWithoutCredentials()
	{
		await Service.Login();
		// With no credentials, Create falls back to the auth type as data, so "guest" becomes
		// Data.
		await Service.Login("guest");

		// TrimEnd drops the spaces left by the missing login and password: "login default  "
		// becomes "login default".
		Assert.Equal(["login default", "login guest"], _session.Calls);
		Assert.True(Service.IsAutentificated);
		Assert.Equal("guest", Service.Data);
	}


	[Fact]
	public async Task FailedLogin()
	{
		var logouted = false;
		Service.Logouted += () => logouted = true;
		await Service.Login();
		// Error is set after the first login, so only the second MakeLogin throws.
		_session.Error = new InvalidOperationException();

		var error = await Assert.ThrowsAsync<InvalidOperationException>(() => Service.Login("guest"));

		Assert.Same(_session.Error, error);
		Assert.False(Service.IsAutentificated);
		// A failed login is expected to end the earlier session and raise Logouted.
		Assert.True(logouted);
	}


	[Fact]
	public async Task RestoreAuthorization()
	{
		string? raised = null;
		Service.Authentificated += (token, data) => raised = data;
		// A non-null Saved makes the parameterless restore override return data, so the restore
		// succeeds.
		_session.Saved = "alice";

		Assert.True(await Service.RestoreAuthorization());
		Assert.Equal("alice", Service.Data);
		Assert.Equal("alice", raised);
	}


	[Fact]
	public async Task RestoreAuthorizationFromData()
	{
		string? raised = null;
		Service.Authentificated += (token, data) => raised = data;

		Assert.True(await Service.RestoreAuthorization("bob"));
		// The string overload reaches the override that builds auth data of type "passed".
		Assert.Equal("passed", Service.AuthentificatedAuthType);
		Assert.Equal("bob", raised);
	}


	[Fact]
	public async Task Demo()
	{
		await Service.LoginAsDemo();

		Assert.True(Service.IsDemo);
		Assert.Equal("DemoToken", TestSession.Plain(Service.Token));
		Assert.Equal("demo", Service.Data);

		await Service.RefreshToken();
		await Service.Logout();

		// Demo mode is expected to bypass every override, so no login, refresh or logout entry is
		// recorded.
		Assert.Empty(_session.Calls);
		Assert.False(Service.IsAutentificated);
	}


	[Fact]
	public async Task RefreshToken()
	{
		SecureString? raised = null;
		Service.Refreshed += token => raised = token;
		_session.Refreshable = true;
		await Service.Login();
		// A zero lifetime makes the token count as expired before the refresh.
		Service.LifeTimeDuration = TimeSpan.Zero;

		await Service.RefreshToken();
		Service.LifeTimeDuration = TimeSpan.FromMinutes(1);
		// A one-minute lifetime keeps the refreshed token valid, so no second refresh is recorded,
		// and the returned token must be the instance that Refreshed carried.
		var token = await Service.GetOrRefreshToken();

		Assert.Equal(["login default", "refresh"], _session.Calls);
		Assert.Equal("refreshed", Service.Data);
		Assert.Same(raised, token);
	}


	[Fact]
	public async Task Logout()
	{
		var logouted = false;
		Service.Logouted += () => logouted = true;
		await Service.Login();

		await Service.Logout();

		Assert.Equal(["login default", "logout"], _session.Calls);
		Assert.False(Service.IsAutentificated);
		Assert.Null(Service.Token);
		Assert.True(logouted);

		// A logout called while a login still waits for MakeLogin runs after it.
		var login = Service.Login();
		await Service.Logout();
		await login;

		Assert.False(Service.IsAutentificated);
	}


	[Fact]
	public async Task ForceLogout()
	{
		var logouted = false;
		Service.Logouted += () => logouted = true;
		await Service.Login();

		// ForceLogout is expected to skip MakeLogout, which is why Calls has no "logout" entry,
		// and still raise Logouted.
		await Service.ForceLogout();

		Assert.Equal(["login default"], _session.Calls);
		Assert.False(Service.IsAutentificated);
		Assert.True(logouted);
	}


	[Fact]
	public async Task LifeTimeAndExpirationTimer()
	{
		var expired = new TaskCompletionSource();
		var logouted = new TaskCompletionSource();
		Service.Expired += expired.SetResult;
		Service.Logouted += logouted.SetResult;
		await Service.Login();
		Service.LifeTimeDuration = TimeSpan.Zero;

		// With zero lifetime the expiration date equals the authorization time, and an expired
		// session is expected to hide Token and Data.
		Assert.Equal(Service.AuthorizationTime, Service.ExpirationDate);
		Assert.True(Service.IsExpired);
		Assert.Null(Service.Token);
		Assert.Null(Service.Data);

		// A 30 ms lifetime with the timer on must raise Expired and then run a normal logout,
		// because the session is not refreshable.
		Service.LifeTimeDuration = TimeSpan.FromMilliseconds(30);
		Service.ExpirationTimerEnabled = true;
		await expired.Task.WaitAsync(TimeSpan.FromSeconds(5));
		await logouted.Task.WaitAsync(TimeSpan.FromSeconds(5));

		Assert.Equal(["login default", "logout"], _session.Calls);
		Assert.False(Service.IsAutentificated);
	}


	[Fact]
	public void TypesKeptForReflection()
	{
		// Reads the private registry by reflection; the keys must be the open generic definitions.
		var field = typeof(ReflectionTypes).GetField("_types", BindingFlags.NonPublic | BindingFlags.Static)!;
		var types = (ConcurrentDictionary<Type, bool>)field.GetValue(null)!;

		Assert.Contains(typeof(ISessionService<>), types.Keys);
		Assert.Contains(typeof(SessionService<>), types.Keys);
	}
}
