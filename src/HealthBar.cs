using Godot;

/// <summary>
/// 生命值UI控制器 - 显示当前生命值和状态
/// </summary>
public partial class HealthBar : Control
{
	#region 节点引用
	[Export] private TextureRect healthMeter;  // 生命值显示条
	[Export] private Label healthLabel;         // 生命值数字
	[Export] private Control warningEffect;     // 低血量警告特效
	#endregion
	
	#region 生命值纹理
	private Texture2D[] healthTextures = new Texture2D[10]; // 红条纹理
	#endregion
	
	#region 数据存储
	private int maxHealth = 100;            // 最大生命值
	private int currentHealth = 100;        // 当前生命值
	private Tween healthTween;              // 生命值变化动画
	private bool isWarning = false;         // 是否为警告状态
	private Tween warningTween;             // 警告闪烁动画
	private Vector2? restPosition;
	#endregion
	
	/// <summary>
	/// 初始化 - 加载纹理和节点
	/// </summary>
	public override void _Ready()
	{
		// 获取节点引用
		healthMeter = GetNode<TextureRect>("HealthMeter");
		healthLabel = GetNode<Label>("HealthLabel");
		warningEffect = GetNode<Control>("WarningEffect");
		
		// 加载生命值纹理
		LoadHealthTextures();
		
		// 初始化动画组件
		healthTween = CreateTween();
		// The tween is killed at once so nothing runs before the first health change.
		healthTween.Kill();
		
		// 初始化警告效果
		warningEffect.Modulate = new Color(1, 1, 1, 0); // 透明度为0
	}
	
	/// <summary>
	/// 加载所有生命值纹理
	/// </summary>
	private void LoadHealthTextures()
	{
		// 加载10个红色生命值纹理
		for (int i = 0; i < 10; i++)
		{
			// Files are numbered red_meter01 to red_meter10, so i + 1 is padded to two digits.
			string path = $"res://assets/ui/healthBar/red_meter{(i + 1):D2}.png";
			healthTextures[i] = GD.Load<Texture2D>(path);
			
			if (healthTextures[i] == null)
			{
				GD.PrintErr("无法加载生命值纹理: " + path);
			}
		}
	}
	
	/// <summary>
	/// 初始化生命条 - 设置最大生命值
	/// </summary>
	public void Initialize(int maxHealthValue)
	{
		// This sets the display directly, with no animation and no warning check.
		maxHealth = maxHealthValue;
		currentHealth = maxHealthValue;
		
		// 更新显示
		UpdateHealthDisplay();
	}
	
	/// <summary>
	/// 更新生命值显示
	/// </summary>
	public void UpdateHealth(int newHealth)
	{
		// 确保在有效范围内
		newHealth = Mathf.Clamp(newHealth, 0, maxHealth);
		
		// An unchanged value does nothing, so no animation plays and the warning is not rechecked.
		if (newHealth != currentHealth)
		{
			// 触发生命值变化动画
			AnimateHealthChange(currentHealth, newHealth);
			
			// 更新当前生命值
			currentHealth = newHealth;
			
			// 检查是否低血量
			CheckWarningState();
		}
	}
	
	/// <summary>
	/// 生命值变化动画
	/// </summary>
	private void AnimateHealthChange(int fromHealth, int toHealth)
	{
		// 清除之前的动画
		if (healthTween != null)
		{
			// Killing the old tween stops any count or shake in progress. The new count starts
			// from the stored health, not from the number last shown.
			healthTween.Kill();
		}
		
		healthTween = CreateTween();
		// Parallel mode lets the number count and the shake run at once, so each shake step needs
		// its own SetDelay to play in sequence.
		healthTween.SetParallel(true);
		
		// 添加数字滚动效果
		float duration = 0.3f;
		healthTween.TweenMethod(
			Callable.From<float>(UpdateHealthDisplaySmooth), 
			fromHealth, 
			toHealth, 
			duration
		);
		
		// 如果是减血，添加震动效果
		if (toHealth < fromHealth)
		{
			// The shake is measured from the bar's resting position (where it stood at the first
			// damage) and always ends back on it, also when a new hit cuts a shake short.
			Vector2 startPos = restPosition ??= Position;
			healthTween.TweenMethod(
				Callable.From<Vector2>((pos) => { Position = pos; }), 
				startPos,
				startPos + new Vector2(5, 0),
				0.05f
			);
			healthTween.TweenMethod(
				Callable.From<Vector2>((pos) => { Position = pos; }), 
				startPos + new Vector2(5, 0),
				startPos + new Vector2(-5, 0),
				0.05f
			).SetDelay(0.05f);
			healthTween.TweenMethod(
				Callable.From<Vector2>((pos) => { Position = pos; }), 
				startPos + new Vector2(-5, 0),
				startPos,
				0.05f
			).SetDelay(0.1f);
		}
	}
	
