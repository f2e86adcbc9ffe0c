/*
 * Runs an in-game shop panel that sells guns, swords, attribute upgrades and gem packages,
 * rebuilding its grids from player data and a local JSON catalog. Player data normally comes from
 * the GameDataManager singleton. When none is cached, it is fetched over HTTP and handed to that
 * manager, and this panel redraws on the manager's GameDataUpdated event while it is visible.
 * Weapon and gem pack entries come from shop.json held in shopConfig, while ownership, gem balance
 * and attribute levels come from player data. Weapon and attribute purchases go through
 * GameDataManager, whose events refresh the items and trigger a WebSocket sync; gem packs go
 * through a payment-order HTTP request whose returned payment_url is opened with OS.ShellOpen.
 */
using Godot;
using System.Collections.Generic;
using System;
using System.Text.Json;
using System.Text;

public partial class ShopUI : Control
{
    /// <summary>
    /// Root of every server call: "/game/data" and "/payment/create-order-by-sku" are appended to
    /// it, and both start with a slash, so the value is expected without a trailing one.
    /// </summary>
    [Export] private string BaseUrl = "https://api.shop-server.example/api";
    
    // UI 节点引用
    private Button shopIcon;
    /// <summary>
    /// Its Visible flag also gates refreshes: the data-update handlers rebuild the grids only while
    /// the panel is shown.
    /// </summary>
    private Panel shopPanel;
    private Label gemCountLabel;
    /// <summary>
    /// Guns and swords grids hold WeaponShopItem children, and an empty guns grid is what
    /// _on_shop_icon_pressed reads as a shop that has not been built yet.
    /// </summary>
    private GridContainer gunsGrid;
    private GridContainer swordsGrid;
    /// <summary>
    /// Holds AttributeShopItem children, which are also indexed by name in attributeItems so single
    /// items can be updated without a rebuild.
    /// </summary>
    private GridContainer attributesList;
    private GridContainer gemsGrid;
    /// <summary>
    /// One dialog is reused for every message; ShowMessage and ShowMessageDialog decide when it
    /// pops up and which text it shows.
    /// </summary>
    private AcceptDialog messageDialog;
    /// <summary>
    /// Separate HttpRequest nodes keep a data load and a payment order from contending for one
    /// node, since a Godot HttpRequest handles one request at a time.
    /// </summary>
    private HttpRequest userDataRequest;
    private HttpRequest paymentRequest;
    /// <summary>
    /// Cached gem balance passed to each weapon and attribute item when it is created and again on
    /// every balance change.
    /// </summary>
    private int userGemCount = 0;

    // 数据
    private Godot.Collections.Dictionary userData;
    private Godot.Collections.Array weaponsData;
    private Godot.Collections.Dictionary attributesData;
    /// <summary>
    /// Parsed shop.json. It stays null until LoadShopConfig runs and becomes an empty dictionary if
    /// the file is missing. Each builder that reads it returns early when the weapons or
    /// gem_packages key is absent.
    /// </summary>
    private Godot.Collections.Dictionary shopConfig;
    /// <summary>
    /// Maps attribute name to its live item. It is cleared on every attribute rebuild and read by
    /// OnAttributeUpgradedEvent for in-place updates.
    /// </summary>
    private Dictionary<string, AttributeShopItem> attributeItems = new Dictionary<string, AttributeShopItem>();

    /// <summary>
    /// The GetNode paths are fixed, so moving or renaming any of these scene nodes makes startup
    /// fail at the matching call. Handlers are attached before InitializeShop so later events reach
    /// this panel. InitializeShop runs before LoadShopConfig, so anything it builds sees shopConfig
    /// still null.
    /// </summary>
    public override void _Ready()
    {
        // 获取UI节点
        shopIcon = GetNode<Button>("ShopIcon");
        shopPanel = GetNode<Panel>("ShopPanel");
        gemCountLabel = GetNode<Label>("ShopPanel/MarginContainer/VBoxContainer/UserInfo/GemCount");
        gunsGrid = GetNode<GridContainer>("ShopPanel/MarginContainer/VBoxContainer/TabContainer/Weapons/WeaponSubTabs/Guns/GunsGrid");
        swordsGrid = GetNode<GridContainer>("ShopPanel/MarginContainer/VBoxContainer/TabContainer/Weapons/WeaponSubTabs/Swords/SwordsGrid");
        attributesList = GetNode<GridContainer>("ShopPanel/MarginContainer/VBoxContainer/TabContainer/Attributes/AttributesMargin/AttributesList");
        gemsGrid = GetNode<GridContainer>("ShopPanel/MarginContainer/VBoxContainer/TabContainer/Gems/GemsGrid");
        messageDialog = GetNode<AcceptDialog>("MessageDialog");
        userDataRequest = GetNode<HttpRequest>("UserDataRequest");
        paymentRequest = GetNode<HttpRequest>("PaymentRequest");

        // 连接信号
        userDataRequest.RequestCompleted += OnUserDataRequestCompleted;
        paymentRequest.RequestCompleted += OnPaymentRequestCompleted;
        
        // 连接事件管理器和WebSocket信号
        if (GameDataManager.Instance != null)
        {
            // A singleton subscription is skipped when the instance does not exist yet, and
            // nothing here subscribes later, so in that case this node gets no updates from that
            // source.
            GameDataManager.Instance.GameDataUpdated += OnGameDataUpdated;
            GameDataManager.Instance.GemsUpdated += OnGemsUpdated;
            GameDataManager.Instance.WeaponPurchased += OnWeaponPurchasedEvent;
            GameDataManager.Instance.AttributeUpgraded += OnAttributeUpgradedEvent;
        }
        
        if (WebSocketClient.Instance != null)
        {
            WebSocketClient.Instance.Authenticated += OnWebSocketAuthenticated;
            WebSocketClient.Instance.GameDataReceived += OnWebSocketGameDataReceived;
            WebSocketClient.Instance.GemUpdateReceived += OnWebSocketGemUpdate;
            WebSocketClient.Instance.ErrorReceived += OnWebSocketError;
        }

        // 初始化商店
        InitializeShop();
        
        // 加载商品配置
        LoadShopConfig();
    }
    
    /// <summary>
    /// Removes every handler added in _Ready, mirroring its null checks, so singletons that outlive
    /// this node stop calling into it once it leaves the tree.
    /// </summary>
    public override void _ExitTree()
    {
        // 断开事件管理器信号连接
        if (GameDataManager.Instance != null)
        {
            GameDataManager.Instance.GameDataUpdated -= OnGameDataUpdated;
            GameDataManager.Instance.GemsUpdated -= OnGemsUpdated;
            GameDataManager.Instance.WeaponPurchased -= OnWeaponPurchasedEvent;
            GameDataManager.Instance.AttributeUpgraded -= OnAttributeUpgradedEvent;
        }
        
        // 断开WebSocket信号连接
        if (WebSocketClient.Instance != null)
        {
            WebSocketClient.Instance.Authenticated -= OnWebSocketAuthenticated;
            WebSocketClient.Instance.GameDataReceived -= OnWebSocketGameDataReceived;
            WebSocketClient.Instance.GemUpdateReceived -= OnWebSocketGemUpdate;
            WebSocketClient.Instance.ErrorReceived -= OnWebSocketError;
        }
        
        // 断开HTTP请求信号连接
        if (userDataRequest != null)
        {
            userDataRequest.RequestCompleted -= OnUserDataRequestCompleted;
        }
        
        if (paymentRequest != null)
        {
            paymentRequest.RequestCompleted -= OnPaymentRequestCompleted;
        }
        
        base._ExitTree();
    }

