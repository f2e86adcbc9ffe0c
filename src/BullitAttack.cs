/*
 * Fires bullets from a muzzle marker whenever the child AttackBtn raises AttackStart, and shows
 * the shots left in the BulletNum label. When Option is a BulletAttackResource, StartAttaackOption
 * calls InitBullitOption, which copies the fire interval, magazine size and spread settings from
 * it. Shots and reloads read bulletAttackOption, so that call must come first. An empty magazine
 * starts a timed reload instead of firing, and pressing R starts one too.
 */
using Godot;

public partial class BullitAttack : Node2D
{
    private AttackBtn attackBtn;
    private AttackEffect attackEffect;
    private int remainingAttacks;
    private int maxAttacks;
    [Export] public PackedScene BulletScene;
    [Export] public Resource Option { get; set; }
    private BulletAttackResource bulletAttackOption;
    private Timer attackTimer;
    private Marker2D muzzle;
    private RandomNumberGenerator rng = new RandomNumberGenerator();
    private AnimatedSprite2D flashSprite;
    /// <summary>
    /// Blocks a second reload while one is pending; Reload sets it and only the reload timer clears
    /// it.
    /// </summary>
    private bool isReloading = false;
    [Export] public Label BulletNum{get;set;}
    public override void _Ready()
    {
        rng.Randomize();
        flashSprite = GetNode<AnimatedSprite2D>("FlashSprite");
        // 获取子节点
        attackBtn = GetNode<AttackBtn>("AttackBtn");
        attackEffect = GetNode<AttackEffect>("AttackEffect");
        attackBtn.AttackStart += OnAttackStarted;
        muzzle = GetNode<Marker2D>("Muzzle");
        attackTimer = new Timer();
        AddChild(attackTimer);
        attackTimer.Timeout += OnTimerTick;
    }

    public override void _Input(InputEvent @event)
    {
        if (@event is InputEventKey eventKey)
        {
            if (eventKey.Pressed && eventKey.Keycode == Key.R && !isReloading)
            {
                GD.Print("Reloading...");
                Reload();
            }
        }
    }

    /// <summary>
    /// Shows the count over the magazine size, so 7 left of 12 reads "7/12".
    /// </summary>
    private void SetBullitNum(int num){
        BulletNum.Text = num + "/" + maxAttacks;
    }

    private void Reload()
    {
        if (isReloading) return;
        isReloading = true;
        // 等待重装时间
        GetTree().CreateTimer(bulletAttackOption.ReloadTime).Timeout += () =>
        {
            remainingAttacks = maxAttacks;
            GD.Print($"Reloaded {maxAttacks} bullets!");
            SetBullitNum(remainingAttacks);
            isReloading = false;
        };
    }

    public void InitBullitOption()
    {
        bulletAttackOption = Option as BulletAttackResource;
        // The interval goes to AttackBtn, and both the magazine size and the starting count come
        // from Attack, so the magazine starts full.
        attackBtn.Interval = bulletAttackOption.AttackInterval;
        maxAttacks = bulletAttackOption.Attack;
        remainingAttacks = bulletAttackOption.Attack;
    }
    private bool TryAttack()
    {
        // Uses one round if any remain; at zero it returns false so OnAttackStarted reloads
        // instead.
        if (remainingAttacks > 0)
        {
            remainingAttacks--;
            GD.Print($"Used 1 bullet. Remaining:{remainingAttacks}");
            SetBullitNum(remainingAttacks);
            return true;
        }
        else if (remainingAttacks <= 0)
        {
            GD.Print("Out of bullets!");
            return false;
        }

        return true;
    }

    private void Attack()
    {
        // 子弹
        Node2D bullet = BulletScene.Instantiate<Node2D>();
        // 特效
        AnimatedSprite2D flash = flashSprite.Duplicate() as AnimatedSprite2D;
        // 计算枪口世界坐标和方向
        Vector2 muzzlePos = muzzle.GlobalPosition;
        float gunRotation = muzzle.GlobalRotation;
        // Spread is in degrees and symmetric around the barrel: AttackSpread 5 gives a random
        // offset in [-5, 5] degrees, converted to radians before it is added to the muzzle
        // rotation.
        float spreadDeg = rng.RandfRange(-bulletAttackOption.AttackSpread, bulletAttackOption.AttackSpread);
        float finalAngle = gunRotation + Mathf.DegToRad(spreadDeg);
        // 放到枪口
        bullet.GlobalPosition = muzzlePos;
        bullet.GlobalRotation = finalAngle;
        flash.GlobalPosition = muzzlePos;
        // The flash keeps the barrel angle without spread so it lines up with the gun, not the
        // bullet.
        flash.GlobalRotation = gunRotation;
        // 加入场景树
        GetTree().Root.AddChild(bullet);
        GetTree().Root.AddChild(flash);
        flash.Visible = true;
        flash.Play();
        // Each duplicated flash frees itself when its animation ends, while the FlashSprite
        // template stays in place for the next shot.
        flash.AnimationFinished += flash.QueueFree;
    }

    private void OnAttackStarted()
    {
        // A failed shot starts a reload rather than firing; Reload returns at once if one is
        // already running.
        if (!TryAttack())
        {
            Reload();
            return;
        }

        Attack();
    }

    public void StartAttaackOption()
    {
        if (Option == null)
        {
            return;
        }
        
        // Matches on the resource's type, whatever its ResourceName; any other resource leaves
        // maxAttacks at its previous value, zero if never set.
        if (Option is BulletAttackResource)
        {
            InitBullitOption();
        }

        // The label shows a full magazine here whatever remainingAttacks currently holds.
        attackEffect.Play();
        SetBullitNum(maxAttacks);
    }

    private void OnTimerTick()
    {
    }

    public void StopAttack()
    {
        attackEffect.Stop();
    }
}
