/*
 * Keeps a health value clamped between zero and maxHealth. Damage, recovery and reset all pass
 * through the CurrentHealth setter, which emits HealthChanged only when the clamped value differs.
 * TakeDamage checks for zero afterwards, then emits PlayerDied and hands death handling to
 * GameStateManager.
 */
using Godot;

public partial class Health : Node
{
	public float maxHealth = 100f;
	
	private float currentHealth = 100f;

	[Signal]
	public delegate void HealthChangedEventHandler(float newHealth, float maxHealth);

	[Signal]
	public delegate void PlayerDiedEventHandler();

	public float CurrentHealth 
	{
		get => currentHealth;
		set
		{
			float previousHealth = currentHealth;
			currentHealth = Mathf.Clamp(value, 0, maxHealth);
			// Clamping can turn a change into a no-op: RecoverHealth(20) at 100 of 100 stays at
			// 100, so no signal is sent.
			if(previousHealth != currentHealth)
			{
				EmitSignal(SignalName.HealthChanged, currentHealth, maxHealth);
			}
		}
	}

	public float MaxHealth
	{
		get => maxHealth;
		set
		{
			maxHealth = Mathf.Max(1, value); // Ensure maxHealth is at least 1
		}
	}


	public void RecoverHealth(float amount)
	{
		CurrentHealth += amount;
	}

	public void Heal(float amount)
	{
      RecoverHealth(amount); // Just call RecoverHealth as behavior is the same
    }

	public void TakeDamage(float amount)
	{
		CurrentHealth -= amount;

		// This runs on every hit taken at zero health, even though the value no longer changes.
		if (CurrentHealth <= 0)
		{
			OnDeath();
		}
	}

	private void OnDeath()
	{
		EmitSignal(SignalName.PlayerDied);
		 // Call GameStateManager
		if (GameStateManager.Instance != null)
		{
			 GameStateManager.Instance.OnPlayerDeath();
		}
		else
		{
			GD.PrintErr("GameStateManager not found! Cannot handle player death properly.");
		}
	}

	public void ResetToFull()
	{
		CurrentHealth = MaxHealth;
	}
	public float GetCurrentHealth() => CurrentHealth;
	public float GetMaxHealth() => MaxHealth;
}
