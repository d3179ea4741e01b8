/*
 * Handles mob damage and death. Setup caches the mob's other components and must run first;
 * MobMovement.Setup calls it. Each hit restarts a short flinch routine, which lowers HP, plays
 * client effects, credits damage to the attacker and triggers the hit animation. At zero HP a
 * death routine drops items, stops movement, fades the mob out, awards XP and destroys the mob a
 * second later.
 */
using System.Collections;
using System.Collections.Generic;
using Mirror;
using UnityEngine;

public class MobCombat : MonoBehaviour
{
    private MobStats          stats;
    private MobMovement       movement;
    private MobDamageHandler  experienceDrop;
    private MobEffects        effects;
    private NetworkAnimator   anim;
    private Coroutine         damageRoutine;
    public  bool              InCombat = true;

    public bool IsFlinching { get; private set; } = false;

    public bool IsDead { get; private set; } = false;

    public void Setup()
    {
        stats = GetComponent<MobStats>();
        anim = GetComponent<NetworkAnimator>();
        movement = GetComponent<MobMovement>();
        effects = GetComponent<MobEffects>();
        experienceDrop = GetComponent<MobDamageHandler>();
    }

    public void TakeDamage(GameObject hitBy, int damage)
    {
        if(IsDead) return;
        // Stopping the earlier routine restarts the 0.2 s flinch window from this hit.
        Extensions.StopCoroutineIfRunning(damageRoutine, this);
        damageRoutine = StartCoroutine(DamageRoutine(hitBy, damage));
    }
    
    IEnumerator DamageRoutine(GameObject attacker, int damage)
    {
        IsFlinching = true;
        // Damage can never exceed the remaining HP. With 3 HP left, a hit of 10 applies 3 and
        // reports 3 to the indicator and to the attacker's credit.
        damage = Mathf.Clamp(damage, 0, stats.currentHp);
        stats.NetworkcurrentHp -= damage;
        effects.RpcFlash();
        effects.RpcDamageIndicator(damage);
        experienceDrop.ReceiveDamage(attacker, damage);
        anim.SetTrigger("Hit");
        if(stats.currentHp <= 0)
        {
            // Die runs synchronously up to its first wait, so IsDead is already true when this
            // call returns. That makes any later TakeDamage return at once.
            StartCoroutine(Die());
        }
        yield return new WaitForSeconds(0.2f);
        // MobMovement halves its speed while this is true.
        IsFlinching = false;
    }

    IEnumerator Die()
    {
        GetComponent<MobDrops>().DropItems();
        anim.SetTrigger("Die");
        movement.StopMovement();
        IsDead = true;
        effects.RpcDie();
        experienceDrop.GiveXP();
        yield return new WaitForSeconds(1f);
        // The 1 s delay gives the clients' 60-frame fade time to play before the object is
        // removed.
        NetworkServer.Destroy(gameObject);
    }
}
