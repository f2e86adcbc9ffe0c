/*
 * Runs one enemy as a small state machine (Idle, Chase, Attack, Hurt, Death) that is advanced
 * every physics frame, with movement and navigation-target updates following the state step. At
 * _Ready it rolls per-type stats, scales them by the game time reported by EnemySpawner.Instance,
 * and may apply a random tinted variant. It finds its target in the "players" group and damages it
 * through the player's "Health" child node or its TakeDamage method. The isAttacking flag and
 * lastAttackTime are shared by the state updates, movement, animation callbacks and public reset
 * methods. On death it hides the sprite, turns off collision, emits EnemyDied and frees itself.
 */
using Godot;
using System;

public partial class Enemy : CharacterBody2D
{
	/// <summary>
	/// Emitted by UpdateDeathState once the enemy has been in Death for more than 0.5 seconds, just
	/// before DestroyEnemy is queued with CallDeferred.
	/// </summary>
	[Signal]
	public delegate void EnemyDiedEventHandler(Enemy enemy);

	/// <summary>
	/// Emitted by DealDamageToPlayer after its range check passes and before damage is applied,
	/// carrying the enemy's current attackPower.
	/// </summary>
	[Signal]
	public delegate void EnemyAttackedEventHandler(Enemy enemy, float damage);

	/// <summary>
	/// Picks the stat block in InitializeAttributes and the animation name prefix. Both types
	/// overwrite the exported stat values below when _Ready runs.
	/// </summary>
	[Export]
	public EnemyType enemyType = EnemyType.Goblin;

	[Export]
	public float maxHP = 80f;

	/// <summary>
	/// Set equal to maxHP each time maxHP is rolled or scaled, lowered by TakeDamage, and clamped
	/// to 0 on death.
	/// </summary>
	[Export]
	public float currentHP;

	[Export]
	public float attackPower = 10f;

	[Export]
	public float moveSpeed = 120f;

	[Export]
	public float defense = 5f;

	[Export]
	public float attackRange = 50f;

	[Export]
	public float detectRange = 300f;

	[Export]
	public float attackSpeed = 2.5f;

	/// <summary>
	/// Remembers the state the enemy was in before it entered Hurt, so the hurt timer or the end of
	/// the hurt animation can return to it.
	/// </summary>
	private EnemyState currentState = EnemyState.Idle;
	private EnemyState previousState = EnemyState.Idle;
	/// <summary>
	/// Seconds since the last ChangeState. UpdateState advances it and ChangeState resets it.
	/// </summary>
	private float stateTimer = 0f;
	/// <summary>
	/// Seconds on the engine tick clock at the moment PerformAttack ran. It is compared against the
	/// same clock to clear a stuck isAttacking after 3 s in _PhysicsProcess or after 2 s in
	/// UpdateAttackState.
	/// </summary>
	private float lastAttackTime = 0f;
	private float hurtDuration = 0.3f;
	private float hurtTimer = 0f;

	private AnimatedSprite2D animatedSprite;
	private Area2D attackArea;
	private CollisionShape2D collisionShape;
	private Timer stateTimerNode;

	private Player targetPlayer;
	private Vector2 lastKnownPlayerPosition;

	private NavigationAgent2D navAgent;
	private float pathUpdateTimer = 0f;
	private const float PathUpdateInterval = 0.5f;

	/// <summary>
	/// Set by PerformAttack and blocks the next strike. It is cleared when an attack animation
	/// finishes, on a change to Hurt, Death, Chase or Idle, or by the stuck-attack timeouts.
	/// </summary>
	private bool isAttacking = false;
	private bool isDead = false;
	private float timeScaleFactor = 1.0f;
	/// <summary>
	/// Spans -2000 to 2000 on each axis. With the 50-unit margin in ClampToMapBounds, positions are
	/// kept between -1950 and 1950.
	/// </summary>
	private Rect2 mapBounds = new Rect2(-2000, -2000, 4000, 4000);
	/// <summary>
	/// When true, _PhysicsProcess does nothing at all. Set by SetGameOver and cleared by
	/// OnGameRestart.
	/// </summary>
	private bool gameOver = false;

