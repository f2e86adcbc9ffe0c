/*
 * Acts as a single audio service for a Godot 2D game. It loads a fixed set of sounds into a cache
 * under short names, plays positional sound effects from per-bus pools of reusable players, and
 * plays background music with tween fades. _Ready builds the pools and the music player, loads the
 * sounds, then defers hooking combat and spawner events until the current frame ends. A 0.1 s
 * timer counts enemies near a listener node to drive a smoothed combat intensity, which, with the
 * player's health, sets the music volume. The listener is re-sought whenever the node it points at
 * has been freed.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;

public partial class AudioManager : Node
{
    // Singleton instance
    private static AudioManager _instance;
    /// <summary>
    /// Holds the first AudioManager that reached _Ready; any later instance frees itself.
    /// </summary>
    public static AudioManager Instance => _instance;

    [Export]
    public float masterVolume = 1.0f;
    [Export]
    public float musicVolume = 0.7f;
    [Export]
    public float sfxVolume = 0.8f;
    [Export]
    public float uiVolume = 0.9f;
    [Export]
    public int maxConcurrentSounds = 32;

    /// <summary>
    /// Keys are the short names set in LoadAudioResources; PlaySFX and PlayBackgroundMusic silently
    /// do nothing for a name that is not here.
    /// </summary>
    private Dictionary<string, AudioStream> audioCache = new Dictionary<string, AudioStream>();

    /// <summary>
    /// Names are passed through ToString as Godot bus names, so the project's bus layout must use
    /// these exact names.
    /// </summary>
    public enum AudioBus
    {
        Master,
        Music,
        SFX,
        PlayerSFX,
        EnemySFX,
        EnvironmentSFX,
        UI
    }

    /// <summary>
    /// The numeric values are compared in StopLowPriorityAudio, so a higher number outranks a lower
    /// one.
    /// </summary>
    public enum AudioPriority
    {
        Critical = 4,
        High = 3,
        Normal = 2,
        Low = 1
    }

    private AudioStreamPlayer backgroundMusicPlayer;
    /// <summary>
    /// An idle player sits in its bus's queue here, and a playing one in the matching list in
    /// activeAudioPlayers; the two move it between them.
    /// </summary>
    private Dictionary<AudioBus, Queue<AudioStreamPlayer2D>> audioPlayerPools = new Dictionary<AudioBus, Queue<AudioStreamPlayer2D>>();
    private Dictionary<AudioBus, List<AudioStreamPlayer2D>> activeAudioPlayers = new Dictionary<AudioBus, List<AudioStreamPlayer2D>>();
    /// <summary>
    /// Entries are overwritten each time a pooled player is reused, so a lookup reflects the sound
    /// it last played.
    /// </summary>
    private Dictionary<AudioStreamPlayer2D, AudioPriority> audioPriorities = new Dictionary<AudioStreamPlayer2D, AudioPriority>();

    private float combatIntensity = 0f;
    private float playerHealthRatio = 1f;
    private bool isInCombat = false;

    /// <summary>
    /// Node whose position is the listening point for distance falloff and the enemy count; it can
    /// be freed at any time, so each use checks it again.
    /// </summary>
    private Godot.Node2D audioListener;

    private const float MaxAudioDistance = 1000f;
    /// <summary>
    /// Sounds within this distance get no extra attenuation from ApplySpatialAudio; at 200 units
    /// they get half amplitude, about -6 dB.
    /// </summary>
    private const float ReferenceDistance = 100f;

    private Timer combatIntensityTimer;

    public override void _Ready()
    {
        // ProcessMode Always keeps the intensity timer and the fade tweens running while the tree
        // is paused.
        if (_instance == null)
        {
            _instance = this;
            ProcessMode = ProcessModeEnum.Always;
            AddToGroup("player_dependent_systems");
            InitializeAudioSystem();
            LoadAudioResources();
            SetupEventListeners();
        }
        else
        {
            QueueFree();
        }
    }

    private void InitializeAudioSystem()
    {
        // Create audio players for each bus
        foreach (AudioBus bus in Enum.GetValues<AudioBus>())
        {
            // Every bus, Master and Music included, gets its own pool, so seven buses times five
            // gives 35 players created up front.
            audioPlayerPools[bus] = new Queue<AudioStreamPlayer2D>();
            activeAudioPlayers[bus] = new List<AudioStreamPlayer2D>();

            // Pre-create some audio players
            for (int i = 0; i < 5; i++)
            {
                CreateAudioPlayer(bus);
            }
        }

        // Background music player (non-spatial)
        backgroundMusicPlayer = new AudioStreamPlayer();
        backgroundMusicPlayer.Bus = "Music";
        // This starting level is replaced by FadeInMusic and by ApplyDynamicMixing once music
        // plays.
        backgroundMusicPlayer.VolumeDb = -10f;
        AddChild(backgroundMusicPlayer);

        // Combat intensity timer
        combatIntensityTimer = new Timer();
        // Ten intensity updates per second; the Lerp factor in UpdateCombatIntensity is tuned per
        // tick, so changing this changes how fast the music reacts.
        combatIntensityTimer.WaitTime = 0.1f;
        combatIntensityTimer.Timeout += UpdateCombatIntensity;
        AddChild(combatIntensityTimer);
        combatIntensityTimer.Start();

        // Apply volume settings
        ApplyVolumeSettings();
    }

    /// <summary>
    /// A missing or unloadable file is only logged; its name stays out of audioCache, so later
    /// requests for it are ignored.
    /// </summary>
    private void LoadAudioResources()
    {
        // Load required audio files - report any that are missing
        var requiredAudio = new Dictionary<string, string>
        {
            {"coin", "res://assets/misc/coin.wav"},
            {"monster_death", "res://assets/misc/monster_death.wav"},
            {"monster_hurt", "res://assets/misc/monster_hurt.wav"},
            {"player_hurt", "res://assets/misc/player_hurt.wav"},
            { "game_bgm", "res://assets/misc/game_bgm.ogg" },
        };

        foreach (var kvp in requiredAudio)
        {
            try
            {
                if (ResourceLoader.Exists(kvp.Value))
                {
                    var audioResource = GD.Load<AudioStream>(kvp.Value);
                    if (audioResource != null)
                    {
                        audioCache[kvp.Key] = audioResource;
                    }
                    else
                    {
                        GD.PrintErr($"Failed to load required audio {kvp.Key}: Resource loaded as null");
                    }
                }
                else
                {
                    GD.PrintErr($"Required audio file not found: {kvp.Value}");
                }
            }
            catch (Exception e)
            {
                GD.PrintErr($"Failed to load required audio {kvp.Key}: {e.Message}");
            }
        }
    }

    private void SetupEventListeners()
    {
        // Connect to game systems once the current frame is done
        CallDeferred(nameof(ConnectToGameSystems));
    }

    /// <summary>
    /// Subscribes only to the singletons that exist at this moment; if one is still null there is
    /// no retry, and its sounds never fire.
    /// </summary>
    private void ConnectToGameSystems()
    {
        if (CombatSystem.Instance != null)
        {
            CombatSystem.Instance.DamageDealt += OnDamageDealt;
            CombatSystem.Instance.EntityKilled += OnEntityKilled;
        }

        if (EnemySpawner.Instance != null)
        {
            EnemySpawner.Instance.EnemySpawned += OnEnemySpawned;
        }

        // Find the player to use as audio listener
        FindAudioListener();
    }

    /// <summary>
    /// Keeps a live listener. Otherwise it takes the first valid Node2D in the "players" group,
    /// then a node named "Player" under the current scene or the root. If all of these fail,
    /// audioListener stays null and callers skip listener-based work.
    /// </summary>
    private void FindAudioListener()
    {
        // Check if current listener is still valid
        if (audioListener != null)
        {
            // Check if the listener is still valid
            if (!GodotObject.IsInstanceValid(audioListener) || audioListener.IsQueuedForDeletion())
            {
                audioListener = null;
            }
        }

        // Only search if we don't have a valid listener
        if (audioListener != null)
        {
            return;
        }

        // Try to find player in players group
        var players = GetTree().GetNodesInGroup("players");
        foreach (var player in players)
        {
            if (player is Godot.Node2D node2D &&
                IsInstanceValid(node2D) &&
                !node2D.IsQueuedForDeletion())
            {
                audioListener = node2D;
                return;
            }
        }

        // Fallback: try to find player by name in current scene
        if (audioListener == null)
        {
            try
            {
                // CurrentScene can be null, so the root is searched instead.
                var currentScene = GetTree().CurrentScene ?? GetTree().Root;
                var player = currentScene.GetNodeOrNull<Godot.Node2D>("Player");
                if (player != null && GodotObject.IsInstanceValid(player) && !player.IsQueuedForDeletion())
                {
                    audioListener = player;
                    return;
                }
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// The new player is both a child node and queued in its bus's pool; GetAudioPlayerFromPool
    /// relies on the enqueue, dequeuing it right after this call.
    /// </summary>
    private AudioStreamPlayer2D CreateAudioPlayer(AudioBus bus)
    {
        var player = new AudioStreamPlayer2D();
        player.Bus = bus.ToString();
        player.MaxDistance = MaxAudioDistance;
        // This is Godot's own distance falloff, out to MaxAudioDistance; ApplySpatialAudio adds
        // its own reduction on top of it.
        player.Attenuation = 2.0f;

        // The lambda captures this player and its bus, so a sound that ends naturally goes back to
        // the pool it came from.
        player.Finished += () => ReturnAudioPlayerToPool(player, bus);

        AddChild(player);
        audioPlayerPools[bus].Enqueue(player);

        return player;
    }

    /// <summary>
    /// When the queue is empty a new player is made, so a pool has no upper bound of its own; only
    /// maxConcurrentSounds limits growth.
    /// </summary>
    private AudioStreamPlayer2D GetAudioPlayerFromPool(AudioBus bus)
    {
        if (audioPlayerPools[bus].Count > 0)
        {
            return audioPlayerPools[bus].Dequeue();
        }

        CreateAudioPlayer(bus);
        return audioPlayerPools[bus].Dequeue();
    }

    /// <summary>
    /// Used both when a sound finishes and when one is stopped by StopLowPriorityAudio or
    /// StopAllSFX.
    /// </summary>
    private void ReturnAudioPlayerToPool(AudioStreamPlayer2D player, AudioBus bus)
    {
        if (activeAudioPlayers[bus].Contains(player))
        {
            activeAudioPlayers[bus].Remove(player);
        }

        // Clearing Stream drops the player's reference to the cached sound.
        player.Stream = null;
        player.GlobalPosition = Vector2.Zero;
        audioPlayerPools[bus].Enqueue(player);
    }

    /// <summary>
    /// A position of Vector2.Zero means no position: the player is placed at the origin and skips
    /// ApplySpatialAudio. Loudness is volume times the bus volume in dB. For example, monster_hurt
    /// at 0.8 on EnemySFX with sfxVolume 0.8 gives 0.64, about -3.9 dB.
    /// </summary>
    public void PlaySFX(string audioName, Vector2 position = default, float volume = 1.0f, float pitch = 1.0f, AudioPriority priority = AudioPriority.Normal)
    {
        if (!audioCache.ContainsKey(audioName))
        {
            return;
        }

        // At the cap, one sound of equal or lower priority is stopped to make room.
        if (GetTotalActiveAudioPlayers() >= maxConcurrentSounds)
        {
            if (!StopLowPriorityAudio(priority))
                return;
        }

        AudioBus bus = DetermineAudioBus(audioName);
        var player = GetAudioPlayerFromPool(bus);
        if (player == null) return;

        player.Stream = audioCache[audioName];
        player.GlobalPosition = position;
        player.VolumeDb = LinearToDb(volume * GetBusVolume(bus));
        // A random offset in the range -0.1 to 0.1 varies repeated sounds; pitch 1.0 plays at 0.9
        // to 1.1.
        player.PitchScale = pitch + (float)GD.RandRange(-0.1f, 0.1f);

        if (position != Vector2.Zero)
        {
            ApplySpatialAudio(player, position);
        }

        activeAudioPlayers[bus].Add(player);
        audioPriorities[player] = priority;
        player.Play();
    }

    /// <summary>
    /// If music is playing, it fades to -80 dB, then the new stream starts and fades in. Otherwise
    /// the new stream starts at once and fades in over fadeTime.
    /// </summary>
    public void PlayBackgroundMusic(string musicName, bool loop = true, float fadeTime = 2.0f)
    {
        if (!audioCache.ContainsKey(musicName))
        {
            return;
        }

        var newMusic = audioCache[musicName];
        // Loop is set on the cached resource itself, so it also applies to later plays of the same
        // stream.
        if (newMusic is AudioStreamOggVorbis oggMusic) oggMusic.Loop = loop;

        if (backgroundMusicPlayer.Playing)
        {
            FadeOutCurrentMusic(fadeTime, Callable.From(() =>
            {
                backgroundMusicPlayer.Stream = newMusic;
                backgroundMusicPlayer.Play();
                FadeInMusic(fadeTime);
            }));
        }
        else
        {
            backgroundMusicPlayer.Stream = newMusic;
            backgroundMusicPlayer.Play();
            FadeInMusic(fadeTime);
        }
    }

    /// <summary>
    /// Substring checks are case-sensitive and the first match wins, in this order. For example,
    /// "game_bgm" goes to Music, "player_hurt" to PlayerSFX, "monster_death" to EnemySFX and "coin"
    /// to EnvironmentSFX.
    /// </summary>
    private AudioBus DetermineAudioBus(string audioName)
    {
        if (audioName.Contains("bgm") || audioName.Contains("music"))
            return AudioBus.Music;
        if (audioName.Contains("player"))
            return AudioBus.PlayerSFX;
        if (audioName.Contains("monster") || audioName.Contains("enemy"))
            return AudioBus.EnemySFX;
        if (audioName.Contains("coin") || audioName.Contains("item"))
            return AudioBus.EnvironmentSFX;
        if (audioName.Contains("button") || audioName.Contains("ui"))
            return AudioBus.UI;
        return AudioBus.SFX;
    }

    /// <summary>
    /// Lowers VolumeDb by the ratio ReferenceDistance/distance, clamped to 0..1. For a sound 400
    /// units away that is 0.25, about -12 dB. At distance 0, the float division gives infinity,
    /// which clamps to 1, so no change.
    /// </summary>
    private void ApplySpatialAudio(AudioStreamPlayer2D player, Vector2 soundPosition)
    {
        // Check if the audio listener is still valid before using it
        if (audioListener == null || !GodotObject.IsInstanceValid(audioListener) || audioListener.IsQueuedForDeletion())
        {
            // Try to find a new listener
            FindAudioListener();
            // Without a listener the sound keeps only the bus-scaled volume set in PlaySFX.
            if (audioListener == null || !GodotObject.IsInstanceValid(audioListener))
            {
                return;
            }
        }

        Vector2 listenerPosition;
        try
        {
            listenerPosition = audioListener.GlobalPosition;
        }
        catch (ObjectDisposedException)
        {
            // The audio listener has been disposed, try to find a new one
            FindAudioListener();
            if (audioListener == null || !GodotObject.IsInstanceValid(audioListener))
            {
                return;
            }
            try
            {
                listenerPosition = audioListener.GlobalPosition;
            }
            catch (ObjectDisposedException)
            {
                // Still can't access the listener, give up
                return;
            }
        }

        var distance = soundPosition.DistanceTo(listenerPosition);
        var attenuation = Mathf.Clamp(ReferenceDistance / distance, 0f, 1f);
        player.VolumeDb += LinearToDb(attenuation);
    }

    /// <summary>
    /// Master has no slider of its own among these, so it gets 1.0.
    /// </summary>
    private float GetBusVolume(AudioBus bus)
    {
        return bus switch
        {
            AudioBus.Music => musicVolume,
            AudioBus.SFX or AudioBus.PlayerSFX or AudioBus.EnemySFX or AudioBus.EnvironmentSFX => sfxVolume,
            AudioBus.UI => uiVolume,
            _ => 1.0f
        };
    }

    private float LinearToDb(float linear)
    {
        // 20·log10 of the amplitude, so 0.5 becomes about -6 dB; zero or negative amplitude maps
        // to -80 dB, which is used as silence throughout.
        return linear > 0f ? 20f * Mathf.Log(linear) / Mathf.Log(10f) : -80f;
    }

    private bool StopLowPriorityAudio(AudioPriority requiredPriority)
    {
        foreach (var kvp in activeAudioPlayers)
        {
            var activePlayers = kvp.Value;
            // Uses <=, so a sound of equal priority can be evicted. A Normal request can stop a
            // Low or Normal sound but never a High or Critical one, and the first match found in
            // enumeration order is the one stopped.
            var lowPriorityPlayer = activePlayers.Find(p => audioPriorities[p] <= requiredPriority);
            if (lowPriorityPlayer != null)
            {
                lowPriorityPlayer.Stop();
                ReturnAudioPlayerToPool(lowPriorityPlayer, kvp.Key);
                return true;
            }
        }
        // Returns false only when no active player has the new sound's priority or a lower one. In
        // that case the new sound is dropped.
        return false;
    }

    /// <summary>
    /// Counts players across every bus list, the same set maxConcurrentSounds limits.
    /// </summary>
    private int GetTotalActiveAudioPlayers()
    {
        int total = 0;
        foreach (var kvp in activeAudioPlayers)
        {
            total += kvp.Value.Count;
        }
        return total;
    }

    private void FadeOutCurrentMusic(float fadeTime, Callable onComplete)
    {
        var tween = CreateTween();
        tween.TweenProperty(backgroundMusicPlayer, "volume_db", -80f, fadeTime);
        // The callback runs only after volume reaches -80 dB, which is how music swaps and stops
        // wait for the fade.
        tween.TweenCallback(onComplete);
    }

    private void FadeInMusic(float fadeTime)
    {
        backgroundMusicPlayer.VolumeDb = -80f;
        var tween = CreateTween();
        // Fades toward musicVolume; the default 0.7 is about -3.1 dB.
        tween.TweenProperty(backgroundMusicPlayer, "volume_db", LinearToDb(musicVolume), fadeTime).From(-80f);
    }

    /// <summary>
    /// Only the Master and Music engine buses are set here. SFX and UI sliders are applied per
    /// sound in PlaySFX, so changing them affects only sounds started afterwards. musicVolume also
    /// scales the music player's own level, so it counts twice in dB.
    /// </summary>
    private void ApplyVolumeSettings()
    {
        var masterBusIndex = AudioServer.GetBusIndex("Master");
        if (masterBusIndex >= 0)
        {
            AudioServer.SetBusVolumeDb(masterBusIndex, LinearToDb(masterVolume));
        }

        var musicBusIndex = AudioServer.GetBusIndex("Music");
        if (musicBusIndex >= 0)
        {
            AudioServer.SetBusVolumeDb(musicBusIndex, LinearToDb(musicVolume));
        }
    }

    /// <summary>
    /// Counts valid enemies within 300 units of the listener; five or more gives a target of 1.
    /// With no spawner, or no listener this tick, the target is 0 and intensity decays.
    /// </summary>
    private void UpdateCombatIntensity()
    {
        float targetIntensity = 0f;

        if (EnemySpawner.Instance != null)
        {
            int nearby = 0;

            // Check if the audio listener is still valid before using it
            if (audioListener != null && GodotObject.IsInstanceValid(audioListener) && !audioListener.IsQueuedForDeletion())
            {
                Vector2 listenerPosition;
                try
                {
                    listenerPosition = audioListener.GlobalPosition;
                }
                catch (ObjectDisposedException)
                {
                    // The audio listener has been disposed, try to find a new one
                    FindAudioListener();
                    if (audioListener == null || !GodotObject.IsInstanceValid(audioListener))
                    {
                        // Returning here skips both the Lerp and the mixing for this tick.
                        return;
                    }
                    try
                    {
                        listenerPosition = audioListener.GlobalPosition;
                    }
                    catch (ObjectDisposedException)
                    {
                        // Still can't access the listener, skip this update
                        return;
                    }
                }

                foreach (var enemy in EnemySpawner.Instance.GetActiveEnemies())
                {
                    if (enemy != null && IsInstanceValid(enemy) && !enemy.IsQueuedForDeletion())
                    {
                        try
                        {
                            if (enemy.GlobalPosition.DistanceTo(listenerPosition) <= 300f)
                            {
                                nearby++;
                            }
                        }
                        catch (ObjectDisposedException)
                        {
                            // Enemy was disposed, skip it
                            continue;
                        }
                    }
                }
            }
            else
            {
                // Try to find a new listener
                FindAudioListener();
            }

            // For example, three nearby enemies give a target of 0.6.
            targetIntensity = Mathf.Min(nearby / 5.0f, 1.0f);
        }

        // Moves 10% of the way per tick, so from 0 toward 1 it reaches about 0.65 after ten ticks,
        // one second.
        combatIntensity = Mathf.Lerp(combatIntensity, targetIntensity, 0.1f);
        ApplyDynamicMixing();
    }

    /// <summary>
    /// Full combat intensity cuts music amplitude by 30%, and health below 30% multiplies it by
    /// 0.7. For example, both at once with musicVolume 0.7 gives 0.7 × 0.7 × 0.7 ≈ 0.343, about
    /// -9.3 dB. Setting VolumeDb directly on each tick replaces whatever level was there before.
    /// </summary>
    private void ApplyDynamicMixing()
    {
        var baseMusicVolume = 1.0f;

        var combatBoost = combatIntensity * 0.3f;
        var healthFactor = 1.0f;
        var attributeManager = PlayerAttributeManager.Instance;
        if (attributeManager != null)
        {
            // Reads a child named "Health" on the listener first, falling back to the attribute
            // manager's values when that node is missing.
            var health = IsInstanceValid(audioListener) ? audioListener.GetNodeOrNull<Health>("Health") : null;
            var currentHealth = health?.CurrentHealth ?? attributeManager.GetCurrentHP();
            var maxHealth = health?.MaxHealth ?? attributeManager.GetCurrentMaxHP();
            playerHealthRatio = currentHealth / maxHealth;

            if (playerHealthRatio < 0.3f)
            {
                healthFactor = 0.7f;
            }
        }

        var dynamicMusicVolume = baseMusicVolume * (1.0f - combatBoost) * healthFactor;

        if (backgroundMusicPlayer.Playing)
        {
            var adjustedMusicVolume = musicVolume * dynamicMusicVolume;
            backgroundMusicPlayer.VolumeDb = LinearToDb(adjustedMusicVolume);
        }
    }

    /// <summary>
    /// A target that is not a Node2D plays at Vector2.Zero, which PlaySFX treats as non-positional.
    /// Player hits use High priority, so at the cap they can evict Normal enemy sounds.
    /// </summary>
    private void OnDamageDealt(Node attacker, Node target, float damage, bool isCritical)
    {
        Vector2 position = Vector2.Zero;
        if (target is Godot.Node2D node2D)
        {
            position = node2D.GlobalPosition;
        }

        if (target is Player)
        {
            PlaySFX("player_hurt", position, 1.0f, 1.0f, AudioPriority.High);
        }
        else if (target is Enemy)
        {
            PlaySFX("monster_hurt", position, 0.8f, 1.0f, AudioPriority.Normal);
        }
    }

    private void OnEntityKilled(Node killer, Node target)
    {
        Vector2 position = Vector2.Zero;
        if (target is Godot.Node2D node2D)
        {
            position = node2D.GlobalPosition;
        }

        if (target is Enemy)
        {
            PlaySFX("monster_death", position, 1.0f, 1.0f, AudioPriority.Normal);
        }
    }

    private void OnEnemySpawned(Enemy enemy)
    {
        // AudioManager doesn't need to do anything special when enemies spawn
        // UpdateCombatIntensity will handle detection of new enemies in the next cycle
    }

    public void SetMasterVolume(float volume)
    {
        // Values are clamped to 0..1, and master and music are pushed to the engine buses right
        // away.
        masterVolume = Mathf.Clamp(volume, 0f, 1f);
        ApplyVolumeSettings();
    }

    public void SetMusicVolume(float volume)
    {
        musicVolume = Mathf.Clamp(volume, 0f, 1f);
        ApplyVolumeSettings();
    }

    public void SetSFXVolume(float volume)
    {
        // Stored only; it takes effect on the next PlaySFX call.
        sfxVolume = Mathf.Clamp(volume, 0f, 1f);
    }

    public void SetUIVolume(float volume)
    {
        uiVolume = Mathf.Clamp(volume, 0f, 1f);
    }

    public void StopAllSFX()
    {
        foreach (var kvp in activeAudioPlayers)
        {
            var list = kvp.Value;

            // Iterates over a copy because ReturnAudioPlayerToPool removes each player from this
            // list.
            foreach (var player in list.ToArray())
            {
                player.Stop();
                ReturnAudioPlayerToPool(player, kvp.Key);
            }
        }
    }

    public void StopBackgroundMusic(float fadeTime = 1.0f)
    {
        // Does nothing when no music is playing; otherwise the stop waits for the fade to finish.
        if (backgroundMusicPlayer.Playing)
        {
            FadeOutCurrentMusic(fadeTime, Callable.From(() => { backgroundMusicPlayer.Stop(); }));
        }
    }

    public void PlayCoinCollectSFX(Vector2 position, int coinCount = 1)
    {
        // Louder and higher for larger pickups. Three coins give volume 0.8 and pitch 1.15, before
        // the random offset in PlaySFX. Volume caps at 1.0 from five coins, but pitch keeps
        // rising.
        var volume = Mathf.Min(0.5f + (coinCount * 0.1f), 1.0f);
        var pitch = 1.0f + (coinCount * 0.05f);
        PlaySFX("coin", position, volume, pitch);
    }

    // Helper method for other systems to notify AudioManager of player recreation
    public void OnPlayerRecreated(CharacterBody2D newPlayer)
    {
        // A non-null player replaces the listener directly, with no validity check; a null one
        // falls back to the usual search.
        if (newPlayer != null)
        {
            // Clear old listener first
            audioListener = null;
            audioListener = newPlayer;
        }
        else
        {
            GD.PrintErr("AudioManager: New player is not of type Node2D");
            // Fallback to finding player automatically
            FindAudioListener();
        }
    }
}
