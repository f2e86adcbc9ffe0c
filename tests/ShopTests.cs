/*
 * Drives the shop UI of a freshly registered account through its scene nodes. It checks three
 * things: the visible texts, in-game state (inventory, health, owned weapons), and the backend's
 * stored JSON for the account. That JSON is polled with RunUntil because saves reach the server in
 * real time. Tiles are found by any visible text they contain, and buttons inside a tile by their
 * exact text. Gem orders are only opened by the client; the test pays them through the backend
 * server and then checks that the balance changed.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Godot;
using Xunit;

/// <summary>The shop of a new account (seed: 100 gems): weapons and upgrades bought with gems, gem orders paid only by the test.</summary>
public class ShopTests : TestGame
{
    /// <summary>
    /// Tabs ends with a slash, so the grid paths below can be appended directly.
    /// </summary>
    private const string Panel = "CanvasLayer/ShopUI/ShopPanel", Tabs = Panel + "/MarginContainer/VBoxContainer/TabContainer/";
    private const string Guns = "Weapons/WeaponSubTabs/Guns/GunsGrid", Swords = "Weapons/WeaponSubTabs/Swords/SwordsGrid";
    private const string Attributes = "Attributes/AttributesMargin/AttributesList", Packages = "Gems/GemsGrid";
    /// <summary>
    /// Each test instance gets its own account, and Stored reads that account's saved data.
    /// </summary>
    private readonly string user = "s" + Guid.NewGuid().ToString("N")[..10];

    /// <summary>
    /// The balance is read from the label, so it is compared as a string.
    /// </summary>
    private string Gems => Node<Label>(Panel + "/MarginContainer/VBoxContainer/UserInfo/GemCount").Text;
    private JsonObject Stored => Server.GameDataOf(user);

    private void SignInAndOpenShop()
    {
        StartRun(user);
        Tree.RunSeconds(0.1);
        Node<Button>("CanvasLayer/ShopUI/ShopIcon").Click();
        // One frame lets the opened panel update before the tests read it.
        Tree.RunFrame();
    }

    /// <summary>
    /// Pre-order: each child comes before its own descendants.
    /// </summary>
    private static IEnumerable<Node> All(Node node) => node.GetChildren().SelectMany(c => All(c).Prepend(c));

    private static string[] Texts(Node node) => All(node)
        .Select(n => n is Label { Visible: true } l ? l.Text : n is Button { Visible: true } b ? b.Text : null).OfType<string>().ToArray();

    /// <summary>
    /// Single throws if no tile, or more than one, shows the name.
    /// </summary>
    private Node Tile(string grid, string name) => Node<Node>(Tabs + grid).GetChildren().Single(t => Texts(t).Contains(name));

    private static Button ButtonOf(Node tile, string text) => All(tile).OfType<Button>().Single(b => b.Text == text);

    [Fact]
    public void OpeningShowsGemsWeaponsAttributesAndPackagesAndCloseHidesThePanel()
    {
        SignInAndOpenShop();
        Assert.True(Node<Control>(Panel).Visible);
        Assert.Equal("100", Gems);
        Assert.Equal(new[] { "Basic Gun", "50 Gems", "OWNED" }, Texts(Tile(Guns, "Basic Gun")));
        Assert.Equal(new[] { "Advanced Gun", "150 Gems", "Not Enough Gems" }, Texts(Tile(Guns, "Advanced Gun")));
        Assert.Equal(new[] { "Short Sword", "30 Gems", "OWNED" }, Texts(Tile(Swords, "Short Sword")));
        Assert.Equal(new[] { "Long Sword", "80 Gems", "Purchase" }, Texts(Tile(Swords, "Long Sword")));
        Assert.Equal(6, Node<Node>(Tabs + Attributes).GetChildCount());
        Assert.Equal(new[] { "Health Points", "Level 1/50", "100.0 → 110.0", "10 Gems", "Upgrade" }, Texts(Tile(Attributes, "Health Points")));
        Assert.Equal(new[] { "100 Gems", "$0.99", "Qty:", "-", "1", "+", "Buy" }, Texts(Tile(Packages, "100 Gems")));
        Assert.Equal(3, Node<Node>(Tabs + Packages).GetChildCount());

        Node<Button>(Panel + "/CloseButton").Click();
        Assert.False(Node<Control>(Panel).Visible);
    }

    [Fact]
    public void BuyingASwordSpendsItsPriceOwnsItAndPutsItInThePlayersInventory()
    {
        SignInAndOpenShop();
        ButtonOf(Tile(Swords, "Long Sword"), "Purchase").Click();
        Tree.RunFrame();
        // 100 seed gems − 80 for the Long Sword = 20.
        Assert.Equal("20", Gems);
        Assert.Contains("OWNED", Texts(Tile(Swords, "Long Sword")));
        Assert.Contains(Node<Inventory>("Player/Inventory").GetAllItems(), i => i.itemResource.ItemName == "Sword 1");
        // The backend save arrives later, so the test waits for both the balance and the owned
        // sword_1 entry.
        RunUntil(() => (int)Stored["gem_cnt"] == 20
            && Stored["backpack"]["weapons"]["swords"].AsArray().Any(s => (string)s["id"] == "sword_1" && (bool)s["own"]));
    }

    [Fact]
    public void WithTooFewGemsTheWeaponButtonSaysSoAndEvenAPressSpendsNothing()
    {
        SignInAndOpenShop();
        var buy = ButtonOf(Tile(Guns, "Advanced Gun"), "Not Enough Gems");
        Assert.True(buy.Disabled);
        // Raising Pressed directly reaches the handler even though the button is disabled, so the
        // handler's own gem check is tested.
        buy.EmitSignal(BaseButton.SignalName.Pressed);
        Tree.RunFrame();
        Assert.Equal("100", Gems);
        Assert.False(GameDataManager.Instance.IsWeaponOwned("gun_advanced"));
    }

    [Fact]
    public void UpgradingHpSpendsItsCostRaisesLevelAndValueAndThePlayersMaxHealth()
    {
        SignInAndOpenShop();
        ButtonOf(Tile(Attributes, "Health Points"), "Upgrade").Click();
        Tree.RunFrame();
        // The first upgrade costs 10 (100 → 90); the tile then shows level 2, 110 → 120 and a next
        // cost of 11.
        Assert.Equal("90", Gems);
        Assert.Equal(new[] { "Health Points", "Level 2/50", "110.0 → 120.0", "11 Gems", "Upgrade" }, Texts(Tile(Attributes, "Health Points")));
        Assert.Equal(110f, Node<Health>("Player/Health").MaxHealth);
        RunUntil(() => (int)Stored["asprite_attr"]["attributes"]["hp"]["current_level"] == 2);
    }

    [Fact]
    public void BuyingGemsOpensAnUnpaidOrderAndOnlyPayingItAddsAmountTimesQuantity()
    {
        SignInAndOpenShop();
        var package = Tile(Packages, "100 Gems");
        // Raises the quantity from 1 to 2.
        ButtonOf(package, "+").Click();
        // The opened-URL count before Buy lets the new payment URL be detected.
        int opened = OS.OpenedUrls.Count;
        ButtonOf(package, "Buy").Click();
        RunUntil(() => OS.OpenedUrls.Count > opened);
        Tree.RunSeconds(0.5);
        // Half a second after opening, the unpaid order has still added nothing.
        Assert.Equal("100", Gems);
        Assert.Equal(100, (int)Stored["gem_cnt"]);

        // The order id is the path segment after /pay/, up to any query string.
        string orderId = Regex.Match(OS.OpenedUrls.Last(), "/pay/([^?]+)").Groups[1].Value;
        Assert.True(Server.PayOrder(orderId));
        // 100 + 100 gems × quantity 2 = 300.
        RunUntil(() => Gems == "300");
        Assert.Contains("won 200 Gems", Node<AcceptDialog>("CanvasLayer/ShopUI/MessageDialog").DialogText);
        Assert.Equal(300, (int)Stored["gem_cnt"]);
        // A second payment of the same order is refused.
        Assert.False(Server.PayOrder(orderId));
    }
}
