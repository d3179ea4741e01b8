/*
 * Adds up the damage each attacker deals to one mob. It then shares the mob's xp among the
 * attackers in proportion to their damage. TopAttacker names the attacker with the largest total,
 * and MobDrops gives the drops to that attacker.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Server side: the damage each attacker dealt, for the XP shares and the drops.
/// </summary>
public class MobDamageHandler : MonoBehaviour
{
    public int xp;

    private Dictionary<GameObject, int> damageDealt = new Dictionary<GameObject, int>();

    /// <summary>
    /// When nothing has been recorded this gives null.
    /// </summary>
    public GameObject TopAttacker => damageDealt.OrderByDescending(p => p.Value).Select(p => p.Key).FirstOrDefault();

    public void ReceiveDamage(GameObject attacker, int damage)
    {
        if (attacker == null) return;

        damageDealt.TryGetValue(attacker, out int dealt);
        damageDealt[attacker] = dealt + damage;
    }

    public void GiveXP()
    {
        int total = damageDealt.Values.Sum();

        foreach (KeyValuePair<GameObject, int> pair in damageDealt)
        {
            PlayerStats stats = pair.Key != null ? pair.Key.GetComponent<PlayerStats>() : null;

            if (stats != null && total > 0)
            {
                // For example, xp 100 with damage 30 and 70 gives 30 and 70 xp. With xp 10 and
                // three attackers of 1 damage each, everyone gets 3, which is 9 in all, because of
                // rounding.
                stats.AddXp(Mathf.RoundToInt((float) xp * pair.Value / total));
            }
        }
    }
}
