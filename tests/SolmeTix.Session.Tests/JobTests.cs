using Xunit;

namespace SolmeTix.Session.Tests;

public class JobTests
{
	private readonly TestSession _session = new();

	private ISessionService<string> Service => _session;


	[Fact]
	public async Task LoginWithCredentials()
	{
		await Service.Login("alice", TestSession.Secure("secret"));

		Assert.Equal(["login credentials alice secret"], _session.Calls);
		Assert.True(Service.IsAutentificated);
		Assert.NotEmpty(TestSession.Plain(Service.Token));
		Assert.Equal("alice", Service.Data);
	}
}
