// Scene stand-ins (continued): player.tscn, Goblin.tscn, Skeleton.tscn, pickup.tscn, gun.tscn, sword.tscn and
// bullet.tscn as the missing files would hold them, built in code. No art: sprites and frames have no texture.
using System.Collections.Generic;
using Godot;

public static partial class MainScenes
{
    // Collision layers (bit values): the player's body 1, enemies 2 (Enemy sets it), pickups 4, bullets 16 (Bullet
    // sets it). Detection-only areas sit on no layer.
    const uint PlayerLayer = 1, EnemyLayer = 2, PickupLayer = 4;

    // player.tscn's InventoryResource is a sub-resource that is not local to scene, so, as in Godot, every
    // instance of the scene shares it.
    static InventoryResource playerInventory;

    static Player BuildPlayer()
    {
        var player = new Player { Name = "Player", CollisionLayer = PlayerLayer };
        Sprite(player, ("idle_down", 4, 6, true), ("idle_up", 4, 6, true), ("idle_left", 4, 6, true), ("idle_right", 4, 6, true),
            ("move_down", 6, 10, true), ("move_up", 6, 10, true), ("move_left", 6, 10, true), ("move_right", 6, 10, true));
        Shape(player, new CircleShape2D { Radius = 8 });
        Add<Health>(player, "Health");
        var inventory = Add<Inventory>(player, "Inventory");
        inventory.Set("inventoryResource", playerInventory ??= new InventoryResource());
        inventory.Set("pickupArea", Area(player, "PickupArea", PickupLayer, 16));
        var handle = Add<HandleWeapon>(player, "HandleWeapon");
        handle.Set("weaponSlot", Add<Node2D>(handle, "WeaponSlot"));
        Area(player, "AttackArea", EnemyLayer, 40);
        Add<PlayerCombatStateMachine>(player, "PlayerCombatStateMachine");
        return player;
    }

    static Enemy BuildEnemy(string name, Enemy.EnemyType type, string prefix, params string[] attacks)
    {
        var enemy = new Enemy { Name = name, enemyType = type };
        var anims = new List<(string, int, double, bool)> { (prefix + "idle", 4, 6, true), (prefix + "run", 6, 10, true) };
        foreach (var attack in attacks) anims.Add((attack, 6, 10, false));
        anims.Add((prefix + "hurt", 3, 10, false));
        anims.Add((prefix + "death", 6, 10, false));
        Sprite(enemy, anims.ToArray());
        Area(enemy, "AttackArea", PlayerLayer, 50);
        Shape(enemy, new CircleShape2D { Radius = 10 });
        Add<NavigationAgent2D>(enemy, "NavigationAgent2D");
        return enemy;
    }

    static Pickup BuildPickup()
    {
        var pickup = new Pickup { Name = "Pickup", CollisionLayer = PickupLayer, CollisionMask = 0 };
        Add<Sprite2D>(pickup, "Sprite2D");
        Shape(pickup, new CircleShape2D { Radius = 10 });
        return pickup;
    }

    // gun.tscn / sword.tscn: the weapon held in HandleWeapon's slot; its Sprite2D takes the item's icon.
    static Node2D BuildWeapon(string name)
    {
        var weapon = new Node2D { Name = name };
        Add<Sprite2D>(weapon, "Sprite2D");
        return weapon;
    }

    static Bullet BuildBullet()
    {
        var bullet = new Bullet { Name = "Bullet" };
        Add<Sprite2D>(bullet, "Sprite2D");
        Shape(bullet, new CircleShape2D { Radius = 6 });
        return bullet;
    }

    static CollisionShape2D Shape(Node parent, Shape2D shape) => Add(parent, "CollisionShape2D", new CollisionShape2D { Shape = shape });

    // A detection area with a circle shape, seeing the given layers.
    static Area2D Area(Node parent, string name, uint mask, float radius)
    {
        var area = Add(parent, name, new Area2D { CollisionLayer = 0, CollisionMask = mask });
        Shape(area, new CircleShape2D { Radius = radius });
        return area;
    }

    static void Sprite(Node parent, params (string name, int frames, double fps, bool loop)[] anims)
    {
        var frames = new SpriteFrames();
        foreach (var (name, count, fps, loop) in anims)
        {
            frames.AddAnimation(name);
            frames.SetAnimationLoop(name, loop);
            frames.SetAnimationSpeed(name, fps);
            for (int i = 0; i < count; i++) frames.AddFrame(name, null);
        }
        Add(parent, "AnimatedSprite2D", new AnimatedSprite2D { SpriteFrames = frames });
    }
}
