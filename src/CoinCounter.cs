/*
 * Shows a coin total as a label, abbreviated with K, M or B, next to an icon that cycles through
 * twelve side-by-side frames of one sprite sheet. _Ready finds the two child nodes, loads the
 * sheet (falling back to a static image), writes the starting count and starts a repeating Timer
 * whose ticks step the icon frame. AddCoins and SetCoins change currentCoins at once and then roll
 * the label toward it with a tween, so GetCurrentCoins returns the new value before the label
 * shows it. The shared countTween lets a new roll or a reset cancel the one still running.
 */
using Godot;
using System;

/// <summary>
/// 金币UI计数器
/// 支持金币动画、数字格式化和视觉效果
/// </summary>
public partial class CoinCounter : Control
{
    // UI引用
    [Export] private TextureRect coinIcon;
    [Export] private Label coinLabel;
    /// <summary>
    /// Holds the untinted icon scale and label modulate seen before the first gain effect, so a
    /// pulse that starts mid-pulse returns to these values rather than to an enlarged or yellow
    /// one.
    /// </summary>
    private AnimationPlayer coinAnimation;

    // 金币状态
    private int currentCoins = 0;

    // 动画相关
    private Texture2D coinAnimationTexture;
    private Tween countTween;
    private Tween iconTween;
    private Vector2? iconRestScale;
    private Color? labelRestColor;
    private const int ANIMATION_FRAMES = 12; // 12帧动画
    private const float FRAME_DURATION = 0.1f; // 每帧持续时间
    private int currentFrame = 0;
    private Timer animationTimer;

    public override void _Ready()
    {
        // The exported references are replaced here by the children named CoinIcon and CoinLabel,
        // so the scene must contain nodes with exactly those names.
        coinIcon = GetNode<TextureRect>("CoinIcon");
        coinLabel = GetNode<Label>("CoinLabel");

        LoadCoinAnimationTexture();
        // Until the first timer tick 0.1 s later, the icon shows the whole unsliced sheet set in
        // LoadCoinAnimationTexture.
        UpdateCoinDisplay();
        StartCoinAnimation();
    }

    /// <summary>
    /// 加载金币动画纹理
    /// </summary>
    private void LoadCoinAnimationTexture()
    {
        // 加载横版动画纹理
        string animationPath = "res://assets/ui/coins/coin_animation.png";
        coinAnimationTexture = GD.Load<Texture2D>(animationPath);

        if (coinAnimationTexture == null)
        {
            GD.PrintErr($"无法加载金币动画纹理: {animationPath}");
            // 回退到静态纹理
            string fallbackPath = "res://assets/ui/coins/coin.png";
            coinAnimationTexture = GD.Load<Texture2D>(fallbackPath);
        }

        // 直接设置完整的动画纹理
        if (coinIcon != null && coinAnimationTexture != null)
        {
            coinIcon.Texture = coinAnimationTexture;
        }
    }

    /// <summary>
    /// 开始金币动画
    /// </summary>
    private void StartCoinAnimation()
    {
        if (coinIcon == null || coinAnimationTexture == null)
        {
            return;
        }

        // 创建动画定时器
        animationTimer = new Timer();
        // A Timer repeats unless OneShot is set, so twelve frames at 0.1 s give a 1.2 s loop.
        animationTimer.WaitTime = FRAME_DURATION;
        animationTimer.Timeout += OnAnimationFrame;
        AddChild(animationTimer);
        animationTimer.Start();
    }

    /// <summary>
    /// 动画帧更新
    /// </summary>
    private void OnAnimationFrame()
    {
        // Wraps 11 back to 0; because the counter starts at 0 and is advanced before drawing,
        // frame 0 first appears on the twelfth tick.
        currentFrame = (currentFrame + 1) % ANIMATION_FRAMES;
        SetAnimationFrame(currentFrame);
    }

    /// <summary>
    /// 设置动画帧
    /// </summary>
    private void SetAnimationFrame(int frameIndex)
    {
        if (coinIcon == null || coinAnimationTexture == null)
        {
            return;
        }

        try
        {
            // 创建横版动画的AtlasTexture
            int textureWidth = coinAnimationTexture.GetWidth();
            int textureHeight = coinAnimationTexture.GetHeight();

            // 验证纹理尺寸
            if (textureWidth <= 0 || textureHeight <= 0)
            {
                return;
            }

            // 计算每帧的宽度（横版排列）
            int frameWidth = textureWidth / ANIMATION_FRAMES;

            if (frameWidth <= 0)
            {
                return;
            }

            // A fresh AtlasTexture is built on each tick, all sharing the one loaded sheet as
            // their atlas.
            AtlasTexture atlasTexture = new AtlasTexture();
            atlasTexture.Atlas = coinAnimationTexture;
            atlasTexture.Region = new Rect2(frameIndex * frameWidth, 0, frameWidth, textureHeight);

            coinIcon.Texture = atlasTexture;
            currentFrame = frameIndex;
        }
        catch (System.Exception ex)
        {
            GD.PrintErr($"设置动画帧失败: {ex.Message}");
            // 回退到完整纹理（横版长图）
            coinIcon.Texture = coinAnimationTexture;
        }
    }

    /// <summary>
    /// 添加金币
    /// </summary>
    public void AddCoins(int amount)
    {
        if (amount <= 0)
        {
            return;
        }

        int previousCoins = currentCoins;
        currentCoins += amount;

        // 播放数字增加动画
        AnimateCoinsIncrease(previousCoins, currentCoins);

        // 触发获取金币特效
        TriggerCoinGainEffect();
    }

