/*
 * Holds the player's game state, received from a WebSocket server, in one node: gem and gold
 * counts, the backpack, attribute and system-setting dictionaries, and a list of item resources
 * built from owned backpack entries. The first instance to become ready registers itself as
 * Instance and defers hooking WebSocketClient signals, retrying every half second until a client
 * exists. Authentication triggers a game-data request; the reply is parsed by SetGameData, then
 * DistributeGameDataToSystems emits signals, rebuilds the inventory and pushes settings to a menu
 * node. Purchases and upgrades spend gems first, change the stored dictionaries in place and emit
 * signals so other nodes can refresh.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Globalization;
using Godot.Collections;

public partial class GameDataManager : Node
{
    /// <summary>
    /// Set only by the first node that reaches _Ready; any later GameDataManager frees itself and
    /// leaves this value unchanged.
    /// </summary>
    private static GameDataManager _instance;
    public static GameDataManager Instance => _instance;
    
    /// <summary>
    /// Whole payload last accepted by SetGameData; UpdateGemCount writes gem_cnt back into it and
    /// UpdateSystemSettings writes sys_setting back, but gold changes are not written here.
    /// </summary>
    private Godot.Collections.Dictionary _gameData;
    /// <summary>
    /// Read from gem_cnt on load; UpdateGemCount keeps it at zero or above.
    /// </summary>
    private int _gemCount = 0;
    private int _goldCount = 0;
    /// <summary>
    /// Expected shape: "weapons" maps type keys such as "guns", "swords" or "bullets" to arrays of
    /// dictionaries with at least "id" and "own"; purchases flip "own" in place.
    /// </summary>
    private Godot.Collections.Dictionary _backpack;
    /// <summary>
    /// Maps attribute names to dictionaries read by UpgradeAttribute and RecalculateAttributeValue
    /// (current_level, max_level, base_value, growth_type, growth_params, current_value).
    /// </summary>
    private Godot.Collections.Dictionary _attributes;
    private Godot.Collections.Dictionary _systemSettings;
    /// <summary>
    /// Cleared and rebuilt from owned backpack entries by ApplyBackpackToInventory, and appended to
    /// by weapon and bullet purchases in between.
    /// </summary>
    private List<ItemResource> _inventory = new List<ItemResource>();
    
    [Signal]
    public delegate void GameDataUpdatedEventHandler();
    
    [Signal]
    public delegate void GemsUpdatedEventHandler(int newGemCount);
    
    [Signal]
    public delegate void WeaponPurchasedEventHandler(string weaponId);
    
    [Signal]
    public delegate void AttributeUpgradedEventHandler(string attributeName);
    
    [Signal]
    public delegate void PlayerAttributesUpdatedEventHandler();
    
    [Signal]
    public delegate void BackpackUpdatedEventHandler();

    [Signal]
    public delegate void SystemSettingsLoadedEventHandler();
    
    /// <summary>
    /// Emitted during a successful purchase with the id and type key, so inventory code elsewhere
    /// can add the weapon.
    /// </summary>
    [Signal]
    public delegate void WeaponShouldBeAddedToInventoryEventHandler(string weaponId, string weaponType);
    
    /// <summary>
    /// Keeps a single live instance: the first one claims _instance, any duplicate removes itself
    /// at the end of the frame.
    /// </summary>
    public override void _Ready()
    {
        if (_instance == null)
        {
            _instance = this;
            GD.Print("GameDataManager initialized");
            ConnectWebSocketSignals();
        }
        else
        {
            QueueFree();
        }
    }
    
    private void ConnectWebSocketSignals()
    {
        // Deferred to idle time so a WebSocketClient created later in the same frame has a chance
        // to set its Instance first.
        CallDeferred(nameof(DelayedConnectWebSocketSignals));
    }
    
    private void DelayedConnectWebSocketSignals()
    {
        // Until the client exists, each call schedules one 0.5 second one-shot timer that calls
        // this method again; there is no retry limit.
        if (WebSocketClient.Instance != null)
        {
            WebSocketClient.Instance.GameDataReceived += OnGameDataReceivedFromWebSocket;
            WebSocketClient.Instance.Authenticated += OnWebSocketAuthenticated;
            
            GD.Print("GameDataManager connected to WebSocket signals");
        }
        else
        {
            GetTree().CreateTimer(0.5).Timeout += DelayedConnectWebSocketSignals;
        }
    }
    
    /// <summary>
    /// Only asks for the data; the reply arrives later through the GameDataReceived handler below.
    /// </summary>
    private void OnWebSocketAuthenticated()
    {
        GD.Print("WebSocket authenticated, requesting game data...");
        if (WebSocketClient.Instance != null)
        {
            WebSocketClient.Instance.RequestGameData();
        }
    }
    
    /// <summary>
    /// Parsing must come first, because distribution checks the fields that SetGameData fills.
    /// </summary>
    private void OnGameDataReceivedFromWebSocket(Godot.Collections.Dictionary gameData)
    {
        GD.Print("Received game data from WebSocket, processing...");
        
        SetGameData(gameData);
        
        DistributeGameDataToSystems();
    }
    
    /// <summary>
    /// Each section runs only when its field is non-null; since SetGameData leaves a field
    /// untouched when a payload lacks its key, a section can run again with data from an earlier
    /// payload.
    /// </summary>
    private void DistributeGameDataToSystems()
    {
        GD.Print("Distributing game data to various systems...");
        
        if (_attributes != null)
        {
            EmitSignal(SignalName.PlayerAttributesUpdated);
            GD.Print("Player attributes distributed to attribute manager");
        }
        
        if (_backpack != null)
        {
            // Emitted before the rebuild below, so a listener that reads GetInventory
            // synchronously in its handler still sees the previous list.
            EmitSignal(SignalName.BackpackUpdated);
            
            ApplyBackpackToInventory();
            
            GD.Print("Backpack data distributed to inventory system");
        }
        
        if (_systemSettings != null)
        {
            EmitSignal(SignalName.SystemSettingsLoaded);
            
            ApplySystemSettingsToMainMenu();
            GD.Print("System settings distributed to main menu");
        }
        
        GD.Print("Game data distribution completed successfully");
    }
    
    /// <summary>
    /// Rebuilds the inventory from scratch: only entries with "own" true are kept, the "bullets"
    /// type becomes BulletResource objects and every other type key becomes WeaponResource objects
    /// using that key as folder name. Example:
    /// {"guns":[{"id":"pistol","own":true},{"id":"rifle","own":false}]} yields one weapon named
    /// "Pistol".
    /// </summary>
    private void ApplyBackpackToInventory()
    {
        if (_backpack == null)
        {
            GD.PrintErr("❌ No backpack data to apply");
            return;
        }
        
        // Cleared before parsing, so a backpack without a usable "weapons" dictionary leaves the
        // inventory empty.
        _inventory.Clear();
        
        if (_backpack.ContainsKey("weapons") && _backpack["weapons"].AsGodotDictionary() is Godot.Collections.Dictionary weapons)
        {
            foreach (var weaponType in weapons)
            {
                string typeKey = weaponType.Key.AsString();
                
                if (weaponType.Value.AsGodotArray() is Godot.Collections.Array weaponList)
                {
                    foreach (var weaponEntry in weaponList)
                    {
                        if (weaponEntry.AsGodotDictionary() is Godot.Collections.Dictionary weaponDict)
                        {
                            string weaponId = weaponDict.ContainsKey("id") ? weaponDict["id"].AsString() : "";
                            // A missing "own" key counts as not owned, so such entries are
                            // skipped.
                            bool isOwned = weaponDict.ContainsKey("own") ? weaponDict["own"].AsBool() : false;
                            
                            if (isOwned)
                            {
                                ItemResource itemResource = null;
                                
                                if (typeKey == "bullets")
                                {
                                    itemResource = CreateBulletResource(weaponDict);
                                }
                                else
                                {
                                    itemResource = CreateWeaponResource(weaponDict, typeKey);
                                }
                                
                                if (itemResource != null)
                                {
                                    _inventory.Add(itemResource);
                                }
                                else
                                {
                                    GD.PrintErr($"   ❌ Failed to create item resource for {weaponId}");
                                }
                            }
                        }
                    }
                }
                else
                {
                    GD.PrintErr($"❌ Invalid weapons array for type: {typeKey}");
                }
            }
        }
        else
        {
            GD.PrintErr("❌ No weapons data found in backpack");
        }
    }
    
    public WeaponResource CreateWeaponResource(Godot.Collections.Dictionary weaponDict, string weaponType)
    {
        var resource = new WeaponResource();
        
        string weaponId = weaponDict.ContainsKey("id") ? weaponDict["id"].AsString() : "";
        string weaponName = FormatWeaponName(weaponId);
        
        string iconPath = $"res://assets/sprites/weapons/{weaponType}/{weaponId}.png";
        Texture2D weaponIcon = null;
        
        if (ResourceLoader.Exists(iconPath))
        {
            weaponIcon = ResourceLoader.Load<Texture2D>(iconPath);
        }
        else
        {
            var defaultIconPath = "res://assets/sprites/weapons/" + weaponType + "/default.png";
            if (ResourceLoader.Exists(defaultIconPath))
            {
                weaponIcon = ResourceLoader.Load<Texture2D>(defaultIconPath);
            }
            else
            {
                GD.PrintErr($"❌ No icon found for weapon {weaponId}, tried: {iconPath} and {defaultIconPath}");
            }
        }
        
        string scenePath = GetWeaponScenePath(weaponType, weaponId);
        PackedScene weaponScene = null;
        
        if (ResourceLoader.Exists(scenePath))
        {
            weaponScene = ResourceLoader.Load<PackedScene>(scenePath);
        }
        else
        {
            var defaultScenePath = "res://core/entitys/weapon/" + weaponType.TrimEnd('s') + ".tscn";
            if (ResourceLoader.Exists(defaultScenePath))
            {
                weaponScene = ResourceLoader.Load<PackedScene>(defaultScenePath);
            }
            else
            {
                GD.PrintErr($"❌ No scene found for weapon {weaponId}, tried: {scenePath} and {defaultScenePath}");
            }
        }
        
        // Icon or scene may still be null here when no file was found; they are passed through as
        // null.
        resource.SetupWeapon(weaponName, weaponIcon, weaponScene);
        
        GD.Print("Created weapon resource: " + weaponName);
        
        
        return resource;
    }
    
    /// <summary>
    /// Underscores become spaces, then each word is title-cased with the current culture's rules:
    /// "laser_gun" becomes "Laser Gun".
    /// </summary>
    private string FormatWeaponName(string weaponId)
    {
        return CultureInfo.CurrentCulture.TextInfo.ToTitleCase(weaponId.Replace('_', ' '));
    }

    /// <summary>
    /// Checks for a direct child named "Player" of the current scene first, then falls back to a
    /// full depth-first search.
    /// </summary>
    private CharacterBody2D FindPlayerNode()
    {
        var currentScene = GetTree().CurrentScene;
        if (currentScene != null)
        {
            var player = currentScene.GetNodeOrNull<CharacterBody2D>("Player");
            if (player != null)
            {
                return player;
            }
            
            return FindPlayerRecursive(currentScene);
        }
        return null;
    }
    
    /// <summary>
    /// Pre-order depth-first search returning the first node named "Player" that is a
    /// CharacterBody2D; a "Player" node of another type is passed over but its children are still
    /// searched.
    /// </summary>
    private CharacterBody2D FindPlayerRecursive(Node node)
    {
        if (node.Name == "Player" && node is CharacterBody2D characterBody)
        {
            return characterBody;
        }
        
        foreach (var child in node.GetChildren())
        {
            var result = FindPlayerRecursive(child);
            if (result != null)
            {
                return result;
            }
        }
        
        return null;
    }


    /// <summary>
    /// The menu is called by method name through Call, so a menu without LoadSettingsFromGameData
    /// is skipped without an error.
    /// </summary>
    private void ApplySystemSettingsToMainMenu()
    {
        if (_systemSettings == null) return;
        
        var mainMenuUI = FindMainMenuUI();
        if (mainMenuUI != null)
        {
            if (mainMenuUI.HasMethod("LoadSettingsFromGameData"))
            {
                mainMenuUI.Call("LoadSettingsFromGameData");
                GD.Print("System settings applied to main menu");
            }
        }
        else
        {
            GD.Print("Main menu UI not found, settings will be applied when menu is shown");
        }
    }
    
    private Node FindMainMenuUI()
    {
        var currentScene = GetTree().CurrentScene;
        if (currentScene != null)
        {
            return FindNodeByType(currentScene, "MainMenuUI");
        }
        return null;
    }
    
    /// <summary>
    /// Compares the exact C# runtime type name, so subclasses of the named type do not match; the
    /// first match in depth-first order wins.
    /// </summary>
    private Node FindNodeByType(Node node, string typeName)
    {
        if (node.GetType().Name == typeName)
        {
            return node;
        }
        
        foreach (var child in node.GetChildren())
        {
            var result = FindNodeByType(child, typeName);
            if (result != null) return result;
        }
        return null;
    }
    
    /// <summary>
    /// A null payload is rejected with nothing changed. Gem and gold counts reset to 0 when their
    /// keys are missing, while backpack, attributes and settings are replaced only when their keys
    /// are present.
    /// </summary>
    public void SetGameData(Godot.Collections.Dictionary gameData)
    {
        if (gameData == null)
        {
            GD.PrintErr("GameData is null");
            return;
        }
        
        _gameData = gameData;
        
        _gemCount = gameData.ContainsKey("gem_cnt") ? gameData["gem_cnt"].AsInt32() : 0;
        _goldCount = gameData.ContainsKey("gold_cnt") ? gameData["gold_cnt"].AsInt32() : 0;
        
        if (gameData.ContainsKey("backpack"))
        {
            _backpack = gameData["backpack"].AsGodotDictionary();
        }
        
        // Attributes are nested one level deeper, under asprite_attr.attributes.
        if (gameData.ContainsKey("asprite_attr"))
        {
            var aspriteAttr = gameData["asprite_attr"].AsGodotDictionary();
            // The null-conditional plus "== true" treats a missing nested dictionary as false
            // instead of throwing.
            if (aspriteAttr?.ContainsKey("attributes") == true)
            {
                _attributes = aspriteAttr["attributes"].AsGodotDictionary();
                GD.Print($"Attributes data parsed from asprite_attr with {_attributes.Count} attributes");
            }
        }
        
        if (gameData.ContainsKey("sys_setting"))
        {
            _systemSettings = gameData["sys_setting"].AsGodotDictionary();
        }
        

        GD.Print($"GameData loaded - Gems: {_gemCount}, Gold: {_goldCount}");
        
        // Emitted on every accepted payload, before the per-system signals sent by
        // DistributeGameDataToSystems.
        EmitSignal(SignalName.GameDataUpdated);
    }
    
    public int GetGemCount() => _gemCount;
    public int GetGoldCount() => _goldCount;
    
    /// <summary>
    /// Every gem change passes through here: negative targets clamp to zero (-5 becomes 0), the
    /// value is mirrored into _gameData, then GemsUpdated and GameDataUpdated fire in that order;
    /// nothing is sent to the server.
    /// </summary>
    public void UpdateGemCount(int newGemCount)
    {
        var oldGems = _gemCount;
        _gemCount = Math.Max(0, newGemCount);
        
        if (_gameData != null)
        {
            _gameData["gem_cnt"] = _gemCount;
        }
        
        GD.Print($"Gems updated: {oldGems} -> {_gemCount}");
        EmitSignal(SignalName.GemsUpdated, _gemCount);
        EmitSignal(SignalName.GameDataUpdated);
    }
    
    /// <summary>
    /// Zero or negative amounts are ignored, so no signals fire.
    /// </summary>
    public void AddGems(int amount)
    {
        if (amount > 0)
        {
            UpdateGemCount(_gemCount + amount);
        }
    }
    
    /// <summary>
    /// Adds locally first, then sends the resulting total rather than the delta: with 10 gems,
    /// adding 5 sends gem_cnt 15. A non-positive amount adds nothing but the current total is still
    /// sent.
    /// </summary>
    public void AddDiamonds(int amount)
    {
        AddGems(amount);
        SyncDiamondsToServer(amount);
    }
    
    private void SyncDiamondsToServer(int diamonds)
    {
        // Requires a connected client; SendMessage is called by name, so the message of type
        // "sync_game_data" is sent only when the client exposes that method.
        if (WebSocketClient.Instance != null && WebSocketClient.Instance.IsConnected())
        {
            var syncData = new Godot.Collections.Dictionary
            {
                ["type"] = "sync_game_data",
                ["gameData"] = new Godot.Collections.Dictionary
                {
                    ["gem_cnt"] = _gemCount
                }
            };
            
            if (WebSocketClient.Instance.HasMethod("SendMessage"))
            {
                WebSocketClient.Instance.Call("SendMessage", syncData);
                GD.Print($"Synced gem count to server: {_gemCount} (added {diamonds} diamonds)");
            }
            else
            {
                GD.Print($"WebSocket SendMessage method not available, diamonds ({diamonds}) saved locally only");
            }
        }
        else
        {
            GD.Print($"WebSocket not connected, diamonds ({diamonds}) saved locally only");
        }
    }
    
    /// <summary>
    /// Fails without changing anything for a zero or negative amount or when the balance is short:
    /// with 30 gems, spending 50 returns false and the count stays 30.
    /// </summary>
    public bool SpendGems(int amount)
    {
        if (amount <= 0 || _gemCount < amount)
            return false;
            
        UpdateGemCount(_gemCount - amount);
        return true;
    }
    
    /// <summary>
    /// Gems are deducted before the backpack entry is searched; the not-found path at the end
    /// returns false without adding them back. A cost of 0 always fails because SpendGems rejects
    /// it.
    /// </summary>
    public bool PurchaseWeapon(string weaponId, string weaponType, int cost)
    {
        if (!SpendGems(cost))
        {
            GD.Print("Not enough gems to purchase " + weaponId);
            return false;
        }
        
        if (_backpack != null && _backpack.ContainsKey("weapons"))
        {
            Godot.Variant weapons = _backpack.ContainsKey("weapons") ? _backpack["weapons"] : new Godot.Variant();
            Godot.Collections.Dictionary weaponsDict = weapons.AsGodotDictionary();
            if (weaponsDict != null && weaponsDict.ContainsKey(weaponType))
            {
                var weaponList = weaponsDict[weaponType];
                var weaponArray = weaponList.AsGodotArray();
                if (weaponArray != null)
                {
                    foreach (var weaponEntry in weaponArray)
                    {
                        var weaponDict = weaponEntry.AsGodotDictionary();
                        if (weaponDict != null && weaponDict.ContainsKey("id"))
                        {
                            var idValue = weaponDict.ContainsKey("id") ? weaponDict["id"] : new Godot.Variant();
                            if (idValue.AsString() == weaponId)
                            {
                                // Written into the backpack dictionary itself, so a later
                                // ApplyBackpackToInventory also includes this weapon.
                                weaponDict["own"] = true;
                                GD.Print("Weapon " + weaponId + " purchased successfully");
                                
                                // A gun with a "bullet_type" also unlocks that bullet, before the
                                // gun's own resource is added to the inventory.
                                if (weaponType == "guns" && weaponDict.ContainsKey("bullet_type"))
                                {
                                    var bulletTypeValue = weaponDict.ContainsKey("bullet_type") ? weaponDict["bullet_type"] : new Godot.Variant();
                                    string bulletType = bulletTypeValue.AsString();
                                    AssociateBulletWithGun(bulletType);
                                    GD.Print($"Gun {weaponId} purchased, associated bullet {bulletType} acquired");
                                }
                                
                                var weaponResource = CreateWeaponResource(weaponDict, weaponType);
                                if (weaponResource != null)
                                {
                                    _inventory.Add(weaponResource);
                                    GD.Print($"Weapon {weaponId} added to local inventory");
                                }
                                
                                // A failure while emitting this signal is logged and does not stop
                                // the remaining signals or the server sync.
                                try
                                {
                                    EmitSignal(SignalName.WeaponShouldBeAddedToInventory, weaponId, weaponType);
                                }
                                catch (Exception ex)
                                {
                                    GD.PrintErr("Error emitting WeaponShouldBeAddedToInventory signal: " + ex.Message);
                                }
                                
                                // Listeners receive BackpackUpdated, then WeaponPurchased, then
                                // GameDataUpdated.
                                EmitSignal(SignalName.BackpackUpdated);
                                EmitSignal(SignalName.WeaponPurchased, weaponId);
                                EmitSignal(SignalName.GameDataUpdated);
                                
                                // Sends the whole game data through the client, which covers both
                                // the gun and any bullet unlocked above.
                                if (WebSocketClient.Instance != null)
                                {
                                    WebSocketClient.Instance.SyncGameDataToServer();
                                    GD.Print("Gun purchase and bullet acquisition synced to server");
                                }
                                
                                return true;
                            }
                        }
                    }
                }
            }
        }
        
        GD.PrintErr("Weapon " + weaponId + " not found in backpack");
        return false;
    }
    
    /// <summary>
    /// Finds the bullet entry with the given id; if it is already owned nothing happens, which
    /// avoids adding a second resource. If no entry matches, nothing changes.
    /// </summary>
    private void AssociateBulletWithGun(string bulletId)
    {
        if (_backpack != null && _backpack.ContainsKey("weapons"))
        {
            Godot.Variant weapons = _backpack.ContainsKey("weapons") ? _backpack["weapons"] : new Godot.Variant();
            Godot.Collections.Dictionary weaponsDict = weapons.AsGodotDictionary();
            if (weaponsDict != null && weaponsDict.ContainsKey("bullets"))
            {
                var bulletList = weaponsDict["bullets"];
                var bulletArray = bulletList.AsGodotArray();
                if (bulletArray != null)
                {
                    foreach (var bulletEntry in bulletArray)
                    {
                        var bulletDict = bulletEntry.AsGodotDictionary();
                        if (bulletDict != null && bulletDict.ContainsKey("id"))
                        {
                            var idValue = bulletDict.ContainsKey("id") ? bulletDict["id"] : new Godot.Variant();
                            string id = idValue.AsString();
                            if (id == bulletId)
                            {
                                if (bulletDict.ContainsKey("own") && bulletDict["own"].AsBool()) return;
                                bulletDict["own"] = true;
                                GD.Print($"Bullet {bulletId} marked as owned");
                                
                                var bulletResource = CreateBulletResource(bulletDict);
                                if (bulletResource != null)
                                {
                                    _inventory.Add(bulletResource);
                                    GD.Print($"Bullet {bulletId} added to inventory");
                                    
                                    EmitSignal(SignalName.GameDataUpdated);
                                }
                                
                                return;
                            }
                        }
                    }
                }
            }
        }
    }
    
    /// <summary>
    /// The display name uses "name" when present, otherwise FormatBulletName. The icon has no
    /// fallback and may stay null. Missing stats default to speed 10, size 1, damage multiplier 1
    /// and an empty special effect; null is passed in the third slot of SetupBullet.
    /// </summary>
    private BulletResource CreateBulletResource(Godot.Collections.Dictionary bulletDict)
    {
        var resource = new BulletResource();
        
        string bulletId = bulletDict.ContainsKey("id") ? bulletDict["id"].AsString() : "";
        string bulletName = bulletDict.ContainsKey("name") ? bulletDict["name"].AsString() : FormatBulletName(bulletId);
        
        string iconPath = $"res://assets/sprites/weapons/bullets/{bulletId}.png";
        Texture2D bulletIcon = null;
        
        if (ResourceLoader.Exists(iconPath))
        {
            bulletIcon = ResourceLoader.Load<Texture2D>(iconPath);
        }
        
        float speed = bulletDict.ContainsKey("speed") ? bulletDict["speed"].AsSingle() : 10.0f;
        float size = bulletDict.ContainsKey("size") ? bulletDict["size"].AsSingle() : 1.0f;
        float damageMultiplier = bulletDict.ContainsKey("damage_multiplier") ? bulletDict["damage_multiplier"].AsSingle() : 1.0f;
        var specialEffect = bulletDict.ContainsKey("special_effect") ? bulletDict["special_effect"].AsGodotDictionary() : new Godot.Collections.Dictionary();
        
        resource.SetupBullet(bulletName, bulletIcon, null, speed, size, damageMultiplier, specialEffect);
        
        GD.Print($"Created bullet resource: {bulletName}");
        
        return resource;
    }
    
    /// <summary>
    /// Removes every "bullet_" and turns underscores into spaces, then capitalizes only the first
    /// character and appends " Round": "bullet_fire_ice" becomes "Fire ice Round".
    /// </summary>
    private string FormatBulletName(string bulletId)
    {
        if (string.IsNullOrEmpty(bulletId))
            return "Unknown Bullet";
        
        string formattedName = bulletId.Replace("bullet_", "").Replace("_", " ");
        return char.ToUpper(formattedName[0]) + formattedName.Substring(1) + " Round";
    }
    
    /// <summary>
    /// Gems are spent first and given back through AddGems when the attribute is missing or already
    /// maxed, so a failed upgrade still fires two rounds of gem signals. Missing levels default to
    /// current 1 and max 100. Example: level 4 of max 5 goes to 5; at 5 the cost is refunded and
    /// false returned.
    /// </summary>
    public bool UpgradeAttribute(string attributeName, int cost)
    {
        if (!SpendGems(cost))
        {
            GD.Print("Not enough gems to upgrade " + attributeName);
            return false;
        }
        
        if (_attributes != null)
        {
            if (_attributes.ContainsKey(attributeName))
            {
                Godot.Collections.Dictionary attribute = _attributes[attributeName].AsGodotDictionary();
                if (attribute != null)
                {
                    int currentLevel = attribute.ContainsKey("current_level") ? attribute["current_level"].AsInt32() : 1;
                    int maxLevel = attribute.ContainsKey("max_level") ? attribute["max_level"].AsInt32() : 100;
                    
                    if (currentLevel < maxLevel)
                    {
                        // The new level must be stored before recalculation, because
                        // RecalculateAttributeValue reads current_level from the dictionary.
                        attribute["current_level"] = currentLevel + 1;
                        
                        RecalculateAttributeValue(attribute);
                        
                        GD.Print($"Attribute {attributeName} upgraded to level {currentLevel + 1}");
                        
                        EmitSignal(SignalName.AttributeUpgraded, attributeName);
                        EmitSignal(SignalName.PlayerAttributesUpdated);
                        EmitSignal(SignalName.GameDataUpdated);
                        
                        return true;
                    }
                    else
                    {
                        GD.Print("Attribute " + attributeName + " already at max level");
                        AddGems(cost);
                        return false;
                    }
                }
            }
        }
        
        GD.PrintErr("Attribute " + attributeName + " not found");
        GD.Print("Available attributes: " + (_attributes != null ? string.Join(", ", _attributes.Keys) : "null"));
        AddGems(cost);
        return false;
    }
    
    /// <summary>
    /// Recomputes current_value from base_value, the level and growth_params; without
    /// growth_params, or with an unknown growth_type, the result is base_value unchanged.
    /// growth_type defaults to "linear".
    /// </summary>
    private void RecalculateAttributeValue(Godot.Collections.Dictionary attribute)
    {
        if (attribute == null) return;
        
        int currentLevel = attribute.ContainsKey("current_level") ? attribute["current_level"].AsInt32() : 1;
        float baseValue = attribute.ContainsKey("base_value") ? attribute["base_value"].AsSingle() : 0.0f;
        string growthType = attribute.ContainsKey("growth_type") ? attribute["growth_type"].AsString() : "linear";
        
        float newValue = baseValue;
        
        if (attribute.ContainsKey("growth_params"))
        {
            var growthParams = attribute["growth_params"].AsGodotDictionary();
            
            switch (growthType)
            {
                case "linear":
                    float factor = growthParams.ContainsKey("factor") ? growthParams["factor"].AsSingle() : 1.0f;
                    // Example: base 10, factor 2, level 4 gives 10 + 3 × 2 = 16; level 1 always
                    // gives the base value.
                    newValue = baseValue + ((currentLevel - 1) * factor);
                    break;
                    
                case "square_root":
                    var sqrtFactor = growthParams.ContainsKey("factor") ? growthParams["factor"].AsSingle() : 0.2f;
                    // Example: base 1, factor 0.2, level 5 gives 1 + sqrt(4) × 0.2 = 1.4.
                    newValue = baseValue + (Mathf.Sqrt(currentLevel - 1) * sqrtFactor);
                    break;
                    
                case "logarithmic":
                    var logBase = growthParams.ContainsKey("base") ? growthParams["base"].AsSingle() : 2.0f;
                    var logFactor = growthParams.ContainsKey("factor") ? growthParams["factor"].AsSingle() : 0.3f;
                    // Uses the level itself, not level - 1, so level 1 yields the base value.
                    // Example: base 2, factor 0.3, level 4 gives log2(4) × 0.3 = 0.6 above the
                    // base.
                    newValue = baseValue + (Mathf.Log(currentLevel) / Mathf.Log(logBase) * logFactor);
                    break;
                    
                case "diminishing":
                    var diminishingFactor = growthParams.ContainsKey("factor") ? growthParams["factor"].AsSingle() : 0.5f;
                    var diminishRate = growthParams.ContainsKey("diminish_rate") ? growthParams["diminish_rate"].AsSingle() : 0.01f;
                    // The per-level gain shrinks as the level grows. Example: factor 0.5, rate
                    // 0.01, level 11 gives 10 × 0.5 × (1 - 0.1) = 4.5 above the base.
                    newValue = baseValue + ((currentLevel - 1) * diminishingFactor * (1 - diminishRate * (currentLevel - 1)));
                    break;

                case "capped_linear":
                    var cap = growthParams.ContainsKey("cap") ? growthParams["cap"].AsSingle() : 100.0f;
                    var cappedFactor = growthParams.ContainsKey("factor") ? growthParams["factor"].AsSingle() : 0.2f;
                    // Same as linear but never above cap. Example: base 95, factor 2, level 4
                    // gives min(100, 101) = 100.
                    newValue = Mathf.Min(cap, baseValue + ((currentLevel - 1) * cappedFactor));
                    break;
            }
        }
        
        attribute["current_value"] = newValue;
    }
    
    /// <summary>
    /// Searches only the "guns" array and then "swords"; ids under any other type key, including
    /// bullets, return false. The first entry with a matching id decides, and a missing "own" reads
    /// as false.
    /// </summary>
    public bool IsWeaponOwned(string weaponId)
    {
        if (_backpack == null || !_backpack.ContainsKey("weapons"))
            return false;
            
        var weaponsVariant = _backpack.ContainsKey("weapons") ? _backpack["weapons"] : new Godot.Variant();
        var weapons = weaponsVariant.AsGodotDictionary();
        
        if (weapons == null)
            return false;
            
        if (weapons.ContainsKey("guns"))
        {
            var gunsVariant = weapons.ContainsKey("guns") ? weapons["guns"] : new Godot.Variant();
            var guns = gunsVariant.AsGodotArray();
            if (guns != null)
            {
                foreach (var gunEntry in guns)
                {
                    var gunDict = gunEntry.AsGodotDictionary();
                    if (gunDict != null && gunDict.ContainsKey("id"))
                    {
                        var idValue = gunDict.ContainsKey("id") ? gunDict["id"] : new Godot.Variant();
                        if (idValue.AsString() == weaponId)
                        {
                            var ownValue = gunDict.ContainsKey("own") ? gunDict["own"] : new Godot.Variant();
                            return ownValue.AsBool();
                        }
                    }
                }
            }
        }
        
        if (weapons.ContainsKey("swords"))
        {
            var swordsVariant = weapons.ContainsKey("swords") ? weapons["swords"] : new Godot.Variant();
            var swords = swordsVariant.AsGodotArray();
            if (swords != null)
            {
                foreach (var swordEntry in swords)
                {
                    var swordDict = swordEntry.AsGodotDictionary();
                    if (swordDict != null && swordDict.ContainsKey("id"))
                    {
                        var idValue = swordDict.ContainsKey("id") ? swordDict["id"] : new Godot.Variant();
                        if (idValue.AsString() == weaponId)
                        {
                            var ownValue = swordDict.ContainsKey("own") ? swordDict["own"] : new Godot.Variant();
                            return ownValue.AsBool();
                        }
                    }
                }
            }
        }
        
        return false;
    }
    
    // Getter methods for external access
    public Godot.Collections.Dictionary GetGameData() => _gameData;
    public Godot.Collections.Dictionary GetBackpack() => _backpack;
    public Godot.Collections.Dictionary GetAttributes() => _attributes;
    public Godot.Collections.Dictionary GetSystemSettings() => _systemSettings;
    
    /// <summary>
    /// Merges rather than replaces: keys in newSettings overwrite existing ones and other keys are
    /// kept. The result is written back into _gameData, and only GameDataUpdated fires;
    /// SystemSettingsLoaded is not emitted and nothing is sent to the server.
    /// </summary>
    public void UpdateSystemSettings(Godot.Collections.Dictionary newSettings)
    {
        if (newSettings == null) return;
        
        if (_systemSettings == null)
        {
            _systemSettings = new Godot.Collections.Dictionary();
        }
        
        foreach (var key in newSettings.Keys)
        {
            _systemSettings[key] = newSettings[key];
        }
        
        if (_gameData != null)
        {
            _gameData["sys_setting"] = _systemSettings;
        }
        
        GD.Print($"System settings updated: {_systemSettings}");
        EmitSignal(SignalName.GameDataUpdated);
    }
    
    /// <summary>
    /// Returns the list this manager keeps, so changes made by callers also change its inventory.
    /// </summary>
    public List<ItemResource> GetInventory()
    {
        return _inventory;
    }

    /// <summary>
    /// Tries a per-weapon scene, then a per-type scene, then returns weapon.tscn without checking
    /// that it exists. Example: "guns", "pistol" tries core/entitys/weapon/guns/pistol.tscn, then
    /// core/entitys/weapon/gun.tscn.
    /// </summary>
    private string GetWeaponScenePath(string weaponType, string weaponId)
    {
        var specificPath = $"res://core/entitys/weapon/{weaponType}/{weaponId}.tscn";
        if (ResourceLoader.Exists(specificPath))
        {
            return specificPath;
        }

        // TrimEnd('s') removes every trailing "s", which turns plural type keys such as "swords"
        // into "sword".
        var typePath = $"res://core/entitys/weapon/" + weaponType.TrimEnd('s') + ".tscn";
        if (ResourceLoader.Exists(typePath))
        {
            return typePath;
        }

        return "res://core/entitys/weapon/weapon.tscn";
    }

}
