/*
 * Keeps the player's combat and movement stats in a singleton node and pushes them onto the player
 * found in the current scene. When GameDataManager raises PlayerAttributesUpdated, its attributes
 * are fetched, deep-copied as a base snapshot, parsed into float fields and applied to the Player
 * node and its Health child. Equipping or unequipping a weapon first re-parses that snapshot, then
 * multiplies attack, range and attack speed by the weapon's values. Every load or weapon change
 * emits AttributesUpdated, and applying health also emits MaxHealthChanged and HealthChanged.
 */
using Godot;
using System;
using System.Collections.Generic;

#region PlayerAttributeManager
public partial class PlayerAttributeManager : Node
{
    /// <summary>
    /// Null until the first instance runs _Ready; any later instance frees itself and never
    /// replaces it.
    /// </summary>
    public static PlayerAttributeManager Instance => _instance;

    // Singleton instance
    private static PlayerAttributeManager _instance;

    #region Settings
    /// <summary>
    /// Range, attack speed and move speed arrive as multipliers on these bases, so an atk_range of
    /// 1.5 gives 5.0 * 1.5 = 7.5.
    /// </summary>
    private const float BASE_ATTACK_RANGE = 5.0f;
    private const float BASE_ATTACK_SPEED = 5.0f;
    private const float BASE_MOVE_SPEED = 200.0f;
    #endregion

    #region Attribute Containers
    /// <summary>
    /// _attributeData is the working set that ParseAttributeValues reads; _baseAttributes is a
    /// separate deep copy that ResetAttributesToBase restores from.
    /// </summary>
    private Godot.Collections.Dictionary _attributeData;
    private Godot.Collections.Dictionary _baseAttributes;
    private float _currentHP = 100.0f;
    private float _currentMaxHP = 100.0f;
    private float _currentAttack = 10.0f;
    private float _currentDefense = 5.0f;
    private float _currentAttackRange = BASE_ATTACK_RANGE;
    private float _currentAttackSpeed = BASE_ATTACK_SPEED;
    private float _currentMoveSpeed = BASE_MOVE_SPEED;
    #endregion

    #region Component References
    private Player _player;
    private Health _health;
    #endregion

    #region Equipment Tracking
    /// <summary>
    /// Null means no weapon, which makes UnequipWeapon return without doing anything.
    /// </summary>
    private Godot.Collections.Dictionary _currentWeapon = null;
    #endregion

    #region Signals
    [Signal]
    public delegate void AttributesUpdatedEventHandler();

    [Signal]
    public delegate void HealthChangedEventHandler(float newHealth);

    [Signal]
    public delegate void MaxHealthChangedEventHandler(float newMaxHealth);
    #endregion

    public override void _Ready()
    {
        if (_instance == null)
        {
            _instance = this;
            ProcessMode = ProcessModeEnum.Always;
            
            ConnectGameDataManagerSignals();
        }
        else
        {
            QueueFree();
        }
    }

    private void ConnectGameDataManagerSignals()
    {
        // Deferring to the end of the frame lets nodes readied later in the same frame set
        // GameDataManager.Instance before the lookup.
        CallDeferred(MethodName.DelayedConnectSignals);
    }
    
    private void DelayedConnectSignals()
    {
        if (GameDataManager.Instance != null)
        {
            GameDataManager.Instance.PlayerAttributesUpdated += OnPlayerAttributesUpdated;
            GD.Print("PlayerAttributeManager connected to GameDataManager signals");
        }
        else
        {
            // Retries every half second for as long as GameDataManager is missing, with no limit
            // on attempts.
            GetTree().CreateTimer(0.5f).Timeout += DelayedConnectSignals;
        }
    }
    
    private void OnPlayerAttributesUpdated()
    {
        if (GameDataManager.Instance != null)
        {
            var attributes = GameDataManager.Instance.GetAttributes();
            LoadPlayerAttributes(attributes);
        }
    }

    #region Public API

