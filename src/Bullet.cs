using Godot;

[ScriptPath("res://core/entitys/weapon/Bullet.cs")]
public partial class Bullet : Area2D
{
	private Vector2 direction;
	private float speed;
	private float damage;
	private float lifetime = 1.0f;
	private float currentLifetime = 0f;
	
	public override void _Ready()
	{
		try
		{
			// COLLISION DETECTION
			BodyEntered += OnBodyEntered;
			AreaEntered += OnAreaEntered;	 
			
			// Set collision layers (match Godot Editor setup)
			CollisionLayer = 16;  // Bullet layer (Layer 5)
			// A mask of 3 covers layers 1 and 2 only; bodies on other layers never raise
			// BodyEntered.
			CollisionMask = 3;    // Layers 1 and 2
			
			// FORCE VISIBILITY - Make bullet visible immediately
			ZIndex = 100;  // Very high z-index to ensure visibility
			Visible = true;
			Modulate = new Color(1, 1, 1, 1);
			
			// DEBUG: List all children
			for (int i = 0; i < GetChildCount(); i++)
			{
				var child = GetChild(i);
				var isVisible = (child is CanvasItem ci) ? ci.Visible : false;
				
				GD.Print($"   Child {i}: {child.Name} ({child.GetType().Name}), Visible={isVisible}");
			}
		}
		catch (System.Exception ex)
		{
			GD.PrintErr($"❌ Exception in Bullet._Ready(): {ex.Message}");
			GD.PrintErr($"❌ Stack trace: {ex.StackTrace}");
		}
	}
	
	// Accept optional texture and size to preserve them
	public void Initialize(Vector2 dir, float spd, float dmg, Texture2D bulletTexture = null, float bulletSize = 1.0f)
	{
		try
		{
			direction = dir.Normalized();
			speed = spd;
			damage = dmg;
			
			// Validate direction
			if (direction.Length() < 0.1f)
			{
				direction = Vector2.Right; // Default direction
				GD.PrintErr($"⚠️ Invalid direction, using default Vector2.Right");
			}
			
			// Setup bullet visuals with saved texture and size
			SetupBulletVisuals(bulletTexture, bulletSize);
			
			// Set rotation to match direction
			Rotation = Mathf.Atan2(direction.Y, direction.X);
			
			// FORCE VISIBILITY again after initialization
			Visible = true;
			Modulate = new Color(1, 1, 1, 1);
			
			// Spawn slightly forward from weapon to prevent self-collision
			// This gives bullet time to exit weapon collider
			GlobalPosition += direction * speed * 0.016f; // ~1 frame forward
		}
		catch (System.Exception ex)
		{
			GD.PrintErr($"❌ Exception in Bullet.Initialize(): {ex.Message}");
			GD.PrintErr($"❌ Stack trace: {ex.StackTrace}");
		}
	}
	
	// Setup bullet visuals and collision programmatically
	// Accept texture and size as parameters to preserve them
	private void SetupBulletVisuals(Texture2D bulletTexture, float bulletSize)
	{
		// Create Sprite2D if it doesn't exist
		var sprite = GetNodeOrNull<Sprite2D>("Sprite2D");
		if (sprite == null)
		{
			sprite = new Sprite2D();
			sprite.Name = "Sprite2D";
			AddChild(sprite);
		}
		
		// Set bullet texture and size (preserve passed parameters)
		if (bulletTexture != null)
		{
			sprite.Texture = bulletTexture;
		}
		else
		{
			// Try to load default bullet texture as last resort fallback
			if (sprite.Texture == null)
			{
				string defaultPath = "res://assets/sprites/weapons/bullets/bullet_basic_00.png";
				if (ResourceLoader.Exists(defaultPath))
				{
					sprite.Texture = GD.Load<Texture2D>(defaultPath);
				}
				else
				{
					GD.PrintErr($"❌ Default bullet texture not found: {defaultPath}");
				}
			}
		}
		
		sprite.Scale = Vector2.One * bulletSize;
		sprite.Visible = true;
		sprite.Modulate = new Color(1, 1, 1, 1);
		
		// Create CollisionShape2D if it doesn't exist
		SetupBulletCollision(bulletSize);
	}
	
