using Mirror;
using Xunit;

public class StartTests
{
    [Fact]
    public void StartShowsLoginScreenAndServerStarts()
    {
        using Game game = new Game();
        Assert.Contains("Address: 127.0.0.1", game.player.Show());
        game.Type("server");
        Assert.True(NetworkServer.active);
        Assert.DoesNotContain("Exception", game.Output);
    }
}