	public enum EnemyState
	{
		/// <summary>
		/// Numbering starts at 1, so the default value 0 is not a named state. GetAnimationForState
		/// maps any unnamed state to the idle animation.
		/// </summary>
		Idle = 1,
		Chase,
		Attack,
		Hurt,
		Death
	}

	public enum EnemyType
	{
		Goblin,
		Skeleton
	}

	/// <summary>
	/// Components are fetched before attributes because ApplyVariant tints the sprite.
	/// ChangeState(Idle) then resets the timer and starts the idle animation.
	/// </summary>
	public override void _Ready()
	{
		AddToGroup("enemies");

		InitializeComponents();

		InitializeAttributes();

		SetupCollision();

		ChangeState(EnemyState.Idle);

		ConnectToGameTimeSystem();
	}

	private void InitializeComponents()
	{
		animatedSprite = GetNode<AnimatedSprite2D>("AnimatedSprite2D");
		attackArea = GetNode<Area2D>("AttackArea");
		collisionShape = GetNode<CollisionShape2D>("CollisionShape2D");
		navAgent = GetNode<NavigationAgent2D>("NavigationAgent2D");

		// One-shot timer created in code. Its Timeout handler, OnStateTimerTimeout, has an empty
		// body.
		stateTimerNode = new Timer();
		AddChild(stateTimerNode);
		stateTimerNode.OneShot = true;
		stateTimerNode.Timeout += OnStateTimerTimeout;

		if (animatedSprite != null)
		{
			animatedSprite.AnimationFinished += OnAnimationFinished;
		}

		if (navAgent != null)
		{
			// The agent counts a path point or the target as reached within 4 units.
			navAgent.PathDesiredDistance = 4.0f;
			navAgent.TargetDesiredDistance = 4.0f;
		}
	}

	private void InitializeAttributes()
	{
		switch (enemyType)
		{
			case EnemyType.Goblin:
				// GD.Randf returns a value from 0 to 1, so a Goblin's maxHP falls between 30 and
				// 40, its attackPower between 8 and 12, and so on for each rolled stat.
				maxHP = 30f + GD.Randf() * 10f;
				attackPower = 8f + GD.Randf() * 4f;
				moveSpeed = 90f + GD.Randf() * 20f;
				defense = 2f + GD.Randf() * 2f;
				attackRange = 50f;
				detectRange = 250f;
				attackSpeed = 1.0f;
				break;

			case EnemyType.Skeleton:
				maxHP = 40f + GD.Randf() * 15f;
				attackPower = 15f + GD.Randf() * 5f;
				moveSpeed = 80f + GD.Randf() * 15f;
				defense = 1f + GD.Randf() * 2f;
				attackRange = 55f;
				detectRange = 230f;
				attackSpeed = 0.8f;
				break;
		}

		currentHP = maxHP;

		ApplyTimeScaling();
	}

	/// <summary>
	/// Multipliers grow with game minutes up to caps. At 10 minutes health is x1.2, damage x1.3 and
	/// speed x1.1. The caps are reached at 50 minutes for health (x2) and damage (x2.5) and at 120
	/// minutes for speed (x2.2). Without a spawner instance, neither the scaling nor a variant is
	/// applied.
	/// </summary>
	private void ApplyTimeScaling()
	{
		if (EnemySpawner.Instance != null)
		{
			float gameMinutes = EnemySpawner.Instance.GetGameTimeMinutes();

			float healthFactor = 1.0f + Mathf.Min(gameMinutes * 0.02f, 1.0f);
			float damageFactor = 1.0f + Mathf.Min(gameMinutes * 0.03f, 1.5f);
			float speedFactor = 1.0f + Mathf.Min(gameMinutes * 0.01f, 1.2f);

			maxHP *= healthFactor;
			currentHP = maxHP;

			attackPower *= damageFactor;

			moveSpeed *= speedFactor;

			ApplyVariant();
		}
	}