    public void LoadPlayerAttributes(Godot.Collections.Dictionary attributeData)
    {
        // The null path sets default fields but neither applies them to the player nor emits
        // AttributesUpdated, and keeps any earlier stored dictionaries.
        if (attributeData == null)
        {
            GD.Print("Attribute data is null, using default values");
            SetDefaultAttributes();
            return;
        }

        _attributeData = attributeData;
        GD.Print("Loading player attributes from server data...");

        // The copy is separate from the caller's dictionary, so later edits to that dictionary do
        // not change the base that weapon changes reset to.
        _baseAttributes = DeepCopyAttributes(_attributeData);
        ParseAttributeValues();
        ApplyAttributesToPlayer();

        // Emit signal
        EmitSignal(SignalName.AttributesUpdated);
        GD.Print($"Player attributes loaded and applied successfully - HP: {_currentMaxHP}, Attack: {_currentAttack}");
    }

    private void ParseAttributeValues()
    {
        if (_attributeData == null)
        {
            return;
        }

        // Parse basic attributes
        _currentMaxHP = GetAttributeCurrentValue("hp", 100.0f);
        // HP is refilled to the new maximum on every parse, which also happens on each weapon
        // change.
        _currentHP = _currentMaxHP;
        _currentAttack = GetAttributeCurrentValue("atk", 10.0f);
        _currentDefense = GetAttributeCurrentValue("def", 5.0f);

        // Parse multipliers and apply to base values
        float attackRangeMultiplier = GetAttributeCurrentValue("atk_range", 1.0f);
        _currentAttackRange = BASE_ATTACK_RANGE * attackRangeMultiplier;
        
        float attackSpeedMultiplier = GetAttributeCurrentValue("atk_speed", 1.0f);
        _currentAttackSpeed = BASE_ATTACK_SPEED * attackSpeedMultiplier;
        
        float moveSpeedMultiplier = GetAttributeCurrentValue("move_speed", 1.0f);
        _currentMoveSpeed = BASE_MOVE_SPEED * moveSpeedMultiplier;

        GD.Print($"Parsed attributes - HP: {_currentMaxHP}, Attack: {_currentAttack}, Defense: {_currentDefense}");
        GD.Print($"Range: {_currentAttackRange}, Speed: {_currentAttackSpeed}, MoveSpeed: {_currentMoveSpeed}");
    }

    /// <summary>
    /// Each attribute is its own dictionary holding a "current_value" key; for example {"atk":
    /// {"current_value": 12}} yields 12, and a missing outer or inner key yields defaultValue.
    /// </summary>
    private float GetAttributeCurrentValue(string attributeName, float defaultValue)
    {
        if (_attributeData?.ContainsKey(attributeName) == true)
        {
            var attribute = _attributeData[attributeName].AsGodotDictionary();
            if (attribute?.ContainsKey("current_value") == true)
            {
                return attribute["current_value"].AsSingle();
            }
        }
        return defaultValue;
    }

    private void SetDefaultAttributes()
    {
        _currentMaxHP = 100.0f;
        _currentHP = 100.0f;
        _currentAttack = 10.0f;
        _currentDefense = 5.0f;
        _currentAttackRange = BASE_ATTACK_RANGE;
        _currentAttackSpeed = BASE_ATTACK_SPEED;
        _currentMoveSpeed = BASE_MOVE_SPEED;

        GD.Print("Set default attribute values");
    }

    /// <summary>
    /// A null weapon is treated as an unequip request.
    /// </summary>
    public void EquipWeapon(Godot.Collections.Dictionary weaponData)
    {
        if (weaponData == null)
        {
            UnequipWeapon();
            return;
        }

        _currentWeapon = weaponData;
        // Resetting first makes weapon multipliers act on base values: with atk 10 and damage 1.5,
        // every equip gives 15 rather than 15 and then 22.5.
        ResetAttributesToBase();
        ApplyWeaponBonuses();
        ApplyAttributesToPlayer();
        
        // Emit signal
        EmitSignal(SignalName.AttributesUpdated);

        string weaponName = weaponData.ContainsKey("name") ? weaponData["name"].AsString() : "Unknown";
        GD.Print("Weapon equipped: " + weaponName);
    }

