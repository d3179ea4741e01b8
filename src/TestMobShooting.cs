using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Mirror;

[RequireComponent(typeof(Shooting))]
[RequireComponent(typeof(MobStats))]
public class TestMobShooting : NetworkBehaviour
{
    // shooting reference
    private Shooting shooting;

    // mob stats
    private MobStats stats;

    // game obj to target
    private GameObject toFireAt;

    /// <summary>
    /// Both loops run only on the server; Shooting relays the shots to clients.
    /// </summary>
    public override void OnStartServer()
    {
        // reference shooting
        shooting = GetComponent<Shooting>();

        // reference stats
        stats = GetComponent<MobStats>();

        // start shoot loop on server
        StartCoroutine(ShootLoop());

        // find player to attack
        StartCoroutine(FindPlayerLoop());
    }

    // loop to auto find players to attack
    private IEnumerator FindPlayerLoop()
    {
        // try to find a player
        Collider2D[] players = Physics2D.OverlapCircleAll(transform.position, 7, LayerMask.GetMask("Players"));

        // if any players found
        if (players.Length != 0)
        {
            // Picks a random player on the "Players" layer within radius 7. It re-picks every 2
            // seconds, so the target can switch even while the old one is still in range.
            toFireAt = players[Random.Range(0, players.Length)].gameObject;
        }
        else
        { // if player not found, null
            toFireAt = null;
        }

        // delay
        yield return new WaitForSeconds(2f); // 2 seconds

        // next loop
        StartCoroutine(FindPlayerLoop());
    }

    // mob testing shooting
    private IEnumerator ShootLoop()
    {
        // Stops for good once the mob is dead. The target search keeps running.
        while (true)
        {
            if (stats.IsDead)
                yield break;

            // try to attack player
            if (toFireAt)
            {
                Vector2 _dir = (Vector2)toFireAt.transform.position - (Vector2)transform.position;
                _dir.Normalize();
                // Adds up to 5 degrees of spread either way.
                _dir = Quaternion.Euler(0, 0, Random.Range(-5f, 5f)) * _dir;
                // Spawns one unit from the mob toward the target, with speed 8, projectile id 0
                // and damage 5, hitting players only.
                shooting.ShootProjectile(_dir + (Vector2)transform.position, _dir, 8, 0, 5, Projectile.HitFlags.Players);
            }

            // wait
            yield return new WaitForSeconds(Random.Range(.5f, 1.5f));
        }
    }
}