	// Separate method for collision setup
	// Accept size parameter to match visual scale
	private void SetupBulletCollision(float bulletSize)
	{
		var collisionShape = GetNodeOrNull<CollisionShape2D>("CollisionShape2D");
		if (collisionShape == null)
		{
			collisionShape = new CollisionShape2D();
			collisionShape.Name = "CollisionShape2D";
			AddChild(collisionShape);
		}
		
		// Create circle collision shape matching bullet size
		var shape = new CircleShape2D();
		// Radius 6 at size 1.0; a size of 2.0 gives radius 12, matching the sprite scale set just
		// before.
		shape.Radius = 6.0f * bulletSize; // Scale collision radius with bullet size
		collisionShape.Shape = shape;
		collisionShape.Disabled = false;
	}
	
	public override void _PhysicsProcess(double delta)
	{
		// Move bullet
		Vector2 movement = direction * speed * (float)delta;
		GlobalPosition += movement;
		
		// Update lifetime
		currentLifetime += (float)delta;
		// Lifetime is counted in seconds of physics time, so the bullet lives 1.0 s whatever its
		// speed; at speed 600 it covers about 600 pixels before it is freed.
		if (currentLifetime >= lifetime)
		{
			DestroyBullet();
		}
	}
	
	private void OnBodyEntered(Node2D body)
	{
		// Check if hit an enemy
		if (body is Enemy enemy)
		{
			DealDamageToEnemy(enemy);
		}
		else if (body is CharacterBody2D || body is StaticBody2D || body is RigidBody2D)
		{
			// Only bodies whose name contains Wall, Obstacle or Ground, or that carry the
			// is_terrain meta, stop the bullet; other character, static or rigid bodies are passed
			// through.
			if (body.Name.ToString().Contains("Wall") || 
				body.Name.ToString().Contains("Obstacle") || 
				body.Name.ToString().Contains("Ground") ||
				body.HasMeta("is_terrain"))
			{
				DestroyBullet();
			}
		}
		else
		{
			DestroyBullet();
		}
	}
	
	private void OnAreaEntered(Area2D area)
	{
		GD.Print($"Bullet hit area: {area.Name} ({area.GetType().Name})");
	}
	
	private void DealDamageToEnemy(Enemy enemy)
	{
		// Validate enemy
		if (enemy == null || enemy.IsQueuedForDeletion())
		{
			DestroyBullet();
			return;
		}
		
		// Deal damage using combat system
		try
		{
			if (CombatSystem.Instance != null)
			{
				// Get player reference
				var player = GetPlayerReference();
				if (player != null)
				{
					// Calculate attack using combat system
					var attackResult = CombatSystem.Instance.CalculateAttack(player, enemy, damage, CombatSystem.DamageType.Physical);
					
					// Apply attack result
					CombatSystem.Instance.ApplyAttackResult(player, enemy, attackResult);
				}
				else
				{
					// Fallback: Direct damage if player reference not available
					if (enemy.HasMethod("TakeDamage"))
					{
						enemy.Call("TakeDamage", damage);
					}
				}
			}
			else
			{
				// Fallback: Direct damage if CombatSystem not available
				if (enemy.HasMethod("TakeDamage"))
				{
					enemy.Call("TakeDamage", damage);
				}
				else
				{
					GD.PrintErr($"❌ Enemy {enemy.Name} does not have TakeDamage method");
				}
			}
		}
		catch (System.Exception ex)
		{
			GD.PrintErr($"❌ Error dealing damage to enemy: {ex.Message}");
		}
		finally
		{
			// Destroy bullet on hit
			DestroyBullet();
		}
	}
	
	private Player GetPlayerReference()
	{
		// Try to get player from scene tree
		// Search the scene tree for the player
		var currentScene = GetTree().CurrentScene;
		if (currentScene != null)
		{
			// Try common paths
			var player = currentScene.GetNodeOrNull<Player>("Player");
			if (player != null)
			{
				return player;
			}
			
			// Try to find by recursive search
			return FindPlayerRecursive(currentScene);
		}
		return null;
	}
	
	/// <summary>
	/// Depth-first search returning the first Player found; cost grows with the size of the scene
	/// tree and it runs on every enemy hit that reaches it.
	/// </summary>
	private Player FindPlayerRecursive(Node node)
	{
		if (node is Player player)
		{
			return player;
		}
		
		foreach (Node child in node.GetChildren())
		{
			var found = FindPlayerRecursive(child);
			if (found != null)
			{
				return found;
			}
		}
		
		return null;
	}
	
	/// <summary>
	/// QueueFree can be reached more than once in the same frame, from lifetime expiry and a hit
	/// together.
	/// </summary>
	private void DestroyBullet()
	{
		GD.Print("Bullet destroyed");
		QueueFree();
	}
}