    public void UnequipWeapon()
    {
        if (_currentWeapon == null)
        {
            return;
        }

        _currentWeapon = null;
        ResetAttributesToBase();
        ApplyAttributesToPlayer();

        // Emit signal
        EmitSignal(SignalName.AttributesUpdated);

        GD.Print("Weapon unequipped");
    }

    /// <summary>
    /// Re-parses from the base copy when it exists, otherwise from the built-in defaults.
    /// </summary>
    private void ResetAttributesToBase()
    {
        // Without loaded base data the defaults are the base, so weapon multipliers never
        // compound on the current values.
        if (_baseAttributes != null)
        {
            _attributeData = DeepCopyAttributes(_baseAttributes);
            ParseAttributeValues();
        }
        else
        {
            SetDefaultAttributes();
        }
    }

    /// <summary>
    /// Weapon values are multipliers on the freshly reset stats; HP, defense and move speed are
    /// left unchanged.
    /// </summary>
    private void ApplyWeaponBonuses()
    {
        if (_currentWeapon == null) return;

        if (_currentWeapon.ContainsKey("damage"))
        {
            float damageMultiplier = _currentWeapon["damage"].AsSingle();
            _currentAttack *= damageMultiplier;
        }

        if (_currentWeapon.ContainsKey("range"))
        {
            float rangeMultiplier = _currentWeapon["range"].AsSingle();
            _currentAttackRange *= rangeMultiplier;
        }

        if (_currentWeapon.ContainsKey("attack_speed"))
        {
            float speedMultiplier = _currentWeapon["attack_speed"].AsSingle();
            _currentAttackSpeed *= speedMultiplier;
        }

        if (_currentWeapon.ContainsKey("special_effect"))
        {
            var specialEffect = _currentWeapon["special_effect"].AsGodotDictionary();
            ApplySpecialEffects(specialEffect);
        }

        GD.Print($"Applied weapon bonuses - Attack: {_currentAttack}, Range: {_currentAttackRange}, Speed: {_currentAttackSpeed}");
    }

    /// <summary>
    /// These multiply on top of the weapon's own multipliers: atk 10 with damage 1.2 and
    /// damage_multiplier 1.5 gives 10 * 1.2 * 1.5 = 18.
    /// </summary>
    private void ApplySpecialEffects(Godot.Collections.Dictionary effects)
    {
        if (effects == null) return;

        if (effects.ContainsKey("damage_multiplier"))
        {
            _currentAttack *= effects["damage_multiplier"].AsSingle();
        }

        if (effects.ContainsKey("range_multiplier"))
        {
            _currentAttackRange *= effects["range_multiplier"].AsSingle();
        }

        if (effects.ContainsKey("attack_speed_multiplier"))
        {
            _currentAttackSpeed *= effects["attack_speed_multiplier"].AsSingle();
        }
    }

    /// <summary>
    /// Round-tripping through JSON text builds new dictionaries at every nesting level, so the copy
    /// shares no inner dictionary with the source.
    /// </summary>
    private Godot.Collections.Dictionary DeepCopyAttributes(Godot.Collections.Dictionary source)
    {
        if (source == null)
        {
            return new Godot.Collections.Dictionary();
        }

        string jsonString = Json.Stringify(source);
        var json = new Json();
        json.Parse(jsonString);
        return json.Data.AsGodotDictionary();
    }
    #endregion

    #region Player Integration
    /// <summary>
    /// Health and speed are applied independently, each only if its component was found by the
    /// lookup.
    /// </summary>
    private void ApplyAttributesToPlayer()
    {
        FindPlayerComponents();

        if (_health != null)
        {
            ApplyHealthToPlayer();
        }

        if (_player != null)
        {
            ApplySpeedToPlayer();
        }

        GD.Print("Attributes applied to player components");
    }

