/*
 * Places a spawner from saved map details and, on the server, runs an endless loop that waits and
 * then spawns one mob if there is room. Each mob gets its stats, xp and movement from the MobInfo
 * that MobHandler holds for mobID. The catalogue must therefore be loaded before the first wait
 * ends.
 */
using System.Collections;
using Mirror;
using UnityEngine;

/// <summary>
/// Server side: spawns its mob every minSpawnTime to maxSpawnTime seconds while fewer than
/// maxMobsSpawned live; a mob frees its place when it goes (MobMovement.OnDisable).
/// </summary>
public class MobSpawner : NetworkBehaviour
{
    [SerializeField] private GameObject mobPrefab;

    public int mobID;
    public int maxMobsSpawned;
    public int minSpawnTime;
    public int maxSpawnTime;
    public int roamRadius;
    public int curMobsSpawned;

    public void LoadSpawner(MapHandler.SpawnerDetails details)
    {
        // The Vector2 converts with z 0.
        transform.position = new Vector2(details.posX, details.posY);
        mobID          = details.mobID;
        maxMobsSpawned = details.maxMobsSpawned;
        minSpawnTime   = details.minSpawnTime;
        maxSpawnTime   = details.maxSpawnTime;
        roamRadius     = details.roamRadius;
    }

    public override void OnStartServer()
    {
        StartCoroutine(SpawnLoop());
    }

    IEnumerator SpawnLoop()
    {
        while (true)
        {
            // The float overload is used, so with min 5 and max 10 the wait is any time from 5 to
            // 10 s. The first spawn also waits.
            yield return new WaitForSeconds(Random.Range((float) minSpawnTime, maxSpawnTime));

            // A full spawner keeps looping and checks again after every wait.
            if (curMobsSpawned < maxMobsSpawned)
            {
                SpawnMob();
            }
        }
    }

    void SpawnMob()
    {
        MobInfo    info = MobHandler.Instance.GetMobInfo(mobID);
        // The point is uniform within a disc of roamRadius around the spawner.
        Vector2    pos  = (Vector2) transform.position + Random.insideUnitCircle * roamRadius;
        GameObject mob  = Instantiate(mobPrefab, pos, Quaternion.identity);

        // The components are set up before NetworkServer.Spawn, so the spawn message already
        // carries the mob's hp SyncVars.
        mob.GetComponent<MobStats>().Setup(info);
        mob.GetComponent<MobDamageHandler>().xp = info.xp;
        mob.GetComponent<MobMovement>().Setup(this, info);
        curMobsSpawned++;
        NetworkServer.Spawn(mob);
    }
}
