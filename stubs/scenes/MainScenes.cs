// Scene stand-ins: the node trees that the game's missing .tscn files would hold, built in code — only the
// nodes the scripts look up, the [Export] values and the signal connections a scene makes. RegisterAll
// registers each scene under its res:// path; BuildMain builds the main scene (this file: main scene and UI).
using System;
using Godot;

public static partial class MainScenes
{
    public const string PlayerScene = "res://core/entitys/player/player.tscn";
    public const string GoblinScene = "res://core/entitys/enermy/Goblin.tscn";
    public const string SkeletonScene = "res://core/entitys/enermy/Skeleton.tscn";
    public const string PickupScene = "res://core/entitys/pickup/pickup.tscn";
    public const string GunScene = "res://core/entitys/weapon/gun.tscn";
    public const string SwordScene = "res://core/entitys/weapon/sword.tscn";
    public const string BulletScene = "res://core/entitys/weapon/bullet.tscn";

    public static void RegisterAll()
    {
        playerInventory = null;
        Register(PlayerScene, BuildPlayer);
        Register(GoblinScene, () => BuildEnemy("Goblin", Enemy.EnemyType.Goblin, "goblin_", "goblin_attack_sword", "goblin_attack_axe", "goblin_attack_mining"));
        Register(SkeletonScene, () => BuildEnemy("Skeleton", Enemy.EnemyType.Skeleton, "skeleton_", "skeleton_attack_axe"));
        Register(PickupScene, BuildPickup);
        Register(GunScene, () => BuildWeapon("Gun"));
        Register(SwordScene, () => BuildWeapon("Sword"));
        Register(BulletScene, BuildBullet);
    }

    // The main scene (project.godot leaves it unset: the host builds it).
    public static Node BuildMain()
    {
        var root = new ComprehensiveTestController { Name = "ComprehensiveTestController" };
        var layer = Add<CanvasLayer>(root, "CanvasLayer");
        BuildAuthUI(layer);
        BuildShopUI(layer);
        BuildInventoryUI(layer);
        BuildMainMenuUI(layer);
        BuildHUD(layer);
        Add<Node2D>(root, "Level01"); // no FloorLayer/WallLayer: no tile art, so EnemySpawner takes every point as floor
        Add(root, "Player", Instance(PlayerScene, BuildPlayer)).Position = new Vector2(143, 136); // GameStateManager.InitialPlayerPosition
        var pickup = Add(root, "Pickup", Instance(PickupScene, BuildPickup));
        pickup.Position = new Vector2(209, 153); // where the controller puts a new one
        pickup.inventoryItemResource = new InventoryItemResource { itemResource = GD.Load<ItemResource>("res://resources/potion_resource.tres"), Quantity = 1 };
        return root;
    }

    static void BuildAuthUI(Node parent)
    {
        var auth = Add<SimpleAuthManager>(parent, "AuthUI");
        auth.Set("BaseUrl", "https://api.authservice.example/api/auth");
        var box = Add<VBoxContainer>(Add<CenterContainer>(auth, "CenterContainer"), "VBoxContainer");
        var tabs = Add<TabContainer>(box, "TabContainer");
        var login = Add<VBoxContainer>(tabs, "Login");
        Row(login, "LoginRow", "LoginInput");
        Row(login, "PasswordRow", "PasswordInput");
        var register = Add<VBoxContainer>(tabs, "Register");
        Row(register, "UsernameRow", "UsernameInput");
        Row(register, "EmailRow", "EmailInput");
        Row(register, "RegPasswordRow", "RegPasswordInput");
        var buttons = Add<HBoxContainer>(box, "ButtonContainer");
        Button(buttons, "LoginButton", "Login", auth, "_on_login_button_pressed");
        Button(buttons, "RegisterButton", "Register", auth, "_on_register_button_pressed");
        Add<AcceptDialog>(auth, "MessageDialog").Visible = false;
        Add<HttpRequest>(auth, "HTTPRequest");
    }

