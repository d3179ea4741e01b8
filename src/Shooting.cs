using System.Collections.Generic;
using UnityEngine;
using Mirror;

/// <summary>
/// Projectiles are not networked objects. Each peer makes its own copy, and copies are matched by
/// Guid through spawn and destroy messages.
/// </summary>
public class Shooting : NetworkBehaviour
{
    // projectile prefab
    [SerializeField] private GameObject projectilePrefab;

    // dictionary to hold active projs
    // One for all shooters, as only the local player's handlers look copies up.
    private static Dictionary<System.Guid, Projectile> spawnedProjectiles = new Dictionary<System.Guid, Projectile>();

    // on start local player
    public override void OnStartLocalPlayer()
    {
        // Handlers are registered only from the local player, so this instance receives spawn and
        // destroy messages for every shooter's projectiles.
        RegisterHandlers();
    }

    // this is to register handlers for network messages (for projectiles)
    private void RegisterHandlers()
    {
        // attach handlers
        NetworkClient.RegisterHandler<ProjectileDestroyMessage>(OnProjectileDestroy, true);
        NetworkClient.RegisterHandler<ProjectileSpawnMessage>(OnProjectileSpawn, true);
    }

    // on projectile spawn
    private void OnProjectileSpawn(NetworkConnection conn, ProjectileSpawnMessage msg)
    {
        // if both client and host (i.e host or single), return
        if (netIdentity.isClient && netIdentity.isServer)
            return;

        // else, spawn projectile
        Projectile newProj = Instantiate(projectilePrefab, msg.position, Quaternion.Euler(0, 0, msg.rotation)).GetComponent<Projectile>();
        // The guid links this copy to the later destroy message.
        newProj.guid = msg.projGUID;

        // isRecievers is true only in the message sent to the shooter's own connection, so only
        // that copy gets this object as its shooter.
        if (msg.isRecievers)
            newProj.SpawnClient(msg, gameObject);
        else
            newProj.SpawnClient(msg);

        // keep track of the new projectile
        spawnedProjectiles.Add(msg.projGUID, newProj);
    }

    // on projectile die
    private void OnProjectileDestroy(NetworkConnection conn, ProjectileDestroyMessage msg)
    {
        // A destroy message for an id that is not tracked, or a repeated one, is ignored through
        // the KeyNotFoundException catch.
        try
        {
            // get proj
            Projectile removedProj = spawnedProjectiles[msg.id];

            // remove from order
            spawnedProjectiles.Remove(msg.id);

            // if the proj is null return
            if (removedProj == null) return;

            // else hit
            removedProj.Hit(msg.hitPos, msg.hitNormal, msg.hitType);
        }
        catch (KeyNotFoundException)
        {
        }
    }

    // shoot projectile clientside and send to server
    public void ShootProjectile(Vector2 spawnPosition, Vector2 spawnDirection, float projectileVelocity, int projectileID, int damage, Projectile.HitFlags flags, NetworkConnection shotBy = null)
    {
        // if there are no observers
        if (netIdentity.observers == null || netIdentity.observers.Count == 0)
        {
            // With no observers nothing is spawned, not even the local copy.
            print("no observers");
            return;
        }

        // get velocity and facing angle
        Vector2 projVelocity = spawnDirection * projectileVelocity;
        // Facing angle in degrees. For example, velocity (0, 8) gives 90 and (-8, 0) gives 180.
        float faceAngle = Mathf.Atan2(projVelocity.y, projVelocity.x) * Mathf.Rad2Deg;

        // create msg for server and all clients
        System.Guid guid = System.Guid.NewGuid();
        // Lifetime is fixed at 1.5 seconds for every caller.
        ProjectileSpawnMessage spawnMsg = new ProjectileSpawnMessage()
        {
            projGUID = guid,
            position = spawnPosition,
            velocity = projVelocity,
            rotation = faceAngle,
            timeAlive = 1.5f,
            isRecievers = true
        };

        // projectile for host or server player
        GameObject projectileObject = Instantiate(projectilePrefab, spawnPosition, Quaternion.Euler(0, 0, faceAngle));
        // Only this copy gets damage and flags; the messages do not carry them.
        projectileObject.GetComponent<Rigidbody2D>().velocity = projVelocity;
        Projectile projectile = projectileObject.GetComponent<Projectile>();
        projectile.damage = damage;
        projectile.flags = flags;
        projectile.guid = guid;

        // get observers
        Dictionary<int, NetworkConnection>.ValueCollection observers = netIdentity.observers.Values;

        // set proj as server
        projectile.isServer = true;

        // spawn
        if (isClient) // if host this is host spawn
        {
            // A host skips OnProjectileSpawn, so this is its only tracked copy.
            projectile.SpawnHost(spawnMsg, observers, gameObject);
            spawnedProjectiles.Add(spawnMsg.projGUID, projectile);
        }
        else
            projectile.SpawnServer(spawnMsg, observers, gameObject);



        // send to server if stand alone
        connectionToClient?.Send(spawnMsg);

        // then to all the other clients
        spawnMsg.isRecievers = false;
        // The shooter's own connection is skipped so it doesn't get the spawn twice; everyone else
        // gets isRecievers false.
        foreach(NetworkConnection conn in observers)
        {
            if (conn != connectionToClient)
            {
                conn.Send(spawnMsg);
            }    
        }
    }
}
