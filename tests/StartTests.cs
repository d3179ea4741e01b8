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

public class HostSmoke
{
    [Fact]
    public void HostPlays()
    {
        using Game game = new Game();
        game.Host(Game.Unique("h"));
        game.Type("console additem 0 2 0 5", "key I");
        Assert.True(game.Shows("InventorySlotAmount: 5"), game.Output);
    }
}
