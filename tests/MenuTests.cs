/*
 * Drives the game through its real sign-in form, menu buttons, keys and settings controls for an
 * account with a random name. It then reads visibility, label texts, audio bus volumes, the music
 * player and the data the server stores for that account. The tests cover starting, pausing,
 * continuing and quitting, settings that persist, the HUD, death and game over, and upgrades
 * reaching a new player. They also cover music fades, sound effects and their cap, and the coin
 * counter's gain effect. RunUntil waits on conditions that arrive later, while RunSeconds spans
 * check timing.
 */
using System.Linq;
using Godot;
using Xunit;

/// <summary>The run's screens and sound: main menu and settings, pause, HUD, death and game over, music and sounds.</summary>
public class MenuTests : TestGame
{
    private const string Menu = "CanvasLayer/MainMenuUI/VBoxContainer/";
    private const string Settings = Menu + "SettingsPanel/GridContainer/";
    private const string Form = "CanvasLayer/AuthUI/CenterContainer/VBoxContainer/";
    private const string Hud = "CanvasLayer/GameHUD/";
    /// <summary>
    /// A fresh name for each instance gives each test a new account, and the settings test copies
    /// the name to log in again.
    /// </summary>
    private string user = "m" + Guid.NewGuid().ToString("N")[..10];

    private Button Button(string path) => Node<Button>(Menu + "MenuButtons/" + path);
    private Player Player => Node<Player>("Player");
    private AudioStreamPlayer Music => AudioManager.Instance.GetChildren().OfType<AudioStreamPlayer>().Single();
    /// <summary>
    /// Counts any playing 2D player whose stream path ends in the sound's name plus .wav.
    /// </summary>
    private bool Sounding(string sound) =>
        AudioManager.Instance.GetChildren().OfType<AudioStreamPlayer2D>().Any(p => p.Playing && p.Stream.ResourcePath.EndsWith(sound + ".wav"));
    private static float Bus(string name) => AudioServer.GetBusVolumeDb(AudioServer.GetBusIndex(name));

    private void Key(Key key) => Boot.PressKey(key);

    /// <summary>Registers (or logs in) through the sign-in screen and waits for the account's game data.</summary>
    private void SignIn(bool register = true)
    {
        Submit(register);
        // Waits for both the game data and the visible main menu, because they arrive after the
        // form is sent.
        RunUntil(() => GameDataManager.Instance.GetGameData() != null && Node<Control>("CanvasLayer/MainMenuUI").Visible);
    }

    private void Submit(bool register = true)
    {
        void Type(string row, string text) => Node<LineEdit>(Form + "TabContainer/" + row).Text = text;
        // Register is tab 1 and Login is tab 0.
        Node<TabContainer>(Form + "TabContainer").CurrentTab = register ? 1 : 0;
        Type(register ? "Register/UsernameRow/UsernameInput" : "Login/LoginRow/LoginInput", user);
        Type("Register/EmailRow/EmailInput", user + "@mail.example");
        Type(register ? "Register/RegPasswordRow/RegPasswordInput" : "Login/PasswordRow/PasswordInput", "secret1");
        Node<Button>(Form + "ButtonContainer/" + (register ? "RegisterButton" : "LoginButton")).Click();
    }

    [Fact]
    public void EnterStartsARunContinueShowsOnlyForARunAndExitGameQuits()
    {
        SignIn();
        Assert.False(Button("ContinueGameButton").Visible);
        // Enter starts a run from the menu. Escape then pauses it, which shows Continue and
        // relabels Start.
        Key(Godot.Key.Enter);
        Assert.True(Node<Control>("CanvasLayer/GameHUD").Visible);
        Key(Godot.Key.Escape);
        Assert.True(Button("ContinueGameButton").Visible);
        Assert.Equal("Start New Game", Button("StartGameButton").Text);
        // A second Escape while a paused run exists must not quit; only the Exit button does.
        Key(Godot.Key.Escape);
        Assert.False(Tree.QuitRequested);
        Button("ExitGameButton").Click();
        Assert.True(Tree.QuitRequested);
    }