    // 显示商店
    private void _on_shop_icon_pressed()
    {
        // The panel is shown first, and content is built only if needed. With cached manager data,
        // an empty guns grid marks an unbuilt shop, so a rebuild happens on the first open or
        // whenever no gun items exist. Without cached data, an HTTP load starts only if no earlier
        // response has filled userData.
        shopPanel.Visible = true;
        
        // 首先尝试使用已有的游戏数据（避免重复初始化）
        if (GameDataManager.Instance?.GetGameData() != null)
        {
            GD.Print("Shop opened - using existing game data");
            // 只有在商店未初始化时才创建商店
            if (gunsGrid.GetChildCount() == 0)
            {
                GD.Print("Shop UI not initialized, building from existing data");
                ProcessLocalGameData();
            }
            else
            {
                GD.Print("Shop UI already initialized");
            }
        }
        else
        {
            // 只有在没有数据时才加载用户数据
            if (userData == null)
            {
                LoadUserData();
            }
        }
    }

    // 关闭商店
    private void _on_close_button_pressed()
    {
        // Hiding also pauses refreshes, because OnGameDataUpdated and OnWebSocketGameDataReceived
        // check this flag before rebuilding.
        shopPanel.Visible = false;
    }

    // 初始化商店
    private void InitializeShop()
    {
        // A missing AuthData counts as logged out: the null-conditional yields null, and null !=
        // true is true, so the method returns.
        if (AuthData.Instance?.IsLoggedIn() != true)
        {
            return; // User not logged in, skip shop initialization
        }

        // Try to use game data from event manager first
        if (GameDataManager.Instance != null && GameDataManager.Instance.GetGameData() != null)
        {
            // Cached manager data is preferred. The HTTP fetch is only the fallback, and its
            // response is handed to GameDataManager.SetGameData through ProcessUserData.
            ProcessLocalGameData();
        }
        else
        {
            // Fallback to HTTP request
            LoadUserDataFromServer();
        }
    }

    // Load user data from server (fallback method)
    private void LoadUserDataFromServer()
    {
        // Same GET as LoadUserData but without the login check, so AuthData.Instance must already
        // exist when it is called; InitializeShop checks this before getting here.
        string url = BaseUrl + "/game/data";
        string[] headers = AuthData.Instance.GetAuthHeaders();
        
        GD.Print("Loading user data from HTTP: " + url);
        userDataRequest.Request(url, headers, HttpClient.Method.Get);
    }

    // Process user data from local game data manager
    private void ProcessLocalGameData()
    {
        // Rebuilds all sections from GameDataManager. The gem count is read first because
        // UpdateGemCountDisplay sets userGemCount, which CreateWeaponShop and the attribute
        // builders then pass into each new item; weapons, attributes and gem packs follow.
        if (GameDataManager.Instance == null)
        {
            GD.PrintErr("GameDataManager not available");
            return;
        }

        GD.Print("Processing local game data...");
        
        // Update gem count from event manager
        UpdateGemCountDisplay();
        
        // Create weapon shop using local data
        var ownedWeapons = GetOwnedWeaponsFromLocal();
        CreateWeaponShop(ownedWeapons);
        
        // Process attributes from local data manager
        var attributesData = GameDataManager.Instance.GetAttributes();
        // The manager returns the attribute map itself, but ProcessAttributesData looks for it
        // under an "attributes" key, so it is wrapped: {hp:{...}} becomes {attributes:{hp:{...}}}.
        if (attributesData != null && attributesData.Count > 0)
        {
            GD.Print($"Processing local attributes data with {attributesData.Count} attributes");
            GD.Print($"Attribute keys: {string.Join(", ", attributesData.Keys)}");
            var aspriteAttr = new Godot.Collections.Dictionary
            {
                ["attributes"] = attributesData
            };
            ProcessAttributesData(aspriteAttr);
        }
        else
        {
            GD.Print("No attributes found in GameDataManager, creating default attributes");
            // A null or empty map leads to the five built-in default attributes.
            ProcessAttributesData(null);
        }
        
        // Create gem shop
        CreateGemShop();
        
        GD.Print("Local game data processing completed");
    }

    // Update gem count display from event manager
    private void UpdateGemCountDisplay()
    {
        // The balance always comes from the manager, not from a caller, so after this runs
        // userGemCount matches GameDataManager whenever both it and the label exist.
        if (GameDataManager.Instance != null && gemCountLabel != null)
        {
            userGemCount = GameDataManager.Instance.GetGemCount();
            gemCountLabel.Text = userGemCount.ToString();
        }
    }

