/*
 * A top-down player body reads four movement actions each physics frame, turns them into a
 * normalized velocity scaled by a speed multiplier, moves with MoveAndSlide, and picks one of
 * eight walk or idle animations from the last nonzero direction. On ready it joins the "players"
 * group, uses or creates a combat state machine child, and subscribes to the attribute manager's
 * update event once that singleton exists.
 */
using Godot;

public partial class Player : CharacterBody2D
{
    public const float BaseSpeed = 1200.0f;
    
    private float speedMultiplier = 1.0f;
    private AnimatedSprite2D animatedSprite;
    /// <summary>
    /// Starts as Down to match the idle_down played in _Ready, and only changes on nonzero input,
    /// so idle animations face the way the player last moved.
    /// </summary>
    private Vector2 lastDirection = Vector2.Down;
    private PlayerCombatStateMachine combatStateMachine;
    private bool isMoving = false;

    // HUD counts kills from this signal; BattleSystemIntegrator emits it when an enemy dies.
    [Signal]
    public delegate void enemy_defeatedEventHandler();

    /// <summary>
    /// Example: a multiplier of 0.5 gives 1200 * 0.5 = 600.
    /// </summary>
    public float CurrentSpeed => BaseSpeed * speedMultiplier;
    
	public override void _Ready()
	{
        AddToGroup("players");
		animatedSprite = GetNode<AnimatedSprite2D>("AnimatedSprite2D");
		
		combatStateMachine = GetNodeOrNull<PlayerCombatStateMachine>("PlayerCombatStateMachine");

		if (animatedSprite != null)
		{
			animatedSprite.Play("idle_down");
		}

		if (combatStateMachine == null)
		{
			combatStateMachine = new PlayerCombatStateMachine();
			AddChild(combatStateMachine);
		}
			
		ConnectAttributeManagerSignals();
	}
	
	private void ConnectAttributeManagerSignals()
	{
		CallDeferred(nameof(DelayedConnectAttributeSignals));
	}
	
	private void DelayedConnectAttributeSignals()
	{
		if (PlayerAttributeManager.Instance != null)
		{
			PlayerAttributeManager.Instance.AttributesUpdated += OnAttributesUpdated;
			PlayerAttributeManager.Instance.RefreshAttributes();
			GD.Print("Player connected to PlayerAttributeManager signals");
		}
		else
		{
			// Retries every 0.5 seconds until the singleton appears, with no limit on attempts.
			GetTree().CreateTimer(0.5).Timeout += DelayedConnectAttributeSignals;
		}
	}
	
	private void OnAttributesUpdated()
	{
		GD.Print("Player attributes updated");
	}
	
	public void SetSpeedMultiplier(float multiplier)
	{
		speedMultiplier = multiplier;
		GD.Print($"Player speed multiplier set to: {speedMultiplier}");
	}
	
	public Vector2 GetFacingDirection()
	{
		return lastDirection;
	}
	
	public override void _PhysicsProcess(double delta)
	{
		HandleMovement(delta);
	}
	
	private void HandleMovement(double delta)
	{
		Vector2 inputDirection = Vector2.Zero;
		
		if (Input.IsActionPressed("move_left"))
			inputDirection.X -= 1;
		if (Input.IsActionPressed("move_right"))
			inputDirection.X += 1;
		if (Input.IsActionPressed("move_up"))
			inputDirection.Y -= 1;
		if (Input.IsActionPressed("move_down"))
			inputDirection.Y += 1;
		
		// Opposite keys cancel to zero and count as not moving.
		if (inputDirection.Length() > 0)
		{
			// Keeps diagonal speed equal to straight speed: right plus down gives (1,1), length
			// about 1.414, normalized to about (0.707,0.707).
			inputDirection = inputDirection.Normalized();
			lastDirection = inputDirection;
			isMoving = true;
		}
		else
		{
			isMoving = false;
		}
		
		// With no input this is zero, so the body stops at once instead of gliding.
		Velocity = inputDirection * CurrentSpeed;
		MoveAndSlide();
		
		UpdateAnimation();
	}
	
	private void UpdateAnimation()
	{
		if (animatedSprite == null) return;
		
		string targetAnimation;
		
		if (isMoving)
		{
			// Horizontal wins only when strictly larger, so an exact diagonal picks the vertical
			// animation.
			if (Mathf.Abs(lastDirection.X) > Mathf.Abs(lastDirection.Y))
			{
				targetAnimation = lastDirection.X > 0 ? "move_right" : "move_left";
			}
			else
			{
				targetAnimation = lastDirection.Y > 0 ? "move_down" : "move_up";
			}
		}
		else
		{
			if (Mathf.Abs(lastDirection.X) > Mathf.Abs(lastDirection.Y))
			{
				targetAnimation = lastDirection.X > 0 ? "idle_right" : "idle_left";
			}
			else
			{
				targetAnimation = lastDirection.Y > 0 ? "idle_down" : "idle_up";
			}
		}
		
		// Playing only on change keeps the running animation from restarting every physics tick.
		if (animatedSprite.Animation != targetAnimation)
		{
			animatedSprite.Play(targetAnimation);
		}
	}
	
	public bool IsMoving() => isMoving;
	public float GetSpeedMultiplier() => speedMultiplier;
	public PlayerCombatStateMachine GetCombatStateMachine() => combatStateMachine;
	public bool IsAttacking() => combatStateMachine?.IsAttacking() ?? false;
}
