/*
 * Keeps a mob's hit points in SyncVars so that clients see them. Setup fills both values from the
 * catalogue.
 */
using Mirror;

public class MobStats : NetworkBehaviour
{
    [SyncVar] public int currentHp;
    [SyncVar] public int maxHp;

    // What Mirror's weaver generates for the SyncVar.
    public int NetworkcurrentHp
    {
        get => currentHp;
        set => currentHp = value;
    }

    /// <summary>
    /// Zero or below counts as dead.
    /// </summary>
    public bool IsDead => currentHp <= 0;

    public void Setup(MobInfo info)
    {
        maxHp     = info.hp;
        currentHp = info.hp;
    }
}