	private void ApplyVariant()
	{
		// A single roll picks the variant: below 0.05 (5%) purple, 0.05 to 0.15 (10%) red, 0.15 to
		// 0.3 (15%) gray and weaker, otherwise (70%) no change. For example, a 36 HP purple enemy
		// ends up with 180 HP.
		float variantRoll = GD.Randf();
		
		
		if (variantRoll < 0.05f)
		{
			maxHP *= 5.0f;
			currentHP = maxHP;
			
			attackPower *= 2.5f;
			
			moveSpeed *= 1.8f;
			
			attackSpeed *= 1.5f;
			attackRange *= 1.2f;
			detectRange *= 1.3f;
			
			
			ModulateSprite(Colors.Purple);
		}
		
		else if (variantRoll < 0.15f)
		{
			maxHP *= 1.2f;
			currentHP = maxHP;
			attackPower *= 1.3f;
			moveSpeed *= 1.1f;
			attackSpeed *= 1.2f;
			attackRange *= 1.05f;
			detectRange *= 1.1f;
			
			ModulateSprite(Colors.Red);
		}
		
		else if (variantRoll < 0.3f)
		{
			maxHP *= 0.8f;
			currentHP = maxHP;
			attackPower *= 0.8f;
			moveSpeed *= 0.9f;
			
			ModulateSprite(Colors.Gray);
		}
	}

	private void ModulateSprite(Color color)
	{
		if (animatedSprite != null)
		{
			animatedSprite.Modulate = color;
		}
	}

	private void SetupCollision()
	{
		// These are bit values: layer value 2 is physics layer 2, and mask 5 (4 + 1) covers layers
		// 1 and 3.
		CollisionLayer = 2;
		CollisionMask = 5;

		if (attackArea != null)
		{
			attackArea.BodyEntered += OnAttackAreaEntered;
			attackArea.BodyExited += OnAttackAreaExited;
		}
	}

	private void ConnectToGameTimeSystem()
	{
		CallDeferred(nameof(DelayedConnectToSpawner));
	}

	private void DelayedConnectToSpawner()
	{
	}

	/// <summary>
	/// A dead enemy only runs the state machine, which counts down the Death delay. A live one
	/// first releases an attack flag held for more than 3 s, then updates state, movement and the
	/// navigation target.
	/// </summary>
	public override void _PhysicsProcess(double delta)
	{
		if (gameOver)
			return;
			
		if (isDead)
		{
			UpdateState(delta);
			return;
		}

		if (isAttacking)
		{
			float timeSinceAttackStart = Time.GetTicksMsec() / 1000f - lastAttackTime;
			if (timeSinceAttackStart > 3.0f)
			{
				GD.Print("Attack state stuck, resetting");
				isAttacking = false;
			}
		}

		UpdateState(delta);
		UpdateMovement(delta);

		UpdatePathfinding(delta);
	}

	private void UpdateState(double delta)
	{
		stateTimer += (float)delta;

		switch (currentState)
		{
			case EnemyState.Idle:
				UpdateIdleState(delta);
				break;
			case EnemyState.Chase:
				UpdateChaseState(delta);
				break;
			case EnemyState.Attack:
				UpdateAttackState(delta);
				break;
			case EnemyState.Hurt:
				UpdateHurtState(delta);
				break;
			case EnemyState.Death:
				UpdateDeathState(delta);
				break;
		}
	}

	private void UpdateIdleState(double delta)
	{
		FindPlayer();

		if (targetPlayer != null)
		{
			float distanceToPlayer = GlobalPosition.DistanceTo(targetPlayer.GlobalPosition);

			if (distanceToPlayer <= detectRange)
			{
				ChangeState(EnemyState.Chase);
				return;
			}
		}

		// The wait threshold is drawn again every frame between 3 and 8 s. Once stateTimer passes
		// it, the timer restarts and the enemy stays in Idle.
		if (stateTimer > GD.RandRange(3.0, 8.0))
		{
			float randomChance = GD.Randf();
			stateTimer = 0f;
		}
	}

