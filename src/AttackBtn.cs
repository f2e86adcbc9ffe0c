using Godot;

/// <summary>
/// Gun trigger: emits AttackStart while the attack action is held, at most once every Interval
/// seconds.
/// </summary>
public partial class AttackBtn : Node
{
    [Signal]
    public delegate void AttackStartEventHandler();

    // Set by BullitAttack from its BulletAttackResource.
    public float Interval { get; set; } = 0.2f;

    private double cooldown = 0;

    public override void _Process(double delta)
    {
        cooldown -= delta;
        if (Input.IsActionPressed("attack") && cooldown <= 0)
        {
            cooldown = Interval;
            EmitSignal(SignalName.AttackStart);
        }
    }
}
