/*
 * Builds a BullitAttack by hand under a bare SceneTree and drives it through Input and simulated
 * time. The gun gets the child nodes it looks up by name, a bullet scene, a three-shot option and
 * a label for the magazine count. The first test counts bullets, labels and trigger times while
 * attack is held, then checks reloading after the magazine empties and after an R press. The
 * second checks the magazine size when the option's resource name is empty.
 */
using Godot;
using Xunit;

/// <summary>BullitAttack, the magazine gun, built as a gun scene would hold it (no scene of the game places it).</summary>
public class BullitAttackTests : IDisposable
{
    private readonly SceneTree tree = new();
    private readonly Label label = new() { Name = "BulletNum" };
    /// <summary>
    /// It sits at (100, 50) and is turned a quarter turn, so the muzzle's local offset (20, 0)
    /// lands at global (100, 70), the point the bullet and flash checks use.
    /// </summary>
    private readonly BullitAttack gun = new() { Name = "Gun", Position = new Vector2(100, 50), Rotation = Mathf.Pi / 2 };
    /// <summary>
    /// Holds the clock time of each AttackStart the button raises, including one that fires no
    /// bullet.
    /// </summary>
    private readonly List<double> triggers = new();

    public BullitAttackTests()
    {
        MainScenes.RegisterAll();
        var frames = new SpriteFrames();
        gun.AddChild(new AnimatedSprite2D { Name = "FlashSprite", SpriteFrames = frames, Visible = false });
        gun.AddChild(new AttackBtn { Name = "AttackBtn" });
        gun.AddChild(new AttackEffect { Name = "AttackEffect", SpriteFrames = frames });
        gun.AddChild(new Marker2D { Name = "Muzzle", Position = new Vector2(20, 0) });
        gun.Set("BulletScene", GD.Load<PackedScene>(MainScenes.BulletScene));
        gun.Set("Option", new BulletAttackResource { Attack = 3, AttackInterval = 0.25f, ReloadTime = 1f, AttackSpread = 10 });
        gun.Set("BulletNum", label);
        tree.Root.AddChild(label);
        tree.Root.AddChild(gun);
        gun.GetNode<AttackBtn>("AttackBtn").AttackStart += () => triggers.Add(Time.Clock);
    }

    /// <summary>
    /// Input is static and shared between tests, so the attack action is released even when a test
    /// stops midway.
    /// </summary>
    public void Dispose() => Input.ActionRelease("attack");

    private IEnumerable<T> OnRoot<T>() => tree.Root.GetChildren().OfType<T>();

    [Fact]
    public void HoldingAttackEmptiesTheMagazineOneShotPerIntervalThenReloads()
    {
        gun.StartAttaackOption();
        Assert.Equal("3/3", label.Text);
        Assert.True(gun.GetNode<AttackEffect>("AttackEffect").IsPlaying());

        var labels = new List<string>();
        Input.ActionPress("attack");
        // Runs frame by frame until four triggers, capped at 60 frames, and records the label only
        // on frames where a new Bullet appears on the root.
        for (int i = 0; i < 60 && triggers.Count < 4; i++)
        {
            int before = OnRoot<Bullet>().Count();
            tree.RunFrame();
            if (OnRoot<Bullet>().Count() > before) labels.Add(label.Text);
        }
        Assert.Equal(new[] { "2/3", "1/3", "0/3" }, labels); // the fourth trigger fired nothing
        Assert.Equal(3, OnRoot<Bullet>().Count());
        // Consecutive triggers must be 0.25 s apart, with up to two 60 fps frames of lateness
        // allowed.
        for (int i = 1; i < 4; i++) Assert.InRange(triggers[i] - triggers[i - 1], 0.25 - 1e-9, 0.25 + 2 / 60.0);
        var muzzle = new Vector2(100, 70);
        foreach (var bullet in OnRoot<Bullet>())
        {
            Assert.True(bullet.GlobalPosition.DistanceTo(muzzle) < 1e-3f);
            // With AttackSpread 10, each heading may lie up to 10 degrees either side of the gun's
            // π/2.
            Assert.InRange(bullet.GlobalRotation, Mathf.Pi / 2 - Mathf.DegToRad(10), Mathf.Pi / 2 + Mathf.DegToRad(10));
        }
        var flashes = OnRoot<AnimatedSprite2D>().ToList();
        Assert.Equal(3, flashes.Count);
        Assert.All(flashes, f => Assert.True(f.Visible && f.IsPlaying() && f.GlobalPosition.DistanceTo(muzzle) < 1e-3f));

        Input.ActionRelease("attack");
        // ReloadTime 1 counts from the fourth, empty trigger. At 0.95 s after it the magazine is
        // still empty, and at 1.05 s it is full.
        tree.RunSeconds(triggers[3] + 0.95 - Time.Clock);
        Assert.Equal("0/3", label.Text);
        tree.RunSeconds(0.1);
        Assert.Equal("3/3", label.Text);

        Input.ActionPress("attack");
        tree.RunFrame();
        Input.ActionRelease("attack");
        Assert.Equal("2/3", label.Text);
        // R reloads a magazine that is only partly used, and this also takes the full second:
        // still 2/3 at 0.9 s, 3/3 at 1.05 s.
        Input.ParseInputEvent(new InputEventKey { Keycode = Key.R, Pressed = true });
        tree.RunSeconds(0.9);
        Assert.Equal("2/3", label.Text);
        tree.RunSeconds(0.15);
        Assert.Equal("3/3", label.Text);

        gun.StopAttack();
        Assert.False(gun.GetNode<AttackEffect>("AttackEffect").IsPlaying());
    }

    [Fact]
    public void AnOptionWithAnEmptyResourceNameFillsTheMagazine()
    {
        gun.Set("Option", new BulletAttackResource { ResourceName = "", Attack = 2 });
        gun.StartAttaackOption();
        Assert.Equal("2/2", label.Text);
        Input.ActionPress("attack");
        tree.RunFrame();
        Assert.Equal("1/2", label.Text);
    }
}