    /// <summary>
    /// 设置金币数量
    /// </summary>
    public void SetCoins(int amount)
    {
        int previousCoins = currentCoins;
        // Negative input is stored as 0, and the roll plays for decreases as well as increases;
        // unlike AddCoins, no icon or colour effect is triggered.
        currentCoins = Mathf.Max(0, amount);

        if (previousCoins != currentCoins)
        {
            AnimateCoinsIncrease(previousCoins, currentCoins);
        }
    }

    /// <summary>
    /// 重置金币计数器
    /// </summary>
    public void ResetCoins()
    {
        currentCoins = 0;
        // The label is set directly with no roll. A count tween that is still running is stopped
        // first, so it cannot write its old values afterwards.
        countTween?.Kill();
        UpdateCoinDisplay();
    }

    /// <summary>
    /// 金币数量变化动画
    /// </summary>
    private void AnimateCoinsIncrease(int fromCoins, int toCoins)
    {
        // 停止当前计数动画
        if (countTween != null)
        {
            // Without this, two tweens would write the label on alternate frames. The new roll
            // starts from the logical previous total, so the label may jump if the old roll had
            // not finished.
            countTween.Kill();
        }

        countTween = CreateTween();

        // 根据数量差异调整动画时长
        float duration = Mathf.Clamp(Mathf.Log(Mathf.Abs(toCoins - fromCoins) + 1) * 0.2f, 0.3f, 1.5f);

        // 数字滚动动画
        countTween.TweenMethod(
            Callable.From<float>(UpdateCoinDisplaySmooth),
            fromCoins,
            toCoins,
            duration
        ).SetEase(Tween.EaseType.Out).SetTrans(Tween.TransitionType.Cubic);
    }

    /// <summary>
    /// 平滑更新金币显示
    /// </summary>
    private void UpdateCoinDisplaySmooth(float coins)
    {
        // The tween passes fractional values; rounding to the nearest whole number keeps the label
        // from showing decimals during the roll.
        UpdateCoinDisplay((int)Mathf.Round(coins));
    }

    /// <summary>
    /// 更新金币显示
    /// </summary>
    private void UpdateCoinDisplay(int? coinsOverride = null)
    {
        if (coinLabel == null)
        {
            return;
        }

        int coins = coinsOverride ?? currentCoins;
        string formattedText = FormatLargeNumber(coins);
        coinLabel.Text = formattedText;
    }

    /// <summary>
    /// 格式化大数字显示（使用K、M、B等后缀）
    /// </summary>
    private string FormatLargeNumber(int number)
    {
        // Totals up to 999 are shown in full. Larger ones get one decimal place, formatted with
        // the current culture, so 12345 becomes "12.3K".
        if (number < 1000)
        {
            return number.ToString();
        }
        else if (number < 1000000)
        {
            float thousands = (float)number / 1000;
            return $"{thousands:F1}K";
        }
        else if (number < 1000000000)
        {
            float millions = (float)number / 1000000;
            return $"{millions:F1}M";
        }
        else
        {
            float billions = (float)number / 1000000000;
            return $"{billions:F1}B";
        }
    }

    /// <summary>
    /// 获取金币时的特效
    /// </summary>
    private void TriggerCoinGainEffect()
    {
        if (coinIcon != null)
        {
            // 金币图标缩放动画
            Vector2 originalScale = iconRestScale ??= coinIcon.Scale;

            Tween effectTween = CreateTween();
            // Both steps run in parallel, and the 0.1 s delay on the shrink makes it begin just as
            // the 0.1 s grow ends, for a 0.3 s pulse in total.
            effectTween.SetParallel(true);

            // 放大并恢复
            effectTween.TweenProperty(coinIcon, "scale", originalScale * 1.3f, 0.1f)
                       .SetEase(Tween.EaseType.Out);
            effectTween.TweenProperty(coinIcon, "scale", originalScale, 0.2f)
                       .SetDelay(0.1f)
                       .SetEase(Tween.EaseType.InOut);
        }

        if (coinLabel != null)
        {
            // 数字颜色闪烁
            Color originalColor = labelRestColor ??= coinLabel.Modulate;
            Color flashColor = Colors.Yellow;

            Tween colorTween = CreateTween();
            // This tween is sequential by default, so the 0.3 s fade back begins only after the
            // 0.1 s flash to yellow.
            colorTween.TweenProperty(coinLabel, "modulate", flashColor, 0.1f);
            colorTween.TweenProperty(coinLabel, "modulate", originalColor, 0.3f);
        }
    }

    /// <summary>
    /// 获取当前金币数量
    /// </summary>
    public int GetCurrentCoins()
    {
        return currentCoins;
    }

    /// <summary>
    /// 暂停金币动画
    /// </summary>
    public void PauseCoinAnimation()
    {
        if (animationTimer != null)
        {
            // A paused Timer keeps its remaining time and stops emitting Timeout, so the icon
            // holds its current frame.
            animationTimer.Paused = true;
        }
    }

    /// <summary>
    /// 恢复金币动画
    /// </summary>
    public void ResumeCoinAnimation()
    {
        if (animationTimer != null)
        {
            animationTimer.Paused = false;
        }
    }

    /// <summary>
    /// 销毁金币动画
    /// </summary>
    public void StopCoinAnimation()
    {
        if (animationTimer != null && GodotObject.IsInstanceValid(animationTimer))
        {
            // Nothing restarts the timer after this, and with the field null, Pause and Resume do
            // nothing.
            animationTimer.QueueFree();
            animationTimer = null;
        }
    }
}
