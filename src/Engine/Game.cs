using OpenTK.Graphics.OpenGL4;
using OpenTK.Mathematics;
using OpenTK.Windowing.Common;
using OpenTK.Windowing.Desktop;
using OpenTK.Windowing.GraphicsLibraryFramework;
using FPS2.Monsters;
using FPS2.Weapons;
using FPS2.World;
using FPS2.Combat;
using FPS2.Audio;

namespace FPS2.Engine;

public sealed class Game : GameWindow
{
    private Shader _worldShader = null!;
    private Mesh _unitCube = null!;
    private Mesh _unitSphere = null!;
    private Mesh _shaftQuad = null!;
    private Shader _shaftShader = null!;
    private readonly Camera _camera = new();
    /// <summary>
    /// Assigned in OnLoad before any frame runs; every update and render path dereferences it
    /// without a null check.
    /// </summary>
    private Level _level = null!;
    private int _seed;
    private int _levelNumber = 1;
    private float _playerHealth = 100f;

    // The player's arsenal for the current level: 9 procedurally-generated weapons.
    private readonly List<Weapon> _weapons = new();
    /// <summary>
    /// One flag per arsenal slot, rebuilt with the arsenal, so its length always matches _weapons
    /// after LoadLevel. Owns() bounds-checks it anyway.
    /// </summary>
    private bool[] _weaponOwned = Array.Empty<bool>();
    /// <summary>
    /// Always an index into _weapons. Picking a slot with the keys or the wheel only lands on an
    /// owned slot, and a checkpoint index that isn't owned falls back to 0.
    /// </summary>
    private int _weaponIndex;
    /// <summary>
    /// Either 0 or 1 each frame. It drives the weapon bob, the muzzle-position matrix and the
    /// footstep timer.
    /// </summary>
    private float _moveSpeed01;
    /// <summary>
    /// Eases toward 0 or 1 rather than snapping. It blends the FOV, the scope mask, the reticle
    /// fade and mouse sensitivity, and it gates the scoped one-shot at ScopeReadyZoom.
    /// </summary>
    private float _zoom; // 0 = hip, 1 = fully aimed down sights
    private Hud _hud = null!;
    private PostFx _post = null!;
    private bool _mapOpen;
    /// <summary>
    /// Indexed [tileX, tileZ] at 4 world units per tile. It is reallocated to the level's size on
    /// every LoadLevel, so it never holds data from another level.
    /// </summary>
    private bool[,] _explored = new bool[0, 0];
    private readonly Effects _effects = new();
    /// <summary>
    /// Cleared before each monster is built, so one list serves every monster without allocating
    /// per frame.
    /// </summary>
    private readonly List<PartDraw> _parts = new(); // monster-draw scratch buffer
    // Per-level procedural surface patterns (ids match the shader's surfacePattern()).
    private int _wallStyle;
    private int _ceilStyle;
    // How hard the per-style patterns above stand proud of the surface, in shader-normal Y units.
    private static readonly float BumpMagnitude =
        float.TryParse(Environment.GetEnvironmentVariable("FPS2_BUMP"), out var bm) ? bm : 0.06f;
    private bool _flashlightOn = true;
    // Per-level colour grade: a subtle shift so each level isn't just the same room re-tinted.
    private readonly record struct Grade(Vector3 Gain, Vector3 Lift, float Sat);
    /// <summary>
    /// LoadLevel picks one entry with the level's seeded RNG, so the same seed and level always get
    /// the same grade.
    /// </summary>
    private static readonly Grade[] Grades =
    {
        new(new Vector3(0.88f, 0.96f, 1.14f), new Vector3(0.00f, 0.01f, 0.05f), 0.95f), // cool blue
        new(new Vector3(1.14f, 0.96f, 0.82f), new Vector3(0.04f, 0.01f, 0.00f), 1.00f), // warm amber
        new(new Vector3(0.92f, 1.10f, 0.90f), new Vector3(0.00f, 0.04f, 0.01f), 1.05f), // sickly green
        new(new Vector3(1.00f, 0.99f, 1.02f), new Vector3(0.02f, 0.02f, 0.03f), 0.72f), // sterile grey
        new(new Vector3(1.16f, 0.88f, 0.78f), new Vector3(0.05f, 0.01f, 0.00f), 1.10f), // lava
    };
    /// <summary>
    /// Identity grade: gain 1, lift 0, saturation 1 leaves the image unchanged. UpdatePostFx uses
    /// this same value when the player turns colour grading off.
    /// </summary>
    private Grade _grade = new(Vector3.One, Vector3.Zero, 1f);
    // Graphics toggles (settings menu).
    private GraphicsSettings _gfx = new();
    private readonly AudioEngine _audio = new();
    // Cached sound buffers (one per variation, reused for every instance).
    private int _sfxHit, _sfxDeath, _sfxAttack, _sfxHurt, _sfxBoom;
    private int _sfxHealth, _sfxAmmo, _sfxKey, _sfxDoor, _sfxExit, _sfxStep, _sfxPower;
    // One fire sound per weapon slot, rebuilt with the arsenal.
    private readonly List<int> _weaponFireBuf = new();
    // Power-up timers: invulnerability, quad damage, invisibility.
    private float _invulnTimer, _quadTimer, _invisTimer;
    // Armour (standalone, takes damage before health): amount and how much it absorbs.
    private float _playerArmor, _armorAbsorb;
    private float _stepTimer;
    private const float MusicGain = 0.45f;
    private const float MusicDuckGain = 0.22f; // quieter music while paused / on the recap
    /// <summary>
    /// Remembers the last gain sent so the audio engine is only told when the ducked state actually
    /// changes.
    /// </summary>
    private bool _musicDucked;

    // Retro pain/damage effects.
    private const float MaxHealth = 100f;
    private float _damageFlash;
    /// <summary>
    /// Set to 1 on a BFG shot and faded out at 3 per second, so the flash lasts about a third of a
    /// second.
    /// </summary>
    private float _bfgFlash;
    /// <summary>
    /// Above 0 the player is dying: updates stop, damage is ignored, and when it runs out the level
    /// reloads from the last checkpoint.
    /// </summary>
    private float _deathTimer;
    // Grace period after respawning from a checkpoint.
    private const float SpawnInvuln = 5f;
    /// <summary>
    /// Empty means no message; DrawHud also checks the length so an empty toast never draws a
    /// panel.
    /// </summary>
    private string _toast = "";
    private float _toastTime;
    private const float ToastDuration = 2.2f;

    // Main menu.
    private bool _menuOpen;
    /// <summary>
    /// Decided at boot from whether a save loaded. It chooses between CONTINUE and nothing in the
    /// main menu.
    /// </summary>
    private bool _menuHasSave;
    /// <summary>
    /// When set, the menu offers RESUME instead of CONTINUE, and Escape closes the menu instead of
    /// doing nothing.
    /// </summary>
    private bool _paused; // menu opened mid-run: pick Resume or a fresh New Game
    // ESC-close must also eat the very next click, or that same click's mouse-down fires
    // the gun on the frame the menu/pause closes.
    private bool _suppressFire;
    private int _menuSel;
    /// <summary>
    /// Shown on the CONTINUE button. It is clamped to at least 1 so a corrupt or zero level number
    /// still reads sensibly.
    /// </summary>
    private int _menuSavedLevel;
    private MenuScreen _menuScreen;

    // Level recap shown when the player takes the exit.
    private bool _recapOpen;
    /// <summary>
    /// Counts time since the recap opened, so the confirm click is ignored for its first 0.35 s.
    /// </summary>
    private float _recapTime;
    private float _levelTime;
    private int _shotsFired;
    private float _damageTaken;
    private int _enemiesKilled;
    /// <summary>
    /// Starts as the generator's monster count and grows by every mid-play spawn, so kills =
    /// spawned − alive stays right as monsters join.
    /// </summary>
    private int _enemiesSpawned;
    private int _deathsThisLevel;
    /// <summary>
    /// Recounted from door state on every load, so a checkpoint restore credits secrets already
    /// opened.
    /// </summary>
    private int _secretsFound;
    private int _secretsTotal;

    private Vector2 _lastMouse;
    /// <summary>
    /// While true, the next update takes the current cursor position as the baseline instead of
    /// producing a look delta. This stops a jump in the view after loads and menu closes.
    /// </summary>
    private bool _firstMouse = true;
    private const float MoveSpeed = 6f;
    private const float PlayerRadius = 0.35f;
    /// <summary>
    /// Also used as the offset added to floor height to get camera Y, so changing it moves both the
    /// view and the ground-follow target.
    /// </summary>
    private const float EyeHeight = 1.7f;
    private const float MouseSensitivity = 0.0022f;
    private bool _invertY; // toggle with I
    private const float BaseFov = 75f;
    private const float ZoomFov = 32f;
    // Zoom past which the rifle counts as scoped: no spread, and a hit kills outright.
    private const float ScopeReadyZoom = 0.6f;
    // Clear and fog colour.
    private static readonly Vector3 FogColor = new(0.04f, 0.05f, 0.07f);
    /// <summary>
    /// Flat per-target damage. Quad damage does not multiply it, unlike ordinary shots.
    /// </summary>
    private const float BfgDamage = 200f;
    /// <summary>
    /// World units per second, whatever the shaft height. Longer shafts take longer to travel.
    /// </summary>
    private const float ElevatorSpeed = 3.2f;

    /// <summary>Smoke-test mode: render a few frames then close, exiting 0 on no GL error.</summary>
    public bool SmokeTest;
    /// <summary>
    /// Counts rendered frames. Smoke mode closes at 3 and screenshot mode captures at 95.
    /// </summary>
    private int _frames;

    /// <summary>Screenshot mode: frame a monster, render, save a PNG, exit.</summary>
    public string? ShotPath;
    /// <summary>
    /// Advances a fixed 1/60 s per frame in headless runs, so screenshots show the same animation
    /// phase no matter how fast the machine renders.
    /// </summary>
    private float _animTime;
    private float _shotTime;
    private bool _shotAimed;

    // Borderless fullscreen is pinned to 1920×1080 instead of the display's native resolution,
    // so the game's look doesn't vary by monitor.
    private const int FullscreenWidth = 1920;
    private const int FullscreenHeight = 1080;

    /// <summary>
    /// Moves the window onto the primary monitor at a fixed 1920×1080 and keeps the monitor's
    /// refresh rate. If there is no monitor the call is skipped and the window stays windowed.
    /// </summary>
    private unsafe void EnterFullscreen()
    {
        if (IsHeadlessRun()) return; // a real monitor isn't part of the headless tests
        var monitor = GLFW.GetPrimaryMonitor();
        if (monitor == null) return;
        var mode = GLFW.GetVideoMode(monitor);
        // −1 leaves the refresh rate to GLFW when the video mode can't be read.
        int refresh = mode != null ? mode->RefreshRate : -1;
        GLFW.SetWindowMonitor(WindowPtr, monitor, 0, 0, FullscreenWidth, FullscreenHeight, refresh);
    }