	/// <summary>
	/// Goes to Attack within 1.1 times attackRange (55 for a 50 range) and gives up beyond 2.5
	/// times detectRange (625 for 250). That give-up distance is well past the range that started
	/// the chase.
	/// </summary>
	private void UpdateChaseState(double delta)
	{
		if (targetPlayer == null)
		{
			FindPlayer();
			if (targetPlayer == null)
			{
				ChangeState(EnemyState.Idle);
				return;
			}
		}

		// Check if player is still valid
		if (!GodotObject.IsInstanceValid(targetPlayer) || targetPlayer.IsQueuedForDeletion())
		{
			// A freed or queued-for-deletion player is dropped before any of its properties are
			// read.
			targetPlayer = null;
			ChangeState(EnemyState.Idle);
			return;
		}

		// Catches a player whose native object has been disposed after the validity check passed.
		try
		{
			float distanceToPlayer = GlobalPosition.DistanceTo(targetPlayer.GlobalPosition);

			if (distanceToPlayer <= attackRange * 1.1f)
			{
				ChangeState(EnemyState.Attack);
				return;
			}
			else if (distanceToPlayer > detectRange * 2.5f)
			{
				ChangeState(EnemyState.Idle);
				return;
			}

			lastKnownPlayerPosition = targetPlayer.GlobalPosition;
		}
		catch (ObjectDisposedException)
		{
			targetPlayer = null;
			ChangeState(EnemyState.Idle);
			return;
		}

		if (isAttacking)
		{
			isAttacking = false;
		}
	}

	/// <summary>
	/// Goes back to Chase beyond 2 times attackRange and strikes within 1.2 times. Between those
	/// two distances the state holds while UpdateMovement creeps closer.
	/// </summary>
	private void UpdateAttackState(double delta)
	{
		if (targetPlayer == null)
		{
			ChangeState(EnemyState.Idle);
			return;
		}

		// Check if player is still valid
		if (!GodotObject.IsInstanceValid(targetPlayer) || targetPlayer.IsQueuedForDeletion())
		{
			targetPlayer = null;
			ChangeState(EnemyState.Idle);
			return;
		}

		try
		{
			float distanceToPlayer = GlobalPosition.DistanceTo(targetPlayer.GlobalPosition);

			if (distanceToPlayer > attackRange * 2.0f)
			{
				isAttacking = false;
				ChangeState(EnemyState.Chase);
				return;
			}

			if (!isAttacking && distanceToPlayer <= attackRange * 1.2f)
			{
				PerformAttack();
			}
		}
		catch (ObjectDisposedException)
		{
			targetPlayer = null;
			isAttacking = false;
			ChangeState(EnemyState.Idle);
			return;
		}

		if (isAttacking)
		{
			float timeSinceAttackStart = Time.GetTicksMsec() / 1000f - lastAttackTime;
			if (timeSinceAttackStart > 2.0f)
			{
				GD.PrintErr("Attack state stuck, forcing reset");
				isAttacking = false;
			}
		}
	}

	private void UpdateHurtState(double delta)
	{
		// Hurt ends after hurtDuration (0.3 s) of accumulated frame time, unless the hurt
		// animation finishes first.
		hurtTimer += (float)delta;

		if (hurtTimer >= hurtDuration)
		{
			ChangeState(previousState);
		}
	}

	private void UpdateDeathState(double delta)
	{
		if (!isDead)
		{
			isDead = true;
		}

		// Death waits 0.5 s after the state was entered, then emits EnemyDied and queues
		// DestroyEnemy.
		if (stateTimer > 0.5f)
		{
			EmitSignal(SignalName.EnemyDied, this);
			CallDeferred(nameof(DestroyEnemy));
		}
	}