    static void BuildShopUI(Node parent)
    {
        var shop = Add<ShopUI>(parent, "ShopUI");
        shop.Set("BaseUrl", "https://api.shop-server.example/api");
        Button(shop, "ShopIcon", "Shop", shop, "_on_shop_icon_pressed");
        var panel = Add<Panel>(shop, "ShopPanel");
        panel.Visible = false;
        // MarginContainer / AttributesMargin are MarginContainers in a .tscn; a plain Control until the stand-in has one.
        var box = Add<VBoxContainer>(Add<Control>(panel, "MarginContainer"), "VBoxContainer");
        Add<Label>(Add<HBoxContainer>(box, "UserInfo"), "GemCount");
        var tabs = Add<TabContainer>(box, "TabContainer");
        var weapons = Add<TabContainer>(Add<VBoxContainer>(tabs, "Weapons"), "WeaponSubTabs");
        Add<GridContainer>(Add<VBoxContainer>(weapons, "Guns"), "GunsGrid");
        Add<GridContainer>(Add<VBoxContainer>(weapons, "Swords"), "SwordsGrid");
        Add<GridContainer>(Add<Control>(Add<VBoxContainer>(tabs, "Attributes"), "AttributesMargin"), "AttributesList");
        Add<GridContainer>(Add<VBoxContainer>(tabs, "Gems"), "GemsGrid");
        Button(panel, "CloseButton", "Close", shop, "_on_close_button_pressed");
        Add<AcceptDialog>(shop, "MessageDialog").Visible = false;
        Add<HttpRequest>(shop, "UserDataRequest");
        Add<HttpRequest>(shop, "PaymentRequest");
    }

    // The slots InventoryUI binds to the player's Inventory: a row of eight SingleItemUI buttons.
    static void BuildInventoryUI(Node parent)
    {
        var grid = Add<GridContainer>(Add<InventoryUI>(parent, "InventoryUI"), "GridContainer");
        for (int i = 1; i <= 8; i++)
        {
            var slot = Add<SingleItemUI>(grid, "Slot" + i);
            // Node exports get the node itself here; a .tscn stores a NodePath for them that Godot
            // resolves to the node when the scene is instantiated.
            slot.Set("icon", Add<TextureRect>(slot, "Icon"));
            slot.Set("quantityLabel", Add<Label>(slot, "QuantityLabel"));
        }
    }

    static void BuildMainMenuUI(Node parent)
    {
        var box = Add<VBoxContainer>(Add<MainMenuUI>(parent, "MainMenuUI"), "VBoxContainer");
        var menu = Add<VBoxContainer>(box, "MenuButtons");
        Button(menu, "StartGameButton", "Start Game");
        Button(menu, "ContinueGameButton", "Continue Game");
        Button(menu, "ExitGameButton", "Exit Game");
        var grid = Add<GridContainer>(Add<Panel>(box, "SettingsPanel"), "GridContainer");
        Add<Button>(grid, "MusicToggle");
        Slider(grid, "MusicVolumeContainer", "MusicVolumeSlider", "MusicVolumeLabel");
        Add<Button>(grid, "SoundToggle");
        Slider(grid, "SoundVolumeContainer", "SoundVolumeSlider", "SoundVolumeLabel");
        Add<Button>(grid, "FullScreenToggle");
    }

    static void BuildHUD(Node parent)
    {
        var hud = Add<HUD>(parent, "GameHUD");
        var bar = hud.healthBar = Add<HealthBar>(Add<Control>(hud, "HealthBarContainer"), "HealthBar");
        bar.Set("healthMeter", Add<TextureRect>(bar, "HealthMeter"));
        bar.Set("healthLabel", Add<Label>(bar, "HealthLabel"));
        bar.Set("warningEffect", Add<Control>(bar, "WarningEffect"));
        var timer = hud.sessionTimer = Add<SessionTimer>(Add<Control>(hud, "SessionTimerContainer"), "SessionTimer");
        timer.Set("timerLabel", Add<Label>(timer, "TimerLabel"));
        var coins = hud.coinCounter = Add<CoinCounter>(Add<Control>(hud, "CoinCounterContainer"), "CoinCounter");
        coins.Set("coinIcon", Add<TextureRect>(coins, "CoinIcon"));
        coins.Set("coinLabel", Add<Label>(coins, "CoinLabel"));
    }

    static void Register(string path, Func<Node> build) => ResourceLoader.RegisterScene(path, () => Instance(path, build));

    // An instanced scene's root knows its file, as Godot sets it on instantiation.
    static T Instance<T>(string path, Func<T> build) where T : Node
    {
        var root = build();
        root.SceneFilePath = path;
        return root;
    }

    static T Add<T>(Node parent, string name, T node) where T : Node
    {
        node.Name = name;
        parent.AddChild(node);
        return node;
    }

    static T Add<T>(Node parent, string name) where T : Node, new() => Add(parent, name, new T());

    static void Row(Node tab, string row, string input) => Add<LineEdit>(Add<HBoxContainer>(tab, row), input);

    static void Slider(Node grid, string container, string slider, string label)
    {
        var row = Add<HBoxContainer>(grid, container);
        Add<HSlider>(row, slider);
        Add<Label>(row, label);
    }

    static void Button(Node parent, string name, string text, Node target = null, string method = null)
    {
        var button = Add(parent, name, new Button { Text = text });
        if (target != null) button.Connect(BaseButton.SignalName.Pressed, new Callable(target, method));
    }
}