    // Tests drive this binary headlessly and exit when they're done, so opening a real
    // fullscreen window for a test run would just be a black screen.
    private static bool IsHeadlessRun() =>
        Environment.GetEnvironmentVariable("FPS2_SMOKE") == "1" ||
        !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("FPS2_SHOT"));

    // A headless run never touches the real save file unless FPS2_SAVE is set.
    private static bool SkipSaveIO() => IsHeadlessRun() && string.IsNullOrEmpty(
        Environment.GetEnvironmentVariable("FPS2_SAVE"));

    /// <summary>The gun the player is currently holding.</summary>
    private Weapon CurrentWeapon => _weapons[_weaponIndex];
    /// <summary>
    /// Keys off the public fields, not the environment. A caller that sets SmokeTest or ShotPath
    /// directly is still headless for cursor, music and frame timing.
    /// </summary>
    private bool Headless => SmokeTest || ShotPath != null;

    // Persistent checkpoint of the whole run; the save file is this, serialized.
    private SaveState _checkpoint = new();
    /// <summary>
    /// Key ids, not Key objects: ids survive a level reload and a save, while the key objects are
    /// regenerated.
    /// </summary>
    private readonly HashSet<int> _keysHeld = new();

    public Game(int width, int height) : base(
        new GameWindowSettings(),
        new NativeWindowSettings
        {
            ClientSize = new Vector2i(width, height),
            Title = "PROCGEN FPS",
            APIVersion = new Version(4, 1),
            Profile = OpenTK.Windowing.Common.ContextProfile.Core,
            Flags = OpenTK.Windowing.Common.ContextFlags.ForwardCompatible,
            Vsync = VSyncMode.On, // standard game loop: smooth animation, and a hard cap
                                  // save us from rendering hundreds of frames per second
                                  // into a window that can only show 60
        })
    {
    }

    /// <summary>
    /// Setup order matters: GL state and shaders first, then meshes, HUD, post-processing, settings
    /// and audio, all before LoadLevel. LoadLevel plays music, builds weapon sound buffers and may
    /// touch the shaders.
    /// </summary>
    protected override void OnLoad()
    {
        base.OnLoad();
        EnterFullscreen();
        GL.ClearColor(FogColor.X, FogColor.Y, FogColor.Z, 1f);
        GL.Enable(EnableCap.DepthTest);
        // Back faces are culled. Anything wound clockwise from the outside disappears, so new
        // geometry must follow the CCW convention.
        GL.Enable(EnableCap.CullFace);
        GL.CullFace(CullFaceMode.Back);
        // Geometry is wound counter-clockwise on its outward faces, so declare CCW as the front face.
        GL.FrontFace(FrontFaceDirection.Ccw);

        _worldShader = new Shader(Shaders.WorldVert, Shaders.WorldFrag);

        // Reusable shapes: a unit cube for all box geometry, a unit sphere for
        // pickups, a quad for light shafts.
        var box = new MeshBuilder();
        // A cube from −0.5 to 0.5, so a scale matrix gives the box's full size directly. Doors,
        // pickups, tracers and monster parts all depend on that.
        box.AddBox(new Vector3(-0.5f), new Vector3(0.5f), Vector3.One, 1f);
        _unitCube = box.Build();

        var sph = new MeshBuilder();
        sph.AddSphere(Vector3.Zero, 0.5f, 14, 20, Vector3.One);
        _unitSphere = sph.Build();

        var shaft = new MeshBuilder();
        // Quad from x −1..1 and y 0..1. The shaft shader stretches it with uHalfWidth and uHeight,
        // so base width and height stay at 2 and 1.
        var sn = Vector3.UnitZ;
        shaft.AddTri(
            new Vertex(new Vector3(-1, 0, 0), sn, Vector2.Zero, Vector3.One),
            new Vertex(new Vector3(1, 0, 0), sn, Vector2.Zero, Vector3.One),
            new Vertex(new Vector3(1, 1, 0), sn, Vector2.Zero, Vector3.One));
        shaft.AddTri(
            new Vertex(new Vector3(-1, 0, 0), sn, Vector2.Zero, Vector3.One),
            new Vertex(new Vector3(1, 1, 0), sn, Vector2.Zero, Vector3.One),
            new Vertex(new Vector3(-1, 1, 0), sn, Vector2.Zero, Vector3.One));
        _shaftQuad = shaft.Build();
        _shaftShader = new Shader(Shaders.ShaftVert, Shaders.ShaftFrag);

        _hud = new Hud();
        _post = new PostFx();
        _gfx = SettingsManager.Load();
        // Fixed seed: every run generates the same level sequence, and saves store the seed
        // alongside the level number.
        _seed = 1335;
        _audio.Init();
        _sfxHit = _audio.MakeBuffer(Synth.MonsterHit(1));
        _sfxDeath = _audio.MakeBuffer(Synth.MonsterDeath(1));
        _sfxAttack = _audio.MakeBuffer(Synth.MonsterAttack(1));
        _sfxHurt = _audio.MakeBuffer(Synth.PlayerHurt());
        _sfxBoom = _audio.MakeBuffer(Synth.Explosion());
        _sfxHealth = _audio.MakeBuffer(Synth.PickupHealth());
        _sfxAmmo = _audio.MakeBuffer(Synth.PickupAmmo());
        _sfxKey = _audio.MakeBuffer(Synth.KeyPickup());
        _sfxDoor = _audio.MakeBuffer(Synth.DoorOpen());
        _sfxExit = _audio.MakeBuffer(Synth.ExitDescend());
        _sfxStep = _audio.MakeBuffer(Synth.Footstep(1));
        _sfxPower = _audio.MakeBuffer(Synth.Powerup());
        // Effects calls back into this class for damage and hit tests. The callbacks must be wired
        // before the first projectile update.
        _effects.DamagePlayer = DamagePlayer;
        _effects.MonsterHitTest = ProjectileHitMonster;
        _effects.HostileMonsterHitTest = HostileProjectileHitMonster;
        _effects.OnProjectileImpact = ProjectileSplash;

        // A headless run without FPS2_SAVE never reads the save file, so local saves can't change
        // test results.
        var saved = SkipSaveIO() ? null : SaveManager.Load();
        if (!SkipSaveIO())
        {
            // Always boot at the main menu; CONTINUE resumes the one save.
            _menuOpen = true;
            _menuHasSave = saved != null;
            _menuSavedLevel = saved != null ? Math.Max(1, saved.LevelNumber) : 1;
            _menuSel = 0;
            LoadLevel(1);
        }
        else
        {
            // FPS2_LEVEL must be a positive integer; anything else starts at level 1.
            if (int.TryParse(Environment.GetEnvironmentVariable("FPS2_LEVEL"), out int lvl) && lvl > 0) _levelNumber = lvl;
            LoadLevel(_levelNumber);
            // Test-only: FPS2_MENU=1 boots with the main menu open on its first option,
            // so the menu itself can be navigated and exercised headlessly (a real run
            // always boots through the branch above, never through this one).
            var menuEnv = Environment.GetEnvironmentVariable("FPS2_MENU");
            if (menuEnv == "1" || menuEnv == "graphics")
            {
                _menuOpen = true;
                _menuSel = 0;
            }
            if (menuEnv == "graphics") _menuScreen = MenuScreen.Graphics;
            // Test-only: FPS2_HEALTH starts the player hurt, so the low-health effects can be exercised.
            if (float.TryParse(Environment.GetEnvironmentVariable("FPS2_HEALTH"), out float fh) && fh > 0)
            {
                // Clamped to 1–100, so the test never starts dead or above the normal maximum.
                _playerHealth = MathHelper.Clamp(fh, 1f, MaxHealth);
            }
        }
        GL.Viewport(0, 0, FramebufferSize.X, FramebufferSize.Y);
        // Divisor clamped to 1, so a zero-height framebuffer (a minimised window) can't divide by
        // zero.
        _camera.AspectRatio = (float)FramebufferSize.X / MathHelper.Max(FramebufferSize.Y, 1);
        // Headless runs never grab the cursor, so tests don't capture the mouse on the machine
        // running them.
        if (!Headless) CursorState = _menuOpen ? CursorState.Normal : CursorState.Grabbed;

        Console.WriteLine($"GL {GL.GetString(StringName.Version)} | {GL.GetString(StringName.Renderer)}");
    }

    /// <summary>Lower the music while paused or on the recap, and restore it afterwards.</summary>
    private void DuckMusic(bool duck)
    {
        if (duck == _musicDucked) return;
        _musicDucked = duck;
        _audio.SetMusicGain(duck ? MusicDuckGain : MusicGain);
    }

    /// <summary>
    /// Rebuilds everything level-scoped from the seed. With a checkpoint of Version 2 or above it
    /// then overlays the saved state; otherwise it is a fresh start. It always ends by taking a new
    /// checkpoint.
    /// </summary>
    private void LoadLevel(int number, SaveState? checkpoint = null)
    {
        _levelNumber = number;
        // Null on the first call from OnLoad.
        _level?.Dispose();
        // A fresh level never carries over keys/effects from the one just left.
        _keysHeld.Clear();
        _effects.Clear();
        _level = LevelGenerator.Generate(_seed, number);
        _level.BuildMesh();
        // Stable spawn-point identity, carried through every checkpoint: the spawns the
        // level was born with get 0..n-1, anything spawned mid-play later is -1.
        for (int i = 0; i < _level.Monsters.Count; i++) _level.Monsters[i].SpawnId = i;
        _explored = new bool[_level.Width, _level.Height];
        // Headcount = every spawn point the generator put a monster on.
        _enemiesSpawned = _level.Monsters.Count;
        // Its own RNG stream, separate from the arsenal's, so adding a style or grade never
        // changes which weapons a level gets.
        var arng = new Random(_seed * 374761 ^ (number * 40503) ^ 32343);
        // Each level picks its own wall and ceiling pattern independently.
        // Wall patterns: brick, panels, tiles, stripes, concrete.
        // Ceiling patterns: panels, tiles, grate, concrete.
        int[] wallStyles = { 0, 1, 2, 3, 5 };
        int[] ceilStyles = { 1, 2, 4, 5 };
        _wallStyle = wallStyles[arng.Next(wallStyles.Length)];
        _ceilStyle = ceilStyles[arng.Next(ceilStyles.Length)];
        _grade = Grades[arng.Next(Grades.Length)];
        BuildArsenal(number);
        // Checkpoints below Version 2 are treated like a fresh start on that level.
        if (checkpoint != null && checkpoint.Version >= 2)
        {
            ApplyCheckpoint(checkpoint);
        }
        else
        {
            // Fresh start: only the first slot is owned, everything else locked.
            _weaponOwned = new bool[_weapons.Count];
            if (_weaponOwned.Length != 0) _weaponOwned[0] = true;
            _weaponIndex = 0;
            // Fresh-start ammo: one full magazine loaded and five magazines in reserve. For
            // example, a 12-round gun gets 12 + 60.
            foreach (var w in _weapons) { w.Ammo = w.Spec.MagSize; w.Reserve = w.Spec.MagSize * 5; w.ClampAmmo(); }
            _camera.Position = _level.SpawnPos;
            _camera.Yaw = _level.SpawnYaw;
            _levelTime = 0f;
            _deathsThisLevel = 0;
        }
        // Pitch isn't saved, so every load, including a checkpoint respawn, starts looking level.
        _camera.Pitch = 0f;
        _firstMouse = true;
        // Derived from survivors rather than kept as a running count, so a checkpoint that dropped
        // dead monsters still reports the right kills.
        _enemiesKilled = _enemiesSpawned - _level.Monsters.Count(mo => mo.Alive);
        _secretsTotal = _level.Doors.Count(d => d.Secret);
        // 0.01 is the same "counts as open" threshold CaptureCheckpoint uses, so the restored
        // count matches what was saved.
        _secretsFound = _level.Doors.Count(d => d.Secret && (d.Open > 0.01f || d.Opening));
        _recapOpen = false;
        // A checkpoint respawn gives SpawnInvuln seconds of grace; a fresh level gives none.
        _invulnTimer = checkpoint != null && checkpoint.Version >= 2 ? SpawnInvuln : 0f;
        _quadTimer = 0f; _invisTimer = 0f; _playerArmor = 0f; _armorAbsorb = 0f;
        _shotsFired = 0; _damageTaken = 0f;

        Console.WriteLine($"Level {number}: {_level.Width}x{_level.Height}, {_level.Keys.Count} key(s), {_level.Doors.Count} door(s) " +
                          $"({_level.Doors.Count(d => d.Keyless && !d.Secret)} generic, {_secretsTotal} secret), {_level.Monsters.Count} monster(s)");
        if (!Headless)
            _audio.PlayMusic(Music.LevelTrack(number, _seed), MusicGain);
        // Every load saves immediately, so dying right away respawns at the level start or at the
        // restored checkpoint.
        SetCheckpoint();
    }

    /// <summary>Builds this level's nine weapon slots: slot 1 rolls one of the four basic
    /// classes, slots 4–7 are a double shotgun, chaingun, missile launcher and grenade
    /// launcher, slot 8 is a BFG 30% of the time and slot 9 is always the Railgun; the
    /// remaining slots are left to the generator.</summary>
    private void BuildArsenal(int level)
    {
        // Both the weapon objects and their fire-sound buffers are released before rebuilding, so
        // loading levels repeatedly never piles up GPU meshes or audio buffers.
        foreach (var w in _weapons) w.Dispose();
        _weapons.Clear();
        foreach (var b in _weaponFireBuf) _audio.FreeBuffer(b);
        _weaponFireBuf.Clear();
        // Seeded from seed and level, so the same level always rebuilds the same arsenal. That is
        // what lets a checkpoint store only ammo and ownership per slot, not weapon specs.
        var rng = new Random(_seed * 73856093 ^ (level * 19349663) ^ 24301);
        var rare = new Random(_seed * 83492791 ^ (level * 40503) ^ 2942);
        // Drawn from its own stream, so the BFG roll doesn't shift the main RNG sequence that
        // builds the weapons.
        bool bfgChance = rare.NextSingle() < 0.3f;
        // Nine slots, matching the number keys 1–9 checked in OnUpdateFrame.
        for (int i = 0; i < 9; i++)
        {
            WeaponClass? forced = i switch
            {
                8 => WeaponClass.Railgun,
                7 => bfgChance ? WeaponClass.BFG : null,
                6 => WeaponClass.Grenade,
                5 => WeaponClass.Missile,
                4 => WeaponClass.Chaingun,
                3 => WeaponClass.DoubleShotgun,
                0 => (WeaponClass)rng.Next(0, 4),
                _ => null,
            };
            // rng.Next() gives each weapon its own seed. Forced classes draw from rng in the same
            // order every time, which keeps the arsenal deterministic.
            _weapons.Add(WeaponGenerator.Create(rng.Next(), forced));
        }
        // One fire sound per weapon, built once per level.
        foreach (var w in _weapons)
            _weaponFireBuf.Add(_audio.MakeBuffer(Synth.WeaponFire((int)w.Spec.Class, w.Spec.Seed)));
        Console.WriteLine($"Level {level} arsenal: " + string.Join(", ", _weapons.Select(w => $"{w.Spec.Class} '{w.Spec.Name}'")));
    }

    /// <summary>
    /// Snapshot of the current run, matched by position to the regenerated level: doors, pickups
    /// and elevators are saved as lists in level order. Changing the generator's ordering for a
    /// given seed would misapply old saves.
    /// </summary>
    private SaveState CaptureCheckpoint()
    {
        var cp = new SaveState
        {
            Seed = _seed, LevelNumber = _levelNumber, Health = _playerHealth,
            WeaponIndex = _weaponIndex,
            Weapons = _weapons.Select(w => new WeaponSave { Ammo = w.Ammo, Reserve = w.Reserve }).ToList(),
            PosX = _camera.Position.X, PosY = _camera.Position.Y, PosZ = _camera.Position.Z,
            Yaw = _camera.Yaw,
            Owned = _weaponOwned.ToList(),
            KeysHeld = _keysHeld.ToList(),
            // Only monsters from the level's own spawn points are saved (SpawnId >= 0).
            AliveMonsters = _level.Monsters.Where(m => m.Alive && m.SpawnId >= 0)
                .Select(m => new MonsterSave { Id = m.SpawnId, X = m.Position.X, Y = m.Position.Y, Z = m.Position.Z, Health = m.Health })
                .ToList(),
            OpenDoors = _level.Doors.Select(d => d.Open > 0.01f || d.Opening).ToList(),
            TakenPickups = _level.Pickups.Select(p => p.Taken).ToList(),
            Elevators = _level.Elevators.Select(e => new ElevatorSave { Pos = e.Pos, Target = e.Target }).ToList(),
            LevelTime = _levelTime,
        };
        // Explored tiles are packed as x·Height + z. With Height 20, tile (3, 5) is stored as 65.
        for (int x = 0; x < _level.Width; x++)
            for (int z = 0; z < _level.Height; z++)
                if (_explored[x, z]) cp.Explored.Add(x * _level.Height + z);
        return cp;
    }

    /// <summary>
    /// Entries that are out of range or missing in the save are skipped or defaulted, so an older
    /// or shorter save never throws. Assumes LoadLevel has already regenerated the level and the
    /// arsenal.
    /// </summary>
    private void ApplyCheckpoint(SaveState cp)
    {
        _weaponOwned = new bool[_weapons.Count];
        for (int i = 0; i < _weapons.Count; i++)
            _weaponOwned[i] = i < cp.Owned.Count ? cp.Owned[i] : (i == 0); // saves predating per-weapon ownership only had the start weapon
        // Restore each weapon's magazine and reserve.
        for (int i = 0; i < _weapons.Count; i++)
        {
            if (i >= cp.Weapons.Count) continue;
            // Negative saved values are raised to 0 before ClampAmmo applies the gun's own limits.
            _weapons[i].Ammo = Math.Max(0, cp.Weapons[i].Ammo);
            _weapons[i].Reserve = Math.Max(0, cp.Weapons[i].Reserve);
            _weapons[i].ClampAmmo();
        }
        // Slot 0 is always owned, whatever the save says, so the player is never left with no gun.
        if (_weaponOwned.Length > 0) _weaponOwned[0] = true;
        _weaponIndex = cp.WeaponIndex >= 0 && cp.WeaponIndex < _weapons.Count && _weaponOwned[cp.WeaponIndex] ? cp.WeaponIndex : 0;
        // At least 1 health on restore, so a save taken at 0 can't respawn the player dead.
        _playerHealth = MathHelper.Clamp(cp.Health, 1f, MaxHealth);
        _camera.Position = new Vector3(cp.PosX, cp.PosY, cp.PosZ);
        _camera.Yaw = cp.Yaw;
        _keysHeld.Clear();
        foreach (var k in cp.KeysHeld) _keysHeld.Add(k);
        foreach (var key in _level.Keys)
            if (_keysHeld.Contains(key.KeyId)) key.Taken = true;
        // Takes the larger of the two, so restoring a checkpoint never rewinds the level clock the
        // recap shows.
        _levelTime = MathF.Max(_levelTime, cp.LevelTime);
        // Restore only what the save recorded as alive, at its saved position and health:
        // monsters with no record are dropped rather than respawned.
        var byId = cp.AliveMonsters.GroupBy(m => m.Id).ToDictionary(g => g.Key, g => g.First());
        // A monster whose id isn't in the save was dead at checkpoint time, so it is removed
        // rather than respawned.
        _level.Monsters.RemoveAll(mo => !byId.ContainsKey(mo.SpawnId));
        foreach (var mo in _level.Monsters)
        {
            if (!byId.TryGetValue(mo.SpawnId, out var r)) continue;
            mo.Position = new Vector3(r.X, r.Y, r.Z);
            mo.Health = r.Health;
        }
        for (int i = 0; i < _level.Doors.Count && i < cp.OpenDoors.Count; i++)
            if (cp.OpenDoors[i]) { _level.Doors[i].Open = 1f; _level.Doors[i].Opening = false; }
        for (int i = 0; i < _level.Pickups.Count && i < cp.TakenPickups.Count; i++) _level.Pickups[i].Taken = cp.TakenPickups[i];
        for (int i = 0; i < _level.Elevators.Count && i < cp.Elevators.Count; i++)
        {
            _level.Elevators[i].Pos = cp.Elevators[i].Pos;
            _level.Elevators[i].Target = cp.Elevators[i].Target;
        }
        foreach (int v in cp.Explored)
        {
            // Inverse of the packing in CaptureCheckpoint: 65 with Height 20 decodes to x 3, z 5.
            // Values outside the level are dropped.
            int x = v / _level.Height, z = v % _level.Height;
            if (x >= 0 && x < _level.Width && z >= 0 && z < _level.Height) _explored[x, z] = true;
        }
    }

    private void SetCheckpoint()
    {
        _checkpoint = CaptureCheckpoint();
        WriteSave();
    }

    private void WriteSave()
    {
        // No write while a menu is open, so the level-1 scene built behind the boot menu never
        // overwrites the real save.
        if (_menuOpen) return;
        if (SkipSaveIO()) return; // headless runs never persist (see SkipSaveIO)
        SaveManager.Save(_checkpoint);
    }

    /// <summary>Viewport geometry shared by menu drawing and click hit-testing.</summary>
    private (int w, int h, float s) HudMetrics()
    {
        int w = FramebufferSize.X, h = FramebufferSize.Y;
        // s is framebuffer pixels per window pixel, so the mouse position in window units times s
        // lands in framebuffer space; on a 2× HiDPI display s is 2.
        float s = (float)w / MathHelper.Max(ClientSize.X, 1);
        return (w, h, s);
    }

    private (string Label, MenuAction Action)[] MenuOptions()
    {
        static string OnOff(bool b) => b ? "ON" : "OFF";
        if (_menuScreen == MenuScreen.Graphics)
            return new[]
            {
                ($"BLOOM: {OnOff(_gfx.Bloom)}", MenuAction.ToggleBloom),
                ($"FOG: {OnOff(_gfx.Fog)}", MenuAction.ToggleFog),
                ($"FILM GRAIN: {OnOff(_gfx.FilmGrain)}", MenuAction.ToggleGrain),
                ($"COLOR GRADE: {OnOff(_gfx.ColorGrade)}", MenuAction.ToggleGrade),
                ($"SURFACE DETAIL: {OnOff(_gfx.NormalMaps)}", MenuAction.ToggleNormals),
                ("BACK", MenuAction.Back),
            };
        // The first entry depends on state: RESUME when paused, otherwise CONTINUE if a save
        // exists, otherwise nothing. Option indices shift, which is why actions are matched by
        // value, not position.
        var list = new List<(string, MenuAction)>();
        if (_paused) list.Add(("RESUME", MenuAction.Resume));
        else if (_menuHasSave) list.Add(("CONTINUE", MenuAction.Continue));
        list.Add(("NEW GAME", MenuAction.NewGame));
        list.Add(("MOUSE INVERT: " + (_invertY ? "ON" : "OFF"), MenuAction.ToggleInvert));
        list.Add(("GRAPHICS", MenuAction.OpenGraphics));
        list.Add(("QUIT", MenuAction.Quit));
        return list.ToArray();
    }

    /// <summary>Button rects in viewport coords: evenly spaced below the title, shrunk to fit
    /// above the footer when there are more options than the stock layout holds.</summary>
    private static (float X, float Y, float W, float H)[] MenuButtons(int w, int h, float s, int count)
    {
        float bw = 480f * s, cx = w * 0.5f;
        float top = h * 0.4f, bottomLimit = h * 0.9f;
        float bh = 58f * s, gap = 22f * s;
        // Buttons run from 40% to 90% of the height. At 1080 px with s = 1 that is 540 px, and 6
        // options need 6·58 + 5·22 = 458 px, so they keep full size. Only larger counts shrink
        // button height and gap together.
        float needed = count * bh + (count - 1) * gap;
        float available = bottomLimit - top;
        if (needed > available) { float scale = available / needed; bh *= scale; gap *= scale; }
        var btns = new (float, float, float, float)[count];
        for (int i = 0; i < count; i++)
            btns[i] = (cx - bw * 0.5f, top + i * (bh + gap), bw, bh);
        return btns;
    }

    private void UpdateMenu(KeyboardState kb)
    {
        var (w, h, s) = HudMetrics();
        var opts = MenuOptions();
        var btns = MenuButtons(w, h, s, opts.Length);
        // Clamped every frame because the option count changes between screens and paused states.
        _menuSel = Math.Clamp(_menuSel, 0, opts.Length - 1);
        // The mouse is scaled into framebuffer space to match the button rects from MenuButtons.
        float mx = MouseState.X * s, my = MouseState.Y * s;
        int hover = -1;
        for (int i = 0; i < btns.Length; i++)
        {
            var b = btns[i];
            // Hovering moves the selection, so keyboard arrows start from the last hovered button.
            if (mx >= b.X && mx <= b.X + b.W && my >= b.Y && my <= b.Y + b.H) { hover = i; _menuSel = i; }
        }
        // Keyboard navigation works alongside the mouse: Up/Down (and W/S) move the
        // highlighted option, Enter/Space activates it. This is what exercises the menu
        // in a test that can't drive a real cursor.
        if (kb.IsKeyPressed(Keys.Up) || kb.IsKeyPressed(Keys.W)) _menuSel = Math.Max(0, _menuSel - 1);
        if (kb.IsKeyPressed(Keys.Down) || kb.IsKeyPressed(Keys.S)) _menuSel = Math.Min(opts.Length - 1, _menuSel + 1);
        var click = MouseButton.Left;
        // Acts only on a fresh press, so holding the button doesn't repeat the action every frame.
        bool clicked = hover >= 0 && MouseState.IsButtonDown(click) && !MouseState.WasButtonDown(click);
        bool keyActivate = kb.IsKeyPressed(Keys.Enter) || kb.IsKeyPressed(Keys.Space);
        if (clicked) _menuSel = hover;
        if (clicked || keyActivate) ActivateMenu(opts[_menuSel].Action);
    }

    /// <summary>
    /// Toggles and navigation keep the menu open. Every other action falls through to the common
    /// close, and that includes Continue and NewGame after they have loaded a level.
    /// </summary>
    private void ActivateMenu(MenuAction action)
    {
        switch (action)
        {
            case MenuAction.ToggleInvert: _invertY = !_invertY; Console.WriteLine("Mouse Y invert: " + (_invertY ? "ON" : "OFF")); break;
            case MenuAction.OpenGraphics: _menuScreen = MenuScreen.Graphics; _menuSel = 0; break;
            case MenuAction.Back: _menuScreen = MenuScreen.Main; _menuSel = 0; break;
            // Graphics toggles are saved straight away, so they persist even when the player quits
            // from the menu.
            case MenuAction.ToggleBloom: _gfx.Bloom = !_gfx.Bloom; SettingsManager.Save(_gfx); break;
            case MenuAction.ToggleFog: _gfx.Fog = !_gfx.Fog; SettingsManager.Save(_gfx); break;
            case MenuAction.ToggleGrain: _gfx.FilmGrain = !_gfx.FilmGrain; SettingsManager.Save(_gfx); break;
            case MenuAction.ToggleGrade: _gfx.ColorGrade = !_gfx.ColorGrade; SettingsManager.Save(_gfx); break;
            case MenuAction.ToggleNormals: _gfx.NormalMaps = !_gfx.NormalMaps; SettingsManager.Save(_gfx); break;
            case MenuAction.Quit: Close(); break;
            case MenuAction.Continue: ContinueGame(); break;
            case MenuAction.NewGame: StartNewGame(); break;
            case MenuAction.Resume: break; // falls through to the common "close the menu" below
        }
        // This list has to name every action that must keep the menu open. A new toggle left out
        // of it would close the menu when chosen.
        if (action != MenuAction.ToggleInvert && action != MenuAction.OpenGraphics && action != MenuAction.Back
            && action != MenuAction.ToggleBloom && action != MenuAction.ToggleFog && action != MenuAction.ToggleGrain
            && action != MenuAction.ToggleGrade && action != MenuAction.ToggleNormals && action != MenuAction.Quit)
        {
            _menuOpen = false; _paused = false; _menuScreen = MenuScreen.Main; _firstMouse = true;
            // Eats the click that activated the menu option, so it doesn't also fire the gun on
            // the first gameplay frame.
            _suppressFire = true;
            if (!Headless) CursorState = CursorState.Grabbed;
        }
    }

    /// <summary>CONTINUE: resume the saved run at its level with everything restored.</summary>
    private void ContinueGame()
    {
        // Cleared before LoadLevel, so that load's checkpoint is written to disk (WriteSave skips
        // while the menu is open).
        _menuOpen = false;
        var s = SkipSaveIO() ? null : SaveManager.Load();
        // Without a save, continues on the current level number; either way the level is at least
        // 1.
        int level = Math.Max(1, s?.LevelNumber ?? _levelNumber);
        _playerHealth = s != null ? MathHelper.Clamp(s.Health, 1f, MaxHealth) : _playerHealth;
        // A save below Version 2 only restores the level number and health; everything else is
        // generated fresh.
        LoadLevel(level, s != null && s.Version >= 2 ? s : null);
        Console.WriteLine($"Resumed: level {_levelNumber}, health {(int)_playerHealth}.");
    }

    /// <summary>NEW GAME: fresh run from level 1, full health and arsenal.</summary>
    private void StartNewGame()
    {
        // Cleared before LoadLevel so the fresh level-1 checkpoint replaces the old save on disk.
        _menuOpen = false;
        _levelNumber = 1;
        _playerHealth = MaxHealth;
        LoadLevel(1);
    }

    private void DrawMenu(int w, int h, float s)
    {
        float cx = w * 0.5f;
        _hud.Rect(0f, 0f, w, h, new Vector4(0.02f, 0.03f, 0.05f, 0.92f));
        float px = 20f * s;
        float titleY = h * 0.14f;
        DrawAnimatedTitle("PROCGEN FPS", cx, titleY, px, s);
        string sub = "PROCEDURAL SHOOTER";
        // The subtitle sits below the title's glyph height (5 × pixel size) plus a fixed gap.
        _hud.Text(cx - Hud.TextWidth(sub, 4.5f * s) * 0.5f, titleY + 5f * px + 26f * s, sub, 4.5f * s,
                  new Vector4(0.5f, 0.6f, 0.75f, 0.8f));
        var opts = MenuOptions();
        var btns = MenuButtons(w, h, s, opts.Length);
        for (int i = 0; i < btns.Length; i++)
        {
            var b = btns[i];
            bool sel = i == _menuSel;
            var col = sel ? new Vector4(0.16f, 0.30f, 0.2f, 0.95f) : new Vector4(0.08f, 0.10f, 0.14f, 0.9f);
            _hud.Rect(b.X, b.Y, b.W, b.H, col);
            _hud.Rect(b.X, b.Y, b.W, 4f * s, sel ? new Vector4(0.3f, 1f, 0.5f, 1f) : new Vector4(0.3f, 0.35f, 0.45f, 0.8f));
            float tpx = 5f * s;
            var tc = sel ? new Vector4(1f, 1f, 1f, 1f) : new Vector4(0.75f, 0.8f, 0.9f, 0.9f);
            string label = opts[i].Label;
            // The glyph height is 5 × the pixel size, so the label is centred vertically by
            // offsetting half of that.
            _hud.Text(b.X + (b.W - Hud.TextWidth(label, tpx)) * 0.5f, b.Y + (b.H - 5f * tpx) * 0.5f, label, tpx, tc);
            if (opts[i].Action == MenuAction.Continue)
            {
                string lvl = "LEVEL " + _menuSavedLevel;
                _hud.Text(b.X + b.W - Hud.TextWidth(lvl, 2.6f * s) - 10f * s, b.Y + b.H - 16f * s, lvl, 2.6f * s,
                          new Vector4(0.55f, 0.85f, 0.6f, 0.85f));
            }
        }
        string cp = "COPYRIGHT 2026 JANE DOE";
        _hud.Text(cx - Hud.TextWidth(cp, 2.6f * s) * 0.5f, h - 30f * s, cp, 2.6f * s, new Vector4(0.5f, 0.6f, 0.75f, 0.7f));
    }

    /// <summary>Per-character wave with a multi-colour drop shadow, so the title reads as a
    /// deliberate effect rather than flat text. The glyph width is fixed, so drawing one
    /// character at a time keeps them evenly spaced.</summary>
    private void DrawAnimatedTitle(string title, float cx, float baseY, float px, float s)
    {
        float t = _animTime * 3f;
        // Uses one glyph width for every character, which relies on the font being fixed-width.
        float cw = Hud.TextWidth("A", px);
        float startX = cx - cw * title.Length * 0.5f;
        // Colour still pulses over time, but as a gentle global shift rather than per-character.
        float pulse = 0.85f + 0.15f * MathF.Sin(t * 0.9f);
        var a = new Vector3(0.3f, 0.85f, 0.55f);
        var b = new Vector3(0.75f, 1.0f, 0.9f);
        for (int i = 0; i < title.Length; i++)
        {
            // Spaces are skipped, but they still take their slot in the layout because x comes
            // from the index.
            if (title[i] == ' ') continue;
            string glyph = title[i].ToString();
            float x = startX + i * cw;
            float wave = MathF.Sin(t * 1.8f + i * 0.55f) * (7f * s);
            float y = baseY + wave;
            // Per-letter crossfade between the two colours, staggered along the word.
            float ph = 0.5f + 0.5f * MathF.Sin(t * 1.4f - i * 0.6f);
            var solid = Vector3.Lerp(a, b, ph) * pulse;
            // Four shadow copies offset up, down, left and right at low alpha make a soft outline
            // before the solid glyph is drawn on top.
            var shadowCol = new Vector4(solid.X * 0.5f, solid.Y, solid.Z * 0.6f, 0.16f);
            float off = 3f * s;
            _hud.Text(x - off, y, glyph, px, shadowCol);
            _hud.Text(x + off, y, glyph, px, shadowCol);
            _hud.Text(x, y - off, glyph, px, shadowCol);
            _hud.Text(x, y + off, glyph, px, shadowCol);
            _hud.Text(x, y, glyph, px, new Vector4(solid, 1f));
        }
    }

    /// <summary>
    /// Viewport and aspect follow the framebuffer, not the client size, so HiDPI renders at full
    /// resolution.
    /// </summary>
    protected override void OnFramebufferResize(FramebufferResizeEventArgs e)
    {
        base.OnFramebufferResize(e);
        GL.Viewport(0, 0, e.Width, e.Height);
        _camera.AspectRatio = (float)e.Width / MathHelper.Max(e.Height, 1);
    }

    protected override void OnUpdateFrame(FrameEventArgs e)
    {
        base.OnUpdateFrame(e);
        // Unfocused windowed runs freeze entirely; headless runs keep updating with no focus.
        if (!IsFocused && !Headless) return; // don't nom the mouse
        float dt = (float)e.Time;
        var kb = KeyboardState;
        if (kb.IsKeyPressed(Keys.Escape))
        {
            if (_menuOpen)
            {
                // Escape backs out one level at a time: from Graphics to the main menu, from the
                // pause menu back to the game. On the boot menu it does nothing.
                if (_menuScreen == MenuScreen.Graphics) { ActivateMenu(MenuAction.Back); return; }
                if (_paused) { ActivateMenu(MenuAction.Resume); return; }
            }
            else if (ShotPath == null && !_recapOpen && _deathTimer <= 0f)
            {
                // Mid-run: Escape pauses and frees the cursor (same freeze as the recap).
                _paused = true; _menuOpen = true; _menuSel = 0;
                if (!Headless) CursorState = CursorState.Normal;
                return;
            }
        }

        // Screenshot rig: poses the camera once, fires the real weapon after 0.6 s so
        // the shot lands mid-firing-animation, renders a moment, then hands off.
        if (ShotPath != null)
        {
            // Posed once. Environment variables choose the rig, and the first match in this chain
            // wins.
            if (!_shotAimed)
            {
                if (int.TryParse(Environment.GetEnvironmentVariable("FPS2_WEAPONVIEW"), out int wv)
                    && wv >= 0 && wv < _weapons.Count) { _weaponIndex = wv; _weaponOwned[wv] = true; }
                if (Environment.GetEnvironmentVariable("FPS2_STAIRS") == "1") SetupStairView();
                else if (Environment.GetEnvironmentVariable("FPS2_WEAPONPICK") == "1") SetupWeaponPickupView();
                else if (Environment.GetEnvironmentVariable("FPS2_GUNNER") == "1") SetupGunnerView();
                else if (Environment.GetEnvironmentVariable("FPS2_INVULN") == "1") SetupInvulnView();
                else if (Environment.GetEnvironmentVariable("FPS2_SUPERHEALTH") == "1") SetupSuperHealthView();
                else if (Environment.GetEnvironmentVariable("FPS2_QUAD") == "1") { SetupPickupView(PickupKind.Quad); _quadTimer = 25f; }
                else if (Environment.GetEnvironmentVariable("FPS2_INVIS") == "1") { SetupPickupView(PickupKind.Invis); _invisTimer = 25f; }
                else if (Environment.GetEnvironmentVariable("FPS2_ARMOR") == "1")
                {
                    SetupPickupView(PickupKind.Armor);
                    var tier = ArmorTier(2); _playerArmor = tier.I0; _armorAbsorb = tier.Absorb;
                }
                else if (Environment.GetEnvironmentVariable("FPS2_LIFT") == "1") SetupLiftView();
                else if (Environment.GetEnvironmentVariable("FPS2_SECRET") == "1") SetupSecretView();
                else if (Environment.GetEnvironmentVariable("FPS2_RAILGUN") == "1") SetupRailgunView();
                else if (Environment.GetEnvironmentVariable("FPS2_BOSS") == "1") SetupBossView();
                else SetupScreenshotView();
                _shotAimed = true;
            }
            _shotTime += dt;
            _effects.PlayerPos = _camera.Position;
            float st = _shotTime;
            // Fires every frame from 0.6 to 1.1 s; the weapon's own CanFire check keeps the real
            // fire rate.
            if (st > 0.6f && st < 1.1f) Fire();
            foreach (var m in _level.Monsters)
                m.Update(dt, _camera.Position, _level, _effects, _ => { });
            // Pending spawns are dropped rather than added, which keeps the screenshot scene
            // fixed.
            _level.PendingSpawns.Clear();
            CurrentWeapon.Update(dt, 1f);
            _level.Update(dt);
            _effects.Update(dt, _level);
            return;
        }

        _damageFlash = MathF.Max(0f, _damageFlash - dt * 2.0f);
        _bfgFlash = MathF.Max(0f, _bfgFlash - dt * 3f);
        _toastTime = MathF.Max(0f, _toastTime - dt);
        // Runs before the menu and recap early returns, so the music ducks as soon as either
        // opens.
        DuckMusic(_menuOpen || _recapOpen);

        if (_menuOpen)
        {
            UpdateMenu(kb);
            return;
        }

        if (_recapOpen)
        {
            _recapTime += dt;
            // A fresh click (or confirm) after a short delay continues to the next level; a button
            // still held from the level does not.
            bool confirm = (MouseState.IsButtonDown(MouseButton.Left) && !MouseState.WasButtonDown(MouseButton.Left))
                || kb.IsKeyPressed(Keys.Enter) || kb.IsKeyPressed(Keys.Space);
            if (_recapTime > 0.35f && confirm)
            {
                // The number goes up before LoadLevel, so the new level's checkpoint records the
                // next level.
                _levelNumber++;
                LoadLevel(_levelNumber);
                // Eats the confirming click, so it doesn't also fire in the new level.
                _suppressFire = true;
                if (!Headless) CursorState = CursorState.Grabbed;
            }
            return;
        }

        if (_deathTimer > 0f)
        {
            _deathTimer -= dt;
            if (_deathTimer <= 0f)
            {
                // Respawn from the last checkpoint.
                LoadLevel(_levelNumber, _checkpoint);
            }
            return;
        }

        // Timers only tick during live play, not in menus, the recap or the death fade.
        _levelTime += dt;
        _invulnTimer = MathF.Max(0f, _invulnTimer - dt);
        _quadTimer = MathF.Max(0f, _quadTimer - dt);
        _invisTimer = MathF.Max(0f, _invisTimer - dt);

        // Movement on the ground plane (XZ): uses the horizontal (flat) basis
        // so looking up/down never changes how far or which direction you go.
        float speed = MoveSpeed * (kb.IsKeyDown(Keys.LeftShift) ? EyeHeight : 1f) * dt;
        var move = Vector3.Zero;
        if (kb.IsKeyDown(Keys.W)) move += _camera.FlatFront;
        if (kb.IsKeyDown(Keys.S)) move -= _camera.FlatFront;
        if (kb.IsKeyDown(Keys.D)) move += _camera.Right with { Y = 0 };
        if (kb.IsKeyDown(Keys.A)) move -= _camera.Right with { Y = 0 };

        _moveSpeed01 = 0f;
        // The small threshold skips normalising a near-zero vector when opposing keys cancel out.
        // Diagonal movement is normalised so it isn't faster.
        if (move.LengthSquared > 0.0001f)
        {
            move = Vector3.Normalize(move) * speed;
            _camera.Position = _level.MoveWithCollision(_camera.Position, move, PlayerRadius);
            _moveSpeed01 = 1f;
        }

        // Glide elevators toward their destination and carry the player's standing height.
        UpdateElevators(dt);

        // Height: normally eye height over the floor. While airborne (stepping
        // off a raised platform) gravity pulls you down to the floor below,
        // so you can walk off to create a visible drop.
        float groundH = _level.FloorAt(_camera.Position.X, _camera.Position.Z) + EyeHeight;
        float curH = _camera.Position.Y;
        // Eases toward the target at 12 per second, so the camera covers about 20% of the gap per
        // frame at 60 fps. Steps and drops become a short glide instead of a snap.
        float newH = curH + (groundH - curH) * MathF.Min(1f, dt * 12f); // smooth step-up / fall
        _camera.Position = _camera.Position with { Y = newH };

        // Mouse look
        var mouse = MouseState;
        if (_firstMouse) { _lastMouse = new Vector2(mouse.X, mouse.Y); _firstMouse = false; }
        var delta = new Vector2(mouse.X, mouse.Y) - _lastMouse;
        _lastMouse = new Vector2(mouse.X, mouse.Y);
        float ySign = _invertY ? 1f : -1f;
        // Scale sensitivity by zoom so the aim is steady when magnified.
        float sens = _camera.Fov / MathHelper.DegreesToRadians(BaseFov);
        _camera.AddLook(delta.X * MouseSensitivity * sens, ySign * delta.Y * MouseSensitivity * sens);

        // Weapon switching: 1-9 picks an owned slot, scroll wheel cycles owned ones.
        for (int i = 0; i < _weapons.Count && i < 9; i++)
            if (kb.IsKeyPressed(Keys.D1 + i) && Owns(i)) _weaponIndex = i;
        float wheel = MouseState.ScrollDelta.Y;
        if (wheel != 0f) CycleWeapon(wheel > 0 ? 1 : -1);

        // Only the rifle aims down sights (right mouse button held).
        bool aimingDown = IsRifle(CurrentWeapon) && MouseState.IsButtonDown(MouseButton.Right);
        // Eases at 14 per second. The zoom also decays while switched to a non-rifle.
        _zoom += ((aimingDown ? 1f : 0f) - _zoom) * MathF.Min(1f, dt * 14f);
        _camera.Fov = MathHelper.DegreesToRadians(BaseFov + (ZoomFov - BaseFov) * _zoom);

        // Fire (suppressed for a click consumed by closing the menu, until a fresh press).
        bool trigger = MouseState.IsButtonDown(MouseButton.Left);
        // The suppressed click is released only on a frame where the button is up, so the next
        // press fires normally.
        if (_suppressFire) { if (!trigger) _suppressFire = false; }
        else if (trigger) Fire();
        if (kb.IsKeyPressed(Keys.R)) CurrentWeapon.Reload();
        if (kb.IsKeyPressed(Keys.Tab)) _mapOpen = !_mapOpen;
        if (kb.IsKeyPressed(Keys.F)) _flashlightOn = !_flashlightOn;
        if (kb.IsKeyPressed(Keys.I)) { _invertY = !_invertY; Console.WriteLine("Mouse Y invert: " + (_invertY ? "ON" : "OFF")); }
        // Runs every live frame, so the map reveals about three tiles around the player.
        RevealAround(_camera.Position);

        CurrentWeapon.Update(dt, _moveSpeed01);
        UpdateInteractions(dt, kb);
        _level.Update(dt);
        _audio.SetListener(_camera.Position, _camera.Front, _camera.Up);
        _effects.PlayerPos = _camera.Position;
        _level.PlayerInvisible = _invisTimer > 0f;
        // The monster loop may queue spawns but never adds to Monsters directly, because the list
        // is being iterated.
        foreach (var m in _level.Monsters)
        {
            m.Update(dt, _camera.Position, _level, _effects, DamagePlayer);
            if (m.AttackedThisFrame) _audio.PlayAt(_sfxAttack, m.Position, 0.7f, MonsterPitch(m));
            if (m.BeamFiredThisFrame) _audio.PlayAt(_sfxBoom, m.Position, 0.55f, 1.5f); // beam attack: reuses the explosion cue
        }
        // Monsters queued for spawning during the update join the live list only now that
        // the loop above is done iterating it. SpawnId = -1 marks them as runtime-only, so a
        // checkpoint never records them.
        if (_level.PendingSpawns.Count > 0)
        {
            foreach (var spawn in _level.PendingSpawns)
            {
                spawn.SpawnId = -1;
                _level.Monsters.Add(spawn);
            }
            _enemiesSpawned += _level.PendingSpawns.Count;
            _level.PendingSpawns.Clear();
        }
        // Dead monsters stay in the list for 1.6 s of DeathTime, presumably so the death animation
        // can play, then are removed. Kills are recounted from survivors right after.
        _level.Monsters.RemoveAll(mo => !mo.Alive && mo.DeathTime > 1.6f);
        _enemiesKilled = _enemiesSpawned - _level.Monsters.Count(mo => mo.Alive);

        if (_moveSpeed01 > 0f)
        {
            _stepTimer -= dt;
            // A step every 0.42 s with ±10% random pitch, so repeated footsteps don't sound
            // identical.
            if (_stepTimer <= 0f) { _audio.PlayUi(_sfxStep, 0.3f, 0.9f + Random.Shared.NextSingle() * 0.2f); _stepTimer = 0.42f; }
        }
        else _stepTimer = 0f;

        _effects.Update(dt, _level);
    }

    // --- Sound propagation ------------------------------------------------
    // Gunfire is loud: idle monsters within range hear it and come to investigate
    // (`Monster.Hear`); monsters already in a fight are left alone.
    private void AlertMonsters(Vector3 at, float radius)
    {
        float r2 = radius * radius;
        foreach (var m in _level.Monsters)
        {
            // Monsters already aggressive are skipped, so a shot never pulls a fighting monster
            // off its target.
            if (!m.Alive || m.Aggro) continue;
            // Distance is measured on the ground plane, so height differences don't shorten the
            // hearing range.
            var d = m.Position - at; d.Y = 0f;
            if (d.LengthSquared <= r2) m.Hear(at);
        }
    }

    /// <summary>Damage multiplier for the player's shots (quad damage).</summary>
    private float DamageMult => _quadTimer > 0f ? 4f : 1f;

    /// <summary>Armour tiers: amount, share of damage absorbed, colour and label.</summary>
    private static (float I0, float Absorb, Vector3 Col, string Label) ArmorTier(int tier) => tier switch
    {
        0 => (50f, 0.33f, new Vector3(0.45f, 0.6f, 0.85f), "LIGHT ARMOR"),
        1 => (MaxHealth, 0.5f, new Vector3(0.30f, 0.5f, 1f), "MEDIUM ARMOR"),
        _ => (150f, 0.66f, new Vector3(0.6f, 0.35f, 1f), "HEAVY ARMOR"),
    };

    /// <summary>Apply damage to the player; armour soaks its share first. Ignored while
    /// dying or invulnerable.</summary>
    private void DamagePlayer(float amount)
    {
        if (_deathTimer > 0f) return;
        if (_invulnTimer > 0f) return;
        if (_playerArmor > 0f && _armorAbsorb > 0f)
        {
            float soak = MathF.Min(_playerArmor, amount * _armorAbsorb);
            _playerArmor -= soak; amount -= soak;
            if (_playerArmor <= 0f) _armorAbsorb = 0f;
        }
        // The flash adds 0.5 per hit, capped at 1, so two quick hits reach full intensity.
        _playerHealth -= amount; _damageTaken += amount; _damageFlash = MathF.Min(1f, _damageFlash + 0.5f);
        _audio.PlayUi(_sfxHurt, 0.8f, 1f);
        if (_playerHealth <= 0f)
        {
            _playerHealth = 0f;
            // The fade lasts 1.4 s. DrawHud's death overlay divides by the same number, so both
            // must change together.
            _deathTimer = 1.4f;
            _deathsThisLevel++;
            Console.WriteLine("You died — restarting level.");
        }
    }

    // --- Projectiles / rockets -------------------------------------------
    /// <summary>Area damage centred on `at`, scaled by falloff; for rockets and grenades.</summary>
    private void ProjectileSplash(Vector3 at, Projectile p)
    {
        if (p.SplashRadius <= 0f) return;
        _audio.PlayAt(_sfxBoom, at, 1f, 1f);
        // Full damage inside 40% of the radius, then quadratic falloff to a 25% floor. With radius
        // 5 the core is 2; at 3.5 units k = 0.5 and damage is 75%.
        float core = p.SplashRadius * 0.4f;
        float Falloff(float d)
        {
            float k = MathF.Max(0f, (d - core) / (p.SplashRadius - core));
            return MathF.Max(0.25f, 1f - k * k);
        }
        if (p.Hostile)
        {
            float pd = HorizDist(_camera.Position, at);
            if (pd < p.SplashRadius) DamagePlayer(p.Damage * Falloff(pd));
            foreach (var m in _level.Monsters)
            {
                if (!m.Alive || m == p.Owner) continue;
                // Distance is measured to the body's edge, so a big monster is caught when its
                // surface is within the radius.
                float d = MathF.Max(0f, HorizDist(m.Position, at) - m.Spec.BodyRadius);
                if (d < p.SplashRadius) m.TakeDamage(p.Damage * Falloff(d));
            }
            return;
        }
        foreach (var m in _level.Monsters)
        {
            if (!m.Alive) continue;
            float d = MathF.Max(0f, HorizDist(m.Position, at) - m.Spec.BodyRadius);
            if (d >= p.SplashRadius) continue;
            // Goes through HitMonster, so player splash kills play the death sound and roll drops;
            // hostile splash damage above doesn't.
            HitMonster(m, p.Damage * Falloff(d), m.Position);
        }
    }

    /// <summary>
    /// The owner is skipped so a monster's own shot doesn't hit it as it leaves. Only the first
    /// monster found is hit, then the projectile is spent.
    /// </summary>
    private bool HostileProjectileHitMonster(Projectile p, Vector3 nextPos)
    {
        foreach (var m in _level.Monsters)
        {
            if (!m.Alive || m == p.Owner) continue;
            float dx = m.Position.X - nextPos.X, dz = m.Position.Z - nextPos.Z;
            if (dx * dx + dz * dz >= m.Spec.BodyRadius * m.Spec.BodyRadius) continue;
            // The height is checked against a slab from the monster's feet to its TopHeight.
            if (nextPos.Y < m.Position.Y || nextPos.Y > m.Position.Y + m.TopHeight) continue;
            m.TakeDamage(p.Damage);
            return true;
        }
        return false;
    }

    /// <summary>
    /// The same cylinder test as the hostile version, but hits go through HitMonster for sounds and
    /// drops.
    /// </summary>
    private bool ProjectileHitMonster(Projectile p, Vector3 nextPos)
    {
        foreach (var m in _level.Monsters)
        {
            if (!m.Alive) continue;
            float dx = m.Position.X - nextPos.X, dz = m.Position.Z - nextPos.Z;
            if (dx * dx + dz * dz >= m.Spec.BodyRadius * m.Spec.BodyRadius) continue;
            if (nextPos.Y < m.Position.Y || nextPos.Y > m.Position.Y + m.TopHeight) continue;
            HitMonster(m, p.Damage, nextPos);
            return true;
        }
        return false;
    }

    private void Fire()
    {
        var weapon = CurrentWeapon;
        // An empty magazine starts a reload instead of firing. That doesn't count as a shot and
        // doesn't alert monsters.
        if (weapon.Ammo <= 0) { weapon.Reload(); return; }
        if (!weapon.CanFire) return;
        var spec = weapon.Spec;
        weapon.OnFired();
        _shotsFired++;
        _audio.PlayUi(_weaponFireBuf[_weaponIndex], 0.9f, 0.97f + Random.Shared.NextSingle() * 0.06f);
        // Firing is loud: any monster within earshot of the shot stops what
        // it's doing and comes to investigate the last known position.
        float shotRadius = MathHelper.Clamp(16f + spec.Damage * 0.15f + spec.SplashRadius * 3f, 16f, 40f);
        AlertMonsters(_camera.Position, shotRadius);
        // Hitscan rays start from the eye so hits match the crosshair. Only visuals and
        // projectiles start at the muzzle.
        var origin = _camera.Position;
        // Muzzle point in world space: tracers and projectiles start at the gun, not the eye.
        var muzzle = MuzzleWorldPos();
        var rng = Random.Shared;

        if (spec.Class == WeaponClass.BFG)
        {
            FireBfg(spec, origin, muzzle);
            return;
        }
        if (spec.Class == WeaponClass.Railgun)
        {
            FireRailgun(spec, origin, muzzle);
            return;
        }

        bool scoped = IsRifle(weapon) && _zoom >= ScopeReadyZoom;
        float spread = scoped ? 0f : spec.Spread;
        for (int i = 0; i < spec.Pellets; i++)
        {
            // Spread is a square jitter on the camera's right and up axes, scaled by spec.Spread,
            // then normalised.
            var dir = _camera.Front
                      + _camera.Right * ((float)rng.NextDouble() * 2 - 1) * spread
                      + _camera.Up * ((float)rng.NextDouble() * 2 - 1) * spread;
            dir = Vector3.Normalize(dir);
            if (spec.Projectile)
            {
                var fireDir = spec.ProjKind == ProjectileKind.Grenade
                    ? Vector3.Normalize(dir + _camera.Up * 0.32f) // a launcher's arc: aims slightly up as it leaves
                    : dir;
                // Only grenades fall. Other projectiles fly straight.
                float grav = spec.ProjKind == ProjectileKind.Grenade ? 1.4f : 0f;
                _effects.SpawnProjectile(muzzle, fireDir * spec.ProjectileSpeed, spec.ProjectileColor,
                                         spec.Damage * DamageMult, spec.SplashRadius, false, spec.ProjKind, grav, 0f, null);
                continue;
            }
            var hitPoint = _level.Raycast(origin, dir, spec.Range, out bool _);
            float wallDist = (hitPoint - origin).Length;
            var (hit, monDist) = NearestMonsterHit(origin, dir, spec.Range);
            // A monster hit counts only if it is nearer than the first wall along the same ray.
            if (hit != null && monDist < wallDist)
            {
                var p = origin + dir * monDist;
                // A scoped hit deals exactly the monster's remaining health, so it kills whatever
                // its size and ignores quad damage.
                float dmg = scoped ? hit.Health : spec.Damage * DamageMult; // sniper one-shot
                HitMonster(hit, dmg, p);
                _effects.SpawnTracer(muzzle, muzzle + dir * monDist, spec.AccentColor);
                _effects.SpawnImpact(p, hit.Spec.EyeColor, 8);
            }
            else
            {
                // Miss/wall: the tracer starts at the muzzle and stops where the ray landed.
                _effects.SpawnTracer(muzzle, muzzle + dir * wallDist, spec.AccentColor);
                _effects.SpawnImpact(hitPoint, new Vector3(1f, 0.8f, 0.5f), 6);
            }
        }
    }

    /// <summary>The class's signature big weapon: a visible beam, heavy damage to every
    /// monster in sight inside a wide frontal cone, and a screen flash.</summary>
    private void FireBfg(WeaponSpec spec, Vector3 origin, Vector3 muzzle)
    {
        float range = spec.Range;
        // 40° is the half-angle, so the cone is 80° wide. Monsters are hit if the direction to
        // their mid-height is inside it.
        float coneCos = MathF.Cos(MathHelper.DegreesToRadians(40f));
        Vector3 beamDir = _camera.Front;
        var beamColor = spec.AccentColor;
        _effects.SpawnBeam(muzzle, muzzle + beamDir * range, beamColor, 0.5f, 0.3f);
        _effects.SpawnImpact(muzzle + beamDir * 1.2f, beamColor, 24);
        _bfgFlash = 1f;

        foreach (var m in _level.Monsters)
        {
            if (!m.Alive) continue;
            var target = m.Position + Vector3.UnitY * (m.TopHeight * 0.5f);
            var to = target - origin;
            float dist = to.Length;
            // The near-zero guard avoids dividing by zero for a monster inside the player.
            if (dist > range || dist < 0.001f) continue;
            var dir = to / dist;
            if (Vector3.Dot(dir, beamDir) < coneCos) continue;
            float wallDist = (_level.Raycast(origin, dir, dist, out bool _) - origin).Length;
            // 0.3 units of slack so the monster's own position doesn't count as a blocking wall.
            if (wallDist < dist - 0.3f) continue;
            HitMonster(m, BfgDamage, m.Position);
            _effects.SpawnBeam(muzzle, target, beamColor, 0.18f, 0.28f);
            _effects.SpawnImpact(target, beamColor, 20);
        }
    }

    /// <summary>Hitscan the whole ray to the first wall, then kill every monster along it
    /// (no early stop at the first body hit, unlike the single-target rifle).</summary>
    private void FireRailgun(WeaponSpec spec, Vector3 origin, Vector3 muzzle)
    {
        var dir = _camera.Front;
        var hitPoint = _level.Raycast(origin, dir, spec.Range, out _);
        // Monsters beyond this distance, behind the first wall, are not hit.
        float ceiling = (hitPoint - origin).Length;
        var beamColor = spec.AccentColor;
        _effects.SpawnBeam(muzzle, muzzle + dir * ceiling, beamColor, 0.12f, 0.28f);
        _effects.SpawnImpact(hitPoint, new Vector3(0.7f, 0.9f, 1f), 10);
        foreach (var m in _level.Monsters)
        {
            if (!m.Alive) continue;
            if (!RayHitsMonster(origin, dir, m, out float d) || d >= ceiling) continue;
            var p = origin + dir * d;
            // Every monster on the ray takes its full remaining health, so they all die whatever
            // their size.
            HitMonster(m, m.Health, p);
            _effects.SpawnImpact(p, m.Spec.EyeColor, 16);
        }
    }

    private (Monster?, float) NearestMonsterHit(Vector3 origin, Vector3 dir, float maxDist)
    {
        Monster? best = null;
        // Starting at maxDist means hits beyond range are ignored, and the returned distance
        // equals maxDist when nothing is hit.
        float bestT = maxDist;
        foreach (var m in _level.Monsters)
        {
            if (!m.Alive) continue;
            if (RayHitsMonster(origin, dir, m, out float t) && t < bestT) { best = m; bestT = t; }
        }
        return (best, bestT);
    }

    /// <summary>The player's gun model lives in eye-local space; this is where its
    /// muzzle ends up in world space for the camera pose right now.</summary>
    private Vector3 MuzzleWorldPos()
    {
        // Row-vector convention: the point is multiplied on the left. Z is subtracted because view
        // space looks down −Z.
        var worldOffset = (new Vector4(CurrentWeapon.Spec.MuzzleLocal, 1f) * CurrentWeapon.ViewModelMatrix(_moveSpeed01)).Xyz;
        return _camera.Position + _camera.Right * worldOffset.X + _camera.Up * worldOffset.Y
                                 - _camera.Front * worldOffset.Z;
    }

    /// <summary>Ray vs the monster's upright body cylinder: a circle test in XZ, then the
    /// entry height checked against the body's height.</summary>
    private static bool RayHitsMonster(Vector3 origin, Vector3 dir, Monster m, out float t)
    {
        t = 0f;
        float ox = origin.X - m.Position.X, oz = origin.Z - m.Position.Z;
        float dx = dir.X, dz = dir.Z;
        float a = dx * dx + dz * dz;
        // A purely vertical ray has no horizontal component and is treated as a miss.
        if (a < 1e-6f) return false;
        float b = 2f * (ox * dx + oz * dz);
        float c = ox * ox + oz * oz - m.Spec.BodyRadius * m.Spec.BodyRadius;
        float disc = b * b - 4 * a * c;
        if (disc < 0) return false;
        float sq = MathF.Sqrt(disc);
        float t1 = (-b - sq) / (2 * a);
        if (t1 < 0) t1 = (-b + sq) / (2 * a);
        if (t1 < 0) return false;
        // ray's own height at the entry point must be inside this monster's own height slab
        float hy = origin.Y + dir.Y * t1;
        if (hy < m.Position.Y || hy > m.Position.Y + m.TopHeight) return false;
        t = t1;
        return true;
    }

    private bool Owns(int i) => i >= 0 && i < _weaponOwned.Length && _weaponOwned[i];
    /// <summary>Only the basic Rifle can be scoped into (right-click); every other weapon
    /// class is a short-range brawler or a fixed-throw explosive, with nothing useful out of
    /// magnifying it.</summary>
    private static bool IsRifle(Weapon w) => w.Spec.Class == WeaponClass.Rifle;
    /// <summary>
    /// Steps in the given direction, wrapping, until an owned slot is found. If only the current
    /// slot is owned, it returns to itself after a full loop.
    /// </summary>
    private void CycleWeapon(int dir)
    {
        int n = _weapons.Count;
        for (int step = 1; step <= n; step++)
        {
            // The double modulo keeps the index non-negative: with 9 slots, index 0 and direction
            // −1 gives 8.
            int i = (((_weaponIndex + dir * step) % n) + n) % n;
            if (Owns(i)) { _weaponIndex = i; return; }
        }
    }

    private void ShowToast(string msg) { _toast = msg; _toastTime = ToastDuration; }

    /// <summary>
    /// Unknown ids give an empty name, so the toast reads " KEY PICKED UP".
    /// </summary>
    private static string KeyName(int keyId) => keyId switch
    {
        0 => "RED",
        1 => "BLUE",
        2 => "YELLOW",
        _ => "",
    };

    /// <summary>Spells a weapon class out for the HUD: the enum's own identifier
    /// "DoubleShotgun" would read as one run-together word.</summary>
    private static string ClassLabel(WeaponClass c) =>
        c == WeaponClass.DoubleShotgun ? "DBL SHOTGUN" : c.ToString();

    private void UpdateInteractions(float dt, KeyboardState kb)
    {
        var pos = _camera.Position;
        // Key cards: walk over one to pick it up.
        foreach (var key in _level.Keys)
        {
            if (key.Taken) continue;
            // Picked up within 1.3 units horizontally, at any height.
            if (HorizDist(pos, key.Position) < 1.3f)
            {
                key.Taken = true;
                _keysHeld.Add(key.KeyId);
                _audio.PlayUi(_sfxKey, 0.9f, 1f);
                ShowToast($"{KeyName(key.KeyId)} KEY PICKED UP");
                Console.WriteLine($"Picked up key {key.KeyId}.");
                // The checkpoint is taken right after the key is added, so the save already holds
                // it.
                SetCheckpoint(); // picking up a key is a real progress point
            }
        }

        // Pickups: walk over one to take it.
        foreach (var pk in _level.Pickups)
        {
            if (pk.Taken) continue;
            if (HorizDist(pos, pk.Position) >= 1.3f) continue;
            switch (pk.Kind)
            {
                case PickupKind.Health:
                    pk.Taken = true;
                    // Health is capped at MaxHealth.
                    _playerHealth = MathF.Min(MaxHealth, _playerHealth + pk.Amount);
                    _audio.PlayUi(_sfxHealth, 0.8f, 1f);
                    ShowToast("HEALTH PICKED UP");
                    break;
                case PickupKind.SuperHealth:
                    pk.Taken = true;
                    _playerHealth = MaxHealth; // straight to full
                    _audio.PlayUi(_sfxPower, 0.95f, 1f);
                    ShowToast("SUPER HEALTH!");
                    Console.WriteLine("Super health: fully restored to 100%.");
                    break;
                case PickupKind.Ammo:
                    pk.Taken = true;
                    // One ammo box tops up the reserve of every owned gun except the BFG.
                    for (int i = 0; i < _weapons.Count; i++)
                        if (Owns(i) && _weapons[i].Spec.Class != WeaponClass.BFG)
                        {
                            var w = _weapons[i];
                            w.Reserve += w.Spec.MaxAmmo > 0 ? 1
                                       : (int)MathF.Ceiling(w.Spec.MagSize * pk.Amount);
                            w.ClampAmmo();
                        }
                    _audio.PlayUi(_sfxAmmo, 0.8f, 1f);
                    ShowToast("AMMO PICKED UP");
                    break;
                case PickupKind.Weapon:
                    int slot = pk.WeaponSlot;
                    // A slot outside the arsenal consumes the pickup so it isn't checked again
                    // every frame.
                    if (slot < 0 || slot >= _weapons.Count) { pk.Taken = true; break; }
                    // An owned weapon stays on the floor and is not marked taken.
                    if (Owns(slot)) break; // already own it: leave it on the floor
                    pk.Taken = true;
                    _weaponOwned[slot] = true;
                    var nw = _weapons[slot];
                    nw.Ammo = nw.Spec.MagSize; // full mag, plus whatever reserve that gun already had
                    // Reserve rises to at least five magazines but isn't lowered if the gun
                    // already had more.
                    nw.Reserve = Math.Max(nw.Reserve, nw.Spec.MagSize * 5);
                    nw.ClampAmmo();
                    _audio.PlayUi(_sfxKey, 1f, 1.3f);
                    ShowToast($"PICKED UP {nw.Spec.Name}");
                    Console.WriteLine($"Picked up weapon {slot + 1}: {nw.Spec.Class} '{nw.Spec.Name}'.");
                    SetCheckpoint(); // a real progress point, like picking up a key
                    break;
                case PickupKind.Invuln:
                    pk.Taken = true;
                    // An Amount of 0 or less means a 30 s default. Quad and invisibility default
                    // to 25 s.
                    _invulnTimer = MathF.Max(_invulnTimer, pk.Amount > 0 ? pk.Amount : 30f);
                    _audio.PlayUi(_sfxPower, 0.95f, 1f);
                    ShowToast("INVULNERABILITY!");
                    Console.WriteLine($"Invulnerable for {_invulnTimer:F0}s.");
                    break;
                case PickupKind.Quad:
                    pk.Taken = true;
                    _quadTimer = MathF.Max(_quadTimer, pk.Amount > 0 ? pk.Amount : 25f);
                    _audio.PlayUi(_sfxPower, 1f, 1f);
                    ShowToast("QUAD DAMAGE!");
                    Console.WriteLine($"Quad damage for {_quadTimer:F0}s.");
                    break;
                case PickupKind.Invis:
                    pk.Taken = true;
                    _invisTimer = MathF.Max(_invisTimer, pk.Amount > 0 ? pk.Amount : 25f);
                    _audio.PlayUi(_sfxPower, 0.9f, 1f);
                    ShowToast("INVISIBILITY!");
                    Console.WriteLine($"Invisible for {_invisTimer:F0}s.");
                    break;
                case PickupKind.Armor:
                    pk.Taken = true;
                    var tier = ArmorTier(pk.Tier);
                    // Amount and absorb each keep the larger value, so a lower tier never
                    // downgrades better armour.
                    _playerArmor = MathF.Max(_playerArmor, tier.I0);
                    _armorAbsorb = MathF.Max(_armorAbsorb, tier.Absorb);
                    _audio.PlayUi(_sfxPower, 0.85f, 1f);
                    ShowToast($"{tier.Label}!");
                    Console.WriteLine($"{tier.Label}: {_playerArmor:F0} pts, absorb {_armorAbsorb:P0}.");
                    break;
            }
        }

        // Doors: E near one. Keyed ones open only with their key; keyless ones always open.
        if (kb.IsKeyPressed(Keys.E))
        {
            foreach (var door in _level.Doors)
            {
                // Doors already opening are skipped, so pressing again doesn't replay the sound or
                // re-count a secret.
                if (door.Opening) continue;
                var c = _level.TileCenter(door.TileX, door.TileZ);
                // Every door within 4.4 units of the tile centre is checked, so one press can open
                // several nearby doors.
                if (HorizDist(pos, c) >= 4.4f) continue;
                // A keyed door without its key gives no feedback.
                if (door.Keyless || _keysHeld.Contains(door.KeyId))
                {
                    door.Opening = true;
                    _audio.PlayAt(_sfxDoor, c, 0.8f, 1f);
                    AlertMonsters(c, 18f); // a door grinds open: nearby monsters hear it
                    if (door.Secret)
                    {
                        // Counted once per door, because the door stays in Opening after this.
                        _secretsFound++;
                        ShowToast("SECRET FOUND!");
                        Console.WriteLine("Secret door opened.");
                    }
                    else
                        Console.WriteLine(door.Keyless ? "Door opened." : $"Door {door.KeyId} unlocked.");
                }
            }
        }

        // Exit: reaching it shows the level recap, which continues on click.
        if (HorizDist(pos, _level.ExitPos) < 1.8f && kb.IsKeyPressed(Keys.E))
        {
            _audio.PlayUi(_sfxExit, 0.9f, 1f);
            _recapOpen = true;
            _recapTime = 0f;
            // The cursor is freed for the recap; ESC is blocked while it is open.
            if (!Headless) CursorState = CursorState.Normal;
        }
    }

    private static float HorizDist(Vector3 a, Vector3 b)
    {
        float dx = a.X - b.X, dz = a.Z - b.Z;
        return MathF.Sqrt(dx * dx + dz * dz);
    }

    /// <summary>Drive elevators: stepping on toggles the lift's direction; otherwise
    /// standing at the room end calls it down and standing at the far end calls it up.
    /// Then glide toward the target and update the tile's floor height.</summary>
    private void UpdateElevators(float dt)
    {
        // Tiles are 4 world units; Floor keeps negative coordinates on the right tile.
        int tx = (int)MathF.Floor(_camera.Position.X / 4f);
        int tz = (int)MathF.Floor(_camera.Position.Z / 4f);
        foreach (var el in _level.Elevators)
        {
            bool on = tx == el.TileX && tz == el.TileZ;
            // Only the frame the player steps on toggles the lift; standing on it doesn't keep
            // flipping it. Pos under 0.5 sends it up (1), otherwise down (0).
            if (on && !el.PlayerWasOn) el.Target = el.Pos < 0.5f ? 1f : 0f; // step on: toggle
            else if (!on)
            {
                if (tx == el.RoomLX && tz == el.RoomLZ) el.Target = 0f;
                else if (tx == el.FarLX && tz == el.FarLZ) el.Target = 1f;
            }
            el.PlayerWasOn = on;

            // Pos is normalised 0..1, so the step is scaled by shaft height to keep world speed
            // constant. With a 4-unit shaft, 3.2 units/s and dt 1/60, the step is about 0.0133 per
            // frame, a full trip in 1.25 s. The 0.01 floor avoids dividing by zero.
            float travel = MathF.Max(0.01f, MathF.Abs(el.Y1 - el.Y0));
            float maxStep = ElevatorSpeed * dt / travel;
            el.Pos = MathHelper.Clamp(el.Pos + MathHelper.Clamp(el.Target - el.Pos, -maxStep, maxStep), 0f, 1f);
            // Written every frame, so collision and ground-follow see the platform's current
            // height.
            _level.SetFloorHeight(el.TileX, el.TileZ, el.CurrentY);
        }
    }

    protected override void OnRenderFrame(FrameEventArgs e)
    {
        base.OnRenderFrame(e);
        // Scene drawing goes to the post-processing target, which starts cleared to the fog
        // colour; Resolve later composites it to the screen.
        _post.Begin(FramebufferSize.X, FramebufferSize.Y, FogColor);

        _worldShader.Use();
        _worldShader.Set("uView", _camera.View);
        _worldShader.Set("uProj", _camera.Projection);
        _worldShader.Set("uCamPos", _camera.Position);
        _worldShader.Set("uAmbient", new Vector3(0.12f, 0.12f, 0.15f));
        _worldShader.Set("uTextured", 0);
        _worldShader.Set("uWallStyle", _wallStyle);
        _worldShader.Set("uCeilStyle", _ceilStyle);
        // The world gets ambient occlusion; the viewmodel turns it off.
        _worldShader.Set("uAoMask", 1f);
        // Surface detail is the player's opt-in from the graphics menu.
        _worldShader.Set("uBumpScale", _gfx.NormalMaps ? BumpMagnitude : 0f);
        SetNearestLights();
        _worldShader.Set("uModel", Matrix4.Identity); // static geometry uses the shader defaults
        _worldShader.Set("uTint", Vector3.One);
        _worldShader.Set("uEmissive", 0f);
        // Only static level geometry is textured; everything else is drawn with a flat tint.
        _worldShader.Set("uTextured", 1);
        _level.DrawStatic();
        _worldShader.Set("uTextured", 0);
        foreach (var d in _level.Doors) DrawDoor(d);

        // Elevator platforms: a flat slab riding each shaft.
        _worldShader.Set("uEmissive", 0f);
        foreach (var el in _level.Elevators)
        {
            var c = _level.TileCenter(el.TileX, el.TileZ);
            var model = Matrix4.CreateScale(3.44f, 0.3f, 3.44f)
                        * Matrix4.CreateTranslation(c.X, el.CurrentY - 0.15f, c.Z);
            _worldShader.Set("uModel", model);
            _worldShader.Set("uTint", new Vector3(0.5f, 0.55f, 0.72f));
            _unitCube.Draw();
        }

        _worldShader.Set("uModel", Matrix4.Identity);
        _worldShader.Set("uEmissive", 1f);
        _worldShader.Set("uTint", new Vector3(0.25f, 1f, 0.45f));
        _level.DrawExit();

        // Key cards by colour.
        foreach (var key in _level.Keys)
        {
            if (key.Taken) continue;
            float bob = MathF.Sin(key.Bob * 3f) * 0.15f;
            var model = Matrix4.CreateScale(0.35f, 0.5f, 0.12f)
                        * Matrix4.CreateRotationY(key.Bob * 1.5f)
                        * Matrix4.CreateTranslation(key.Position + Vector3.UnitY * bob);
            _worldShader.Set("uModel", model);
            _worldShader.Set("uEmissive", 1f);
            _worldShader.Set("uTint", key.Color);
            _unitCube.Draw();
        }

        foreach (var pk in _level.Pickups)
        {
            // Only health and ammo are drawn here; other pickup kinds have their own loops below.
            if (pk.Taken || pk.Kind is not (PickupKind.Health or PickupKind.Ammo)) continue;
            float bob = MathF.Sin(pk.Bob * 2.5f) * 0.12f;
            var col = pk.Kind == PickupKind.Health ? new Vector3(0.2f, 1f, 0.35f) : new Vector3(0.95f, 0.25f, 0.95f);
            var model = (pk.Kind == PickupKind.Ammo ? Matrix4.CreateScale(0.44f, 0.24f, 0.3f) : Matrix4.CreateScale(0.3f))
                        * Matrix4.CreateRotationY(pk.Bob)
                        * Matrix4.CreateTranslation(pk.Position + Vector3.UnitY * bob);
            _worldShader.Set("uModel", model);
            _worldShader.Set("uEmissive", 1f);
            _worldShader.Set("uTint", col);
            _unitCube.Draw();
        }

        // Weapon altars: the weapon's own model over a small glowing block in its accent
        // colour, slowly turning.
        foreach (var pk in _level.Pickups)
        {
            if (pk.Taken || pk.Kind != PickupKind.Weapon) continue;
            if (pk.WeaponSlot < 0 || pk.WeaponSlot >= _weapons.Count) continue;
            var w = _weapons[pk.WeaponSlot];
            float bob = MathF.Sin(pk.Bob * 2.2f) * 0.14f;
            var pos = pk.Position + Vector3.UnitY * bob;

            var caseModel = Matrix4.CreateScale(0.16f)
                            * Matrix4.CreateTranslation(pos - Vector3.UnitY * 0.4f);
            _worldShader.Set("uModel", caseModel);
            _worldShader.Set("uEmissive", 1f);
            _worldShader.Set("uTint", w.Spec.AccentColor);
            _unitCube.Draw();

            var weaponModel = Matrix4.CreateScale(1.7f)
                              * Matrix4.CreateRotationY(pk.Bob * 1.1f)
                              * Matrix4.CreateTranslation(pos);
            _worldShader.Set("uModel", weaponModel);
            _worldShader.Set("uEmissive", 1f);
            // A tint above 1.0 keeps the model's own per-vertex greys visibly distinct.
            _worldShader.Set("uTint", new Vector3(1.8f, 1.8f, 1.8f));
            w.Mesh.Draw();
            if (w.SpinMesh != null)
            {
                float nose = w.Spec.MuzzleLocal.Y;
                var spinModel = Matrix4.CreateTranslation(0f, -nose, 0f)
                                * Matrix4.CreateRotationZ(pk.Bob * 2f)
                                * Matrix4.CreateTranslation(0f, nose, 0f)
                                * weaponModel;
                _worldShader.Set("uModel", spinModel);
                w.SpinMesh.Draw();
            }
        }

        // Power-ups: per-kind glows, spinning.
        foreach (var pk in _level.Pickups)
        {
            if (pk.Taken || pk.Kind != PickupKind.Invuln) continue;
            float bob = MathF.Sin(pk.Bob * 1.6f) * 0.18f;
            _worldShader.Set("uModel", Matrix4.CreateScale(0.85f)
                * Matrix4.CreateTranslation(pk.Position + Vector3.UnitY * bob));
            _worldShader.Set("uEmissive", 1f);
            _worldShader.Set("uTint", new Vector3(0.15f, 0.85f, 0.95f));
            _unitSphere.Draw();
        }
        foreach (var pk in _level.Pickups)
        {
            if (pk.Taken || pk.Kind != PickupKind.SuperHealth) continue;
            float bob = MathF.Sin(pk.Bob * 1.6f) * 0.18f;
            _worldShader.Set("uModel", Matrix4.CreateScale(0.7f)
                * Matrix4.CreateTranslation(pk.Position + Vector3.UnitY * bob));
            _worldShader.Set("uEmissive", 1f);
            _worldShader.Set("uTint", new Vector3(0.2f, 0.9f, 0.3f));
            _unitSphere.Draw();
        }
        foreach (var pk in _level.Pickups)
        {
            if (pk.Taken || pk.Kind != PickupKind.Quad && pk.Kind != PickupKind.Invis) continue;
            float bob = MathF.Sin(pk.Bob * 1.6f) * 0.18f;
            var col = pk.Kind == PickupKind.Quad ? new Vector3(1f, 0.7f, 0.1f) : new Vector3(0.8f, 0.85f, 0.95f);
            _worldShader.Set("uModel", Matrix4.CreateScale(0.72f)
                * Matrix4.CreateRotationY(pk.Bob)
                * Matrix4.CreateTranslation(pk.Position + Vector3.UnitY * bob));
            _worldShader.Set("uEmissive", 1f);
            _worldShader.Set("uTint", col);
            _unitSphere.Draw();
        }

        // Armour upgrades: angular shards by tier, brightening with it.
        foreach (var pk in _level.Pickups)
        {
            if (pk.Taken || pk.Kind != PickupKind.Armor) continue;
            float bob = MathF.Sin(pk.Bob * 2.2f) * 0.12f;
            var col = ArmorTier(pk.Tier).Col;
            // Higher tiers draw bigger.
            float scale = 0.44f + pk.Tier * 0.08f;
            _worldShader.Set("uModel", Matrix4.CreateScale(scale, scale * 1.15f, scale * 0.6f)
                * Matrix4.CreateRotationY(pk.Bob * 0.9f)
                * Matrix4.CreateTranslation(pk.Position + Vector3.UnitY * bob));
            _worldShader.Set("uEmissive", 1f);
            _worldShader.Set("uTint", col);
            _unitCube.Draw();
        }

        RenderMonsters();
        RenderEffects();
        DrawLightShafts();
        // AO is computed after the world but before the viewmodel, so the gun doesn't darken the
        // world.
        _post.ComputeAo(_camera.Projection);
        RenderViewModel();
        UpdatePostFx();
        _post.Resolve();
        DrawHud();

        _frames++;
        // Headless runs step a fixed 1/60 s, so frame 95 is always the same animation time.
        _animTime += Headless ? 1f / 60f : (float)e.Time;
        // The capture happens before SwapBuffers, so it reads the frame just rendered.
        if (ShotPath != null && _frames >= 95)
        {
            Screenshot.Capture(ShotPath, FramebufferSize.X, FramebufferSize.Y);
            Console.WriteLine("Screenshot saved: " + ShotPath);
            SwapBuffers();
            Close();
            return;
        }
        SwapBuffers();
        // GL errors are read only once, after frame 3, so any error from the first frames is
        // reported.
        if (SmokeTest && _frames >= 3)
        {
            var err = GL.GetError();
            Console.WriteLine(err == ErrorCode.NoError ? "SMOKE OK: rendered 3 frames, no GL error."
                                                       : $"SMOKE GL ERROR: {err}");
            Close();
        }
    }

    /// <summary>Screenshot rig: face the nearest monster from the first clear side.</summary>
    private void SetupScreenshotView()
    {
        var m = NearestMonster();
        if (m == null) return;
        var myPos = m.Position + Vector3.UnitY * 1f;
        var dir = Vector3.UnitX;
        float bestD = 0f;
        // Casts eight rays 45° apart from chest height and backs off along the deepest one, so the
        // camera isn't placed inside a wall.
        for (int i = 0; i < 8; i++)
        {
            float ang = i * MathF.PI / 4f;
            var d = new Vector3(MathF.Cos(ang), 0f, MathF.Sin(ang));
            float dist = (_level!.Raycast(myPos, d, 12f, out _) - myPos).Length;
            if (dist > bestD) { bestD = dist; dir = d; }
        }
        // Keeps 1.2 units of clearance from the wall hit, held to 2.5–6 units from the monster.
        float back = MathHelper.Clamp(bestD - 1.2f, 2.5f, 6f);
        _camera.Position = m.Position + dir * back + Vector3.UnitY * EyeHeight;
        var toM = m.Position - _camera.Position;
        _camera.Yaw = MathF.Atan2(toM.Z, toM.X);
        _camera.Pitch = -0.05f;
    }

    private void SetupBossView()
    {
        var boss = _level!.Monsters.FirstOrDefault(m => m.Spec.IsBoss);
        if (boss == null) { SetupScreenshotView(); return; }
        var pos = boss.Position + Vector3.UnitY * 1f;
        var dir = Vector3.UnitX;
        float bestD = 0f;
        for (int i = 0; i < 8; i++)
        {
            float ang = i * MathF.PI / 4f;
            var d = new Vector3(MathF.Cos(ang), 0f, MathF.Sin(ang));
            float dist = (_level.Raycast(pos, d, 14f, out _) - pos).Length;
            if (dist > bestD) { bestD = dist; dir = d; }
        }
        // Stands further back than for ordinary monsters so a large boss fits in frame.
        float back = MathHelper.Clamp(bestD - 1.2f, 5f, 9f);
        _camera.Position = boss.Position + dir * back + Vector3.UnitY * (boss.TopHeight * 0.6f + EyeHeight);
        var toB = boss.Position + Vector3.UnitY * boss.TopHeight * 0.5f - _camera.Position;
        _camera.Yaw = MathF.Atan2(toB.Z, toB.X);
        // Pitches to the boss's middle height from the raised camera.
        _camera.Pitch = MathF.Atan2(toB.Y, new Vector2(toB.X, toB.Z).Length);
    }

    private void SetupWeaponPickupView()
    {
        // Optional FPS2_WEAPONSLOT pins which altar to frame.
        int wantSlot = int.TryParse(Environment.GetEnvironmentVariable("FPS2_WEAPONSLOT"), out int ws) ? ws : -1;
        var wp = _level!.Pickups.Where(p => p.Kind == PickupKind.Weapon && !p.Taken && (wantSlot < 0 || p.WeaponSlot == wantSlot))
                                 .OrderBy(p => HorizDist(_level.SpawnPos, p.Position))
                                 .FirstOrDefault();
        if (wp == null) { SetupScreenshotView(); return; }
        // Scan several rays (same as the other screenshot rigs) and back off along the
        // one that runs deepest.
        var dir = Vector3.UnitX;
        float bestD = 0f;
        for (int i = 0; i < 8; i++)
        {
            float ang = i * MathF.PI / 4f;
            var d = new Vector3(MathF.Cos(ang), 0f, MathF.Sin(ang));
            // Measured from the pickup's floor position, not the raised ray origin.
            float dist = (_level.Raycast(wp.Position + Vector3.UnitY * 1f, d, 10f, out _) - wp.Position).Length;
            if (dist > bestD) { bestD = dist; dir = d; }
        }
        float back = MathHelper.Clamp(bestD - 1f, 2f, 4f);
        _camera.Position = wp.Position + dir * back + Vector3.UnitY * 0.6f;
        var toAlt = wp.Position - _camera.Position;
        _camera.Yaw = MathF.Atan2(toAlt.Z, toAlt.X);
        _camera.Pitch = -0.02f;
    }

    private void SetupGunnerView()
    {
        var g = _level!.Monsters.Where(m => m.Alive && m.Spec.RapidFire)
            .OrderBy(m => HorizDist(_level.SpawnPos, m.Position)).FirstOrDefault();
        if (g == null) { SetupScreenshotView(); return; }
        var dir = Vector3.UnitX;
        float bestD = 0f;
        for (int i = 0; i < 16; i++)
        {
            float ang = i * MathF.PI / 8f;
            var d = new Vector3(MathF.Cos(ang), 0f, MathF.Sin(ang));
            float dist = (_level.Raycast(g.Position + Vector3.UnitY * 1.2f, d, 16f, out _) - g.Position).Length;
            if (dist > bestD) { bestD = dist; dir = d; }
        }
        // Clamped 5–12 units back.
        float back = MathHelper.Clamp(bestD - 1.5f, 5f, 12f); // back off — it rakes wide
        _camera.Position = g.Position + dir * back + Vector3.UnitY * EyeHeight;
        var toG = g.Position - _camera.Position;
        _camera.Yaw = MathF.Atan2(toG.Z, toG.X);
        _camera.Pitch = -0.03f;
    }

    private void SetupRailgunView()
    {
        // Give the player the railgun, then frame the nearest monster.
        int rg = _weapons.FindIndex(w => w.Spec.Class == WeaponClass.Railgun);
        if (rg >= 0) { _weaponOwned[rg] = true; _weaponIndex = rg; }
        SetupScreenshotView();
    }

    private void SetupInvulnView()
    {
        // Park in front of the invuln pickup — the cyan sparks / cyan HUD bars are the
        // whole point of this rig.
        var p = _level!.Pickups.FirstOrDefault(p => p.Kind == PickupKind.Invuln && !p.Taken);
        if (p == null) { SetupScreenshotView(); return; }
        var dir = Vector3.UnitX;
        float bestD = 0f;
        for (int i = 0; i < 16; i++)
        {
            float ang = i * MathF.PI / 8f;
            var d = new Vector3(MathF.Cos(ang), 0f, MathF.Sin(ang));
            float dist = (_level.Raycast(p.Position, d, 8f, out _) - p.Position).Length;
            if (dist > bestD) { bestD = dist; dir = d; }
        }
        float back = MathHelper.Clamp(bestD - 0.8f, 2f, 4.5f);
        _camera.Position = p.Position + dir * back + Vector3.UnitY * 0.3f;
        var to = p.Position - _camera.Position;
        _camera.Yaw = MathF.Atan2(to.Z, to.X);
        _camera.Pitch = -0.05f;
        _invulnTimer = 30f;
    }

    /// <summary>Park in front of the super-health pickup.</summary>
    private void SetupSuperHealthView()
    {
        var p = _level!.Pickups.FirstOrDefault(p => p.Kind == PickupKind.SuperHealth && !p.Taken);
        if (p == null) { SetupScreenshotView(); return; }
        var dir = Vector3.UnitX;
        float bestD = 0f;
        for (int i = 0; i < 16; i++)
        {
            float ang = i * MathF.PI / 8f;
            var d = new Vector3(MathF.Cos(ang), 0f, MathF.Sin(ang));
            float dist = (_level.Raycast(p.Position, d, 8f, out _) - p.Position).Length;
            if (dist > bestD) { bestD = dist; dir = d; }
        }
        float back = MathHelper.Clamp(bestD - 0.8f, 2f, 4.5f);
        _camera.Position = p.Position + dir * back + Vector3.UnitY * 0.3f;
        var to = p.Position - _camera.Position;
        _camera.Yaw = MathF.Atan2(to.Z, to.X);
        _camera.Pitch = -0.05f;
    }

    private void SetupPickupView(PickupKind kind)
    {
        var p = _level!.Pickups.FirstOrDefault(p => p.Kind == kind && !p.Taken);
        if (p == null) { SetupScreenshotView(); return; }
        var dir = Vector3.UnitX;
        float bestD = 0f;
        for (int i = 0; i < 16; i++)
        {
            float ang = i * MathF.PI / 8f;
            var d = new Vector3(MathF.Cos(ang), 0f, MathF.Sin(ang));
            float dist = (_level.Raycast(p.Position, d, 8f, out _) - p.Position).Length;
            if (dist > bestD) { bestD = dist; dir = d; }
        }
        float back = MathHelper.Clamp(bestD - 0.8f, 2f, 4.5f);
        _camera.Position = p.Position + dir * back + Vector3.UnitY * 0.3f;
        var to = p.Position - _camera.Position;
        _camera.Yaw = MathF.Atan2(to.Z, to.X);
        _camera.Pitch = -0.05f;
    }

    private void SetupLiftView()
    {
        // Stand in a lift-shaft room looking across at the shaft.
        // Prefer a short shaft; fall back to the first one.
        Elevator? el = null;
        foreach (var e in _level!.Elevators)
            if (MathF.Abs(e.Y1 - e.Y0) < 2f) { el = e; break; }
        el ??= _level.Elevators.Count > 0 ? _level.Elevators[0] : null;
        if (el == null) { SetupScreenshotView(); return; }
        var room = _level.TileCenter(el.RoomLX, el.RoomLZ);
        var shaft = _level.TileCenter(el.TileX, el.TileZ);
        var toward = new Vector3(shaft.X - room.X, 0f, shaft.Z - room.Z);
        if (toward.LengthSquared < 1e-4f) toward = Vector3.UnitX;
        toward = Vector3.Normalize(toward);
        _camera.Position = room - toward * 3.2f + Vector3.UnitY * EyeHeight;
        _camera.Yaw = MathF.Atan2(toward.Z, toward.X);
        _camera.Pitch = 0.05f;
    }

    private void SetupSecretView()
    {
        // Stand off a secret wall, facing it: the wall itself is indistinguishable
        // from its neighbors until you get this close. FPS2_SECRETOPEN=1 shows it
        // fully open instead, viewed head-on.
        var d = _level!.Doors.FirstOrDefault(x => x.Secret);
        if (d == null) { SetupScreenshotView(); return; }
        var c = _level.TileCenter(d.TileX, d.TileZ);
        var along = d.AlongX ? Vector3.UnitX : Vector3.UnitZ;
        float distNeg = (_level.Raycast(c, along, 14f, out _) - c).Length;
        float distPos = (_level.Raycast(c, -along, 14f, out _) - c).Length;
        var side = distNeg >= distPos ? along : -along;
        bool open = Environment.GetEnvironmentVariable("FPS2_SECRETOPEN") == "1";
        if (open) { d.Open = 1f; d.Opening = false; } // force fully open for the screenshot
        // Off-axis by 0.9 units when closed, so the wall reads as part of the corridor; head-on
        // when forced open.
        _camera.Position = c + side * 5.4f
                           + (open ? Vector3.Zero : new Vector3(-side.Z, 0f, side.X) * 0.9f)
                           + Vector3.UnitY * 0.3f;
        var to = c - _camera.Position;
        _camera.Yaw = MathF.Atan2(to.Z, to.X);
        _camera.Pitch = -0.02f;
    }

    private static float MonsterPitch(Monster m)
        => MathHelper.Clamp(1.35f - m.Spec.Scale * 0.32f, 0.6f, 1.6f);

    private void HitMonster(Monster m, float dmg, Vector3 at)
    {
        // Alive is checked before damage, so the death sound and drop roll happen exactly once.
        bool wasAlive = m.Alive;
        m.TakeDamage(dmg);
        if (wasAlive && !m.Alive)
        {
            _audio.PlayAt(_sfxDeath, m.Position, 0.9f, MonsterPitch(m));
            // Some kills drop ammo or health.
            float roll = Random.Shared.NextSingle();
            // 38% ammo, 14% health, 48% nothing. Drops are appended to Pickups, after the
            // generated ones.
            if (roll < 0.38f) _level.Pickups.Add(new Pickup { Position = m.Position + Vector3.UnitY * 0.6f, Kind = PickupKind.Ammo, Amount = 0.5f });
            else if (roll < 0.52f) _level.Pickups.Add(new Pickup { Position = m.Position + Vector3.UnitY * 0.6f, Kind = PickupKind.Health, Amount = 15f });
        }
        else if (wasAlive)
        {
            _audio.PlayAt(_sfxHit, at, 0.6f, MonsterPitch(m)); // bigger = lower pitch: heavier impact
        }
    }

    private void SetupStairView()
    {
        // Stand at the bottom end of the largest step on the level, looking up it.
        int bx = -1, bz = -1, dirX = 0, dirZ = 0;
        // Only rises over 0.4 units count, so flat tiles and tiny steps are ignored.
        float bestDiff = 0.4f;
        for (int x = 0; x < _level!.Width; x++)
            for (int z = 0; z < _level.Height; z++)
            {
                if (_level[x, z] != Tile.Floor) continue;
                float h = _level.FloorHeightTile(x, z);
                foreach (var (dx, dz) in new[] { (1, 0), (-1, 0), (0, 1), (0, -1) })
                {
                    // Relies on the level indexer handling out-of-range neighbours at the map
                    // edge.
                    if (_level[x + dx, z + dz] != Tile.Floor) continue;
                    float diff = _level.FloorHeightTile(x + dx, z + dz) - h;
                    if (diff > bestDiff) { bestDiff = diff; bx = x; bz = z; dirX = dx; dirZ = dz; }
                }
            }
        if (bx < 0) { SetupScreenshotView(); return; }
        var bottom = _level.TileCenter(bx, bz);
        var up = new Vector3(dirX, 0f, dirZ);
        _camera.Position = bottom - up * 7f + Vector3.UnitY * 2.2f;
        _camera.Yaw = MathF.Atan2(up.Z, up.X);
        _camera.Pitch = 0.05f;
    }

    private Monster? NearestMonster()
    {
        Monster? best = null;
        float bestD = float.MaxValue;
        foreach (var m in _level!.Monsters)
        {
            if (!m.Alive) continue;
            float d = (m.Position - _camera.Position).LengthSquared;
            if (d < bestD) { bestD = d; best = m; }
        }
        return best;
    }

    private void DrawDoor(Door d)
    {
        var c = _level!.TileCenter(d.TileX, d.TileZ);
        // Secret doors are full-tile blocks so they look like wall; others are 0.5-unit slabs.
        float w = 4.2f, thick = d.Secret ? 4f : 0.5f;
        var scale = d.AlongX ? new Vector3(thick, w, 4f) : new Vector3(4f, w, thick);
        // Fully open, a door rises 4.3 units, just above its own 4.2 height, so it clears the
        // opening.
        float slide = d.Open * (w + 0.1f);
        var model = Matrix4.CreateScale(scale)
                    * Matrix4.CreateTranslation(c.X, c.Y + w * 0.5f + slide, c.Z);
        _worldShader.Set("uModel", model);
        _worldShader.Set("uEmissive", 0f);
        var dc = d.Secret ? _level.WallColor * 0.9f   // same wall colour: meant to be missed on look
               : d.Keyless ? d.Color : Vector3.Lerp(new Vector3(0.5f), d.Color, 0.7f);
        _worldShader.Set("uTint", dc);
        _unitCube.Draw();
    }

    private void UpdatePostFx()
    {
        // Low-health effects start below 40 health: at 20 the strength is 0.5. They are off during
        // the death fade.
        float low = _deathTimer > 0f ? 0f : MathHelper.Clamp(1f - _playerHealth / 40f, 0f, 1f);
        float pulse = 0.7f + 0.3f * MathF.Sin(_animTime * 5.5f);
        _post.Hurt = MathHelper.Clamp(_damageFlash * 0.4f + low * 0.4f * pulse, 0f, 1f);
        _post.Aberration = 0.006f * _damageFlash + 0.002f * low;
        _post.Vignette = 0.3f + 0.3f * low;
        _post.FlashColor = new Vector3(0.3f, 1f, 0.35f);
        _post.FlashAmount = _bfgFlash * 1.6f;
        _post.CameraPos = _camera.Position;
        _post.ViewProjection = _camera.View * _camera.Projection;
        // Graphics toggles.
        _post.BloomEnabled = _gfx.Bloom;
        _post.FogColor = FogColor;
        _post.FogDensity = _gfx.Fog ? 0.012f : 0f;
        // Colour grading: a small per-level grade, off when the player picks it.
        _post.GrainAmount = _gfx.FilmGrain ? 0.035f : 0f;
        var grade = _gfx.ColorGrade ? _grade : new Grade(Vector3.One, Vector3.Zero, 1f);
        _post.GradeGain = grade.Gain;
        _post.GradeLift = grade.Lift;
        _post.GradeSaturation = grade.Sat;
        _post.Time = _animTime;
    }

    private void DrawHud()
    {
        int w = FramebufferSize.X, h = FramebufferSize.Y;
        float cx = w * 0.5f, cy = h * 0.5f;
        // Same scale as HudMetrics, so HUD layout matches menu hit-testing.
        float s = (float)w / MathHelper.Max(ClientSize.X, 1); // HiDPI scale

        _hud.Begin(w, h);
        // Diagnostic: one screenshot that exercises every distinct glyph shape the
        // bitmap font can be asked for.
        if (Environment.GetEnvironmentVariable("FPS2_FONTTEST") == "1")
        {
            _hud.Rect(0, 0, w, h, new Vector4(0.05f, 0.05f, 0.07f, 1f));
            var wht = new Vector4(0.9f, 1f, 0.95f, 1f);
            _hud.Text(40 * s, 60 * s,  "ABCDEFGHIJKLM", 8 * s, wht);
            _hud.Text(40 * s, 130 * s, "NOPQRSTUVWXYZ", 8 * s, wht);
            _hud.Text(40 * s, 200 * s, "0123456789 -:/.%", 8 * s, wht);
            _hud.Text(40 * s, 280 * s, "THE QUICK BROWN FOX 1234", 5 * s, wht);
            _hud.Text(40 * s, 340 * s, "HAVOC CUSTOM  KILLS 12/46  99%", 4 * s, wht);
            _hud.End();
            return;
        }

        if (_menuOpen)
        {
            DrawMenu(w, h, s);
            _hud.End();
            return;
        }

        if (_deathTimer > 0f)
        {
            // Goes from 0 to 1 over the 1.4 s death timer.
            float t = MathHelper.Clamp(1f - _deathTimer / 1.4f, 0f, 1f);
            _hud.Rect(0, 0, w, h, new Vector4(0.4f, 0f, 0f, 0.4f + 0.5f * t));
        }

        // Screen-edge frame while invulnerable (soft cyan glow).
        if (_invulnTimer > 0f)
        {
            float p = 0.5f + 0.5f * MathF.Sin(_animTime * 16.8f);
            var iv = new Vector4(0.35f, 0.85f, 1f, 0.3f + 0.3f * p);
            float edge = 10f * s;
            _hud.Rect(0, 0, w, edge, iv);
            _hud.Rect(0, h - edge, w, edge, iv);
            _hud.Rect(0, 0, edge, h, iv);
            _hud.Rect(w - edge, 0, edge, h, iv);
            _hud.Rect(0, 0, w, h, new Vector4(0.3f, 0.7f, 1f, 0.05f + 0.04f * p));
        }
        if (_quadTimer > 0f) _hud.Rect(0, 0, w, h, new Vector4(1f, 0.7f, 0.1f, 0.08f));
        if (_invisTimer > 0f) _hud.Rect(0, 0, w, h, new Vector4(0.8f, 0.85f, 0.95f, 0.06f));

        // Scope overlay (blends with zoom): black masks around a green ring.
        if (_zoom > 0.02f)
        {
            float t = _zoom;
            var maskC = new Vector4(0f, 0f, 0f, 0.85f * t);
            // The mask border grows with zoom up to 14% of the shorter side.
            float rx = MathF.Min(w, h) * 0.14f * t;
            _hud.Rect(0, 0, w, rx, maskC);
            _hud.Rect(0, h - rx, w, rx, maskC);
            _hud.Rect(0, 0, rx, h, maskC);
            _hud.Rect(w - rx, 0, rx, h, maskC);
            var ring = new Vector4(0.15f, 1f, 0.4f, 0.6f * t);
            float th = 1.5f * s, gap = 12f * s;
            _hud.Rect(rx, cy - th / 2, cx - gap - rx, th, ring);
            _hud.Rect(cx + gap, cy - th / 2, w - rx - cx - gap, th, ring);
            _hud.Rect(cx - th / 2, rx, th, cy - gap - rx, ring);
            _hud.Rect(cx - th / 2, cy + gap, th, h - rx - cy - gap, ring);
        }
        // The crosshair fades out as the scope fades in.
        var reticle = new Vector4(1f, 1f, 1f, 0.75f * (1f - _zoom));
        float arm = 4f * s, len = 10f * s, t2 = 2f * s;
        _hud.Rect(cx - arm - len, cy - t2 / 2, len, t2, reticle); // left
        _hud.Rect(cx + arm, cy - t2 / 2, len, t2, reticle);       // right
        _hud.Rect(cx - t2 / 2, cy - arm - len, t2, len, reticle); // up
        _hud.Rect(cx - t2 / 2, cy + arm, t2, len, reticle);       // down

        float barW = 260f * s;
        float barH = 22f * s, pad = 26f * s;
        float numPx = 5f * s;
        // Boss health bar across the top.
        var bossMon = _level.Monsters.FirstOrDefault(mo => mo.Spec.IsBoss && mo.Alive);
        if (bossMon != null)
        {
            float bossBarW = w * 0.5f;
            float bossBarH = 20f * s;
            float bx = (w - bossBarW) * 0.5f;
            float by = 40f * s;
            // The max guards against a zero MaxHealth.
            float frac = MathHelper.Clamp(bossMon.Health / MathF.Max(1f, bossMon.Spec.MaxHealth), 0f, 1f);
            _hud.Rect(bx - 2 * s, by - 2 * s, bossBarW + 4 * s, bossBarH + 4 * s, new Vector4(0.05f, 0f, 0f, 0.7f));
            _hud.Rect(bx, by, bossBarW * frac, bossBarH, new Vector4(bossMon.Spec.AccentColor, 0.92f));
            float np = 3.2f * s;
            _hud.Text((w - Hud.TextWidth(bossMon.Spec.Name, np)) * 0.5f, by - 26f * s, bossMon.Spec.Name, np,
                      new Vector4(1f, 0.85f, 0.85f, 0.95f));
        }
        // Health bar (bottom-left)
        float barY = h - pad - barH;
        float hp = MathHelper.Clamp(_playerHealth / MaxHealth, 0f, 1f);
        _hud.Rect(pad, barY, barW, barH, new Vector4(0f, 0f, 0f, 0.5f));
        var hpCol = Vector4.Lerp(new Vector4(0.9f, 0.15f, 0.1f, 0.9f), new Vector4(0.25f, 0.9f, 0.35f, 0.9f), hp);
        _hud.Rect(pad + 2 * s, barY + 2 * s, (barW - 4 * s) * hp, barH - 4 * s, hpCol);
        _hud.Number(pad + 6 * s, barY - 34 * s, (int)MathF.Ceiling(_playerHealth), numPx, new Vector4(1f, 1f, 1f, 0.95f));
        // Armour: a thinner bar just above the health readout.
        float armorH = 12f * s;
        float armorY = barY - 34f * s - armorH - 4f * s;
        if (_playerArmor > 0f)
        {
            // The tier is inferred from the absorb share, using the same thresholds as ArmorTier's
            // values.
            var tier = ArmorTier(_armorAbsorb >= 0.66f ? 2 : _armorAbsorb >= 0.5f ? 1 : 0);
            // Scaled to 150, the heavy tier's amount; lighter armour fills the bar partly.
            float ap = MathHelper.Clamp(_playerArmor / 150f, 0f, 1f);
            _hud.Rect(pad, armorY, barW, armorH, new Vector4(0f, 0f, 0f, 0.5f));
            _hud.Rect(pad + 2 * s, armorY + 2 * s, (barW - 4 * s) * ap, armorH - 4 * s, new Vector4(tier.Col, 0.9f));
            _hud.Number(pad + barW - 58 * s, armorY - 1 * s, (int)MathF.Ceiling(_playerArmor), 2.6f * s, new Vector4(1f, 1f, 1f, 0.95f));
        }
        var fl = _flashlightOn ? new Vector4(1f, 0.92f, 0.5f, 0.95f) : new Vector4(0.5f, 0.5f, 0.5f, 0.5f);
        _hud.Text(pad + 6 * s, armorY - 30 * s, "F", 4f * s, fl);

        // Power-up timers (stacked above the health bar).
        float buffY = armorY - 62 * s;
        void Buff(string label, float secs, Vector3 col)
        {
            float lp = 2.8f * s;
            float endX = _hud.Text(pad + 6 * s, buffY, label + " ", lp, new Vector4(col, 0.95f));
            _hud.Number(pad + 6 * s + endX, buffY, (int)MathF.Ceiling(secs), lp, new Vector4(col, 0.95f));
            buffY -= 26 * s;
        }
        if (_invulnTimer > 0f) Buff("INVULN", _invulnTimer, new Vector3(0.4f, 0.9f, 1f));
        if (_quadTimer > 0f) Buff("QUAD", _quadTimer, new Vector3(1f, 0.75f, 0.2f));
        if (_invisTimer > 0f) Buff("INVIS", _invisTimer, new Vector3(0.8f, 0.85f, 0.95f));

        // Ammo bar (bottom-right)
        var weapon = CurrentWeapon;
        float barX = w - pad - barW;
        // A zero magazine size shows an empty bar instead of dividing by zero.
        float ammoFrac = weapon.Spec.MagSize > 0 ? (float)weapon.Ammo / weapon.Spec.MagSize : 0f;
        _hud.Rect(barX, h - pad - barH, barW, barH, new Vector4(0f, 0f, 0f, 0.5f));
        _hud.Rect(barX + 2 * s, h - pad - barH + 2 * s, (barW - 4 * s) * ammoFrac, barH - 4 * s,
                  new Vector4(weapon.Spec.AccentColor, 0.9f));
        _hud.Number(barX + 6 * s, h - pad - barH - 34 * s, weapon.Ammo, numPx, new Vector4(1f, 1f, 1f, 0.95f));
        _hud.Number(barX + 150 * s, h - pad - barH - 28 * s, weapon.Reserve, 3f * s, new Vector4(0.8f, 0.8f, 0.8f, 0.8f));
        float namePx = 3.2f * s, tagPx = 2.4f * s;
        string gunName = weapon.Spec.Name, gunTag = ClassLabel(weapon.Spec.Class);
        _hud.Text(barX + barW - Hud.TextWidth(gunName, namePx), h - pad - barH - 72f * s, gunName, namePx, new Vector4(1f, 1f, 1f, 0.95f));
        _hud.Text(barX + barW - Hud.TextWidth(gunTag, tagPx), h - pad - barH - 98f * s, gunTag,
                  tagPx, new Vector4(weapon.Spec.AccentColor, 0.9f));

        // Weapon strip: one chip per slot 1–9, current one highlighted.
        int n = _weapons.Count;
        if (n > 0)
        {
            float gap = 4f * s;
            // The chips share the ammo bar's width, minus the gaps between them.
            float chipW = (barW - gap * (n - 1)) / n;
            float chipH = 20f * s;
            float chipY = h - pad - barH - 128f * s;
            float slotPx = 2.2f * s;
            for (int i = 0; i < n; i++)
            {
                float x = barX + i * (chipW + gap);
                bool own = Owns(i);
                var bg = i == _weaponIndex ? new Vector4(_weapons[i].Spec.AccentColor, 0.9f)
                       : own ? new Vector4(0.45f, 0.5f, 0.55f, 0.7f)
                       : new Vector4(0.22f, 0.22f, 0.25f, 0.4f);
                _hud.Rect(x, chipY, chipW, chipH, bg);
                var fg = own ? new Vector4(1f, 1f, 1f, 0.95f) : new Vector4(0.55f, 0.55f, 0.55f, 0.55f);
                _hud.Number(x + chipW * 0.5f - slotPx * 2f, chipY + 3f * s, i + 1, slotPx, fg);
            }
        }

        // Key cards
        int shown = 0;
        foreach (var kid in _keysHeld)
        {
            // The modulo keeps unexpected key ids inside the colour table.
            var c = LevelGenerator.KeyColors[kid % LevelGenerator.KeyColors.Length];
            _hud.Rect(cx - 20 * s + shown * 26 * s, h - pad - barH, 18 * s, 18 * s, new Vector4(c, 0.95f));
            shown++;
        }

        // Level indicator (top left)
        _hud.Number(pad, pad, _levelNumber, numPx, new Vector4(0.8f, 0.9f, 1f, 0.85f));

        // Monster counter at top right
        int rem = _level!.Monsters.Count(mo => mo.Alive);
        _hud.Number(w - pad - 70f * s, pad, rem, numPx, new Vector4(1f, 0.5f, 0.4f, 0.85f));

        // Exit proximity prompt.
        if (HorizDist(_camera.Position, _level!.ExitPos) < 1.8f)
        {
            float ep = 6f * s;
            float etw = Hud.TextWidth("PRESS E TO ACTIVATE", ep);
            float blink = 0.7f + 0.3f * MathF.Sin(_animTime * 9f);
            _hud.Text((w - etw) * 0.5f, cy + 40 * s, "PRESS E TO ACTIVATE", ep,
                      new Vector4(0.4f, 1f, 0.55f, blink));
        }

        // Transient pickup/event message near the top, on a dark backing panel.
        if (_toastTime > 0f && _toast.Length > 0)
        {
            // Fades over the last 0.6 s of the toast.
            float ta = MathHelper.Clamp(_toastTime / 0.6f, 0f, 1f);
            float tp = 6f * s;
            float tw = Hud.TextWidth(_toast, tp);
            float tpad = 12f * s;
            float tx = (w - tw) * 0.5f;
            float toastY = pad + 48f * s;
            _hud.Rect(tx - tpad, toastY - tpad, tw + 2f * tpad, 5f * tp + 2f * tpad, new Vector4(0f, 0f, 0f, 0.4f * ta));
            _hud.Text(tx, toastY, _toast, tp, new Vector4(1f, 0.95f, 0.55f, 0.95f * ta));
        }

        if (_mapOpen) DrawMap(w, h, s);
        if (_recapOpen) DrawRecap(w, h, s);

        _hud.End();
    }

    /// <summary>Level-complete recap over a dimmed viewport; click to continue.</summary>
    private void DrawRecap(int w, int h, float s)
    {
        float cx = w * 0.5f, cyv = h * 0.5f;
        _hud.Rect(0, 0, w, h, new Vector4(0.02f, 0.03f, 0.05f, 0.82f));
        string head = $"LEVEL {_levelNumber} COMPLETE";
        float panelW = MathF.Max(600f * s, Hud.TextWidth(head, 8f * s) + 92f * s);
        float panelH = 476f * s;
        float pxv = cx - panelW * 0.5f, pyv = cyv - panelH * 0.5f;
        _hud.Rect(pxv, pyv, panelW, panelH, new Vector4(0.06f, 0.08f, 0.12f, 0.9f));
        _hud.Rect(pxv, pyv, panelW, 6 * s, new Vector4(0.25f, 1f, 0.45f, 0.95f));
        _hud.Text(cx - Hud.TextWidth(head, 8 * s) * 0.5f, pyv + 32 * s, head, 8 * s, new Vector4(0.45f, 1f, 0.6f, 1f));

        int totalEnemies = _enemiesSpawned;
        int killed = _enemiesKilled;
        // Integer percentage, rounded down; with no enemies the rate reads 100%.
        int killPct = totalEnemies > 0 ? killed * 100 / totalEnemies : 100;
        // Minutes and zero-padded seconds: 125 s shows as 2:05.
        int secs = (int)_levelTime;
        var rows = new List<(string, string)>
        {
            ("TIME", $"{secs / 60}:{secs % 60:D2}"),
            ("ENEMIES", $"{killed} / {totalEnemies}"),
            ("KILL RATE", $"{killPct}%"),
            ("SHOTS FIRED", $"{_shotsFired}"),
            ("DAMAGE TAKEN", $"{(int)_damageTaken}"),
            ("DEATHS", $"{_deathsThisLevel}"),
            ("HEALTH LEFT", $"{(int)MathF.Ceiling(_playerHealth)}"),
        };
        if (_secretsTotal > 0) rows.Add(("SECRETS", $"{_secretsFound} / {_secretsTotal}"));
        float px = 6f * s, rowH = 42f * s;
        float left = pxv + 46 * s, right = pxv + panelW - 46 * s;
        float y = pyv + 92 * s;
        foreach (var (label, value) in rows)
        {
            _hud.Text(left, y, label, px, new Vector4(0.72f, 0.8f, 0.95f, 0.95f));
            _hud.Text(right - Hud.TextWidth(value, px), y, value, px, new Vector4(1f, 1f, 1f, 1f));
            y += rowH;
        }
        string cont = "CLICK TO CONTINUE";
        float blink2 = 0.5f + 0.5f * MathF.Sin(_animTime * 7.2f);
        _hud.Text(cx - Hud.TextWidth(cont, 6 * s) * 0.5f, pyv + panelH - 42 * s, cont, 6 * s,
                  new Vector4(1f, 0.9f, 0.4f, blink2));
    }

    /// <summary>Reveal cells in a radius around the current position.</summary>
    private void RevealAround(Vector3 pos)
    {
        // Skipped when the map array is empty.
        if (_explored.Length == 0) return;
        int tx = (int)MathF.Floor(pos.X / 4f), tz = (int)MathF.Floor(pos.Z / 4f);
        for (int x = tx - 3; x <= tx + 3; x++)
            for (int z = tz - 3; z <= tz + 3; z++)
                if (x >= 0 && z >= 0 && x < _level.Width && z < _level.Height)
                    _explored[x, z] = true;
    }

    private void DrawMap(int w, int h, float s)
    {
        // Dim backdrop + the explored maze, top-down, with player/exit markers.
        _hud.Rect(0, 0, w, h, new Vector4(0.02f, 0.03f, 0.05f, 0.72f));
        float mw = w * 0.86f, mh = h * 0.86f;
        // Square cells sized to fit 86% of the screen on both axes, with the map centred.
        float cell = MathF.Min(mw / _level.Width, mh / _level.Height);
        float mwPx = cell * _level.Width, mhPx = cell * _level.Height;
        float ox = (w - mwPx) * 0.5f, oy = (h - mhPx) * 0.5f;

        float SX(float tileX) => ox + tileX * cell;
        float SY(float tileZ) => oy + tileZ * cell;
        void Marker(Vector3 wp, float size, Vector4 col)
        {
            // World units are divided by 4 to get tile units before placing a marker.
            float mx = SX(wp.X / 4f), mz = SY(wp.Z / 4f);
            _hud.Rect(mx - size * 0.5f, mz - size * 0.5f, size, size, col);
        }

        var wall = new Vector4(0.3f + _level.Palette.X * 0.25f, 0.34f + _level.Palette.Y * 0.25f,
                               0.42f + _level.Palette.Z * 0.25f, 0.95f);
        for (int x = 0; x < _level.Width; x++)
            for (int z = 0; z < _level.Height; z++)
            {
                if (!_explored[x, z] || _level[x, z] != Tile.Floor) continue;
                _hud.Rect(SX(x) + 0.5f, SY(z) + 0.5f, cell + 1f, cell + 1f, wall);
            }

        foreach (var d in _level.Doors)
        {
            if (!_explored[d.TileX, d.TileZ]) continue;
            // An unfound secret stays hidden even on explored tiles, so the map doesn't give it
            // away.
            if (d.Secret && d.Open < 0.05f) continue; // unfound secret: same tile as a normal wall
            _hud.Rect(SX(d.TileX) + cell * 0.15f, SY(d.TileZ) + cell * 0.15f,
                      cell * 0.7f, cell * 0.7f, new Vector4(d.Color, 1f));
        }

        foreach (var m in _level.Monsters)
        {
            if (!m.Alive) continue;
            int mtx = (int)MathF.Floor(m.Position.X / 4f), mtz = (int)MathF.Floor(m.Position.Z / 4f);
            if (mtx < 0 || mtz < 0 || mtx >= _level.Width || mtz >= _level.Height || !_explored[mtx, mtz]) continue;
            Marker(m.Position, MathF.Max(3f * s, cell * 0.35f), new Vector4(0.95f, 0.25f, 0.2f, 0.95f));
        }

        Marker(_level.ExitPos, MathF.Max(6f * s, cell * 0.8f), new Vector4(0.25f, 1f, 0.45f, 0.95f));

        foreach (var key in _level.Keys)
        {
            if (key.Taken) continue;
            float pulse = 0.55f + 0.45f * MathF.Abs(MathF.Sin(key.Bob * 3f));
            Marker(key.Position, MathF.Max(6f * s, cell * 0.8f), new Vector4(key.Color * pulse, 1f));
        }

        foreach (var pk in _level.Pickups)
        {
            if (pk.Taken || pk.Kind != PickupKind.Weapon) continue;
            int ptx = (int)(pk.Position.X / 4f), ptz = (int)(pk.Position.Z / 4f);
            if (ptx < 0 || ptz < 0 || ptx >= _level.Width || ptz >= _level.Height || !_explored[ptx, ptz]) continue;
            var col = pk.WeaponSlot >= 0 && pk.WeaponSlot < _weapons.Count ? _weapons[pk.WeaponSlot].Spec.AccentColor : Vector3.One;
            Marker(pk.Position, MathF.Max(5f * s, cell * 0.6f), new Vector4(col, 0.95f));
        }

        // Player: a pointer showing position + facing.
        var p = _camera.Position;
        float ddx = MathF.Cos(_camera.Yaw), ddz = MathF.Sin(_camera.Yaw);
        float px = SX(p.X / 4f), pz = SY(p.Z / 4f);
        var pc = new Vector4(1f, 0.95f, 0.3f, 1f);
        // Six dots shrinking along the facing, reaching 1.6 cells ahead.
        for (int i = 1; i <= 6; i++)
        {
            float dist = i / 6f * cell * 1.6f;
            float dot = MathF.Max(2f * s, cell * (0.28f - i * 0.02f));
            _hud.Rect(px + ddx * dist - dot * 0.5f, pz + ddz * dist - dot * 0.5f, dot, dot, pc);
        }
        float arm = MathF.Max(5f * s, cell * 0.55f);
        _hud.Rect(px - arm * 0.5f, pz - arm * 0.5f, arm, arm, pc);
    }

    private void RenderMonsters()
    {
        // Distance culling: monsters farther than 75 m are skipped.
        var camPos = _camera.Position;
        foreach (var m in _level.Monsters)
        {
            // Squared distance, to avoid a square root per monster.
            if ((m.Position - camPos).LengthSquared > 75f * 75f) continue;
            _parts.Clear();
            MonsterAnimator.Build(m, _parts);
            foreach (var pt in _parts)
            {
                _worldShader.Set("uModel", pt.Model);
                _worldShader.Set("uEmissive", pt.Emissive >= 0.5f ? 1f : 0f);
                _worldShader.Set("uTint", pt.Color);
                _unitCube.Draw();
            }
        }
        _worldShader.Set("uEmissive", 0f);
    }

    private void RenderEffects()
    {
        _worldShader.Set("uEmissive", 1f);
        foreach (var t in _effects.Tracers)
        {
            _worldShader.Set("uModel", SegmentMatrix(t.A, t.B, 0.02f));
            _worldShader.Set("uTint", t.Color * 2f);
            _unitCube.Draw();
        }
        foreach (var bm in _effects.Beams)
        {
            // Beams thin and dim as their life runs out.
            float w = bm.Life / bm.MaxLife;
            _worldShader.Set("uModel", SegmentMatrix(bm.A, bm.B, bm.Width * (0.55f + 0.45f * w)));
            _worldShader.Set("uTint", bm.Color * (2.5f + 3f * w));
            _unitCube.Draw();
        }
        foreach (var pj in _effects.Projectiles)
        {
            float sz = pj.SplashRadius > 0 ? 0.28f : 0.16f;
            _worldShader.Set("uModel", Matrix4.CreateScale(sz) * Matrix4.CreateTranslation(pj.Pos));
            _worldShader.Set("uTint", pj.Color * 2f);
            _unitCube.Draw();
        }
        foreach (var sk in _effects.Sparks)
        {
            float w = sk.Life / sk.MaxLife;
            _worldShader.Set("uModel", Matrix4.CreateScale(0.05f) * Matrix4.CreateTranslation(sk.Pos));
            _worldShader.Set("uTint", sk.Color * w * 2f);
            _unitCube.Draw();
        }
    }

    /// <summary>Transparent additive light shafts: one translucent quad per ceiling
    /// lamp, the cheap trick: faked-but-effective beams. Drawn after the opaque
    /// geometry with depth-write off, blending light on top of what's behind.</summary>
    private void DrawLightShafts()
    {
        GL.Enable(EnableCap.Blend);
        GL.BlendFunc(BlendingFactor.One, BlendingFactor.One); // additive glow
        // Depth writes are off so shafts don't hide each other or later geometry. The depth test
        // stays on, so walls still block them.
        GL.DepthMask(false);
        GL.Disable(EnableCap.CullFace); // the billboarded quad has no fixed facing
        _shaftShader.Use();
        _shaftShader.Set("uView", _camera.View);
        _shaftShader.Set("uProj", _camera.Projection);
        _shaftShader.Set("uCamPos", _camera.Position);
        _shaftShader.Set("uHalfWidth", 2.7f);
        _shaftShader.Set("uHeight", 4.2f - 0.4f); // ends under the ceiling: never clips through it
        var cam = _camera.Position;
        foreach (var L in _level.Lights)
        {
            // Only lights pointing mostly downward, Dir.Y below −0.5, get a shaft.
            if (L.Dir.Y > -0.5f) continue;                    // ceiling lamps only
            if ((L.Position - cam).LengthSquared > 46f * 46f) continue; // distant beams skip the draw
            _shaftShader.Set("uLampPos", L.Position);
            _shaftShader.Set("uColor", L.Color);
            _shaftShader.Set("uIntensity", 0.14f);
            _shaftQuad.Draw();
        }
        // Later passes assume the world shader and opaque state, so both are restored here.
        _worldShader.Use(); // back to the world shader, then restore cull/depth/blend state
        GL.Enable(EnableCap.CullFace);
        GL.DepthMask(true);
        GL.Disable(EnableCap.Blend);
    }

    private void RenderViewModel()
    {
        // The gun is drawn into a thin slice of the depth range so it always sits in front
        // of the world.
        GL.DepthRange(0, 0.05);
        _worldShader.Use();
        var weapon = CurrentWeapon;
        // The viewmodel gets its own projection with a narrower FOV (55°), so hand-held
        // weapons keep a steady size whatever the world FOV or zoom.
        var proj = Matrix4.CreatePerspectiveFieldOfView(MathHelper.DegreesToRadians(55f),
                                                        _camera.AspectRatio, 0.02f, 10f);
        // Identity view: the gun is placed in eye space, not in the world.
        _worldShader.Set("uView", Matrix4.Identity);
        _worldShader.Set("uProj", proj);
        _worldShader.Set("uCamPos", Vector3.Zero);
        _worldShader.Set("uAoMask", 0f);
        _worldShader.Set("uFlashOn", 0);
        // Two fixed lights in view space: a warm key light and a fill tinted by the weapon's accent colour.
        _worldShader.Set("uLightCount", 2);
        _worldShader.Set("uLightPos[0]", new Vector3(0.6f, 0.8f, 0.5f));
        _worldShader.Set("uLightColor[0]", new Vector3(1f, 0.95f, 0.85f));
        _worldShader.Set("uLightRange[0]", 5f);
        _worldShader.Set("uLightPos[1]", new Vector3(-0.5f, -0.2f, 0.3f));
        _worldShader.Set("uLightColor[1]", weapon.Spec.AccentColor * 0.6f);
        _worldShader.Set("uLightRange[1]", 4f);
        var wm = weapon.ViewModelMatrix(_moveSpeed01);
        _worldShader.Set("uModel", wm);
        _worldShader.Set("uEmissive", 0f);
        _worldShader.Set("uTint", Vector3.One);
        weapon.Mesh.Draw();
        if (weapon.SpinMesh != null)
        {
            float nose = weapon.Spec.MuzzleLocal.Y;
            var spinModel = Matrix4.CreateTranslation(0f, -nose, 0f)
                            * Matrix4.CreateRotationZ(weapon.BarrelAngle)
                            * Matrix4.CreateTranslation(0f, nose, 0f)
                            * wm;
            _worldShader.Set("uModel", spinModel);
            weapon.SpinMesh.Draw();
        }
        if (weapon.MuzzleFlash > 0f)
        {
            // A glowing cube at the muzzle, sized by the flash strength.
            float flashAmt = weapon.MuzzleFlash;
            var flash = Matrix4.CreateScale(0.12f * flashAmt + 0.04f)
                        * Matrix4.CreateTranslation((new Vector4(weapon.Spec.MuzzleLocal, 1f) * wm).Xyz);
            _worldShader.Set("uModel", flash);
            _worldShader.Set("uEmissive", 1f);
            _worldShader.Set("uTint", Vector3.Lerp(weapon.Spec.AccentColor, Vector3.One, 0.5f) * 3f);
            _unitCube.Draw();
        }
        GL.DepthRange(0, 1);
    }

    /// <summary>Unit cube spanning from point A to point B with thickness `thick`:
    /// the beam workhorse for tracers and tethers.</summary>
    private static Matrix4 SegmentMatrix(Vector3 a, Vector3 b, float thick)
    {
        var axis = b - a;
        float len = axis.Length;
        // Zero-length segments become a small cube at A, so the normalisation below can't divide
        // by zero.
        if (len < 1e-5f) return Matrix4.CreateScale(thick) * Matrix4.CreateTranslation(a);
        var dir = axis / len;
        var axisQ = FromToRotation(Vector3.UnitZ, dir);
        // A unit cube stretched along Z to the segment's length, rotated onto its direction and
        // centred at its midpoint.
        return Matrix4.CreateScale(thick, thick, len) * Matrix4.CreateFromQuaternion(axisQ)
               * Matrix4.CreateTranslation((a + b) * 0.5f);
    }

    /// <summary>Shortest rotation taking one unit vector onto another.</summary>
    private static Quaternion FromToRotation(Vector3 from, Vector3 to)
    {
        float d = Vector3.Dot(from, to);
        if (d > 0.99999f) return Quaternion.Identity;
        // Opposite vectors have no unique cross product, so the rotation is a fixed 180° turn
        // about X. That works for the +Z source used here.
        if (d < -0.99999f) return Quaternion.FromAxisAngle(Vector3.UnitX, MathF.PI);
        var axis = Vector3.Normalize(Vector3.Cross(from, to));
        return Quaternion.FromAxisAngle(axis, MathF.Acos(d));
    }

    /// <summary>Fill the shader's light array with the lights nearest the camera: level
    /// lamps plus glows for keys, pickups, elevators and live bosses, then a fill light
    /// and the muzzle flash; also sets up the player's flashlight.</summary>
    private void SetNearestLights()
    {
        var cam = _camera.Position;
        var cand = new List<Light>(_level.Lights);
        foreach (var key in _level.Keys)
            if (!key.Taken) cand.Add(new Light(key.Position, key.Color * 1.5f, 7f, default));
        foreach (var pk in _level.Pickups)
        {
            if (pk.Taken || pk.Kind is not (PickupKind.Health or PickupKind.Invuln or PickupKind.SuperHealth or PickupKind.Quad or PickupKind.Invis or PickupKind.Armor or PickupKind.Weapon)) continue;
            var pc = pk.Kind == PickupKind.Health ? new Vector3(0.25f, 1f, 0.45f)
                   : pk.Kind == PickupKind.Quad ? new Vector3(1f, 0.7f, 0.1f)
                   : pk.Kind == PickupKind.Invis ? new Vector3(0.7f, 0.75f, 0.85f)
                   : pk.Kind == PickupKind.Armor ? ArmorTier(pk.Tier).Col
                   : pk.Kind == PickupKind.Weapon && pk.WeaponSlot >= 0 && pk.WeaponSlot < _weapons.Count ? _weapons[pk.WeaponSlot].Spec.AccentColor
                   : new Vector3(1f, 0.3f, 1f); // invuln
            // Weapon altars get a slightly wider glow than other pickups.
            float pickupRange = pk.Kind == PickupKind.Weapon ? 7f : 6f;
            cand.Add(new Light(pk.Position, pc, pickupRange, default));
        }
        foreach (var el in _level.Elevators)
        {
            var c = _level.TileCenter(el.TileX, el.TileZ);
            cand.Add(new Light(c + Vector3.UnitY * 0.8f, new Vector3(1f, 0.9f, 0.8f), 8f, default));
        }
        // Boss spotlight: a light over each live boss in its accent colour.
        foreach (var m in _level.Monsters)
            if (m.Alive && m.Spec.IsBoss)
                cand.Add(new Light(m.Position + Vector3.UnitY * (m.TopHeight * 0.6f), m.Spec.AccentColor * 2.4f, 13f, default));
        // The 22 nearest plus up to two extra lights stay within the shader's cap of 24.
        var nearest = cand.OrderBy(l => (l.Position - cam).LengthSquared).Take(22).ToList();
        nearest.Add(new Light(cam + _camera.Front * 0.3f, new Vector3(0.32f, 0.32f, 0.3f), 8f, default)); // soft fill light just ahead of the camera
        if (CurrentWeapon.MuzzleFlash > 0f)
            nearest.Add(new Light(MuzzleWorldPos(), CurrentWeapon.Spec.AccentColor * (3f * CurrentWeapon.MuzzleFlash), 10f, default));
        // The count is clamped to 24 even if more are added later.
        int count = Math.Min(nearest.Count, 24);
        _worldShader.Set("uLightCount", count);
        for (int i = 0; i < count; i++)
        {
            _worldShader.Set($"uLightPos[{i}]", nearest[i].Position);
            _worldShader.Set($"uLightColor[{i}]", nearest[i].Color);
            _worldShader.Set($"uLightRange[{i}]", nearest[i].Range);
            _worldShader.Set($"uLightDir[{i}]", nearest[i].Dir);
        }
        // Player flashlight: spotlight along the camera's aim.
        _worldShader.Set("uFlashOn", _flashlightOn ? 1 : 0);
        _worldShader.Set("uFlashPos", cam + _camera.Front * 0.2f);
        _worldShader.Set("uFlashDir", _camera.Front);
        _worldShader.Set("uFlashColor", new Vector3(1.15f, 1.1f, 0.95f));
        _worldShader.Set("uFlashRange", 34f);
        // Cosines of the half-angles: full brightness within 16°, fading out to 27°.
        _worldShader.Set("uFlashInner", MathF.Cos(MathHelper.DegreesToRadians(16f)));
        _worldShader.Set("uFlashOuter", MathF.Cos(MathHelper.DegreesToRadians(27f)));
    }

    protected override void OnUnload()
    {
        _level.Dispose();
        foreach (var w in _weapons) w.Dispose();
        _unitCube.Dispose();
        _unitSphere.Dispose();
        _shaftQuad.Dispose();
        _shaftShader.Dispose();
        _hud.Dispose();
        _post.Dispose();
        _worldShader.Dispose();
        _audio.Dispose();
        base.OnUnload();
    }

    private enum MenuAction
    {
        Resume,
        Continue,
        NewGame,
        ToggleInvert,
        OpenGraphics,
        Quit,
        ToggleBloom,
        ToggleFog,
        ToggleGrain,
        ToggleGrade,
        ToggleNormals,
        Back,
    }

    private enum MenuScreen
    {
        Main,
        Graphics,
    }
}
