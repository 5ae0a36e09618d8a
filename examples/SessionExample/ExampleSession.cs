/*
 * Checks a login and password against a fixed in-memory user table. On a match it returns auth
 * data that holds the login and a new random token. Logout has nothing to undo here.
 */
using System.Net;
using SolmeTix.Session;

namespace SessionExample;

public class ExampleSession : SessionService<string>
{
	private static readonly Dictionary<string, string> _users = new()
	{
		["alice"] = "secret",
		["bob"] = "hunter2"
	};


	protected override Task<AuthData> MakeLogin(string authType, Credentials? credentials, CancellationToken token)
	{
		var login = credentials?.Login;
		// NetworkCredential unwraps the SecureString into a plain string so it can be compared
		// with the table entry.
		var password = new NetworkCredential(string.Empty, credentials?.Password).Password;

		if (string.IsNullOrEmpty(login))
		{
			throw new ArgumentException("The login is empty");
		}

		// An unknown login gives null here, so it fails the same way as a wrong password.
		if (_users.GetValueOrDefault(login) != password)
		{
			throw new UnauthorizedAccessException($"Wrong password for '{login}'");
		}

		return Task.FromResult(new AuthData
		{
			AuthType = authType,
			Data = login,
			Token = new NetworkCredential(string.Empty, Guid.NewGuid().ToString()).SecurePassword
		});
	}


	protected override Task MakeLogout(AuthData authData, CancellationToken token)
	{
		return Task.CompletedTask;
	}
}