    [Fact]
    public void EscapeInTheMenuWithNoRunQuitsButItsKeyRepeatDoesNot()
    {
        SignIn();
        // A held Escape that left the game-over screen repeats into the menu
        Input.ParseInputEvent(new InputEventKey { Keycode = Godot.Key.Escape, Pressed = true, Echo = true });
        Tree.RunFrame();
        // The echo is ignored, and only the fresh press with no run requests quit.
        Assert.False(Tree.QuitRequested);
        Key(Godot.Key.Escape);
        Assert.True(Tree.QuitRequested);
    }

    [Fact]
    public void SettingsSetTheBusesAndWindowAndTheAccountKeepsThem()
    {
        SignIn();
        Node<Button>(Settings + "MusicToggle").Click();
        var slider = Node<HSlider>(Settings + "SoundVolumeContainer/SoundVolumeSlider");
        int saves = 0;
        GameDataManager.Instance.GameDataUpdated += () => saves++;
        // Two value changes inside one drag must save only once, at DragEnded.
        slider.EmitSignal(Slider.SignalName.DragStarted);
        slider.Value = 0.3;
        slider.Value = 0.25;
        slider.EmitSignal(Slider.SignalName.DragEnded, true);
        Assert.Equal(1, saves);
        Node<Button>(Settings + "FullScreenToggle").Click();
        // Turning the music off drives its bus to -80 dB, and a volume of 0.25 gives Master
        // LinearToDb(0.25) ≈ -12.04 dB.
        Assert.Equal(-80f, Bus("Music"));
        Assert.Equal(Mathf.LinearToDb(0.25f), Bus("Master"), 3);
        Assert.Equal(DisplayServer.WindowMode.Fullscreen, DisplayServer.WindowGetMode());
        // The server must hold fullScreen before the second login reads it.
        RunUntil(() => Server.GameDataOf(user)["sys_setting"]["fullScreen"].GetValue<bool>());

        // A second instance with the same user logs in and must find the stored settings: music
        // OFF, volume 25% and full screen ON.
        var again = new MenuTests { user = user };
        again.SignIn(register: false);
        Assert.Equal("OFF", again.Node<Button>(Settings + "MusicToggle").Text);
        Assert.Equal("25%", again.Node<Label>(Settings + "SoundVolumeContainer/SoundVolumeLabel").Text);
        Assert.Equal("ON", again.Node<Button>(Settings + "FullScreenToggle").Text);
    }

    [Fact]
    public void EscapeSavesPositionAndHealthAndContinueResumesWithThem()
    {
        SignIn();
        Button("StartGameButton").Click();
        Input.ActionPress("move_right");
        Tree.RunSeconds(0.05);
        Input.ActionRelease("move_right");
        // Health falls from 100 to 70, the value the pause must store alongside the position.
        Node<Health>("Player/Health").TakeDamage(30);
        var position = Player.GlobalPosition;
        Key(Godot.Key.Escape);
        Assert.Equal(position, GameStateManager.Instance.PausedPlayerPosition);
        Assert.Equal(70, GameStateManager.Instance.PausedPlayerHealth);
        Tree.RunSeconds(5);
        Button("ContinueGameButton").Click();
        Tree.RunSeconds(1);
        Assert.Equal(position, Player.GlobalPosition);
        Assert.Equal(70, Node<Health>("Player/Health").CurrentHealth);
        Assert.True(Music.Playing);
        // The session timer is wall-clock time (HUD.StartGameSession's note): the menu's 5 s count too.
        Assert.Equal("00:06", Node<Label>(Hud + "SessionTimerContainer/SessionTimer/TimerLabel").Text);
    }

    [Fact]
    public void HudShowsTheRunsHealthTimeAndCoins()
    {
        SignIn();
        // Twenty seconds in the menu before starting do not count toward the run's timer, which
        // reads 00:02 about two seconds into the run.
        Tree.RunSeconds(20);
        Button("StartGameButton").Click();
        Tree.RunFrame();
        Node<Health>("Player/Health").TakeDamage(25);
        Tree.RunSeconds(0.5);
        Assert.Equal("75/100", Node<Label>(Hud + "HealthBarContainer/HealthBar/HealthLabel").Text);
        RewardSystem.Instance.DropRewards(Player.GlobalPosition);
        Tree.RunSeconds(1.5);
        Assert.NotEqual("0", Node<Label>(Hud + "CoinCounterContainer/CoinCounter/CoinLabel").Text);
        Assert.Equal("00:02", Node<Label>(Hud + "SessionTimerContainer/SessionTimer/TimerLabel").Text);
    }

