/*
 * Handles a mob's visuals on clients. mobSpriteID is synced from the server, and its hook swaps
 * the animator controller to match. Damage and death arrive as ClientRpc calls. They flash an
 * outline material, spawn a floating damage number, or fade the sprite and its shadow out. Each
 * effect routine is restarted rather than stacked. WrapCollider fits the box collider to the
 * sprite.
 */
using System.Collections;
using System.Collections.Generic;
using Mirror;
using TMPro;
using UnityEngine;

public class MobEffects : NetworkBehaviour
{
    private SpriteRenderer renderer;
    private SpriteRenderer shadowRenderer;
    [SerializeField] private Material     outlineMaterial;
    [SerializeField] private Material     defaultMaterial;
    [SerializeField] private GameObject  indicator;
    private NetworkAnimator anim;
    private Coroutine       flashRoutine;
    private Coroutine       dieRoutine;
    /// <summary>
    /// A SyncVar written by MobMovement.Setup. The hook runs on clients when the value changes.
    /// </summary>
    [SyncVar(hook = nameof(OnMobIDChanged))]
    public int mobSpriteID;


    private Vector3 hitScale;
    private Vector3 normalScale;

    public override void OnStartClient()
    {
        renderer = transform.Find("MobSprite").GetComponent<SpriteRenderer>();
        normalScale = transform.localScale;
        hitScale = normalScale + Vector3.one / 8;
        shadowRenderer = transform.Find("shadow").GetComponent<SpriteRenderer>();
        anim = GetComponent<NetworkAnimator>();
        // Before this point anim is null, so the hook skips any change that arrives earlier. This
        // explicit call applies the current ID once the components are cached.
        OnMobIDChanged(0, mobSpriteID);
    }

    public void WrapCollider()
    {
        Vector2 size = transform.Find("MobSprite").GetComponent<SpriteRenderer>().sprite.bounds.size; 
        GetComponent<BoxCollider2D>().size = size;
        // The x offset is half the sprite width minus 0.5. A sprite 2 units wide gives an offset
        // of 0.5 and a size of (2, height).
        GetComponent<BoxCollider2D>().offset = new Vector2(size.x / 2 - 0.5f, 0);
    }


    private void OnMobIDChanged(int old, int newID)
    {
        if(this.anim != null)
        {
            anim.animator.runtimeAnimatorController = MobHandler.Instance.GetAnimatorFromSpriteID(newID);
        }
    }

    [ClientRpc]
    public void RpcFlash()
    {
        Extensions.StopCoroutineIfRunning(flashRoutine, this);
        // Repeated hits restart the timer, so the outline stays on until 0.2 s after the last hit.
        flashRoutine = StartCoroutine(OutlineFlash());
    }

    [ClientRpc]
    public void RpcDie()
    {
        Extensions.StopCoroutineIfRunning(dieRoutine, this);
        dieRoutine = StartCoroutine(DieRoutine());
    }

    IEnumerator DieRoutine()
    {
        float t = 0;
        Color transparent = Color.white;
        transparent.a = 0;
        // t grows by 1/60 each frame and reaches 1 on the 60th frame, when alpha is 0. At 60 fps
        // the fade takes about one second.
        for (int i = 0; i < 60; i++)
        {
            t += 1f / 60f;
            
            Color currentColor = Color.Lerp(Color.white, transparent, t);
            renderer.color       = currentColor;
            shadowRenderer.color = currentColor;
            yield return new WaitForEndOfFrame();
        }
    }

    IEnumerator OutlineFlash()
    {
        renderer.sharedMaterial = outlineMaterial;
        yield return new WaitForSeconds(0.2f);
        renderer.sharedMaterial = defaultMaterial;
    }

    [ClientRpc]
    public void RpcDamageIndicator(int damage)
    {
        // The indicator appears 0.4–0.9 units to the right of the mob and 0.2–0.7 units above it,
        // and is given a random velocity in that same range.
        var spawned    = Instantiate(indicator, transform.position + new Vector3(Random.Range(0.4f, 0.9f), Random.Range(0.2f, 0.7f)), Quaternion.identity);
        var mainText   = spawned.transform.Find("TextIndicator").GetComponent<TextMeshPro>();
        var textArray  = spawned.GetComponentsInChildren<TextMeshPro>();
        var rb         = spawned.GetComponent<Rigidbody2D>();
        rb.velocity = new Vector2(Random.Range(0.4f, 0.9f), Random.Range(0.2f, 0.7f));
        // Every text under the prefab gets the same string, for example "-12HP". Only
        // TextIndicator is then colored red.
        foreach (var tmPro in textArray) tmPro.SetText($"-{damage}HP");

        mainText.color = Color.red;
    }
}