	private void ChangeState(EnemyState newState)
	{
		// Death is final: no later request changes the state, including those from
		// OnPlayerDestroyed and OnGameRestart.
		if (currentState == EnemyState.Death)
		{
			return;
		}

		// previousState is saved only when entering Hurt from another state, so repeated hits
		// cannot make Hurt return to Hurt.
		if (newState == EnemyState.Hurt && currentState != EnemyState.Hurt)
		{
			previousState = currentState;
		}

		currentState = newState;
		stateTimer = 0f;

		switch (newState)
		{
			case EnemyState.Hurt:
				hurtTimer = 0f;
				isAttacking = false;
				UpdateAnimation();
				break;

			case EnemyState.Death:
				isDead = true;
				isAttacking = false;
				DisableCollision();
				HandleDeathState();
				break;

			case EnemyState.Attack:
				UpdateAnimation();

				if (targetPlayer != null && !isAttacking)
				{
					float distanceToPlayer = GlobalPosition.DistanceTo(targetPlayer.GlobalPosition);
					if (distanceToPlayer <= attackRange * 1.2f)
					{
						// Deferred so the strike happens after the current frame's processing.
						// PerformAttack's own isAttacking guard stops a second strike if one has
						// already started.
						CallDeferred(nameof(PerformAttack));
					}
				}
				break;

			case EnemyState.Chase:
				isAttacking = false;
				UpdateAnimation();
				break;

			case EnemyState.Idle:
				isAttacking = false;
				UpdateAnimation();
				break;
		}
	}

	/// <summary>
	/// The sprite is reset and hidden right away rather than playing a death animation, and the
	/// body stops moving.
	/// </summary>
	private void HandleDeathState()
	{
		if (animatedSprite != null)
		{
			animatedSprite.Stop();
			animatedSprite.FlipH = false;
			animatedSprite.FlipV = false;
			animatedSprite.Scale = Vector2.One;
			animatedSprite.Visible = false;
		}

		Velocity = Vector2.Zero;
	}

	private void UpdateAnimation()
	{
		if (animatedSprite == null) return;

		string animName = GetAnimationForState();

		// A finished animation (an attack picked twice in a row) is played again.
		if (animatedSprite.Animation != animName || !animatedSprite.IsPlaying())
		{
			animatedSprite.Stop();
			animatedSprite.Play(animName);
		}
	}

	private string GetAnimationForState()
	{
		string prefix = (enemyType == EnemyType.Goblin) ? "goblin_" : "skeleton_";

		switch (currentState)
		{
			case EnemyState.Idle:
				return prefix + "idle";
			case EnemyState.Chase:
				return prefix + "run";
			case EnemyState.Attack:
				return GetAttackAnimation();
			case EnemyState.Hurt:
				return prefix + "hurt";
			case EnemyState.Death:
				return prefix + "death";
			default:
				return prefix + "idle";
		}
	}

	private string GetAttackAnimation()
	{
		if (enemyType == EnemyType.Goblin)
		{
			string[] attacks = { "goblin_attack_sword", "goblin_attack_axe", "goblin_attack_mining" };
			// The integer GD.RandRange includes both ends, so index 0, 1 or 2 is picked with equal
			// chance.
			int randomIndex = GD.RandRange(0, attacks.Length - 1);
			return attacks[randomIndex];
		}
		else
		{
			return "skeleton_attack_axe";
		}
	}

	/// <summary>
	/// Damage is applied at the start of the attack, not when the animation ends, so each
	/// PerformAttack call hits at most once.
	/// </summary>
	private void PerformAttack()
	{
		// Don't attack if we're already attacking
		if (isAttacking)
			return;
			
		isAttacking = true;
		lastAttackTime = Time.GetTicksMsec() / 1000f;

		FacePlayer();
		UpdateAnimation();

		DealDamageToPlayer();
	}

