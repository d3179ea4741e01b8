/*
 * Holds the player's hit points, mana, experience, level and attributes as SyncVars, so changes
 * made on the server reach clients.
 */
using Mirror;
using UnityEngine;

public class PlayerStats : NetworkBehaviour
{
    [SyncVar] public int currentHp, maxHp, currentMp, maxMp, currentXp, currentLevel;
    [SyncVar] public int strength, dexterity, agility, constitution, wisdom, intelligence;

    // XP needed to finish the current level.
    public int LevelXP => 100 * currentLevel;

    public void AddXp(int amount)
    {
        currentXp += amount;
        // For example, at level 1 with 90 xp, AddXp(250) gives 340. That becomes 240 at level 2,
        // then 40 at level 3, because each level costs 100 times the level.
        while (currentXp >= LevelXP)
        {
            currentXp -= LevelXP;
            currentLevel++;
        }
    }

    public void TakeDamage(int damage)
    {
        // Hit points are clamped at 0.
        currentHp = Mathf.Max(currentHp - damage, 0);
    }
}
