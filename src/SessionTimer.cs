/*
 * Shows a wall-clock session timer in a child label and flashes the label each time another ten
 * minutes pass. Finished run intervals add up in pausedTime, and the current interval is measured
 * from startTime, so pausing and resuming never counts the idle gap. This class has no _Process,
 * so the text and the milestone check only advance when a caller invokes UpdateTimer. StartTimer
 * zeroes all totals; StopTimer keeps them so they can still be read.
 */
using Godot;

public partial class SessionTimer : Control
{
    /// <summary>
    /// _Ready overwrites any value assigned here with the child node named "TimerLabel".
    /// </summary>
    [Export] private Label timerLabel;
    [Export] private Color normalColor = Colors.White;
    [Export] private Color milestoneColor = Colors.Yellow;
    
    /// <summary>
    /// Unix seconds at which the current running interval began; only meaningful while running and
    /// not paused.
    /// </summary>
    private double startTime = 0.0;
    /// <summary>
    /// Seconds from intervals that have already closed through a pause or stop.
    /// </summary>
    private double pausedTime = 0.0;
    private bool isRunning = false;
    private bool isPaused = false;
    /// <summary>
    /// Number of ten-minute blocks already celebrated; starting at 0 means the first flash comes at
    /// 10:00, not at 00:00.
    /// </summary>
    private int lastMilestone = 0; // 上一个里程碑（10分钟为单位）
    
    private const int MILESTONE_INTERVAL = 10; // 10分钟
    
    public override void _Ready()
    {
        // 获取Label引用
        timerLabel = GetNode<Label>("TimerLabel");
        
        if (timerLabel == null)
        {
            GD.PrintErr("SessionTimer: 找不到TimerLabel节点");
            return;
        }
        
        // 初始化显示
        timerLabel.Text = "00:00";
        timerLabel.Modulate = normalColor;
        
        // 设置字体描边
        if (timerLabel.GetThemeDefaultFont() != null)
        {
            timerLabel.AddThemeConstantOverride("outline_size", 2);
            timerLabel.AddThemeColorOverride("font_outline_color", Colors.Black);
        }
    }
    
    /// <summary>
    /// 开始计时
    /// </summary>
    public void StartTimer()
    {
        // The system clock is used, so changing the system time shifts the elapsed value.
        startTime = Time.GetUnixTimeFromSystem();
        pausedTime = 0.0;
        isRunning = true;
        isPaused = false;
        lastMilestone = 0;
        
        // 立即更新显示
        UpdateDisplay();
    }
    
    /// <summary>
    /// 停止计时
    /// </summary>
    public void StopTimer()
    {
        // When paused, the open interval was already added by PauseTimer, so adding it again would
        // count it twice.
        if (isRunning && !isPaused)
        {
            pausedTime += Time.GetUnixTimeFromSystem() - startTime;
        }
        isRunning = false;
        isPaused = false;
    }
    
    /// <summary>
    /// 重置计时器
    /// </summary>
    public void ResetTimer()
    {
        startTime = 0.0;
        pausedTime = 0.0;
        isRunning = false;
        isPaused = false;
        lastMilestone = 0;
        
        // 重置显示
        if (timerLabel != null)
        {
            timerLabel.Text = "00:00";
            timerLabel.Modulate = normalColor;
        }
    }
    
    /// <summary>
    /// 暂停计时
    /// </summary>
    public void PauseTimer()
    {
        if (isRunning && !isPaused)
        {
            pausedTime += Time.GetUnixTimeFromSystem() - startTime;
            // startTime is left stale here; ResumeTimer replaces it before it is read again.
            isPaused = true;
        }
    }
    
    /// <summary>
    /// 恢复计时
    /// </summary>
    public void ResumeTimer()
    {
        if (isRunning && isPaused)
        {
            // Starting a fresh interval drops the paused gap: 100 s run, 50 s paused, then resume
            // gives 100 s elapsed, not 150 s.
            startTime = Time.GetUnixTimeFromSystem();
            isPaused = false;
        }
    }
    
    /// <summary>
    /// 更新计时器
    /// </summary>
    public void UpdateTimer()
    {
        if (isRunning && !isPaused)
        {
            // While stopped or paused, the label keeps its last text.
            UpdateDisplay();
            CheckMilestone();
        }
    }
    