	private void FacePlayer()
	{
		// The target is cleared only when it is invalid. A missing sprite just skips the flip and
		// keeps the target.
		if (targetPlayer == null || animatedSprite == null || !GodotObject.IsInstanceValid(targetPlayer) || targetPlayer.IsQueuedForDeletion()) 
		{
			if (targetPlayer != null && (!GodotObject.IsInstanceValid(targetPlayer) || targetPlayer.IsQueuedForDeletion())) 
			{
				targetPlayer = null; 
			}
			return;
		}

		try 
		{
			Vector2 direction = (targetPlayer.GlobalPosition - GlobalPosition).Normalized();

			if (direction.X < 0)
			{
				animatedSprite.FlipH = true;
			}
			else
			{
				animatedSprite.FlipH = false;
			}
		}
		catch (ObjectDisposedException) 
		{
			targetPlayer = null;
		}
	}

	/// <summary>
	/// Range is checked again at 1.2 times attackRange. Damage goes to the "Health" child when one
	/// is found, otherwise to a TakeDamage method called by name, and any exception from these
	/// calls is logged rather than thrown.
	/// </summary>
	private void DealDamageToPlayer()
	{
		if (targetPlayer == null || !GodotObject.IsInstanceValid(targetPlayer) || targetPlayer.IsQueuedForDeletion()) {
            targetPlayer = null;
            return;
        }

		try 
		{
			float distance = GlobalPosition.DistanceTo(targetPlayer.GlobalPosition);
            if (distance > attackRange * 1.2f) {
                return;
            }

            EmitSignal(SignalName.EnemyAttacked, this, attackPower);

            try
            {
                var healthComponent = targetPlayer.GetNode<Health>("Health");
                if (healthComponent != null)
                {
                    healthComponent.TakeDamage(attackPower);
                }
                else if (targetPlayer.HasMethod("TakeDamage"))
                {
                    targetPlayer.Call("TakeDamage", attackPower);
                }
                else
                {
                    GD.PrintErr("Enemy failed to deal damage: no valid damage method found on player");
                }
            }
            catch (Exception ex)
            {
                GD.Print($"Enemy attack error: {ex.Message}");
            }
        }
        catch (ObjectDisposedException) 
        {
            targetPlayer = null;
        }
	}

	public void TakeDamage(float damage)
	{
		if (isDead)
			return;

		// Defense is subtracted, with a minimum of 1. For example, 12 damage against 3 defense
		// deals 9, while 2 damage deals 1.
		float actualDamage = Mathf.Max(1f, damage - defense);
		currentHP -= actualDamage;

		// HP that reaches exactly 0 counts as death.
		if (currentHP > 0)
		{
			ChangeState(EnemyState.Hurt);
		}
		else
		{
			currentHP = 0;
			ChangeState(EnemyState.Death);
		}

		ShowDamageNumber(actualDamage);
	}

	private void ShowDamageNumber(float damage)
	{
	}

