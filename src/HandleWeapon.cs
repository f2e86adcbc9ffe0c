using Godot;
using System;
using System.Linq;

public partial class HandleWeapon : Node2D
{
    [Export] private Node2D weaponSlot;
    private Node2D currentWeapon;
    private Godot.Collections.Dictionary currentWeaponData;
    private BulletResource currentBullet;

    public override void _Ready()
    {
        if (weaponSlot == null)
        {
            GD.PrintErr("❌ WeaponSlot not assigned in HandleWeapon");
        }
    }

    /// <summary>
    /// Takes ownership of the passed node: any weapon already in the slot is unequipped and freed
    /// first, and on a null node, a missing slot or the node already equipped nothing changes.
    /// </summary>
    public void EquipWeapon(Node2D weapon)
    {
        if (weapon == null)
        {
            GD.PrintErr("❌ Cannot equip null weapon");
            return;
        }

        if (weaponSlot == null)
        {
            GD.PrintErr("❌ WeaponSlot is null, cannot equip weapon");
            return;
        }

        if (weapon == currentWeapon)
            return;

        // Remove current weapon if any
        UnequipWeapon();

        // Equip new weapon
        weaponSlot.AddChild(weapon);
        weapon.Position = Vector2.Zero;
        weapon.Visible = true;
        currentWeapon = weapon;

        // ‡∏´‡∏≤ weapon data ‡∏à‡∏≤‡∏Å weapon name
        string weaponId = weapon.Name.ToString();
        // The node name doubles as the lookup key, so a weapon node must be named to match an "id"
        // in the backpack data, loosely as defined by IsWeaponMatch.
        var weaponData = GetWeaponDataById(weaponId);
        if (weaponData != null)
        {
            // Data is kept only on a match; when none is found the node stays equipped with null
            // data, so the later unequip skips notifying the attribute manager.
            currentWeaponData = weaponData;
            
            // Notify PlayerAttributeManager about weapon equipment
            if (PlayerAttributeManager.Instance != null)
            {
                PlayerAttributeManager.Instance.EquipWeapon(weaponData);
                GD.Print($"Notified PlayerAttributeManager about weapon equip: {weaponId}");
            }
        }
        else
        {
            GD.PrintErr($"❌ Could not find weapon data for: {weaponId}");
        }

        // Debug output after weapon is equipped
        bool equipped = HasWeaponEquipped();
        GD.Print($"Weapon {weaponId} equipped: {equipped}");
    }

    /// <summary>
    /// The attribute manager is notified before the data is cleared, since the notice is sent only
    /// while currentWeaponData is still set.
    /// </summary>
    public void UnequipWeapon()
    {
        if (weaponSlot == null) return;

        // Notify PlayerAttributeManager about weapon unequipment
        if (currentWeaponData != null && PlayerAttributeManager.Instance != null)
        {
            PlayerAttributeManager.Instance.UnequipWeapon();
            GD.Print($"Notified PlayerAttributeManager about weapon unequip");
        }

        // Remove all weapons from weapon slot
        foreach (Node child in weaponSlot.GetChildren())
        {
            // Detaching before QueueFree empties the slot at once, so HasWeaponEquipped below sees
            // zero children instead of nodes still waiting to be freed at frame end.
            weaponSlot.RemoveChild(child);
            child.QueueFree();
        }
        currentWeapon = null;
        currentWeaponData = null;

        // Debug output after weapon is unequipped
        bool unequipped = !HasWeaponEquipped();
        GD.Print($"Weapon unequipped: {unequipped}");
    }