    /// <summary>
    /// 更新显示
    /// </summary>
    private void UpdateDisplay()
    {
        if (timerLabel == null) return;
        
        double elapsedTime = GetElapsedTime();
        string timeString = FormatTime(elapsedTime);
        timerLabel.Text = timeString;
    }
    
    /// <summary>
    /// 获取已过去的时间（秒）
    /// </summary>
    private double GetElapsedTime()
    {
        if (!isRunning)
        {
            return pausedTime;
        }
        
        if (isPaused)
        {
            return pausedTime;
        }
        
        // For example, pausedTime 100 plus 30 s since startTime gives 130.
        return pausedTime + (Time.GetUnixTimeFromSystem() - startTime);
    }
    
    /// <summary>
    /// 格式化时间为 MM:SS 或 H:MM:SS（超过1小时）
    /// </summary>
    private string FormatTime(double seconds)
    {
        // Fractional seconds are truncated: 3725.9 becomes 3725, which is 1 h, 2 min and 5 s,
        // shown as "1:02:05"; 605 shows as "10:05".
        int totalSeconds = Mathf.FloorToInt((float)seconds);
        int hours = totalSeconds / 3600;
        int minutes = (totalSeconds % 3600) / 60;
        int secs = totalSeconds % 60;
        
        // 如果超过1小时，显示格式为 H:MM:SS
        if (hours > 0)
        {
            return $"{hours}:{minutes:D2}:{secs:D2}";
        }
        else
        {
            // 不足1小时，保持 MM:SS 格式
            return $"{minutes:D2}:{secs:D2}";
        }
    }
    
    /// <summary>
    /// 检查是否达到里程碑（每10分钟）
    /// </summary>
    private void CheckMilestone()
    {
        double elapsedTime = GetElapsedTime();
        // For example, 1260 s is 21 minutes, divided by 10 is 2.1, truncated to milestone 2.
        int currentMilestone = (int)(elapsedTime / 60.0 / MILESTONE_INTERVAL);
        
        // If several blocks pass between calls, only one flash plays, because lastMilestone jumps
        // straight to the current value.
        if (currentMilestone > lastMilestone)
        {
            lastMilestone = currentMilestone;
            TriggerMilestoneEffect();
        }
    }
    
    /// <summary>
    /// 触发里程碑效果（闪烁动画）
    /// </summary>
    private void TriggerMilestoneEffect()
    {
        if (timerLabel == null) return;
        
        var tween = CreateTween();
        // All steps start together, so the delays set their order: yellow 0–0.3 s, white 0.3–0.6,
        // yellow 0.6–0.9, white 0.9–1.2, while the scale rises for 0.2 s and then falls for 0.4 s.
        tween.SetParallel(true);
        
        // 颜色闪烁效果（2次）
        tween.TweenProperty(timerLabel, "modulate", milestoneColor, 0.3f);
        tween.TweenProperty(timerLabel, "modulate", normalColor, 0.3f).SetDelay(0.3f);
        tween.TweenProperty(timerLabel, "modulate", milestoneColor, 0.3f).SetDelay(0.6f);
        tween.TweenProperty(timerLabel, "modulate", normalColor, 0.3f).SetDelay(0.9f);
        
        // 缩放效果
        var originalScale = timerLabel.Scale;
        tween.TweenProperty(timerLabel, "scale", originalScale * 1.2f, 0.2f);
        tween.TweenProperty(timerLabel, "scale", originalScale, 0.4f).SetDelay(0.2f);
    }
    
    /// <summary>
    /// 获取当前格式化时间字符串
    /// </summary>
    public string GetFormattedTime()
    {
        // This works in any state; after a stop it returns the stored total.
        return FormatTime(GetElapsedTime());
    }
    
    /// <summary>
    /// 获取已过去的时间（秒）
    /// </summary>
    public double GetElapsedTimeInSeconds()
    {
        return GetElapsedTime();
    }
    
    /// <summary>
    /// 获取已过去的分钟数
    /// </summary>
    public double GetElapsedTimeInMinutes()
    {
        // The result keeps its fraction, so 90 s gives 1.5.
        return GetElapsedTime() / 60.0;
    }
    
    /// <summary>
    /// 是否正在计时
    /// </summary>
    public bool IsRunning => isRunning;
    
    /// <summary>
    /// 是否已暂停
    /// </summary>
    public bool IsPaused => isPaused;
}