    // Get owned weapons from local data manager
    private Godot.Collections.Array<string> GetOwnedWeaponsFromLocal()
    {
        // Collects ids flagged own=true from backpack.weapons.guns and backpack.weapons.swords
        // into one list that mixes both kinds. For example, guns
        // [{id:"gun_a",own:true},{id:"gun_b",own:false}] yields ["gun_a"]. A missing manager or
        // backpack gives an empty list.
        var ownedWeapons = new Godot.Collections.Array<string>();
        
        if (GameDataManager.Instance == null)
        {
            return ownedWeapons;
        }

        var backpack = GameDataManager.Instance.GetBackpack();
        if (backpack != null && backpack.ContainsKey("weapons"))
        {
            var weapons = backpack["weapons"].AsGodotDictionary();
            if (weapons != null)
            {
                // Process guns
                if (weapons.ContainsKey("guns"))
                {
                    var gunsArray = weapons["guns"].AsGodotArray();
                    if (gunsArray != null)
                    {
                        foreach (var weapon in gunsArray)
                        {
                            try
                            {
                                var weaponDict = weapon.AsGodotDictionary();
                                // Both keys are required, so an entry with an id but no own flag
                                // counts as not owned. An entry that fails conversion is logged by
                                // the catch, and the loop moves on to the next one.
                                if (weaponDict != null && weaponDict.ContainsKey("id") && weaponDict.ContainsKey("own"))
                                {
                                    bool owned = weaponDict["own"].AsBool();
                                    if (owned)
                                    {
                                        ownedWeapons.Add(weaponDict["id"].AsString());
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                GD.PrintErr("Error processing gun ownership: " + ex.Message);
                            }
                        }
                    }
                }
                
                // Process swords
                if (weapons.ContainsKey("swords"))
                {
                    var swordsArray = weapons["swords"].AsGodotArray();
                    if (swordsArray != null)
                    {
                        foreach (var weapon in swordsArray)
                        {
                            try
                            {
                                var weaponDict = weapon.AsGodotDictionary();
                                if (weaponDict != null && weaponDict.ContainsKey("id") && weaponDict.ContainsKey("own"))
                                {
                                    bool owned = weaponDict["own"].AsBool();
                                    if (owned)
                                    {
                                        ownedWeapons.Add(weaponDict["id"].AsString());
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                GD.PrintErr("Error processing sword ownership: " + ex.Message);
                            }
                        }
                    }
                }
            }
        }
        
        GD.Print($"Found {ownedWeapons.Count} owned weapons from local data");
        return ownedWeapons;
    }

    // WebSocket event handlers
    private void OnWebSocketAuthenticated()
    {
        // Only logs; WebSocket syncs are started by the purchase and upgrade event handlers, not
        // here.
        GD.Print("WebSocket authenticated - ready to sync data");
    }

    /// <summary>
    /// The payload argument is not read. The refresh pulls from GameDataManager, so it shows
    /// whatever that manager holds when this handler runs.
    /// </summary>
    private void OnWebSocketGameDataReceived(Godot.Collections.Dictionary gameData)
    {
        GD.Print("Game data received via WebSocket");
        
        // Only update UI if shop is currently visible
        if (shopPanel != null && shopPanel.Visible)
        {
            GD.Print("Shop is visible - refreshing UI with new data");
            ProcessLocalGameData();
        }
        else
        {
            // Nothing is rebuilt while hidden. A later open rebuilds only if the guns grid is
            // empty, per _on_shop_icon_pressed.
            GD.Print("Shop not visible - data cached, will refresh when opened");
        }
    }

    /// <summary>
    /// Only announces the amount. orderId is unused, and neither userGemCount nor the label changes
    /// here; those change through OnGemsUpdated or a rebuild.
    /// </summary>
    private void OnWebSocketGemUpdate(int gemAmount, string orderId)
    {
        GD.Print($"Gem update received: +{gemAmount} gems");
        ShowMessage($"Congratulations! You have won {gemAmount} Gems！");
    }

    private void OnWebSocketError(string errorMessage)
    {
        GD.PrintErr("WebSocket error: " + errorMessage);
        ShowMessage("WebSocket error: " + errorMessage);
    }

    // Event manager callback methods
    private void OnGameDataUpdated()
    {
        // Check if this node is still valid
        if (!GodotObject.IsInstanceValid(this) || IsQueuedForDeletion())
            return;
            
        // Only update UI if shop is currently visible to avoid unnecessary processing
        if (shopPanel != null && GodotObject.IsInstanceValid(shopPanel) && shopPanel.Visible)
        {
            // The guard above drops events that arrive after this node is freed or queued for
            // deletion, since the singleton may still hold the delegate. Requiring a visible panel
            // means hidden updates are not applied to the grids until some later rebuild.
            GD.Print("Game data updated - refreshing visible shop");
            ProcessLocalGameData();
        }
        else
        {
            GD.Print("Game data updated - shop not visible, skipping refresh");
        }
    }

    /// <summary>
    /// Pushes the new balance into the label and every existing weapon and attribute item without
    /// rebuilding. Gem pack items take no balance and are not touched.
    /// </summary>
    private void OnGemsUpdated(int newGemCount)
    {
        // Check if this node is still valid
        if (!GodotObject.IsInstanceValid(this) || IsQueuedForDeletion())
            return;
            
        // UpdateGemCountDisplay then overwrites this with the manager's own count, so the manager
        // value wins if the two differ; without a manager instance, the argument stands.
        userGemCount = newGemCount;
        UpdateGemCountDisplay();
        UpdateWeaponShopGemCount();
        UpdateAttributeShopGemCount();
    }

    /// <summary>
    /// Walks both grids with a type check, so children of other types are skipped. Children queued
    /// for freeing by a rebuild earlier in the same frame are still in the grid and still receive
    /// the call.
    /// </summary>
    private void UpdateWeaponShopGemCount()
    {
        // Update all weapon shop items with new gem count
        foreach (Node child in gunsGrid.GetChildren())
        {
            if (child is WeaponShopItem shopItem)
            {
                shopItem.UpdateGemCount(userGemCount);
            }
        }
        
        foreach (Node child in swordsGrid.GetChildren())
        {
            if (child is WeaponShopItem shopItem)
            {
                shopItem.UpdateGemCount(userGemCount);
            }
        }
    }

    /// <summary>
    /// Same pattern for attributes; it walks the list node rather than attributeItems, so any
    /// AttributeShopItem child is updated whether or not it is cached.
    /// </summary>
    private void UpdateAttributeShopGemCount()
    {
        // Update all attribute shop items with new gem count
        foreach (Node child in attributesList.GetChildren())
        {
            if (child is AttributeShopItem shopItem)
            {
                shopItem.UpdateGemCount(userGemCount);
            }
        }
    }

    /// <summary>
    /// Handles the manager's report of a purchased weapon. The display name comes from shop.json
    /// and falls back to the raw id. The sync runs only when the WebSocket client exists and is
    /// authenticated, because ?. yields null and null == true is false.
    /// </summary>
    private void OnWeaponPurchasedEvent(string weaponId)
    {
        // Check if this node is still valid
        if (!GodotObject.IsInstanceValid(this) || IsQueuedForDeletion())
            return;
            
        // Get weapon name for display
        string weaponName = GetWeaponNameById(weaponId);
        ShowMessage("Weapon " + weaponName + " Purchase successful!");
        
        // Sync updated game data to server over WebSocket
        if (WebSocketClient.Instance?.IsAuthenticated() == true)
        {
            WebSocketClient.Instance.SyncGameDataToServer();
        }
    }

    /// <summary>
    /// The fast path updates the one cached item in place with the manager's latest data and the
    /// balance. If the name is not cached, or the manager is missing, the whole attribute list is
    /// rebuilt instead. If the item is cached but the manager's map lacks that name, neither branch
    /// changes the UI and only the sync below runs.
    /// </summary>
    private void OnAttributeUpgradedEvent(string attributeName)
    {
        // Check if this node is still valid
        if (!GodotObject.IsInstanceValid(this) || IsQueuedForDeletion())
            return;
            
        // Update attribute display immediately with latest data
        if (attributeItems.ContainsKey(attributeName) && GameDataManager.Instance != null)
        {
            var attributesData = GameDataManager.Instance.GetAttributes();
            if (attributesData != null && attributesData.ContainsKey(attributeName))
            {
                var attributeData = attributesData[attributeName].AsGodotDictionary();
                GD.Print($"Updating UI for attribute {attributeName}");
                
                // Log detailed attribute data for debugging
                if (attributeData.ContainsKey("current_level"))
                    GD.Print($"Attribute {attributeName} current level: {attributeData["current_level"]}");
                if (attributeData.ContainsKey("current_value"))
                    GD.Print($"Attribute {attributeName} current value: {attributeData["current_value"]}");
                
                attributeItems[attributeName].UpdateAttributeData(attributeData);
                attributeItems[attributeName].UpdateGemCount(userGemCount);
            }
        }
        else
        {
            GD.Print($"Attribute item {attributeName} not found in cache, rebuilding list");
            // Rebuild attributes list if item not found in cache
            var attributesData = GameDataManager.Instance?.GetAttributes();
            if (attributesData != null && attributesData.Count > 0)
            {
                var aspriteAttr = new Godot.Collections.Dictionary
                {
                    ["attributes"] = attributesData
                };
                ProcessAttributesData(aspriteAttr);
            }
            else
            {
                ProcessAttributesData(null);
            }
        }
        
        // Sync attribute changes to server over WebSocket
        if (WebSocketClient.Instance?.IsAuthenticated() == true)
        {
            WebSocketClient.Instance.SyncGameDataToServer();
        }
    }

    // 加载用户数据
    private void LoadUserData()
    {
        // Login-checked variant of LoadUserDataFromServer, used when the panel opens with no
        // cached manager data and no earlier response.
        if (AuthData.Instance?.IsLoggedIn() != true)
        {
            GD.Print("User not logged in, skipping user data loading");
            return; // User not logged in, skip user data loading
        }

        string url = BaseUrl + "/game/data";
        string[] headers = AuthData.Instance.GetAuthHeaders();
        
        GD.Print("Loading user data from: " + url);
        userDataRequest.Request(url, headers, HttpClient.Method.Get);
    }

    // HTTP请求完成回调
    private void _on_http_request_completed(long result, long responseCode, string[] headers, byte[] body)
    {
        // Forwards to OnUserDataRequestCompleted, the same handler that _Ready subscribes in code,
        // so both entry points share one processing path.
        OnUserDataRequestCompleted(result, responseCode, headers, body);
    }

    // HTTP请求完成回调
    private void OnUserDataRequestCompleted(long result, long responseCode, string[] headers, byte[] body)
    {
        // Validates in stages: transport result, non-empty body, UTF-8 text, JSON object, success
        // flag and data object. It stops at the first stage that fails, usually with a dialog.
        // Only result is compared with 0, HttpRequest's success code; the HTTP status code appears
        // only in logs and the last error text, so an error status with a JSON body is judged by
        // its success field.
        GD.Print($"HTTP Request completed - Result: {result}, Response Code: {responseCode}");
        
        if (result != 0)
        {
            ShowMessage($"Network request failed: {result}");
            return;
        }

        // Check if body is empty
        if (body == null || body.Length == 0)
        {
            GD.PrintErr("Response body is null or empty");
            ShowMessage("Received empty response");
            return;
        }

        GD.Print($"Response body length: {body.Length} bytes");
        
        // Decode response
        string responseText = "";
        try
        {
            // Encoding.UTF8 substitutes replacement characters for invalid bytes rather than
            // throwing, so malformed bytes usually pass this step and fail later at JSON parsing.
            responseText = System.Text.Encoding.UTF8.GetString(body);
        }
        catch (Exception ex)
        {
            GD.PrintErr($"Failed to decode response body: {ex.Message}");
            ShowMessage("Failed to decode response: " + ex.Message);
            return;
        }

        if (string.IsNullOrEmpty(responseText))
        {
            ShowMessage("Invalid response content");
            return;
        }

        try
        {
            GD.Print("Attempting to parse JSON...");
            
            // Parse JSON using Godot's native method
            var jsonVariant = Json.ParseString(responseText);
            GD.Print($"JSON parsed successfully, converting to dictionary...");
            
            // Convert Variant to Godot Dictionary
            try
            {
                var godotDict = jsonVariant.AsGodotDictionary();
                if (godotDict == null)
                {
                    GD.PrintErr("Failed to convert JSON to dictionary");
                    ShowMessage("Invalid response format");
                    return;
                }
                
                GD.Print($"Response dictionary created with {godotDict.Count} keys");
                
                // Check success status - Godot dictionary indexing
                bool success = false;
                string message = "";
                
                try
                {
                    // A missing success key counts as failure. A missing message becomes "Unknown
                    // error", which is what the failure dialog then shows.
                    success = godotDict.ContainsKey("success") ? godotDict["success"].AsBool() : false;
                    message = godotDict.ContainsKey("message") ? godotDict["message"].AsString() : "Unknown error";
                    GD.Print($"Response success: {success}, message: {message}");
                }
                catch (Exception ex)
                {
                    GD.PrintErr($"Failed to extract success/message: {ex.Message}");
                    ShowMessage("Invalid response structure: " + ex.Message);
                    return;
                }
                
                if (success)
                {
                    if (godotDict.ContainsKey("data"))
                    {
                        GD.Print("Response contains 'data' field, extracting...");
                        try
                        {
                            // userData is assigned before processing, so once any successful
                            // response fills it, later opens without manager data no longer call
                            // LoadUserData.
                            userData = godotDict["data"].AsGodotDictionary();
                            if (userData != null)
                            {
                                GD.Print($"User data loaded successfully with {userData.Count} fields");
                                ProcessUserData();
                            }
                            else
                            {
                                GD.PrintErr("User data is null after conversion");
                                ShowMessage("Failed to load user data");
                            }
                        }
                        catch (Exception ex)
                        {
                            GD.PrintErr($"Failed to process user data: {ex.Message}");
                            GD.PrintErr($"Stack trace: {ex.StackTrace}");
                            ShowMessage($"Data processing error: {ex.Message}");
                        }
                    }
                    else
                    {
                        // A successful response without a data field is only logged, and no dialog
                        // is shown.
                        GD.PrintErr("Response does not contain 'data' field");
                        GD.Print($"Available keys: {string.Join(", ", godotDict.Keys)}");
                    }
                }
                else
                {
                    ShowMessage("Failed to load data: " + message);
                }
            }
            catch (Exception ex)
            {
                GD.PrintErr($"Exception in JSON parsing: {ex.Message}");
                GD.PrintErr($"Exception type: {ex.GetType().Name}");
                GD.PrintErr($"Stack trace: {ex.StackTrace}");
                ShowMessage("JSON parsing error: " + ex.Message);
            }
        }
        catch (Exception ex)
        {
            GD.PrintErr($"Exception in HTTP response processing: {ex.Message}");
            GD.PrintErr($"Exception type: {ex.GetType().Name}");
            GD.PrintErr($"Stack trace: {ex.StackTrace}");
            // The outer catch adds the HTTP status code to the message, since a failure here means
            // the body could not be handled at all.
            ShowMessage($"Server response error: HTTP {responseCode} - " + ex.Message);
        }
    }

    // Fallback method for processing user data (when event manager is not available)
    private void ProcessUserData()
    {
        // With a manager, the HTTP data is handed to it, and this method builds nothing itself;
        // the redraw depends on the manager's update reaching OnGameDataUpdated while the panel is
        // visible. Without a manager, the fallback builds the UI straight from userData.
        if (userData == null)
        {
            GD.PrintErr("UserData is null in ProcessUserData");
            return;
        }

        GD.Print("Processing user data from HTTP...");
        
        // Set game data in event manager (this will trigger other components)
        if (GameDataManager.Instance != null)
        {
            GameDataManager.Instance.SetGameData(userData);
        }
        else
        {
            // Fallback to local processing
            ProcessUserDataFallback();
        }
    }

    /// <summary>
    /// Reads the server field names directly: gem_cnt for the balance (0 when absent), backpack for
    /// ownership and asprite_attr for attributes. The balance is set before CreateWeaponShop so the
    /// new items receive it.
    /// </summary>
    private void ProcessUserDataFallback()
    {
        GD.Print("Using fallback user data processing...");
        
        // 更新钻石数量（根据服务端数据结构）
        userGemCount = userData.ContainsKey("gem_cnt") ? userData["gem_cnt"].AsInt32() : 0;
        if (gemCountLabel != null)
        {
            gemCountLabel.Text = userGemCount.ToString();
        }

        // 创建武器商店（需要同时获取配置数据和后台数据）
        var ownedWeapons = GetOwnedWeapons();
        CreateWeaponShop(ownedWeapons);

        // 处理属性数据（根据服务端数据结构）
        Godot.Collections.Dictionary attributes = null;
        if (userData.ContainsKey("asprite_attr"))
        {
            // The asprite_attr object is passed as is, so ProcessAttributesData looks for an
            // "attributes" key inside it and creates the defaults if that key is absent.
            attributes = userData["asprite_attr"].AsGodotDictionary();
        }
        
        if (attributes != null)
        {
            ProcessAttributesData(attributes);
        }
        else
        {
            // Unlike the local path, a missing asprite_attr leaves the existing attribute items as
            // they are instead of creating defaults.
            GD.Print("No asprite_attr data found");
        }

        // 创建钻石商店
        CreateGemShop();
        
        GD.Print("Fallback user data processing completed");
    }

    // 获取已拥有的武器
    private Godot.Collections.Array<string> GetOwnedWeapons()
    {
        // Same walk as GetOwnedWeaponsFromLocal but starting from userData["backpack"]. It returns
        // an empty list when userData or its backpack is absent.
        var ownedWeapons = new Godot.Collections.Array<string>();
        
        // 安全地获取backpack数据
        if (userData != null && userData.ContainsKey("backpack"))
        {
            var backpack = userData["backpack"].AsGodotDictionary();
            if (backpack != null && backpack.ContainsKey("weapons"))
            {
                var weapons = backpack["weapons"].AsGodotDictionary();
                if (weapons != null)
                {
                    // 处理枪械
                    if (weapons.ContainsKey("guns"))
                    {
                        var gunsArray = weapons["guns"].AsGodotArray();
                        if (gunsArray != null)
                        {
                            foreach (var weapon in gunsArray)
                            {
                                try
                                {
                                    var weaponDict = weapon.AsGodotDictionary();
                                    if (weaponDict != null && weaponDict.ContainsKey("id") && weaponDict.ContainsKey("own"))
                                    {
                                        bool owned = weaponDict["own"].AsBool();
                                        if (owned)
                                        {
                                            ownedWeapons.Add(weaponDict["id"].AsString());
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    GD.PrintErr("Error processing gun ownership: " + ex.Message);
                                }
                            }
                        }
                    }
                    
                    // 处理刀剑
                    if (weapons.ContainsKey("swords"))
                    {
                        var swordsArray = weapons["swords"].AsGodotArray();
                        if (swordsArray != null)
                        {
                            foreach (var weapon in swordsArray)
                            {
                                try
                                {
                                    var weaponDict = weapon.AsGodotDictionary();
                                    if (weaponDict != null && weaponDict.ContainsKey("id") && weaponDict.ContainsKey("own"))
                                    {
                                        bool owned = weaponDict["own"].AsBool();
                                        if (owned)
                                        {
                                            ownedWeapons.Add(weaponDict["id"].AsString());
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    GD.PrintErr("Error processing sword ownership: " + ex.Message);
                                }
                            }
                        }
                    }
                }
            }
        }
        
        GD.Print($"Found {ownedWeapons.Count} owned weapons");
        return ownedWeapons;
    }

    // 创建武器商店
    private void CreateWeaponShop(Godot.Collections.Array<string> ownedWeapons)
    {
        // Clears both grids and refills them from shop.json, marking each item as owned by id
        // lookup in ownedWeapons. QueueFree removes the old items only at the end of the frame, so
        // until then each grid briefly holds both old and new children.
        GD.Print("Creating weapon shop from file system...");
        
        // 清空现有子节点
        if (gunsGrid != null)
        {
            foreach (Node child in gunsGrid.GetChildren())
            {
                child.QueueFree();
            }
        }
        if (swordsGrid != null)
        {
            foreach (Node child in swordsGrid.GetChildren())
            {
                child.QueueFree();
            }
        }

        // 根据配置文件中的武器数据创建商品
        CreateGunsFromFiles(ownedWeapons);
        CreateSwordsFromFiles(ownedWeapons);
    }
    
    // 根据配置文件创建枪械商品
    private void CreateGunsFromFiles(Godot.Collections.Array<string> ownedWeapons)
    {
        // 从配置文件获取枪械数据，包括名字和价格信息
        if (shopConfig == null || !shopConfig.ContainsKey("weapons"))
            return;
            
        // The guns entry is read outside the per-item try, so a weapons section without a guns
        // array is not caught inside this method.
        var weaponsConfig = shopConfig["weapons"];
        var gunsData = weaponsConfig.AsGodotDictionary()["guns"];
        
        foreach (var gunData in gunsData.AsGodotArray())
        {
            try
            {
                // Each entry needs an id and a name; a lookup that fails on one entry is logged,
                // and only that item is skipped. buy_price defaults to 0 when absent.
                var gunDict = gunData.AsGodotDictionary();
                var id = gunDict["id"];
                string weaponId = id.AsString();
                
                var name = gunDict["name"];
                string weaponName = name.AsString();
                
                var buyPrice = gunDict.ContainsKey("buy_price") ? gunDict["buy_price"] : 0;
                int price = buyPrice.AsInt32();
                
                string imagePath = "res://assets/sprites/weapons/guns/" + weaponId + ".png";
                // Ownership is an exact string match, so catalog ids and backpack ids must agree
                // in spelling and case.
                bool owned = ownedWeapons.Contains(weaponId);
                
                // 创建商品项
                var weaponShopItem = new WeaponShopItem();
                weaponShopItem.Setup(weaponId, weaponName, imagePath, price, owned, userGemCount);
                // Each new item is wired to OnWeaponPurchased. The subscription lives on the item,
                // so freed items stop raising it and a rebuild does not stack handlers on live
                // items.
                weaponShopItem.WeaponPurchased += OnWeaponPurchased;
                
                gunsGrid.AddChild(weaponShopItem);
            }
            catch (Exception ex)
            {
                GD.PrintErr("Error creating gun item: " + ex.Message);
            }
        }
    }
    
    // 根据配置文件创建刀剑商品
    private void CreateSwordsFromFiles(Godot.Collections.Array<string> ownedWeapons)
    {
        // 从配置文件获取刀剑数据，包括名字和价格信息
        if (shopConfig == null || !shopConfig.ContainsKey("weapons"))
            return;
            
        // Mirror of CreateGunsFromFiles for the swords array and the sword sprite folder; the two
        // must be kept in step when either changes.
        var weaponsConfig = shopConfig["weapons"];
        var swordsData = weaponsConfig.AsGodotDictionary()["swords"];
        
        foreach (var swordData in swordsData.AsGodotArray())
        {
            try
            {
                var swordDict = swordData.AsGodotDictionary();
                var id = swordDict["id"];
                string weaponId = id.AsString();
                
                var name = swordDict["name"];
                string weaponName = name.AsString();
                
                var buyPrice = swordDict.ContainsKey("buy_price") ? swordDict["buy_price"] : 0;
                int price = buyPrice.AsInt32();
                
                string imagePath = "res://assets/sprites/weapons/swords/" + weaponId + ".png";
                bool owned = ownedWeapons.Contains(weaponId);
                
                // 创建商品项
                var weaponShopItem = new WeaponShopItem();
                weaponShopItem.Setup(weaponId, weaponName, imagePath, price, owned, userGemCount);
                weaponShopItem.WeaponPurchased += OnWeaponPurchased;
                
                swordsGrid.AddChild(weaponShopItem);
            }
            catch (Exception ex)
            {
                GD.PrintErr("Error creating sword item: " + ex.Message);
            }
        }
    }

    // 处理属性数据
    private void ProcessAttributesData(Godot.Collections.Dictionary aspriteAttr)
    {
        // Expects a wrapper whose "attributes" key maps names to data dictionaries. Null input, a
        // missing key or a null map all fall back to CreateDefaultAttributes. Every path that
        // builds items first clears the list and attributeItems, so a rebuild does not keep stale
        // cache entries.
        if (aspriteAttr == null)
        {
            GD.PrintErr("AspritAttr data is null, creating default attributes");
            CreateDefaultAttributes();
            return;
        }

        GD.Print("Processing attributes data...");
        GD.Print($"AspritAttr keys: {string.Join(", ", aspriteAttr.Keys)}");

        // 清空现有属性项
        if (attributesList != null)
        {
            foreach (Node child in attributesList.GetChildren())
            {
                child.QueueFree();
            }
        }
        else
        {
            GD.PrintErr("attributesList is null");
            // When the list node is missing, nothing is built and attributeItems keeps its
            // previous entries, because the clear below is skipped.
            return;
        }
        attributeItems.Clear();

        // 检查是否有attributes字段
        if (aspriteAttr.ContainsKey("attributes"))
        {
            var attributes = aspriteAttr["attributes"].AsGodotDictionary();
            if (attributes != null)
            {
                GD.Print($"Found {attributes.Count} attributes");
                GD.Print($"Attribute keys: {string.Join(", ", attributes.Keys)}");
                
                // Dictionary key order sets the display order. A malformed entry is logged and
                // skipped, and the other attributes still appear.
                foreach (var attrName in attributes.Keys)
                {
                    try
                    {
                        var attributeData = attributes[attrName].AsGodotDictionary();
                        if (attributeData != null)
                        {
                            GD.Print($"Processing attribute {attrName} with keys: {string.Join(", ", attributeData.Keys)}");
                            // attrName is a Variant key and is converted to a string, which
                            // becomes both the item's name and its cache key.
                            CreateAttributeItem(attrName.AsString(), attributeData);
                        }
                        else
                        {
                            GD.PrintErr($"Attribute data is null for key: {attrName}");
                        }
                    }
                    catch (Exception ex)
                    {
                        GD.PrintErr($"Error processing attribute {attrName}: {ex.Message}");
                    }
                }
            }
            else
            {
                GD.Print("Attributes dictionary is null, creating default attributes");
                CreateDefaultAttributes();
            }
        }
        else
        {
            GD.Print("No attributes found in asprite_attr data, creating default attributes");
            CreateDefaultAttributes();
        }
        
        GD.Print("Attributes data processing completed");
    }

    // 创建默认属性（当没有属性数据时使用）
    private void CreateDefaultAttributes()
    {
        // Builds five attributes from parallel arrays read at the same index, so each array must
        // keep the length and order of defaultAttributeIds. For example, index 0 pairs hp with max
        // level 100, base cost 10 and cost growth rate 1.15.
        GD.Print("Creating default attributes...");
        
        // 清空现有属性项
        if (attributesList != null)
        {
            foreach (Node child in attributesList.GetChildren())
            {
                child.QueueFree();
            }
        }
        attributeItems.Clear();

        // 创建默认属性
        string[] defaultAttributeIds = { "hp", "atk", "def", "speed", "critical_rate" };
        string[] defaultAttributeNames = { "Health Points", "Attack Power", "Defense", "Movement Speed", "Critical Rate" };
        int[] defaultLevels = { 1, 1, 1, 1, 1 };
        int[] defaultMaxLevels = { 100, 100, 100, 50, 50 };
        float[] defaultBaseValues = { 100.0f, 10.0f, 5.0f, 100.0f, 5.0f };
        float[] defaultCurrentValues = { 100.0f, 10.0f, 5.0f, 100.0f, 5.0f };
        int[] defaultBaseCosts = { 10, 12, 15, 20, 25 };
        float[] defaultGrowthRates = { 1.15f, 1.18f, 1.20f, 1.25f, 1.30f };
        float[] defaultGrowthFactors = { 10.0f, 1.0f, 0.5f, 5.0f, 0.5f };

        for (int i = 0; i < defaultAttributeIds.Length; i++)
        {
            // Uses the same keys that real attribute data carries, such as current_level,
            // current_value and upgrade_cost, so AttributeShopItem.Setup receives defaults and
            // server data in one shape.
            var attributeData = new Godot.Collections.Dictionary
            {
                ["current_level"] = defaultLevels[i],
                ["max_level"] = defaultMaxLevels[i],
                ["base_value"] = defaultBaseValues[i],
                ["current_value"] = defaultCurrentValues[i],
                ["growth_type"] = "linear", // 固定增长类型
                ["upgrade_cost"] = new Godot.Collections.Dictionary
                {
                    ["base_cost"] = defaultBaseCosts[i],
                    ["cost_growth_rate"] = defaultGrowthRates[i]
                },
                ["growth_params"] = new Godot.Collections.Dictionary
                {
                    ["factor"] = defaultGrowthFactors[i]
                }
            };

            GD.Print($"Creating default attribute: {defaultAttributeIds[i]}");
            CreateAttributeItem(defaultAttributeIds[i], attributeData);
        }
        
        GD.Print("Default attributes created successfully");
    }

    // 创建属性商品项
    private void CreateAttributeItem(string attributeName, Godot.Collections.Dictionary attributeData)
    {
        // Creates the item with the current balance, subscribes to its purchase signal and caches
        // it by name. A repeated name overwrites the cache entry, leaving the earlier node in the
        // list but no longer reachable through attributeItems.
        AttributeShopItem attributeShopItem = new AttributeShopItem();
        attributeShopItem.Setup(attributeName, attributeData, userGemCount);
        attributeShopItem.AttributePurchased += OnAttributePurchased;
        attributesList.AddChild(attributeShopItem);
        
        // 存储引用以便更新
        attributeItems[attributeName] = attributeShopItem;
    }

    // 创建钻石商店
    private void CreateGemShop()
    {
        // 清空现有钻石商品
        foreach (Node child in gemsGrid.GetChildren())
        {
            // Clearing happens before the config check, so a missing gem_packages key leaves the
            // grid empty rather than showing old packs.
            child.QueueFree();
        }
        // 从配置读取钻石商品
        if (shopConfig == null || !shopConfig.ContainsKey("gem_packages"))
        {
            GD.PrintErr("shop.json 缺少 gem_packages 配置");
            return;
        }
        // Each package needs sku, amount and price. There is no per-item try here, unlike the
        // weapon builders, so an exception on one entry leaves this method and the remaining packs
        // are not added.
        var gemPackages = shopConfig["gem_packages"];
        foreach (var gemPackage in gemPackages.AsGodotArray())
        {
            var packDict = gemPackage.AsGodotDictionary();
            var sku = packDict["sku"];
            string productId = sku.AsString();
            
            var amount = packDict["amount"];
            int gemAmount = amount.AsInt32();
            
            var price = packDict["price"];
            // The price is kept as display text through AsString and is passed to the item as a
            // string, not used as a number.
            string priceText = price.AsString();
            
            // 创建钻石商品项
            var gemShopItem = new GemShopItem();
            gemShopItem.Setup(productId, gemAmount, priceText);
            gemShopItem.GemPurchased += OnGemPurchased;
            
            gemsGrid.AddChild(gemShopItem);
        }
    }

    // 事件处理
    private void OnWeaponPurchased(string weaponId, int cost)
    {
        // 使用事件管理器处理武器购买
        if (GameDataManager.Instance == null)
        {
            ShowMessage("Game Data Manager Not Initialized");
            return;
        }

        // 确定武器类型
        string weaponType = "";
        // The category comes from the id prefix: "gun_x" maps to guns, "sword_x" to swords, and
        // any other id is refused before the manager is called. A false return is reported with
        // the combined failure message; success feedback arrives separately through
        // OnWeaponPurchasedEvent.
        if (weaponId.StartsWith("gun_"))
        {
            weaponType = "guns";
        }
        else if (weaponId.StartsWith("sword_"))
        {
            weaponType = "swords";
        }
        else
        {
            ShowMessage("Unknown weapon type");
            return;
        }
        
        // 通过事件管理器进行购买
        if (!GameDataManager.Instance.PurchaseWeapon(weaponId, weaponType, cost))
        {
            ShowMessage("Purchase failed: insufficient diamonds or weapon does not exist");
        }
    }

    /// <summary>
    /// Delegates the upgrade and its cost check to the manager. Success is reported through
    /// OnAttributeUpgradedEvent, so only failure is handled here.
    /// </summary>
    private void OnAttributePurchased(string attributeName, int cost)
    {
        // 使用事件管理器处理属性升级
        if (GameDataManager.Instance == null)
        {
            ShowMessage("Game Data Manager Not Initialized");
            return;
        }

        // 通过事件管理器进行升级
        if (!GameDataManager.Instance.UpgradeAttribute(attributeName, cost))
        {
            ShowMessage("Upgrade failed: Insufficient diamonds or attribute has reached the maximum level");
        }
    }

    /// <summary>
    /// Posts a JSON body with sku and quantity to the order endpoint with the auth headers, and the
    /// reply is handled by OnPaymentRequestCompleted. For sku "pack_a" and quantity 1, the body is
    /// an object holding those two values. If paymentRequest is still busy, the running request is
    /// cancelled and the purchase is retried once through CallDeferred.
    /// </summary>
    private void OnGemPurchased(string sku, int quantity)
    {
        if (AuthData.Instance?.IsLoggedIn() != true)
        {
            ShowMessage("Please login first!");
            return;
        }

        // 检查HTTPRequest是否正在处理请求
        if (paymentRequest.GetHttpClientStatus() != HttpClient.Status.Disconnected)
        {
            ShowMessage("Please wait until the current request is completed before trying again...");
            GD.Print("HTTPRequest is busy, cancelling current request and starting new one");
            
            // 取消当前请求
            paymentRequest.CancelRequest();
            
            // 延迟一帧再发起新请求
            CallDeferred(nameof(DelayedGemPurchase), sku, quantity);
            // Returning here keeps the new order off the busy node; the deferred call comes back
            // through DelayedGemPurchase, which checks the status again first.
            return;
        }

        var orderData = new Godot.Collections.Dictionary
        {
            ["sku"] = sku,
            ["quantity"] = quantity
        };

        string url = BaseUrl + "/payment/create-order-by-sku";
        string jsonString = Json.Stringify(orderData);
        string[] headers = AuthData.Instance.GetAuthHeaders();

        GD.Print("Creating order: " + jsonString);
        paymentRequest.Request(url, headers, HttpClient.Method.Post, jsonString);
    }
    
    /// <summary>
    /// Runs at idle time after the cancel. If the client still reports a non-disconnected status,
    /// the purchase is dropped with a message instead of deferred again, so the retry happens at
    /// most once.
    /// </summary>
    private void DelayedGemPurchase(string sku, int quantity)
    {
        // 再次检查是否可以发起请求
        if (paymentRequest.GetHttpClientStatus() != HttpClient.Status.Disconnected)
        {
            ShowMessage("The request is still being processed, please try again later");
            return;
        }
        
        OnGemPurchased(sku, quantity);
    }

    /// <summary>
    /// Uses the same staged checks as OnUserDataRequestCompleted, then reads order_id, payment_url
    /// and token from data, each defaulting to an empty string. Only payment_url decides what
    /// happens next: a non-empty value is passed to OS.ShellOpen, which hands it to the system's
    /// default handler.
    /// </summary>
    private void OnPaymentRequestCompleted(long result, long responseCode, string[] headers, byte[] body)
    {
        GD.Print($"HTTP Request completed - Result: {result}, Response Code: {responseCode}");
        
        // 0 is HttpRequest's success result; any other code, such as a connection or timeout
        // failure, is shown as its raw number.
        if (result != 0)
        {
            ShowMessage($"Network request failed: {result}");
            return;
        }

        // Check if body is empty
        if (body == null || body.Length == 0)
        {
            GD.PrintErr("Response body is null or empty");
            ShowMessage("Received empty response");
            return;
        }

        GD.Print($"Response body length: {body.Length} bytes");
        
        // Decode response
        string responseText = "";
        try
        {
            responseText = System.Text.Encoding.UTF8.GetString(body);
        }
        catch (Exception ex)
        {
            // Unlike the user-data handler, a decode failure here is only logged and no dialog is
            // shown.
            GD.PrintErr($"Failed to decode response body: {ex.Message}");
            return;
        }

        if (string.IsNullOrEmpty(responseText))
        {
            ShowMessage("Invalid response content");
            return;
        }

        try
        {
            GD.Print("Attempting to parse JSON...");
            
            // Parse JSON using Godot's native method
            var jsonVariant = Json.ParseString(responseText);
            GD.Print($"JSON parsed successfully, converting to dictionary...");
            
            // Convert Variant to Godot Dictionary
            try
            {
                var godotDict = jsonVariant.AsGodotDictionary();
                if (godotDict == null)
                {
                    GD.PrintErr("Failed to convert JSON to dictionary");
                    ShowMessage("Invalid response format");
                    return;
                }
                
                GD.Print($"Response dictionary created with {godotDict.Count} keys");
                
                bool success = false;
                string message = "";
                
                try
                {
                    success = godotDict.ContainsKey("success") ? godotDict["success"].AsBool() : false;
                    message = godotDict.ContainsKey("message") ? godotDict["message"].AsString() : "Unknown error";
                    GD.Print($"Response success: {success}, message: {message}");
                }
                catch (Exception ex)
                {
                    GD.PrintErr($"Failed to extract success/message: {ex.Message}");
                    ShowMessage("Invalid response structure: " + ex.Message);
                    return;
                }
                
                if (success)
                {
                    if (godotDict.ContainsKey("data"))
                    {
                        var data = godotDict["data"].AsGodotDictionary();
                        if (data != null)
                        {
                            string orderId = data.ContainsKey("order_id") ? data["order_id"].AsString() : "";
                            string paymentUrl = data.ContainsKey("payment_url") ? data["payment_url"].AsString() : "";
                            string token = data.ContainsKey("token") ? data["token"].AsString() : "";

                            GD.Print("Payment order created successfully!");
                            GD.Print($"Order ID: {orderId}");
                            GD.Print($"Payment URL: {paymentUrl}");

                            if (!string.IsNullOrEmpty(paymentUrl))
                            {
                                ShowMessage("Order created successfully! Redirect to payment page...");
                                
                                // Open payment URL in browser
                                GD.Print("Opening payment URL: " + paymentUrl);
                                OS.ShellOpen(paymentUrl);
                            }
                            else
                            {
                                GD.PrintErr("Payment URL is empty");
                                ShowMessage("The order was created successfully, but the payment link is empty");
                            }
                        }
                        else
                        {
                            GD.PrintErr("Payment order data is null");
                            ShowMessage("Payment order data parsing failed");
                        }
                    }
                    else
                    {
                        GD.PrintErr("Payment response does not contain 'data' field");
                        ShowMessage("Payment response format error: missing data field");
                    }
                }
                else
                {
                    // A failed order reuses the data-load failure wording, followed by the
                    // server's message or "Unknown error".
                    ShowMessage("Failed to load data: " + message);
                }
            }
            catch (Exception ex)
            {
                GD.PrintErr($"Exception in JSON parsing: {ex.Message}");
                GD.PrintErr($"Exception type: {ex.GetType().Name}");
                GD.PrintErr($"Stack trace: {ex.StackTrace}");
                ShowMessage("JSON parsing error: " + ex.Message);
            }
        }
        catch (Exception ex)
        {
            GD.PrintErr($"Exception in HTTP response processing: {ex.Message}");
            GD.PrintErr($"Exception type: {ex.GetType().Name}");
            GD.PrintErr($"Stack trace: {ex.StackTrace}");
            ShowMessage($"Server response error: HTTP {responseCode} - " + ex.Message);
        }
    }

    // 显示消息（带防抖保护）
    private void ShowMessage(string message)
    {
        // Only one dialog exists. If it is already open, the new text replaces the shown text in
        // place, so of several quick messages only the last stays readable. Otherwise the text is
        // set now and the popup is deferred to idle time.
        if (messageDialog.Visible)
        {
            GD.Print("MessageDialog already visible, queuing message: " + message);
            messageDialog.DialogText = message;
            return;
        }

        messageDialog.DialogText = message;
        CallDeferred(nameof(ShowMessageDialog));
    }

    // 显示消息对话框（使用CallDeferred确保线程安全）
    private void ShowMessageDialog()
    {
        // Visibility is checked again because several ShowMessage calls in one frame each defer a
        // popup. Only the first of those calls opens the dialog, the rest find it visible, and the
        // text shown is the last one set.
        if (messageDialog != null && !messageDialog.Visible)
        {
            messageDialog.PopupCentered();
        }
    }

    // 根据ID获取武器名字
    private string GetWeaponNameById(string weaponId)
    {
        // Looks up the display name in the category chosen by the id prefix. It returns the id
        // itself when the config, the matching entry or its name is missing, so "sword_b" with no
        // matching swords entry returns "sword_b".
        if (shopConfig == null || !shopConfig.ContainsKey("weapons"))
            return weaponId; // 如果找不到，返回ID作为备选
        var weaponsConfig = shopConfig["weapons"];
        // This holds the whole weapons section, both guns and swords.
        var weaponsDict = weaponsConfig.AsGodotDictionary();
        
        if (weaponId.StartsWith("gun_"))
        {
            // 在枪械中查找
            var gunsData = weaponsDict["guns"];
            foreach (var gunData in gunsData.AsGodotArray())
            {
                var gunDict = gunData.AsGodotDictionary();
                if (gunDict.ContainsKey("id"))
                {
                    var id = gunDict["id"];
                    if (id.AsString() == weaponId)
                    {
                        return gunDict.ContainsKey("name") ? gunDict["name"].AsString() : weaponId;
                    }
                }
            }
        }
        else if (weaponId.StartsWith("sword_"))
        {
            // 在刀剑中查找
            var swordsData = weaponsDict["swords"];
            foreach (var swordData in swordsData.AsGodotArray())
            {
                var swordDict = swordData.AsGodotDictionary();
                if (swordDict.ContainsKey("id"))
                {
                    var id = swordDict["id"];
                    if (id.AsString() == weaponId)
                    {
                        return swordDict.ContainsKey("name") ? swordDict["name"].AsString() : weaponId;
                    }
                }
            }
        }
        
        return weaponId; // 如果找不到，返回ID
    }

    // 加载商品配置
    private void LoadShopConfig()
    {
        // Reads the catalog from the packaged resource path once, at startup. A missing file
        // leaves an empty dictionary, which the builders treat as no weapons and no gem packs. The
        // using declaration closes the file when the if block ends.
        var configPath = "res://resources/shop/shop.json";
        
        if (FileAccess.FileExists(configPath))
        {
            using var file = FileAccess.Open(configPath, FileAccess.ModeFlags.Read);
            string jsonText = file.GetAsText();
            var jsonVariant = Json.ParseString(jsonText);
            shopConfig = jsonVariant.AsGodotDictionary();
        }
        else
        {
            GD.PrintErr("shop.json 配置文件不存在");
            shopConfig = new Godot.Collections.Dictionary();
        }
    }
}