    /// <summary>
    /// Scans every array under backpack["weapons"] (any key, such as guns or melees) and returns
    /// the first entry whose "id" matches, so if two entries could both match, the earlier one
    /// wins.
    /// </summary>
    private Godot.Collections.Dictionary GetWeaponDataById(string weaponId)
    {
        if (GameDataManager.Instance == null)
            return null;

        // ‡∏î‡∏∂‡∏á weapon data ‡∏à‡∏≤‡∏Å game data manager ‡πÇ‡∏î‡∏¢‡πÉ‡∏ä‡πâ‡∏ó‡∏±‡πâ‡∏á name ‡πÅ‡∏•‡∏∞ id
        var backpack = GameDataManager.Instance.GetBackpack();
        if (backpack == null || !backpack.ContainsKey("weapons"))
            return null;

        var weaponsDict = backpack["weapons"].AsGodotDictionary();
        if (weaponsDict == null)
            return null;

        // ‡∏Ñ‡πâ‡∏ô‡∏´‡∏≤ weapon ‡πÉ‡∏ô‡∏ó‡∏±‡πâ‡∏á guns ‡πÅ‡∏•‡∏∞ melees
        foreach (var weaponTypeKey in weaponsDict.Keys)
        {
            var weaponArray = weaponsDict[weaponTypeKey].AsGodotArray();
            if (weaponArray == null)
                continue;

            foreach (var weaponItem in weaponArray)
            {
                var weaponData = weaponItem.AsGodotDictionary();
                if (weaponData != null && weaponData.ContainsKey("id"))
                {
                    string storedId = weaponData["id"].AsString();
                    
                    // ‡∏Ñ‡πâ‡∏ô‡∏´‡∏≤‡πÅ‡∏ö‡∏ö‡∏¢‡∏∑‡∏î‡∏´‡∏¢‡∏∏‡πà‡∏ô - ‡∏ï‡∏£‡∏ß‡∏à‡∏ß‡πà‡∏≤ weaponId ‡∏ï‡∏£‡∏á‡∏Å‡∏±‡∏ô‡πÑ‡∏´‡∏° ‡∏´‡∏£‡∏∑‡∏≠ node name ‡∏ï‡∏£‡∏á‡∏Å‡∏±‡∏ô‡πÑ‡∏´‡∏°
                    if (IsWeaponMatch(weaponId, storedId))
                    {
                        return weaponData;
                    }
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Matching runs in three passes: exact ignoring case, then substring after stripping prefixes,
    /// then a shared tier keyword. For example, a node "Gun Basic" and an id "gun_basic_pistol"
    /// become "basic" and "basic pistol", which match by substring.
    /// </summary>
    private bool IsWeaponMatch(string weaponName, string weaponId)
    {
        // ‡πÅ‡∏õ‡∏•‡∏á‡πÄ‡∏õ‡πá‡∏ô lowercase ‡πÅ‡∏•‡∏∞‡∏•‡∏ö‡∏Ñ‡∏ß‡∏≤‡∏°‡πÅ‡∏ï‡∏Å‡∏ï‡πà‡∏≤‡∏á
        string nameClean = weaponName.ToLower();
        string idClean = weaponId.ToLower();
        
        // ‡∏ï‡∏£‡∏ß‡∏à‡∏™‡∏≠‡∏ö‡πÅ‡∏ö‡∏ö‡∏ï‡∏£‡∏á‡∏ï‡∏±‡∏ß‡∏Å‡πà‡∏≠‡∏ô
        if (nameClean == idClean)
            return true;

        // A gun node only matches a gun id and any other node only a non-gun id.
        if (nameClean.Contains("gun") != idClean.Contains("gun"))
            return false;
            
        // ‡∏•‡∏ö prefix ‡∏ó‡∏µ‡πà‡πÑ‡∏°‡πà‡∏™‡∏≥‡∏Ñ‡∏±‡∏ç
        nameClean = nameClean.Replace("gun ", "").Replace("weapon_", "").Replace("_", " ").Trim();
        // The name side strips "gun " with a space and the id side strips "gun_" with an
        // underscore. If stripping leaves either side empty, Contains on an empty string is true,
        // so it matches any id.
        idClean = idClean.Replace("gun_", "").Replace("weapon_", "").Replace("_", " ").Trim();
        
        // ‡∏ï‡∏£‡∏ß‡∏à‡∏™‡∏≠‡∏ö‡∏´‡∏•‡∏±‡∏á‡∏•‡∏ö prefix ‡πÅ‡∏•‡πâ‡∏ß
        if (nameClean.Contains(idClean) || idClean.Contains(nameClean))
            return true;
            
        // ‡∏ï‡∏£‡∏ß‡∏à‡∏™‡∏≠‡∏ö‡πÅ‡∏ö‡∏ö keyword (basic, advanced, supreme)
        if ((nameClean.Contains("basic") && idClean.Contains("basic")) ||
            (nameClean.Contains("advanced") && idClean.Contains("advanced")) ||
            (nameClean.Contains("supreme") && idClean.Contains("supreme")))
            return true;
            
        return false;
    }

    /// <summary>
    /// A freed node clears both the reference and its data, so callers receive null rather than a
    /// disposed object.
    /// </summary>
    public Node2D GetCurrentWeapon()
    {
        // Validate current weapon reference
        if (currentWeapon != null && !GodotObject.IsInstanceValid(currentWeapon))
        {
            GD.PrintErr("⚠️ HandleWeapon: Current weapon reference is invalid, clearing it");
            currentWeapon = null;
            currentWeaponData = null;
        }
        return currentWeapon;
    }

    public Godot.Collections.Dictionary GetCurrentWeaponData()
    {
        return currentWeaponData;
    }

    /// <summary>
    /// Besides reporting, this repairs state: it adopts the first child of the slot when the
    /// reference was lost, or clears the reference when the slot is empty. In the adopt case
    /// currentWeaponData is left as it was.
    /// </summary>
    public bool HasWeaponEquipped()
    {
        // Check if we have both a valid currentWeapon and a weapon in the slot
        bool hasValidWeapon = currentWeapon != null && GodotObject.IsInstanceValid(currentWeapon);
        bool hasWeaponInSlot = weaponSlot != null && weaponSlot.GetChildCount() > 0;
        
        // If there's a mismatch, try to resolve it
        if (hasValidWeapon != hasWeaponInSlot)
        {
            GD.PrintErr($"⚠️ HandleWeapon: State inconsistency! Valid weapon: {hasValidWeapon}, Weapon in slot: {hasWeaponInSlot}");
            
            // If we have a weapon in slot but invalid reference, fix it
            if (!hasValidWeapon && hasWeaponInSlot)
            {
                // If the first child is not a Node2D, no repair happens and the method falls
                // through to return false.
                var weaponInSlot = weaponSlot.GetChild(0) as Node2D;
                if (weaponInSlot != null)
                {
                    currentWeapon = weaponInSlot;
                    return true;
                }
            }
            // If we have a valid reference but no weapon in slot, clear the reference
            else if (hasValidWeapon && !hasWeaponInSlot)
            {
                currentWeapon = null;
                currentWeaponData = null;
                return false;
            }
        }
        
        return hasValidWeapon;
    }

    public BulletResource GetCurrentBullet()
    {
        // Calling HasWeaponEquipped may reassign currentWeapon, so the name read below comes after
        // any repair it makes.
        if (!HasWeaponEquipped())
            return null;

        // ‡∏ï‡∏£‡∏ß‡∏à‡∏™‡∏≠‡∏ö‡∏ß‡πà‡∏≤ weapon ‡∏ó‡∏µ‡πà‡πÉ‡∏™‡πà‡∏≠‡∏¢‡∏π‡πà‡πÄ‡∏õ‡πá‡∏ô gun ‡∏´‡∏£‡∏∑‡∏≠ melee
        string weaponName = currentWeapon.Name.ToString().ToLower();
        
        // ‡πÄ‡∏â‡∏û‡∏≤‡∏∞ gun ‡πÄ‡∏ó‡πà‡∏≤‡∏ô‡∏±‡πâ‡∏ô‡∏ó‡∏µ‡πà‡∏°‡∏µ bullet
        if (!weaponName.Contains("gun"))
            return null;

        // A bullet chosen in the inventory (SetCurrentBullet) wins over the weapon's own.
        if (currentBullet != null)
            return currentBullet;

        // ‡∏•‡∏≠‡∏á‡∏î‡∏∂‡∏á bullet type ‡∏à‡∏≤‡∏Å weapon data ‡∏Å‡πà‡∏≠‡∏ô
        if (currentWeaponData?.ContainsKey("bullet_type") == true)
        {
            // The bullet_type stored on the equipped weapon's data takes priority; the backpack
            // search runs only when this key is absent.
            string bulletType = currentWeaponData["bullet_type"].AsString();
            return GetBulletResource(bulletType);
        }

        // ‡∏ñ‡πâ‡∏≤‡πÑ‡∏°‡πà‡∏°‡∏µ bullet_type ‡πÉ‡∏ô‡∏ï‡∏±‡∏ß weapon data ‡πÉ‡∏´‡πâ‡∏•‡∏≠‡∏á‡∏´‡∏≤‡∏à‡∏≤‡∏Å game data manager ‡πÅ‡∏¢‡∏Å‡∏ï‡πà‡∏≤‡∏á‡∏´‡∏≤‡∏Å
        return SearchBulletFromGameData(weaponName);
    }

    public void SetCurrentBullet(BulletResource bullet)
    {
        currentBullet = bullet;
    }

    /// <summary>
    /// Only guns marked "own" with a bullet_type count, and the first one that matches the
    /// lowercased node name is used.
    /// </summary>
    private BulletResource SearchBulletFromGameData(string weaponName)
    {
        if (GameDataManager.Instance == null)
            return null;

        var backpack = GameDataManager.Instance.GetBackpack();
        if (backpack == null || !backpack.ContainsKey("weapons"))
            return null;

        var weaponsDict = backpack["weapons"].AsGodotDictionary();
        if (weaponsDict == null || !weaponsDict.ContainsKey("guns"))
            return null;

        var guns = weaponsDict["guns"].AsGodotArray();
        
        // ‡∏´‡∏≤ gun ‡∏ó‡∏µ‡πà‡∏°‡∏µ‡∏ä‡∏∑‡πà‡∏≠‡∏ï‡∏£‡∏á‡∏Å‡∏±‡∏ö‡∏ó‡∏µ‡πà‡πÉ‡∏™‡πà‡∏≠‡∏¢‡∏π‡πà
        foreach (var gunItem in guns)
        {
            var gunData = gunItem.AsGodotDictionary();
            if (gunData != null && gunData.ContainsKey("id") && gunData.ContainsKey("own") && gunData["own"].AsBool())
            {
                string gunId = gunData["id"].AsString();
                
                // ‡∏ï‡∏£‡∏ß‡∏à‡∏™‡∏≠‡∏ö‡∏ß‡πà‡∏≤ gun ‡∏ô‡∏µ‡πâ‡∏ï‡∏£‡∏á‡∏Å‡∏±‡∏ö weapon ‡∏ó‡∏µ‡πà‡πÉ‡∏™‡πà‡∏≠‡∏¢‡∏π‡πà‡∏´‡∏£‡∏∑‡∏≠‡πÑ‡∏°‡πà
                if (IsWeaponMatch(weaponName, gunId) && gunData.ContainsKey("bullet_type"))
                {
                    string bulletType = gunData["bullet_type"].AsString();
                    return GetBulletResource(bulletType);
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Inventory items come before backpack data, so an existing BulletResource is reused and a new
    /// one is only built when the inventory has no match.
    /// </summary>
    private BulletResource GetBulletResource(string bulletId)
    {
        if (string.IsNullOrEmpty(bulletId) || GameDataManager.Instance == null)
            return null;

        // ‡∏Ñ‡πâ‡∏ô‡∏´‡∏≤ bullet ‡πÉ‡∏ô Inventory ‡∏Ç‡∏≠‡∏á player ‡∏Å‡πà‡∏≠‡∏ô
        var playerInventory = GameDataManager.Instance.GetInventory();
        foreach (var item in playerInventory)
        {
            if (item is BulletResource bulletRes && bulletRes.ItemId == bulletId)
            {
                return bulletRes;
            }
        }

        // ‡∏ñ‡πâ‡∏≤‡πÑ‡∏°‡πà‡πÄ‡∏à‡∏≠‡πÉ‡∏ô inventory ‡πÉ‡∏´‡πâ‡∏•‡∏≠‡∏á‡∏™‡∏£‡πâ‡∏≤‡∏á‡∏à‡∏≤‡∏Å backpack data
        var backpack = GameDataManager.Instance.GetBackpack();
        if (backpack?.ContainsKey("weapons") == true)
        {
            var weaponsDict = backpack["weapons"].AsGodotDictionary();
            if (weaponsDict?.ContainsKey("bullets") == true)
            {
                var bulletsArray = weaponsDict["bullets"].AsGodotArray();
                foreach (var bulletItem in bulletsArray)
                {
                    var bulletData = bulletItem.AsGodotDictionary();
                    // A bullet must be marked "own" to be built from backpack data; unowned
                    // entries are skipped even when the id matches.
                    if (bulletData?.ContainsKey("id") == true && 
                        bulletData["id"].AsString() == bulletId &&
                        bulletData.ContainsKey("own") && bulletData["own"].AsBool())
                    {
                        // ‡∏™‡∏£‡πâ‡∏≤‡∏á BulletResource ‡πÉ‡∏´‡∏°‡πà‡∏à‡∏≤‡∏Å backpack data
                        return CreateBulletResourceFromData(bulletData);
                    }
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Missing keys fall back to defaults: damage 1, speed 400, lifetime 5, size 1, and the name
    /// defaults to the id.
    /// </summary>
    private BulletResource CreateBulletResourceFromData(Godot.Collections.Dictionary bulletData)
    {
        var bulletRes = new BulletResource();
        
        bulletRes.ItemId = bulletData.ContainsKey("id") ? bulletData["id"].AsString() : "unknown";
        bulletRes.ItemName = bulletData.ContainsKey("name") ? bulletData["name"].AsString() : bulletRes.ItemId;
        bulletRes.Damage = bulletData.ContainsKey("damage") ? bulletData["damage"].AsSingle() : 1f;
        bulletRes.Speed = bulletData.ContainsKey("speed") ? bulletData["speed"].AsSingle() : 400f;
        bulletRes.Lifetime = bulletData.ContainsKey("lifetime") ? bulletData["lifetime"].AsSingle() : 5f;
        bulletRes.BulletSize = bulletData.ContainsKey("size") ? bulletData["size"].AsSingle() : 1f;
        
        // Handle color array
        if (bulletData.ContainsKey("color"))
        {
            var colorArray = bulletData["color"].AsGodotArray();
            // A color needs at least three components, with alpha defaulting to 1 when there is no
            // fourth, so [1, 0, 0] gives opaque red. Shorter arrays leave BulletColor unchanged.
            if (colorArray.Count >= 3)
            {
                bulletRes.BulletColor = new Color(
                    colorArray[0].AsSingle(),
                    colorArray[1].AsSingle(),
                    colorArray[2].AsSingle(),
                    colorArray.Count > 3 ? colorArray[3].AsSingle() : 1f
                );
            }
        }
        
        return bulletRes;
    }
}