    [Fact]
    public void DeathClearsEnemiesShowsGameOverCreditsGemsAndStartGameMakesAFreshPlayer()
    {
        SignIn();
        Button("StartGameButton").Click();
        Tree.RunSeconds(2);
        Assert.NotEmpty(Tree.GetNodesInGroup("enemies"));
        var old = Player;
        old.GetNode<Health>("Health").TakeDamage(1000);
        // Lethal damage must empty the enemies group within one frame.
        Tree.RunFrame();
        Assert.Empty(Tree.GetNodesInGroup("enemies"));
        var at = old.GlobalPosition;
        Input.ActionPress("move_right");
        Tree.RunSeconds(0.2);
        Input.ActionRelease("move_right");
        // Movement input no longer moves the dead player.
        Assert.Equal(at, old.GlobalPosition);
        var over = Main.GetChildren().OfType<GameOverUI>().Single();
        Assert.True(over.Visible);
        var labels = LabelTexts(over).ToList();
        // The summary reports two seconds played, no kills and no coins, and the run paid 1 gem,
        // taking the new account from 100 to 101.
        Assert.Contains(labels, t => t.StartsWith("Game Time: 00:02\nEnemies Defeated: 0\nDistance Moved:") && t.EndsWith("Coins Collected: 0"));
        Assert.Contains(labels, t => t.EndsWith("Total Earned: 1 💎"));
        Assert.Equal(101, GameDataManager.Instance.GetGemCount());
        old.GetNode<Health>("Health").TakeDamage(10); // a late hit on the dead player pays nothing more
        Assert.Equal(101, GameDataManager.Instance.GetGemCount());
        // The music is still playing right after death and has stopped a second later.
        Assert.True(Music.Playing);
        Tree.RunSeconds(1);
        Assert.False(Music.Playing);
        RunUntil(() => (int)Server.GameDataOf(user)["gem_cnt"] == 101);

        Key(Godot.Key.Escape);
        Assert.True(Node<Control>("CanvasLayer/MainMenuUI").Visible);
        Assert.False(Button("ContinueGameButton").Visible);
        Button("StartGameButton").Click();
        Tree.RunFrame();
        Assert.NotSame(old, Player);
        // Start Game after a death builds a new Player at the initial position, with 100 health
        // and as many items as the stored inventory lists.
        Assert.Equal(GameStateManager.InitialPlayerPosition, Player.GlobalPosition);
        Assert.Equal(100, Player.GetNode<Health>("Health").CurrentHealth);
        Assert.Equal(GameDataManager.Instance.GetInventory().Count, Player.GetNode<Inventory>("Inventory").GetAllItems().Count);
    }

    [Fact]
    public void AnHpUpgradeReachesThePlayerMadeForTheNextRun()
    {
        SignIn();
        GameDataManager.Instance.UpgradeAttribute("hp", 10);
        Button("StartGameButton").Click();
        Tree.RunFrame();
        Player.GetNode<Health>("Health").TakeDamage(1000);
        Tree.RunFrame();
        Key(Godot.Key.Escape);
        Button("StartGameButton").Click();
        Tree.RunFrame();
        // After the 10-gem hp upgrade, the player built after the death must have a maximum of
        // 110.
        Assert.Equal(110, Player.GetNode<Health>("Health").MaxHealth);
    }

    [Fact]
    public void MusicFadesInOnLoginAndOnStartGame()
    {
        Submit();
        RunUntil(() => Music.Playing);
        // Login starts the music near silence, below -70 dB, and two seconds later it is at
        // LinearToDb(0.7) ≈ -3.1 dB.
        Assert.True(Music.VolumeDb < -70f);
        Tree.RunSeconds(2);
        Assert.Equal(Mathf.LinearToDb(0.7f), Music.VolumeDb, 1);
        Button("StartGameButton").Click();
        // 2.05 s after Start Game the music is near silence again, and a second later it has risen
        // to between -50 and -30 dB.
        Tree.RunSeconds(2.05);
        Assert.True(Music.Playing && Music.VolumeDb < -70f);
        Tree.RunSeconds(1);
        Assert.InRange(Music.VolumeDb, -50f, -30f);
    }

