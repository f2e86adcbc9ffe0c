using Godot;

/// <summary>
/// Magazine settings of a BullitAttack gun, which recognises it by its type.
/// </summary>
[GlobalClass]
public partial class BulletAttackResource : Resource
{
    [Export] public int Attack { get; set; } = 10;
    [Export] public float AttackInterval { get; set; } = 0.2f;
    [Export] public float ReloadTime { get; set; } = 1.5f;
    [Export] public float AttackSpread { get; set; } = 5;

    public BulletAttackResource()
    {
        ResourceName = "BulletAttackResource";
    }
}
