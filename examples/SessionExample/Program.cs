/*
 * Logs in with the login and password taken from the first two command-line arguments, then prints
 * the session state, logs out and prints it again. Exit code 1 means the login threw.
 */
using System.Net;
using SessionExample;
using SolmeTix.Session;

ISessionService<string> session = new ExampleSession();

try
{
	await session.Login(args.ElementAtOrDefault(0) ?? string.Empty, new NetworkCredential(string.Empty, args.ElementAtOrDefault(1)).SecurePassword);
}
catch (Exception ex)
{
	Console.WriteLine($"Login failed: {ex.Message}");
	return 1;
}

Print();
await session.Logout();
Print();
return 0;


void Print()
{
	Console.WriteLine($"IsAutentificated: {session.IsAutentificated}, Data: {session.Data}, Token: {new NetworkCredential(string.Empty, session.Token).Password}");
}
