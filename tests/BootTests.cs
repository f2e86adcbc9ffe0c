/*
 * Drives the booted game through its screens and checks which nodes are visible at each step: only
 * the login screen at boot, then the main menu after a token sign-in, then the level, player and
 * in-game panels once Start Game is clicked, and the menu again on Escape until Continue brings
 * the run back. The enemy spawner's process mode is checked alongside: it is disabled while paused
 * and enabled during a run.
 */
using Godot;
using Xunit;

/// <summary>The start: the screens the controller shows from boot through a run, pause and continue.</summary>
public class BootTests : TestGame
{
    /// <summary>
    /// The nodes that belong to a run: all are hidden at boot, and all must show once a run starts
    /// or resumes.
    /// </summary>
    private static readonly string[] GameNodes = { "Level01", "Player", "CanvasLayer/GameHUD", "CanvasLayer/ShopUI", "CanvasLayer/InventoryUI" };

    /// <summary>
    /// Reads the node's own Visible flag rather than IsVisibleInTree, so a visible child of a
    /// hidden parent still counts as shown.
    /// </summary>
    private bool Shown(string path) => Node<CanvasItem>(path).Visible;

    [Fact]
    public void BootShowsTheLoginScreenOnly()
    {
        Assert.True(Shown("CanvasLayer/AuthUI"));
        Assert.False(Shown("CanvasLayer/MainMenuUI"));
        Assert.All(GameNodes, path => Assert.False(Shown(path)));
    }

    [Fact]
    public void SignedInSwitchesToTheMainMenu()
    {
        SignInWithToken();
        Assert.False(Shown("CanvasLayer/AuthUI"));
        Assert.True(Shown("CanvasLayer/MainMenuUI"));
    }

    [Fact]
    public void StartGameShowsTheRunAndEnablesBattle()
    {
        SignInWithToken();
        Node<Button>("CanvasLayer/MainMenuUI/VBoxContainer/MenuButtons/StartGameButton").Click();
        Tree.RunSeconds(0.1);
        Assert.All(GameNodes, path => Assert.True(Shown(path)));
        Assert.False(Shown("CanvasLayer/MainMenuUI"));
        var spawner = BattleSystemIntegrator.Instance.GetEnemySpawner();
        Assert.NotNull(spawner);
        Assert.NotEqual(Godot.Node.ProcessModeEnum.Disabled, spawner.ProcessMode);
    }

    [Fact]
    public void EscapePausesToTheMenuAndContinueResumes()
    {
        SignInWithToken();
        Node<Button>("CanvasLayer/MainMenuUI/VBoxContainer/MenuButtons/StartGameButton").Click();
        Tree.RunSeconds(0.1);
        // The key goes through Input, so one frame must run before the menu and the paused state
        // are checked.
        Input.ParseInputEvent(new InputEventKey { Keycode = Key.Escape, Pressed = true });
        Tree.RunFrame();
        Assert.True(Shown("CanvasLayer/MainMenuUI"));
        Assert.True(GameStateManager.Instance.HasPausedState);
        Assert.Equal(Godot.Node.ProcessModeEnum.Disabled, BattleSystemIntegrator.Instance.GetEnemySpawner().ProcessMode);

        var continueButton = Node<Button>("CanvasLayer/MainMenuUI/VBoxContainer/MenuButtons/ContinueGameButton");
        Assert.True(continueButton.Visible);
        continueButton.Click();
        Tree.RunFrame();
        Assert.All(GameNodes, path => Assert.True(Shown(path)));
        Assert.NotEqual(Godot.Node.ProcessModeEnum.Disabled, BattleSystemIntegrator.Instance.GetEnemySpawner().ProcessMode);
    }
}
