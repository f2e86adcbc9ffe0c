using Godot;

/// <summary>
/// Effect of a BullitAttack gun; Play() and Stop() come from AnimatedSprite2D.
/// </summary>
public partial class AttackEffect : AnimatedSprite2D
{
}
