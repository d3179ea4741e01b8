/*
 * Drives a mob's wandering and knockback. Setup wires the mob's components, runs MobCombat.Setup,
 * generates drops, sets the synced sprite ID, fits the collider and starts the movement loop. The
 * loop repeatedly picks a point inside the spawner's roam radius, walks there, waits 0.5–10 s and
 * starts a new loop. The newest coroutine handle is kept so StopMovement can stop it. Disabling
 * the mob decrements its spawner's live count.
 */
using System.Collections;
using System.Collections.Generic;
using Mirror;
using UnityEngine;

public class MobMovement : MonoBehaviour
{
    public float            minMoveDist = 1.5f;

    public float            maxMoveDist = 5f;

    private MobSpawner      spawnedFrom;

    private NetworkAnimator animator;

    private MobCombat       mobCombat;

    private Coroutine       movementRoutine;

    private Coroutine       knockbackRoutine;

    private Rigidbody2D     rigid;

    public void Setup(MobSpawner spawnedFrom, MobInfo info)
    {
        this.spawnedFrom = spawnedFrom;
        animator         = GetComponent<NetworkAnimator>();
        mobCombat        = GetComponent<MobCombat>();
        mobCombat.Setup();
        rigid = GetComponent<Rigidbody2D>();
        GetComponent<MobDrops>().GenerateDrops(info);
        // MobCombat.Setup and the component lookups must finish before the loop starts, because
        // the loop reads mobCombat and animator on its first frame.
        movementRoutine = StartCoroutine(MovementLoop());
        GetComponent<MobEffects>().mobSpriteID = info.spriteID;
        GetComponent<MobEffects>().WrapCollider();
    }

    void Update()
    {
    }

    public void StopMovement()
    {
        if(movementRoutine != null) 
            StopCoroutine(movementRoutine);
    }

    public void Knockback(Vector2 hitPosition, float mag)
    {
        Extensions.StopCoroutineIfRunning(knockbackRoutine, this);
        knockbackRoutine = StartCoroutine(KnockbackRoutine(hitPosition, mag));
    }

    IEnumerator KnockbackRoutine(Vector2 hitPos, float mag)
    {
        var dir = ((Vector2) transform.position - hitPos);
        dir.Normalize();
        // The impulse points from the hit toward the mob, with strength mag / 5. For example, mag
        // 10 gives an impulse of 2.
        dir *= mag / 5f;
        rigid.AddForce(dir, ForceMode2D.Impulse);
        yield return new WaitForEndOfFrame();
    }

    public void OnDisable()
    {
        // This keeps the spawner's count of live mobs in step when a mob is destroyed or disabled.
        if(this.spawnedFrom != null)
            spawnedFrom.curMobsSpawned--;
    }

    Vector2 FindNewPoint()
    {
        bool validPos = false;

        float runDist = Random.Range(minMoveDist, maxMoveDist);

        Vector2 newPos = spawnedFrom.transform.position;

        int current = 0;
        int max = 10;
        // Candidates lie within runDist of the mob's current position. A candidate is accepted if
        // it is closer than roamRadius to the spawner. After 10 rejected tries, the last candidate
        // is returned even though it lies outside the radius.
        while(!validPos && current < max)
        {
            current++;
            newPos = (runDist * Random.insideUnitCircle) + new Vector2(transform.position.x, transform.position.y);

            if(Vector2.Distance(newPos, spawnedFrom.transform.position) < spawnedFrom.roamRadius)
            {
                validPos = true;
            }
        }

        return newPos;
    }

    IEnumerator MovementLoop()
    {
        var newLocation = FindNewPoint();
        var oldPosition = new Vector2(transform.position.x, transform.position.y);
        while(Vector2.Distance(newLocation, oldPosition) > 0.1f)
        {
            transform.position = Vector2.MoveTowards(transform.position, newLocation,
                (mobCombat.IsFlinching ? 0.025f : 0.05f) * Time.deltaTime);
            oldPosition = transform.position;
            animator.animator.SetBool("Moving", true);
            yield return new WaitForEndOfFrame();
        }

        animator.animator.SetBool("Moving", false);
        
        yield return new WaitForSeconds(Random.Range(0.5f, 10f));

        // Each loop starts its successor, and the handle is replaced so StopMovement stops
        // whichever loop is current.
        movementRoutine = StartCoroutine(MovementLoop());
    }
}