    /// <summary>
    /// When the scene has no Player yet, this schedules ApplyAttributesToPlayer again at the end of
    /// the frame, so application repeats frame by frame until one appears.
    /// </summary>
    private void FindPlayerComponents()
    {
        // References to an earlier player are dropped; they are set again once a player is found.
        _player = null;
        _health = null;
        var currentScene = GetTree().CurrentScene;
        if (currentScene != null)
        {
            var playerNode = FindPlayerRecursive(currentScene);
            if (playerNode != null)
            {
                // Null if the found CharacterBody2D is not a Player; the Health child is still
                // looked up in that case.
                _player = playerNode as Player;
                // Health must be a direct child named exactly "Health" of the player node.
                _health = playerNode.GetNodeOrNull<Health>("Health");

                if (_player == null)
                {
                    GD.PrintErr("Player script component not found");
                }

                if (_health == null)
                {
                    GD.PrintErr("Health component not found");
                    return;
                }
            }
            else
            {
                GD.Print("Player node not found, deferring attribute application");
                CallDeferred(MethodName.ApplyAttributesToPlayer);
            }
        }
    }

    /// <summary>
    /// Depth-first search that returns the first node named "Player" that is a CharacterBody2D; a
    /// same-named node of another type still has its children searched.
    /// </summary>
    private CharacterBody2D FindPlayerRecursive(Node node)
    {
        if (node.Name == "Player")
        {
            if (node is CharacterBody2D character)
            {
                return character;
            }
        }

        foreach (Node child in node.GetChildren())
        {
            CharacterBody2D result = FindPlayerRecursive(child);
            if (result != null)
            {
                return result;
            }
        }

        return null;
    }


    private void ApplySpeedToPlayer()
    {
        if (_player == null)
        {
            return;
        }
        
        // The player gets a ratio rather than a speed: a move_speed multiplier of 1.25 gives 250 /
        // 200 = 1.25.
        float speedMultiplier = _currentMoveSpeed / BASE_MOVE_SPEED;
        // The method is looked up by name at runtime, so the player's script must define
        // SetSpeedMultiplier.
        _player.Call("SetSpeedMultiplier", speedMultiplier);
    }

    private void ApplyHealthToPlayer()
    {
        if (_health == null)
        {
            return;
        }
        
        float newMaxHealth = _currentMaxHP;

        _health.MaxHealth = newMaxHealth;
        // Current health is set to the new maximum, so every application fully heals the player.
        _health.CurrentHealth = newMaxHealth;

        // Emit signals
        EmitSignal(SignalName.MaxHealthChanged, newMaxHealth);
        EmitSignal(SignalName.HealthChanged, newMaxHealth);
    }
    #endregion

    #region Attribute Getters
    /// <summary>
    /// The getters return the cached fields and do not re-read the attribute data.
    /// </summary>
    public float GetCurrentHP() { return _currentHP; }
    public float GetCurrentMaxHP() { return _currentMaxHP; }
    public float GetCurrentAttack() { return _currentAttack; }
    public float GetCurrentDefense() { return _currentDefense; }
    public float GetCurrentSpeed() { return _currentMoveSpeed; }
    public float GetCurrentAttackRange() { return _currentAttackRange; }
    public float GetCurrentAttackSpeed() { return _currentAttackSpeed; }
    /// <summary>
    /// Critical rate and critical damage are fixed values that are not taken from the attribute
    /// data.
    /// </summary>
    public float GetCurrentCriticalRate() { return 5.0f; }
    public float GetCurrentCriticalDamage() { return 150.0f; }
    public Godot.Collections.Dictionary GetCurrentWeapon() { return _currentWeapon; }
    #endregion

    #region Public Methods
    /// <summary>
    /// Pulls the attributes from GameDataManager again and reapplies them; does nothing while
    /// GameDataManager.Instance is null.
    /// </summary>
    public void RefreshAttributes()
    {
        OnPlayerAttributesUpdated();
    }
    #endregion
}
#endregion
