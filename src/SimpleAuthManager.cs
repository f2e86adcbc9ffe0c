/*
 * Drives a login and register screen where two tabs share one button row, and the active tab
 * decides which submit button shows. Each submit checks its fields, posts them as JSON through one
 * HttpRequest node, and disables its button until the reply comes back. OnRequestCompleted
 * re-enables both buttons and reads the reply as a dictionary with success, message and data keys.
 * On success it hands data to the AuthData instance and asks the GameManager autoload to open its
 * WebSocket. Validation, network and server failures go to the shared message dialog.
 */
using Godot;
using System;
using System.Text;

public partial class SimpleAuthManager : Control
{
    /// <summary>
    /// Exported so the scene can point at another server; SendRequest adds "/login" or "/register"
    /// to it, so it should have no trailing slash.
    /// </summary>
    [Export]
    private string BaseUrl = "https://api.authservice.example/api/auth";
    private LineEdit loginInput;
    private LineEdit passwordInput;
    private LineEdit usernameInput;
    private LineEdit emailInput;
    private LineEdit regPasswordInput;
    private Button loginButton;
    private Button registerButton;
    private TabContainer tabContainer;
    private AcceptDialog messageDialog;
    /// <summary>
    /// One HttpRequest node carries both the login and the register calls.
    /// </summary>
    private HttpRequest httpRequest;

    public override void _Ready()
    {
        // These paths tie the script to the scene tree layout; moving or renaming a node breaks
        // the matching lookup.
        loginInput = GetNode<LineEdit>("CenterContainer/VBoxContainer/TabContainer/Login/LoginRow/LoginInput");
        passwordInput = GetNode<LineEdit>("CenterContainer/VBoxContainer/TabContainer/Login/PasswordRow/PasswordInput");
        loginButton = GetNode<Button>("CenterContainer/VBoxContainer/ButtonContainer/LoginButton");
        usernameInput = GetNode<LineEdit>("CenterContainer/VBoxContainer/TabContainer/Register/UsernameRow/UsernameInput");
        emailInput = GetNode<LineEdit>("CenterContainer/VBoxContainer/TabContainer/Register/EmailRow/EmailInput");
        regPasswordInput = GetNode<LineEdit>("CenterContainer/VBoxContainer/TabContainer/Register/RegPasswordRow/RegPasswordInput");
        registerButton = GetNode<Button>("CenterContainer/VBoxContainer/ButtonContainer/RegisterButton");
        tabContainer = GetNode<TabContainer>("CenterContainer/VBoxContainer/TabContainer");
        messageDialog = GetNode<AcceptDialog>("MessageDialog");
        httpRequest = GetNode<HttpRequest>("HTTPRequest");

        // Subscribed in code, so OnRequestCompleted handles every reply from this node.
        httpRequest.RequestCompleted += OnRequestCompleted;
        tabContainer.TabChanged += OnTabChanged;

        // Needed once here because TabChanged fires only on later tab switches.
        UpdateButtonVisibility();

        if (AuthData.Instance == null)
        {
            // Deferred because Godot refuses to add a child to the root while the tree is still
            // setting up its children.
            CallDeferred(nameof(CreateAuthDataInstance));
        }
    }

    private void OnTabChanged(long tab)
    {
        UpdateButtonVisibility();
    }

    private void UpdateButtonVisibility()
    {
        // Index 0 is the login tab; any other index shows the register button.
        if (tabContainer.CurrentTab == 0) // Login Tab
        {
            loginButton.Visible = true;
            registerButton.Visible = false;
        }
        else // Register Tab
        {
            loginButton.Visible = false;
            registerButton.Visible = true;
        }
    }

    private void _on_login_button_pressed()
    {
        string login = loginInput.Text.Trim();
        string password = passwordInput.Text;

        // The login is trimmed but the password is not, so a password of only spaces still passes.
        if (string.IsNullOrEmpty(login) || string.IsNullOrEmpty(password))
        {
            ShowMessage("Please fill in all login information!");
            return;
        }

        var data = new Godot.Collections.Dictionary
        {
            ["login"] = login,
            ["password"] = password
        };

        SendRequest("login", data);
        loginButton.Text = "Logging in...";
        loginButton.Disabled = true;
    }