    [Fact]
    public void AnEnemyHitAndKillPlayTheirSounds()
    {
        SignIn();
        Button("StartGameButton").Click();
        Tree.RunSeconds(1.1);
        var enemy = BattleSystemIntegrator.Instance.GetEnemySpawner().GetActiveEnemies().First();
        // An attack calculated with 1 only hurts the enemy and plays the hurt sound, while one
        // calculated with 1000 kills it and plays the death sound.
        CombatSystem.Instance.ApplyAttackResult(Player, enemy, CombatSystem.Instance.CalculateAttack(Player, enemy, 1));
        Assert.True(Sounding("monster_hurt") && !Sounding("monster_death"));
        CombatSystem.Instance.ApplyAttackResult(Player, enemy, CombatSystem.Instance.CalculateAttack(Player, enemy, 1000));
        Assert.True(Sounding("monster_death"));
        Tree.RunSeconds(0.1);
        Assert.False(Sounding("monster_hurt") || Sounding("monster_death"));
    }

    private int SoundsPlaying => AudioManager.Instance.GetChildren().OfType<AudioStreamPlayer2D>().Count(p => p.Playing);

    [Fact]
    public void SoundsPastTheIdlePoolEachGetAPlayerAndTheCapHoldsTheirNumber()
    {
        var audio = AudioManager.Instance;
        // Eight requests at once must each play on their own player.
        for (int i = 0; i < 8; i++) audio.PlaySFX("coin");
        Assert.Equal(8, SoundsPlaying);
        // Another maxConcurrentSounds requests leave exactly that many playing.
        for (int i = 0; i < audio.maxConcurrentSounds; i++) audio.PlaySFX("coin");
        Assert.Equal(audio.maxConcurrentSounds, SoundsPlaying);
    }

    [Fact]
    public void SoundsStoppedByStopAllSfxNoLongerCountAgainstTheCap()
    {
        var audio = AudioManager.Instance;
        // High-priority sounds fill the cap, and after StopAllSFX a normal coin sound must still
        // find room.
        for (int i = 0; i < audio.maxConcurrentSounds; i++) audio.PlaySFX("player_hurt", default, 1f, 1f, AudioManager.AudioPriority.High);
        audio.StopAllSFX();
        audio.PlaySFX("coin");
        Assert.True(Sounding("coin"));
    }

    [Fact]
    public void LowHealthLowersTheMusic()
    {
        // There is no sign-in here: the game music is started directly and given 2.1 s to settle.
        AudioManager.Instance.PlayBackgroundMusic("game_bgm");
        Tree.RunSeconds(2.1);
        float full = Music.VolumeDb;
        // 80 damage leaves 20 health, and within 0.2 s the music drops by LinearToDb(0.7) ≈ 3.1
        // dB.
        Node<Health>("Player/Health").TakeDamage(80);
        Tree.RunSeconds(0.2);
        Assert.Equal(full + Mathf.LinearToDb(0.7f), Music.VolumeDb, 2);
    }

    [Fact]
    public void CoinsGainedDuringTheGainEffectLeaveTheCounterAsItWas()
    {
        const string counter = Hud + "CoinCounterContainer/CoinCounter/";
        // counter[..^1] drops the trailing slash to address the CoinCounter node itself.
        var coins = Node<CoinCounter>(counter[..^1]);
        coins.AddCoins(1);
        Tree.RunSeconds(0.05);
        // A second gain lands 0.05 s into the first gain's effect. A second later, the icon's
        // scale and the label's tint must be back to normal.
        coins.AddCoins(1);
        Tree.RunSeconds(1);
        Assert.Equal(Vector2.One, Node<TextureRect>(counter + "CoinIcon").Scale);
        Assert.Equal(Colors.White, Node<Label>(counter + "CoinLabel").Modulate);
    }
}
