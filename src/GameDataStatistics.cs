using Godot;

/// <summary>
/// Base of the saved game statistics resources (DamageStatistics).
/// </summary>
[GlobalClass]
public partial class GameDataStatistics : Resource
{
}
