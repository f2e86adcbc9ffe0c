/// <summary>
/// Per-entity combat state; every field starts at zero or Normal.
/// </summary>
public class EntityCombatState
{
    public CombatSystem.StatusEffect currentStatus = CombatSystem.StatusEffect.Normal;
    public float statusTimer = 0f;
    public float statusStartTime = 0f;
    public float lastDamageTime = 0f; // 纪录上一次承伤时间
    public int combo = 0;
}
