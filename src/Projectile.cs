/*
 * Runs one peer's copy of a projectile and defines the messages that start and end it. The server
 * copy gets its observers through SpawnServer, which SpawnHost calls directly. It tests hits in
 * OnTriggerEnter2D and damages a player or a mob. On a hit or a timeout it sends a
 * ProjectileDestroyMessage carrying its guid to every observer, then destroys itself. Other copies
 * only fly and time out. The ended flag makes Hit, the public end, destroy a copy once.
 */
using System.Collections;
using System.Collections.Generic;
using Mirror;
using UnityEngine;

/// <summary>
/// One peer's copy of a projectile (see Shooting). Every copy flies by its Rigidbody2D and ends
/// after timeAlive; only the server copy decides hits and tells the observers' copies to end.
/// </summary>
public class Projectile : MonoBehaviour
{
    /// <summary>
    /// Flags combine, so Players | Mobs (3) hits both.
    /// </summary>
    [System.Flags]
    public enum HitFlags
    {
        None    = 0,
        Players = 1,
        Mobs    = 2
    }

    /// <summary>
    /// Identifies the same projectile on every peer and is sent as the id of the destroy message.
    /// </summary>
    public System.Guid guid;
    public int         damage;
    public HitFlags    flags;
    /// <summary>
    /// A plain public field that nothing here sets. Only when it is true does a copy test hits and
    /// notify observers.
    /// </summary>
    public bool        isServer;
    public float       knockback = 5f;

    private GameObject                     shooter;
    private IEnumerable<NetworkConnection> observers;
    private bool                           ended;

    public void SpawnClient(ProjectileSpawnMessage msg)
    {
        SpawnClient(msg, null);
    }

    public void SpawnClient(ProjectileSpawnMessage msg, GameObject shooter)
    {
        this.shooter = shooter;
        // The velocity is set once, and the Rigidbody2D carries the copy from then on.
        GetComponent<Rigidbody2D>().velocity = msg.velocity;
        StartCoroutine(LifeRoutine(msg.timeAlive));
    }

    public void SpawnHost(ProjectileSpawnMessage msg, IEnumerable<NetworkConnection> observers, GameObject shooter)
    {
        SpawnServer(msg, observers, shooter);
    }

    public void SpawnServer(ProjectileSpawnMessage msg, IEnumerable<NetworkConnection> observers, GameObject shooter)
    {
        // Only this path stores observers. SpawnClient leaves them null, so End on such a copy
        // sends nothing.
        this.observers = observers;
        SpawnClient(msg, shooter);
    }

    IEnumerator LifeRoutine(float timeAlive)
    {
        yield return new WaitForSeconds(timeAlive);
        // A timeout ends the copy at its current position with a zero normal and HitFlags.None.
        End(transform.position, Vector2.zero, HitFlags.None);
    }

    void OnTriggerEnter2D(Collider2D other)
    {
        // The ended check keeps a second trigger from hitting again before Destroy takes effect at
        // the end of the frame.
        if (!isServer || ended) return;

        PlayerStats player = other.GetComponentInParent<PlayerStats>();
        MobCombat   mob    = other.GetComponentInParent<MobCombat>();

        // Players are tested before mobs. The shooter test keeps the projectile from hitting
        // whoever fired it.
        if ((flags & HitFlags.Players) != 0 && player != null && player.gameObject != shooter)
        {
            player.TakeDamage(damage);
            // The normal points against the flight direction. For example, velocity (3,4) gives
            // (-0.6,-0.8).
            End(transform.position, -GetComponent<Rigidbody2D>().velocity.normalized, HitFlags.Players);
        }
        else if ((flags & HitFlags.Mobs) != 0 && mob != null && mob.gameObject != shooter && !mob.IsDead)
        {
            mob.TakeDamage(shooter, damage);
            mob.GetComponent<MobMovement>().Knockback(transform.position, knockback);
            End(transform.position, -GetComponent<Rigidbody2D>().velocity.normalized, HitFlags.Mobs);
        }
    }

    // The server copy tells the observers' copies first.
    void End(Vector2 hitPos, Vector2 hitNormal, HitFlags hitType)
    {
        // Once Hit has set ended, a later End sends nothing more.
        if (isServer && !ended && observers != null)
        {
            var msg = new ProjectileDestroyMessage { id = guid, hitPos = hitPos, hitNormal = hitNormal, hitType = hitType };
            foreach (NetworkConnection conn in observers)
            {
                conn.Send(msg);
            }
        }

        Hit(hitPos, hitNormal, hitType);
    }

    public void Hit(Vector2 hitPos, Vector2 hitNormal, HitFlags hitType)
    {
        if (ended) return;

        ended = true;
        Destroy(gameObject);
    }
}

[System.Serializable]
public class ProjectileSpawnMessage : MessageBase
{
    public System.Guid projGUID;
    public Vector2     position;
    public Vector2     velocity;
    public float       rotation;
    public float       timeAlive;
    public bool        isRecievers;

    public override void Serialize(NetworkWriter writer)
    {
        // Fields are written in the same order Deserialize reads them, so the two must change
        // together.
        base.Serialize(writer);
        writer.WriteGuid(projGUID);
        writer.WriteVector2(position);
        writer.WriteVector2(velocity);
        writer.WriteSingle(rotation);
        writer.WriteSingle(timeAlive);
        writer.WriteBoolean(isRecievers);
    }

    public override void Deserialize(NetworkReader reader)
    {
        base.Deserialize(reader);
        projGUID    = reader.ReadGuid();
        position    = reader.ReadVector2();
        velocity    = reader.ReadVector2();
        rotation    = reader.ReadSingle();
        timeAlive   = reader.ReadSingle();
        isRecievers = reader.ReadBoolean();
    }
}

[System.Serializable]
public class ProjectileDestroyMessage : MessageBase
{
    public System.Guid         id;
    public Vector2             hitPos;
    public Vector2             hitNormal;
    public Projectile.HitFlags hitType;

    public override void Serialize(NetworkWriter writer)
    {
        base.Serialize(writer);
        writer.WriteGuid(id);
        writer.WriteVector2(hitPos);
        writer.WriteVector2(hitNormal);
        // The flags go as a packed int, which Deserialize casts back to HitFlags.
        writer.WritePackedInt32((int) hitType);
    }

    public override void Deserialize(NetworkReader reader)
    {
        base.Deserialize(reader);
        id        = reader.ReadGuid();
        hitPos    = reader.ReadVector2();
        hitNormal = reader.ReadVector2();
        hitType   = (Projectile.HitFlags) reader.ReadPackedInt32();
    }
}