    private void _on_register_button_pressed()
    {
        string username = usernameInput.Text.Trim();
        string email = emailInput.Text.Trim();
        string password = regPasswordInput.Text;

        if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password))
        {
            ShowMessage("Please fill in all registration information!");
            return;
        }

        // Runs only after the empty checks, so this message never hides a missing field.
        if (!IsValidEmail(email))
        {
            ShowMessage("Please enter a valid email address!");
            return;
        }

        // The register body always carries an empty avatar.
        var data = new Godot.Collections.Dictionary
        {
            ["username"] = username,
            ["email"] = email,
            ["password"] = password,
            ["avatar"] = ""
        };

        SendRequest("register", data);
        registerButton.Text = "Registering...";
        registerButton.Disabled = true;
    }

    private void SendRequest(string endpoint, Godot.Collections.Dictionary data)
    {
        // For example, endpoint "login" gives BaseUrl followed by "/login".
        string url = $"{BaseUrl}/{endpoint}";
        string jsonData = Json.Stringify(data);
        var headers = new string[] { "Content-Type: application/json" };

        httpRequest.Request(url, headers, HttpClient.Method.Post, jsonData);
    }

    private void _on_http_request_request_completed(long result, long responseCode, string[] headers, byte[] body)
    {
        OnRequestCompleted(result, responseCode, headers, body);
    }

    private void OnRequestCompleted(long result, long responseCode, string[] headers, byte[] body)
    {
        // Both buttons are reset before any early return, so neither stays in its busy state after
        // a reply or a failure.
        loginButton.Text = "Login";
        loginButton.Disabled = false;
        registerButton.Text = "Register";
        registerButton.Disabled = false;

        // Only transport failures stop here, reported as the numeric Result value; an HTTP error
        // status still counts as success and is judged by the body.
        if (result != (long)HttpRequest.Result.Success)
        {
            ShowMessage($"Network request failed: {result}");
            return;
        }

        string responseString = Encoding.UTF8.GetString(body);
        try
        {
            var response = Json.ParseString(responseString);
            var responseData = response.AsGodotDictionary();

            // A missing or false success key counts as failure, and a missing message becomes
            // "Unknown error".
            bool success = responseData.ContainsKey("success") && responseData["success"].AsBool();
            string message = responseData.ContainsKey("message") ? responseData["message"].AsString() : "Unknown error";

            if (success)
            {
                // Missing data gives an empty dictionary, so username falls back to "" and
                // SetAuthData still gets a dictionary.
                var data = responseData.ContainsKey("data") ? responseData["data"].AsGodotDictionary() : new Godot.Collections.Dictionary();

                string username = data.ContainsKey("username") ? data["username"].AsString() : "";

                // Without an AuthData instance the reply is not stored and no WebSocket connection
                // is tried, but the login fields are still cleared.
                if (AuthData.Instance != null)
                {
                    AuthData.Instance.SetAuthData(data);
                    GD.Print("Authentication data saved for user: " + username);

                    TriggerWebSocketConnection();
                }

                loginInput.Text = "";
                passwordInput.Text = "";
            }
            else
            {
                ShowMessage("Failed: " + message);
            }
        }
        catch (Exception e)
        {
            // Any exception while reading the reply lands here, and the dialog shows the HTTP
            // status code instead of a server message.
            GD.PrintErr("Failed to parse response: " + e.Message);
            ShowMessage($"Server response error: HTTP {responseCode}");
        }
    }

    private bool IsValidEmail(string email)
    {
        try
        {
            var addr = new System.Net.Mail.MailAddress(email);
            return addr.Address == email;
        }
        catch
        {
            return false;
        }
    }

    private void ShowMessage(string message)
    {
        // While the dialog is open only its text is replaced, so the latest message shows instead
        // of a second popup.
        if (messageDialog.Visible)
        {
            GD.Print($"MessageDialog already visible, updating message: {message}");
            messageDialog.DialogText = message;
            return;
        }

        messageDialog.DialogText = message;
        // The popup waits until idle time; ShowMessageDialog checks visibility again because two
        // calls in one frame each queue one.
        CallDeferred(nameof(ShowMessageDialog));
    }

    private void ShowMessageDialog()
    {
        if (messageDialog != null && !messageDialog.Visible)
        {
            messageDialog.PopupCentered();
        }
    }

    private void CreateAuthDataInstance()
    {
        var authData = new AuthData();
        // Added under the root rather than this control, so it outlives this screen.
        GetTree().Root.AddChild(authData);
    }

    private void TriggerWebSocketConnection()
    {
        try
        {
            // Found by absolute path, so it relies on an autoload named GameManager; the as cast
            // gives null for any other type.
            var gameManager = GetNode("/root/GameManager") as GameManager;
            if (gameManager != null)
            {
                // The login notice comes first, and an existing connection is left as it is.
                gameManager.OnUserLoggedIn();

                var webSocketClient = gameManager.GetWebSocketClient();
                if (webSocketClient != null)
                {
                    if (!webSocketClient.IsConnected())
                    {
                        GD.Print("try to connect WebSocket server...");
                        webSocketClient.Connect();
                    }
                    else
                    {
                        GD.Print("WebSocket connected");
                    }
                }
                else
                {
                    GD.PrintErr("Failed to get WebSocketClient instance");
                }
            }
            else
            {
                GD.PrintErr("Failed to find GameManager instance, check auto-load configuration");
            }
        }
        catch (Exception e)
        {
            // Exceptions are only logged, so a WebSocket problem does not undo the saved login.
            GD.PrintErr($"Error when triggering WebSocket connection: {e.Message}");
            GD.PrintErr($"Stack trace: {e.StackTrace}");
        }
    }
}