	private void UpdateMovement(double delta)
	{
		// Dead or hurt enemies keep their Velocity and are not moved here.
		if (isDead || currentState == EnemyState.Hurt)
			return;

		Vector2 targetVelocity = Velocity;

		if (currentState == EnemyState.Chase && targetPlayer != null)
		{
			float distanceToPlayer = GlobalPosition.DistanceTo(targetPlayer.GlobalPosition);

			// With attackRange 50: the enemy stops at 55 or closer, moves at 30% speed from 55 to
			// 75, at 50% from 75 to 100, and at full speed beyond that.
			if (distanceToPlayer > attackRange * 1.1f)
			{
				Vector2 direction = (targetPlayer.GlobalPosition - GlobalPosition).Normalized();
				
				targetVelocity = direction * moveSpeed;

				if (distanceToPlayer < attackRange * 1.5f)
				{
					targetVelocity *= 0.3f;
				}
				else if (distanceToPlayer < attackRange * 2.0f)
				{
					targetVelocity *= 0.5f;
				}

				FacePlayer();
			}
			else
			{
				targetVelocity = Vector2.Zero;
			}
		}
		else if (currentState == EnemyState.Attack && targetPlayer != null)
		{
			float distanceToPlayer = GlobalPosition.DistanceTo(targetPlayer.GlobalPosition);
			// The 40-unit threshold is fixed, so it does not scale with attackRange.
			float minDistance = 40f;

			// Inside 40 units the enemy backs off slowly. Beyond its 1.2x strike range it creeps
			// closer, otherwise it holds still while attacking.
			if (distanceToPlayer < minDistance)
			{
				Vector2 moveAway = (GlobalPosition - targetPlayer.GlobalPosition).Normalized();
				targetVelocity = moveAway * moveSpeed * 0.2f;
			}
			else if (distanceToPlayer > attackRange * 1.2f)
			{
				Vector2 moveCloser = (targetPlayer.GlobalPosition - GlobalPosition).Normalized();
				targetVelocity = moveCloser * moveSpeed * 0.2f;
			}
			else
			{
				targetVelocity = Vector2.Zero;
			}
		}
		else
		{
			// In other states the enemy slows by 4 times moveSpeed per second, so it comes to a
			// stop from full speed in about 0.25 s.
			targetVelocity = targetVelocity.MoveToward(Vector2.Zero, moveSpeed * 4.0f * (float)delta);
		}

		Velocity = targetVelocity;
		MoveAndSlide();

		// Runs after MoveAndSlide. A body pushed outside the bounds is placed back inside them and
		// its velocity is zeroed.
		ClampToMapBounds();
	}

	private void UpdatePathfinding(double delta)
	{
		if (currentState != EnemyState.Chase || targetPlayer == null)
			return;

		if (!GodotObject.IsInstanceValid(targetPlayer) || targetPlayer.IsQueuedForDeletion())
		{
			targetPlayer = null;
			return;
		}

		pathUpdateTimer += (float)delta;

		// The navigation target is updated at most every 0.5 s while chasing. This method only
		// sets the target; movement is computed in UpdateMovement.
		if (pathUpdateTimer >= PathUpdateInterval)
		{
			pathUpdateTimer = 0f;

			if (navAgent != null)
			{
				try
				{
					navAgent.TargetPosition = targetPlayer.GlobalPosition;
				}
				catch (ObjectDisposedException)
				{
					targetPlayer = null;
				}
			}
		}
	}

	/// <summary>
	/// A still-valid current target is kept. Otherwise the first valid Player in the "players"
	/// group, in group order, is chosen.
	/// </summary>
	private void FindPlayer()
	{
		if (targetPlayer != null && GodotObject.IsInstanceValid(targetPlayer) && !targetPlayer.IsQueuedForDeletion())
			return;

		targetPlayer = null;

		var players = GetTree().GetNodesInGroup("players");

		if (players.Count > 0)
		{
			foreach (var node in players)
			{
				Player player = node as Player;
				if (player != null && GodotObject.IsInstanceValid(player) && !player.IsQueuedForDeletion())
				{
					targetPlayer = player;
					return;
				}
			}
		}
	}

	private void DisableCollision()
	{
		if (collisionShape != null)
		{
			// Deferred so the collision shape, monitoring and layer changes apply after the
			// current physics step rather than in the middle of it.
			collisionShape.SetDeferred("disabled", true);
		}

		if (attackArea != null)
		{
			attackArea.SetDeferred("monitoring", false);
			attackArea.SetDeferred("monitorable", false);
		}

		SetDeferred("collision_layer", 0);
		SetDeferred("collision_mask", 0);
	}

	private void ClampToMapBounds()
	{
		Vector2 position = GlobalPosition;
		Vector2 clampedPosition = new Vector2(
			Mathf.Clamp(position.X, mapBounds.Position.X + 50, mapBounds.Position.X + mapBounds.Size.X - 50),
			Mathf.Clamp(position.Y, mapBounds.Position.Y + 50, mapBounds.Position.Y + mapBounds.Size.Y - 50)
		);

		if (position != clampedPosition)
		{
			GlobalPosition = clampedPosition;
			Velocity = Vector2.Zero;
		}
	}

