using System.Linq;
using Mirror;
using MongoDB.Bson;
using MongoDB.Driver;
using Xunit;

public class AccountTests
{
    static BsonDocument Doc(string col, string field, string v) =>
        MongoDBConnector.Instance.Db.GetCollection<BsonDocument>(col).Find(new BsonDocument(field, v)).FirstOrDefault();

    // Types a line against the running server until the popup shows the text and the client has let go.
    static void Popup(Game g, string line, string text)
    {
        g.Type(line);
        Assert.True(g.Shows($"PopupText: {text}, click to return to login."), g.Output + g.player.Show());
        Assert.True(g.Until(() => !NetworkClient.active));
        g.Type("popup");
    }

    static void Register(Game g, string n)
    {
        Child c = g.Server();
        Popup(g, $"register {n} pw", "Account created successfully");
        c.process.Kill(true);
        c.process.WaitForExit();
    }

    static void Host(Game g, string n)
    {
        g.Type($"host {n} pw");
        Assert.True(g.Shows("playerNameText: " + n), g.Output);
    }

    [Fact]
    public void ServerStartsHandlersAndSpawners()
    {
        using Game game = new Game();
        Assert.Contains("Address: 127.0.0.1", game.player.Show());
        game.Type("server");
        Assert.Equal("Wooden Sword", ItemHandler.Instance.GetItem(Item.ItemType.Equip, 0).name);
        Assert.Equal(2, UnityEngine.Object.FindObjectsOfType<MobSpawner>().Count(s => s.isServer));
        Child c = game.Child("console help");
        Assert.True(game.Until(() => c.Output.Contains("tp: Teleports"), 60), c.Output);
        Assert.DoesNotContain("Exception", game.Output);
    }

    [Fact]
    public void RegisterStoresAccountAndCharacter()
    {
        using Game game = new Game();
        string n = Game.Unique("r");
        game.Server();
        Popup(game, $"register {n} pw", "Account created successfully");
        BsonDocument a = Doc("accounts", "username", n), c = Doc("characters", "characterName", n);
        Assert.Equal(a["identifier"], c["identifier"]);
        Assert.Equal(a["characterID"], c["characterID"]);
        Assert.Equal(32, a["hash"].AsByteArray.Length);
    }

    [Fact]
    public void LoginOpensHud()
    {
        using Game game = new Game();
        string n = Game.Unique("l");
        game.Server();
        Popup(game, $"register {n} pw", "Account created successfully");
        game.Type($"login {n} pw");
        Assert.True(game.Shows("playerNameText: " + n), game.Output);
        string s = game.player.Show();
        foreach (string t in new[] { "levelText: 1", "hpBarText: 100", "mpBarText: 50", "xpBarText: 0" })
            Assert.Contains(t, s);
    }

    [Fact]
    public void HostPlaysRegisteredAccount()
    {
        using Game game = new Game();
        string n = Game.Unique("h");
        Register(game, n);
        Host(game, n);
        Assert.Same(NetworkServer.localConnection.identity, ClientScene.localPlayer);
        Assert.DoesNotContain("Exception", game.Output);
    }

    [Fact]
    public void SaveLoopWritesCharacterAndNextLoginLoadsIt()
    {
        string n = Game.Unique("s");
        using (Game game = new Game())
        {
            Register(game, n);
            Host(game, n);
            game.Type($"console tp {n} 30 -20", $"console additem {n} 2 1 5");
            Assert.True(game.Until(() => Doc("characters", "characterName", n)["posX"].ToDouble() == 30, 25), Doc("characters", "characterName", n).ToJson());
        }
        using Game again = new Game();
        Host(again, n);
        again.Type("key I");
        Assert.True(again.Shows("InventorySlotAmount: 5"), again.Output);
        Assert.Equal(new UnityEngine.Vector3(30, -20, 0), NetworkServer.localConnection.identity.transform.position);
    }

    [Fact]
    public void LoginRefusalsEmptyFieldsAndNoServer()
    {
        using Game game = new Game();
        game.Type("login", "register x");
        Assert.False(game.Until(() => NetworkClient.active, 1));
        game.Type("login a b");
        Assert.True(NetworkClient.active);
        Assert.True(game.Until(() => !NetworkClient.active, 15));
        string n = Game.Unique("f");
        game.Server();
        Popup(game, $"register {n} pw", "Account created successfully");
        Popup(game, $"register {n} x", "Account already exists");
        Popup(game, $"login {n} x", "Wrong password");
        Popup(game, $"login {n}z pw", "Account does not exist");
        Assert.DoesNotContain("Exception", game.Output);
    }

    [Fact]
    public void SavedCharacterLoadsBackUnchanged()
    {
        using Game game = new Game();
        string n = Game.Unique("c");
        Register(game, n);
        BsonDocument Slot(int t, int id, int a) => new BsonDocument { { "type", t }, { "baseItemID", id }, { "amount", a } };
        BsonDocument d = Doc("characters", "characterName", n);
        string[] stats = { "currentLevel", "currentXp", "currentHp", "maxHp", "currentMp", "maxMp", "strength", "dexterity", "agility", "constitution", "wisdom", "intelligence", "coins" };
        for (int i = 0; i < stats.Length; i++)
            d[stats[i]] = 3 + i * 11;
        d["posX"] = -40.5; d["posY"] = 30.25;
        d["inventory"] = new BsonArray(Enumerable.Range(0, 20).Select(i => i == 2 ? Slot(2, 0, 7) : i == 5 ? Slot(2, 0, 3) : Slot(0, 0, 0)));
        d["equipment"] = new BsonArray(Enumerable.Range(0, 7).Select(i => i == 4 ? Slot(3, 0, 1) : Slot(0, 0, 0)));
        MongoDBConnector.Instance.Db.GetCollection<BsonDocument>("characters").ReplaceOne(new BsonDocument("_id", d["_id"]), d);
        Host(game, n);
        Assert.Contains("levelText: 3", game.player.Show());
        // What a hit and a coin pickup change goes back too.
        PlayerStats st = ClientScene.localPlayer.GetComponent<PlayerStats>();
        st.TakeDamage(5);
        st.GetComponent<PlayerInventory>().AddItem(new Item { type = Item.ItemType.Coin, amount = 6 });
        (d["currentHp"], d["coins"]) = (20, 141);
        UnityEngine.Object.FindObjectOfType<SaveHandler>().SaveInformation();
        Assert.Equal(d.ToJson(), Doc("characters", "characterName", n).ToJson());
    }
}
