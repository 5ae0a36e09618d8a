/*
 * Implements every override with fakes that record each call in order and throw the configured
 * Error. Login and refresh are delayed by 50 ms so that concurrent calls can overlap them. Tests
 * steer each case through the public fields before making the call.
 */
using System.Net;
using System.Security;

namespace SolmeTix.Session.Tests;

// The caller's part of SessionService<T>, as an application writes it.
public class TestSession : SessionService<string>
{
	public readonly List<string> Calls = new();

	public Exception? Error;

	public bool Refreshable;

	public string? Saved;


	protected override async Task<AuthData> MakeLogin(string authType, Credentials? credentials, CancellationToken token)
	{
		Calls.Add($"login {authType} {credentials?.Login} {Plain(credentials?.Password)}".TrimEnd());
		// The delay keeps a login pending long enough for a Logout to arrive during it; the token
		// cancels the delay.
		await Task.Delay(50, token);
		// Error is thrown after the entry is recorded. Without credentials the data falls back to
		// the auth type.
		return Error is { } ? throw Error : Create(authType, credentials?.Login ?? authType);
	}


	protected override Task MakeLogout(AuthData authData, CancellationToken token)
	{
		Calls.Add("logout");
		// Throws synchronously instead of returning a faulted task.
		return Error is { } ? throw Error : Task.CompletedTask;
	}


	protected override async Task<AuthData> MakeTokenRefresh(AuthData authData, CancellationToken token)
	{
		Calls.Add("refresh");
		await Task.Delay(50, token);
		// Keeps the auth type and sets data to "refreshed", which tests check to detect a refresh.
		return Create(authData.AuthType!, "refreshed");
	}


	protected override Task<AuthData?> MakeRestoreAuthorization(CancellationToken token)
	{
		// Returns null when nothing is saved; the tests expect the service to report that as
		// false.
		return Task.FromResult(Saved is { } ? Create("saved", Saved) : null);
	}


	protected override Task<AuthData?> MakeRestoreAuthorization(string passedData, CancellationToken token)
	{
		return Task.FromResult<AuthData?>(Create("passed", passedData));
	}


	protected override string? CreateDemoData()
	{
		return "demo";
	}


	private AuthData Create(string authType, string data)
	{
		// Refreshable is read when the data is built, so tests set it before logging in.
		return new AuthData
		{
			AuthType = authType,
			Data = data,
			Token = Secure(Guid.NewGuid().ToString()),
			Refreshable = Refreshable
		};
	}


	/// <summary>
	/// Secure and Plain convert in both directions through NetworkCredential.
	/// </summary>
	public static SecureString Secure(string value) => new NetworkCredential(string.Empty, value).SecurePassword;


	public static string Plain(SecureString? value) => new NetworkCredential(string.Empty, value).Password;
}
