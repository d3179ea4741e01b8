/*
 * xUnit tests that start a real game session through the Game harness and check networked world
 * behaviour by inspecting live Unity objects: spawners, chunk sprites, mobs, projectiles, the
 * camera rig and shared rewards. Each test owns one Game in a using block, so the session is torn
 * down when the test ends. State arrives over frames, so most checks poll with g.Until rather than
 * asserting at once. The helpers find objects by type, reach the local player through Mirror's
 * ClientScene, and fire projectiles at a target from a chosen side.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using Mirror;
using MongoDB.Driver;
using SwiftAuth.Schemas;
using TMPro;
using UnityEngine;
using Xunit;

public class WorldTests
{
    /// <summary>
    /// Object resolves to UnityEngine.Object, so this returns every loaded object of type T.
    /// </summary>
    static T[] All<T>() where T : Object => Object.FindObjectsOfType<T>();
    /// <summary>
    /// Only valid after Host or a login has created the local player; earlier it has no player to
    /// read.
    /// </summary>
    static GameObject Me => ClientScene.localPlayer.gameObject;
    /// <summary>
    /// Expected positions of the two mob spawners; later tests also use them as the centres mobs
    /// roam around.
    /// </summary>
    static readonly Vector2 S0 = new Vector2(5, 5), S1 = new Vector2(14, 9);

    /// <summary>
    /// The shot starts one dir length short of the target and flies along dir, so for a target at
    /// (10, 5) and dir (1, 0) it starts at (9, 5) heading right.
    /// </summary>
    static void Shoot(GameObject by, Component at, int damage, Vector2 dir) => by.GetComponent<Shooting>().ShootProjectile(
        (Vector2)at.transform.position - dir, dir, 8, 0, damage, Projectile.HitFlags.Mobs);

    // A client of a dedicated server in another process; the character starts at (pos, pos).
    static void Client(Game g, float pos = 0)
    {
        string n = Game.Unique("w");
        g.Server();
        g.Type($"register {n} pw");
        Assert.True(g.Shows("Account created"), g.Output);
        // The stored character is rewritten between register and login, so the login reads the new
        // position; First throws if the name was not saved.
        var c = MongoDBConnector.Instance.Db.GetCollection<CharacterInformation>("characters");
        CharacterInformation ch = c.Find(x => x.characterName == n).First();
        ch.posX = ch.posY = pos;
        c.ReplaceOne(x => x.characterName == n, ch);
        g.Type("popup", $"login {n} pw");
        Assert.True(g.Shows("playerNameText: " + n), g.Output);
    }

    [Fact]
    public void ServerSpawnsChunkSpawners()
    {
        using Game g = new Game();
        g.Host(Game.Unique("w"));
        // Ordering by mobID makes the comparison independent of the order in which objects are
        // found; netId > 0 checks that each spawner was spawned on the network.
        Assert.Equal(new[] { (0, 3, 2, 5, 4, (Vector2)S0, true), (1, 2, 3, 8, 5, S1, true) }, All<MobSpawner>().OrderBy(s => s.mobID)
            .Select(s => (s.mobID, s.maxMobsSpawned, s.minSpawnTime, s.maxSpawnTime, s.roamRadius, (Vector2)s.transform.position, s.netId > 0)));
    }

    [Fact]
    public void ClientBuildsChunkSprite()
    {
        using Game g = new Game();
        Client(g);
        // The chunk sprite is the only renderer at sorting order -1, and Single fails if there is
        // none or more than one.
        SpriteRenderer r = All<SpriteRenderer>().Single(x => x.sortingOrder == -1);
        Assert.Equal((new Rect(0, 0, 1024, 1024), Vector3.zero), (r.sprite.rect, r.transform.position));
        // A tile's layer is packed clear of its X position.
        uint packed = (uint)typeof(MapHandler).GetMethod("GetTileSaved", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { (ushort)1, (ushort)2, (ushort)3, (ushort)1, (ushort)5 });
        Assert.Equal(0x10830205u, packed);
    }

    [Fact]
    public void ClientSeesMobsFromSpawnersMove()
    {
        using Game g = new Game();
        Client(g);
        // Two distinct max HP values mean both spawners have produced at least one mob on this
        // client.
        Assert.True(g.Until(() => All<MobStats>().Select(m => m.maxHp).Distinct().Count() == 2, 30), g.Output);
        foreach (MobStats m in All<MobStats>())
        {
            // Slimes must stay within 4 of S0 and all other mobs within 5 of S1; the first tuple
            // element also requires every mob to be at full health.
            bool slime = Vector2.Distance(m.transform.position, S0) <= 4;
            Assert.True(slime || Vector2.Distance(m.transform.position, S1) <= 5);
            Assert.Equal((slime ? 20 : 35, m.maxHp, slime ? "Slime" : "Bat"), (m.currentHp, m.maxHp, m.GetComponent<Animator>().runtimeAnimatorController.name));
        }
        Transform t = All<MobStats>()[0].transform;
        Vector3 p = t.position;
        Assert.True(g.Until(() => t.position != p));
    }

    [Fact]
    public void ProjectileHurtsKnocksBackAndKillsMob()
    {
        using Game g = new Game();
        g.Host(Game.Unique("w"));
        Projectile[] before = All<Projectile>();
        Shoot(Me, Me.transform, 5, new Vector2(-1, 0));
        Projectile miss = All<Projectile>().Except(before).Single();
        // !miss relies on Unity treating a destroyed object as false, so this waits for the stray
        // shot to be removed.
        Assert.True(g.Until(() => !miss, 5));
        MobStats m = null;
        // The lambda assigns m, so the first slime found stays captured after the wait.
        Assert.True(g.Until(() => (m = All<MobStats>().FirstOrDefault(x => x.maxHp == 20)) != null, 30));
        Shoot(Me, m, 7, new Vector2(1, 0));
        // 20 - 7 = 13.
        Assert.True(g.Until(() => m.currentHp == 13));
        Assert.True(m.GetComponent<Rigidbody2D>().velocity.x > 0);
        Assert.True(g.Shows("TextIndicator: -7HP"));
        TextMeshPro t = All<TextMeshPro>().First(x => x.name == "TextIndicator");
        Assert.Equal((1f, 0f), (t.color.r, t.color.g));
        Assert.True(g.Until(() => t.color.a < 1) && g.Until(() => !t));
        Shoot(Me, m, 13, new Vector2(1, 0));
        // && m checks that the dead mob still exists at the moment of death, before the removal
        // checked below.
        Assert.True(g.Until(() => m.GetComponent<MobCombat>().IsDead) && m);
        Assert.Equal((5, 10), (Me.GetComponent<PlayerInventory>().coins, Me.GetComponent<PlayerStats>().currentXp));
        Assert.True(g.Until(() => !m, 5));
    }

    [Fact]
    public void MobShootsClientWhoseCopiesVanishOnHit()
    {
        using Game g = new Game();
        // Placing the character at (5, 5) puts it on S0, so the slimes there shoot at it.
        Client(g, 5);
        var last = new Dictionary<Projectile, Vector2>();
        bool hit = false;
        Assert.True(g.Until(() =>
        {
            foreach (Projectile p in last.Keys.ToList().Where(p => !p))
                hit |= Vector2.Distance(last[p], S0) < 1.5f & last.Remove(p);
            foreach (Projectile p in All<Projectile>())
                last[p] = p.transform.position;
            return hit && !g.player.Show().Contains("hpBarText: 100");
        }, 40), g.Output);
    }

    [Fact]
    public void CameraFollowsZoomsAndTurns()
    {
        using Game g = new Game();
        g.Host(Game.Unique("w"));
        Transform rig = GameObject.FindGameObjectWithTag("CameraRotator").transform, lk = rig.GetChild(0), cam = lk.GetChild(0);
        Transform bg = Object.FindObjectOfType<Tiling>().transform;
        Me.transform.position = new Vector3(30, 1);
        // The rig must follow the player to (30, 1) while the background settles at (24, 0).
        Assert.True(g.Until(() => Vector2.Distance(rig.position, new Vector2(30, 1)) < 0.1f && bg.position == new Vector3(24, 0)));
        (float y, Quaternion c) = (lk.localPosition.y, cam.localRotation);
        Input.mouseScrollDelta = new Vector2(0, 5);
        Assert.True(g.Until(() => lk.localPosition.y < y - 1 && cam.localRotation != c));
        float r = rig.localRotation.y;
        Input.HoldMouseButton(2, true);
        // Dragging with button 2 held moves the mouse 200 pixels right over 10 frames.
        for (int i = 0; i < 10; i++, g.Frames(1))
            Input.mousePosition += new Vector3(20, 0);
        Input.HoldMouseButton(2, false);
        g.Frames(10);
        Assert.True(rig.localRotation.y > r + 0.01f);
        r = rig.localRotation.y;
        g.Type("key D");
        Assert.True(rig.localRotation.y > r);
        // mousePosition is set through the type, so it is reset here so later tests do not start
        // from the moved position.
        Input.mousePosition = default;
    }

    [Fact]
    public void DamageClampedXpSharedAndSpawnerCapped()
    {
        using Game g = new Game();
        string a = Game.Unique("w"), b = Game.Unique("w");
        g.Register(b, "pw");
        g.Host(a);
        Child c = g.Child("wait 1", "show");
        Assert.True(c.Prints("Address"));
        c.Type($"login {b} pw");
        Assert.True(g.Until(() => All<PlayerStats>().Length == 2), g.Output);
        GameObject other = All<PlayerStats>().Single(p => p.gameObject != Me).gameObject;
        MobSpawner sp = All<MobSpawner>().Single(s => s.mobID == 0);
        int Slimes() => All<MobStats>().Count(x => x.maxHp == 20);
        Assert.True(g.Until(() => sp.curMobsSpawned == 3, 30));
        // Once the spawner reaches its cap of 3, no extra slime may appear within the timeout.
        Assert.False(g.Until(() => Slimes() > 3, 6));
        MobStats m = All<MobStats>().First(x => x.maxHp == 20);
        Shoot(Me, m, 12, new Vector2(1, 0));
        Assert.True(g.Until(() => m.currentHp == 8));
        // The child only prints state on request, so it is asked repeatedly until the indicator
        // from the host's hit shows up.
        Assert.True(g.Until(() => { c.Type("show"); Thread.Sleep(100); return c.Output.Contains("TextIndicator: -12HP"); }), c.Output);
        Projectile[] before = All<Projectile>();
        Shoot(other, m, 100, new Vector2(0, 1));
        // Of the new projectiles, exactly one must be the server copy; its guid identifies the
        // shot.
        System.Guid shot = All<Projectile>().Except(before).Single(p => p.isServer).guid;
        // The 100 damage shot may take only the remaining 8 HP.
        Assert.True(g.Until(() => m.GetComponent<MobCombat>().IsDead) && g.Shows("-8HP"));
        // The other player's shot, once ended, is no longer tracked on this host.
        FieldInfo tracked = typeof(Shooting).GetField("spawnedProjectiles", BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance);
        Assert.True(g.Until(() => All<Shooting>().All(s => !((IDictionary)tracked.GetValue(s)).Contains(shot))));
        // Total damage was 12 + 8 = 20, so the mob's 10 XP splits into 6 and 4.
        Assert.Equal((0, 6, 4), (m.currentHp, Me.GetComponent<PlayerStats>().currentXp, other.GetComponent<PlayerStats>().currentXp));
        Assert.True(g.Until(() => !m && sp.curMobsSpawned == 2 && Slimes() == 2));
        Assert.True(g.Until(() => sp.curMobsSpawned == 3 && Slimes() == 3, 10));
    }
}
