using System.Net;
using System.Security;

namespace SolmeTix.Session.Tests;

// The caller's part of SessionService<T>, as an application writes it.
public class TestSession : SessionService<string>
{
	public readonly List<string> Calls = new();


	protected override Task<AuthData> MakeLogin(string authType, Credentials? credentials, CancellationToken token)
	{
		Calls.Add($"login {authType} {credentials?.Login} {Plain(credentials?.Password)}".TrimEnd());
		return Task.FromResult(Create(authType, credentials?.Login ?? authType));
	}


	protected override Task MakeLogout(AuthData authData, CancellationToken token)
	{
		Calls.Add("logout");
		return Task.CompletedTask;
	}


	private AuthData Create(string authType, string data)
	{
		return new AuthData
		{
			AuthType = authType,
			Data = data,
			Token = Secure(Guid.NewGuid().ToString())
		};
	}


	public static SecureString Secure(string value) => new NetworkCredential(string.Empty, value).SecurePassword;


	public static string Plain(SecureString? value) => new NetworkCredential(string.Empty, value).Password;
}
