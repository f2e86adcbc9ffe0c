/*
 * Game statistic record holding one editor-exported damage dealt total.
 */
using Godot;

[GlobalClass]
[Icon("res://icon.svg")]
public partial class DamageStatistics : GameDataStatistics
{
    [Export]
    public float DamageDealt { get; set; }
}