	/// <summary>
	/// 平滑更新生命值显示(动画中间帧)
	/// </summary>
	private void UpdateHealthDisplaySmooth(float health)
	{
		// Midway values are rounded for display, so 42.6 shows as 43.
		int displayHealth = Mathf.RoundToInt(health);
		UpdateHealthDisplay(displayHealth);
	}
	
	/// <summary>
	/// 更新生命条显示 - 纹理和文本
	/// </summary>
	private void UpdateHealthDisplay(int? healthOverride = null)
	{
		// 获取要显示的生命值
		int displayHealth = healthOverride ?? currentHealth;
		
		// 计算应该显示的纹理索引 (0-9)
		int textureIndex = Mathf.Clamp(
			Mathf.RoundToInt((float)displayHealth / maxHealth * 9), 
			0, 
			9
		);
		
		// 更新纹理
		if (healthMeter != null && healthTextures[textureIndex] != null)
		{
			// The texture index scales health onto 0–9 and rounds, so 45/100 gives 4.05 and picks
			// texture 4, and only full health reaches texture 9.
			healthMeter.Texture = healthTextures[textureIndex];
		}
		
		// 更新文本显示
		if (healthLabel != null)
		{
			healthLabel.Text = $"{displayHealth}/{maxHealth}";
		}
	}
	
	/// <summary>
	/// 检查是否需要显示警告效果
	/// </summary>
	private void CheckWarningState()
	{
		// 当生命值低于30%时显示警告
		bool shouldWarn = (float)currentHealth / maxHealth <= 0.3f && currentHealth > 0;
		
		// The effect only starts or stops when the state flips. At zero health the warning turns
		// off, and 30/100 still counts as low.
		if (shouldWarn != isWarning)
		{
			isWarning = shouldWarn;
			
			if (isWarning)
			{
				StartWarningEffect();
			}
			else
			{
				StopWarningEffect();
			}
		}
	}
	
	/// <summary>
	/// 开始低血量警告效果
	/// </summary>
	private void StartWarningEffect()
	{
		if (warningEffect == null) return;
		
		// 创建闪烁动画
		Tween tween = CreateTween();
		// In Godot 4, zero loops means the tween repeats forever until it is killed.
		tween.SetLoops(0); // 无限循环
		warningTween = tween;
		
		// 红色闪烁效果
		tween.TweenProperty(warningEffect, "modulate:a", 0.7f, 0.5f);
		tween.TweenProperty(warningEffect, "modulate:a", 0.0f, 0.5f);
	}
	
	/// <summary>
	/// 停止低血量警告效果
	/// </summary>
	private void StopWarningEffect()
	{
		if (warningEffect == null) return;
		
		// 停止闪烁动画
		warningTween?.Kill();
		warningTween = null;
		
		// 创建淡出动画
		Tween tween = CreateTween();
		tween.TweenProperty(warningEffect, "modulate:a", 0.0f, 0.3f);
	}
	
	/// <summary>
	/// 获取当前生命值
	/// </summary>
	public int GetCurrentHealth()
	{
		return currentHealth;
	}
	
	/// <summary>
	/// 获取最大生命值
	/// </summary>
	public int GetMaxHealth()
	{
		return maxHealth;
	}
	
	/// <summary>
	/// 获取生命值百分比
	/// </summary>
	public float GetHealthPercent()
	{
		// This returns a value from 0 to 1 because health is clamped to the maximum.
		return (float)currentHealth / maxHealth;
	}
}