	/// <summary>
	/// Processing is stopped and the enemy leaves the "enemies" group before QueueFree, so group
	/// lookups stop finding it.
	/// </summary>
	private void DestroyEnemy()
	{
		isDead = true;
		SetPhysicsProcess(false);
		SetProcess(false);

		if (IsInGroup("enemies"))
		{
			RemoveFromGroup("enemies");
		}

		targetPlayer = null;
		QueueFree();
	}

	private void OnAttackAreaEntered(Node2D body)
	{
		// Any Player that enters the attack area becomes the target, replacing whichever target
		// was set before.
		if (body is Player player)
		{
			targetPlayer = player;
		}
	}

	private void OnAttackAreaExited(Node2D body)
	{
	}

	private void OnStateTimerTimeout()
	{
	}

	private void OnAnimationFinished()
	{
		if (isDead)
		{
			return;
		}

		string currentAnimName = animatedSprite?.Animation ?? "";

		// When an attack animation ends in Attack, the attack flag is cleared. If the target is
		// beyond 1.5 times attackRange, the enemy chases when within 1.5 times detectRange and
		// otherwise goes idle. If the target is closer, it stays in Attack.
		if (currentAnimName.Contains("attack") || currentAnimName.Contains("attach"))
		{
			if (currentState == EnemyState.Attack)
			{
				isAttacking = false;

				if (targetPlayer != null && GodotObject.IsInstanceValid(targetPlayer) && !targetPlayer.IsQueuedForDeletion())
				{
					try
					{
						float distanceToPlayer = GlobalPosition.DistanceTo(targetPlayer.GlobalPosition);

						if (distanceToPlayer > attackRange * 1.5f)
						{
							if (distanceToPlayer <= detectRange * 1.5f)
							{
								ChangeState(EnemyState.Chase);
							}
							else
							{
								ChangeState(EnemyState.Idle);
							}
						}
					}
					catch (ObjectDisposedException)
					{
						targetPlayer = null;
						ChangeState(EnemyState.Idle);
					}
				}
				else
				{
					targetPlayer = null;
					ChangeState(EnemyState.Idle);
				}
			}
		}
		else if (currentAnimName.Contains("hurt"))
		{
			if (currentState == EnemyState.Hurt)
			{
				// Ending the hurt animation returns to the saved state, even if hurtDuration has
				// not yet passed.
				ChangeState(previousState);
			}
		}
		else if (currentAnimName.Contains("death"))
		{
			if (currentState == EnemyState.Death)
			{
				CallDeferred(nameof(DestroyEnemy));
			}
		}
	}

	public EnemyState GetCurrentState()
	{
		return currentState;
	}

	public bool IsDead()
	{
		return isDead;
	}

	public float GetHealthPercentage()
	{
		// Gives 1.0 at full health and 0.0 at death.
		return currentHP / maxHP;
	}

	public void SetGameOver()
	{
		gameOver = true;
	}
	
	/// <summary>
	/// Drops the target and the attack flag. The Idle change is skipped for a dead enemy, and
	/// ChangeState ignores it in Death anyway.
	/// </summary>
	public void OnPlayerDestroyed()
	{
		targetPlayer = null;
		isAttacking = false;
		
		if (!isDead)
		{
			ChangeState(EnemyState.Idle);
		}
	}
	
	/// <summary>
	/// Also clears gameOver so _PhysicsProcess resumes. A dead enemy stays dead.
	/// </summary>
	public void OnGameRestart()
	{
		targetPlayer = null;
		isAttacking = false;
		gameOver = false;
		
		if (!isDead)
		{
			ChangeState(EnemyState.Idle);
		}
	}
}
