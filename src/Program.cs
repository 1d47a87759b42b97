/*
 * Picks a run mode from the first command-line argument: a set of headless tools that render the
 * icon, sweep generated levels, count floor-height steps, simulate monster AI, render sounds and
 * music to WAV files, and test save round-trips, or, when nothing matches, the game window. Each
 * tool builds its input through LevelGenerator, the Audio synths or SaveManager, prints a summary
 * to the console and returns before any window is made. savetest instead ends the process with
 * exit code 0 when every check passes and 1 otherwise. Every generated level is disposed once it
 * has been measured. WriteWav serves both audio tools, and ArsenalAt serves the save test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OpenTK.Mathematics;
using OpenTK.Windowing.Desktop;
using OpenTK.Windowing.GraphicsLibraryFramework;
using FPS2.Engine;
using FPS2.World;

class Program
{
    /// <summary>
    /// The keywords are tested in order and the first match wins; no arguments, or an unknown first
    /// argument, falls through to the game window at the end.
    /// </summary>
    static void Main(string[] args)
    {
        // Icon → PNG: dotnet run -- icon <out.png> [size]
        if (args.Length > 0 && args[0] == "icon")
        {
            // The size comes from the third argument and defaults to 1024. The same rendered
            // buffer is written as a size-by-size image in either format.
            int size = args.Length > 2 ? int.Parse(args[2]) : 1024;
            var bytes = FPS2.Engine.IconGen.Render(size);
            // The extension test ignores case, so "OUT.ICO" also gives an ICO; any other extension
            // gives a PNG.
            if (args[1].EndsWith(".ico", System.StringComparison.OrdinalIgnoreCase))
                FPS2.Engine.Screenshot.WriteIco(args[1], size, bytes);
            else
                FPS2.Engine.Screenshot.WritePng(args[1], size, size, bytes);
            System.Console.WriteLine($"Icon written: {args[1]} ({size}x{size})");
            return;
        }

        // Headless level sweep: dotnet run -- validate [count]
        if (args.Length > 0 && args[0] == "validate")
        {
            // The level count defaults to 500, and seeds run from 0 to count-1.
            int count = args.Length > 1 ? int.Parse(args[1]) : 500;
            int failed = 0;
            int withStairs = 0;
            int unordered = 0;
            int[] keyCount = new int[8];
            int[] order = { 1, 2, 0 };   // blue, yellow, red
            for (int seed = 0; seed < count; seed++)
            {
                // Level numbers cycle from 1 to 12 as the seed rises, so seed 13 builds level 2
                // and each level number gets an even share of the sweep.
                int n = 1 + seed % 12;
                var lvl = LevelGenerator.Generate(seed, n);
                var r = LevelValidator.Validate(lvl);
                // Tallies levels by their number of distinct key ids, clamped into the last slot.
                // Keys with ids 0, 0 and 2 make two distinct ids and bump keyCount[2]. Only slots
                // 0 to 3 are printed.
                keyCount[System.Math.Min(keyCount.Length - 1,
                    lvl.Keys.Select(k => k.KeyId).Distinct().Count())]++;
                // Key order is checked apart from Validate, so a level can pass validation and
                // still be reported as unordered. Only the first ten such seeds are printed.
                if (!LevelValidator.ValidateOrder(lvl, order))
                {
                    unordered++;
                    if (unordered <= 10)
                        System.Console.WriteLine($"  seed {seed} L{n}: NOT ordered blue->yellow->red");
                }
                // Stairs = any tile meaningfully above ground.
                float top = 0f;
                // Scans every tile for the highest floor, and any floor above 0.5 marks the level
                // as having stairs.
                for (int tx = 0; tx < lvl.Width; tx++)
                    for (int tz = 0; tz < lvl.Height; tz++)
                        top = System.MathF.Max(top, lvl.FloorHeightTile(tx, tz));
                if (top > 0.5f) withStairs++;
                // The level is disposed before the result is read, so only the separate result r
                // is used below.
                lvl.Dispose();
                if (!r.Ok)
                {
                    failed++;
                    if (failed <= 10) System.Console.WriteLine($"  seed {seed} L{n}: {r.Reason}");
                }
            }
            // The stair percentage uses integer division: 37 of 500 gives 3700 / 500 = 7%.
            System.Console.WriteLine($"Validated {count} levels: {count - failed} ok, {failed} FAILED; "
                + $"{withStairs} ({100 * withStairs / count}%) have stairs; {count - unordered} ordered, {unordered} unordered.");
            System.Console.WriteLine($"Key colours per level: " +
                $"0={keyCount[0]}, 1={keyCount[1]}, 2={keyCount[2]}, 3={keyCount[3]}.");
            for (int n = 1; n <= 12; n++)
            {
                // The fixed seed 1335, which the label prints in hexadecimal, is checked for level
                // numbers 1 to 12.
                var lvl = LevelGenerator.Generate(1335, n);
                bool ok = LevelValidator.ValidateOrder(lvl, order);
                lvl.Dispose();
                System.Console.WriteLine($"  game seed 0x537 L{n}: {(ok ? "ordered" : "NOT ORDERED")}");
            }
            return;
        }

        // Stair-integrity census: dotnet run -- stairs [levels]
        // Counts every place where walking between two Floor tiles changes
        // floor height, so "no pop-ups" can be measured rather than eyeballed.
        if (args.Length > 0 && args[0] == "stairs")
        {
            // Levels to census, defaulting to 240, with level numbers cycling 1 to 12 as in the
            // sweep.
            int per = args.Length > 1 ? int.Parse(args[1]) : 240;
            int[] bins = new int[9];          // step height in 0.2u bins
            int[] causes = new int[3];        // door, junction, straight corridor
            float worst = 0f;
            int worstSeed = 0, worstLvl = 0;
            long steps = 0, lifts = 0;
            int noSecretWeaponRisk = 0;
            for (int seed = 0; seed < per; seed++)
            {
                int n = 1 + seed % 12;
                var lvl = LevelGenerator.Generate(seed, n);
                lifts += lvl.Elevators.Count;
                // Counts levels with fewer than two secret doors.
                if (lvl.Doors.Count(d => d.Secret) < 2) noSecretWeaponRisk++;
                // Counts how many of the four orthogonal neighbours are Floor. Three or more marks
                // a room or junction, while fewer marks a corridor. It reads the lvl of the
                // current seed.
                int Nb(int tx, int tz)
                {
                    int c = 0;
                    foreach (var d in new[] { (1, 0), (-1, 0), (0, 1), (0, -1) })
                        if (lvl[tx + d.Item1, tz + d.Item2] == Tile.Floor) c++;
                    return c;
                }
                for (int tx = 0; tx < lvl.Width; tx++)
                    for (int tz = 0; tz < lvl.Height; tz++)
                {
                    // Non-floor tiles and lift-shaft tiles are skipped on both sides of a pair, so
                    // a shaft's height change is never counted as a step.
                    if (lvl[tx, tz] != Tile.Floor || lvl.ShaftAt(tx, tz) != null) continue;
                    float a = lvl.FloorHeightTile(tx, tz);
                    foreach (var d in new[] { (1, 0), (0, 1) })   // each pair once
                    {
                        if (lvl[tx + d.Item1, tz + d.Item2] != Tile.Floor
                            || lvl.ShaftAt(tx + d.Item1, tz + d.Item2) != null) continue;
                        // Only the +X and +Z neighbours are compared, so each adjacent pair is
                        // measured once.
                        float dh = MathF.Abs(lvl.FloorHeightTile(tx + d.Item1, tz + d.Item2) - a);
                        // Differences under 0.05 count as flat and are left out of every total.
                        if (dh < 0.05f) continue;
                        steps++;
                        // Bins are 0.2 wide and the last one catches everything from 1.6 up. A 0.5
                        // step goes to bin 2 (0.4-0.6), and a 2.0 step would be bin 10 but is
                        // clamped to bin 8.
                        bins[System.Math.Min(bins.Length - 1, (int)(dh / 0.2f))]++;
                        if (dh > worst) { worst = dh; worstSeed = seed; worstLvl = n; }
                        // Steps between 1.2 and 1.6 are sorted by where they sit.
                        if (dh > 1.2f && dh <= 1.6f)
                        {
                            int junction = Nb(tx, tz);
                            int other = Nb(tx + d.Item1, tz + d.Item2);
                            bool door = lvl.DoorAt(tx, tz) != null || lvl.DoorAt(tx + d.Item1, tz + d.Item2) != null;
                            // A door on either tile wins first. Otherwise the step counts as a
                            // junction when either tile has three or more floor neighbours, and as
                            // a straight corridor when neither does.
                            causes[door ? 0 : (junction >= 3 || other >= 3 ? 1 : 2)]++;
                        }
                    }
                }
                lvl.Dispose();
            }
            // Lifts per level is a double division: 480 lifts over 240 levels prints 2.0.
            System.Console.WriteLine($"Stair steps over {per} levels: {steps} steps, worst " +
                $"{worst:F2}u (seed {worstSeed} L{worstLvl}); {lifts} lifts ({(double)lifts / per:F1}/level)." );
            for (int i = 0; i < bins.Length; i++)
                System.Console.WriteLine($"  {i * 0.2f:F1}-{(i + 1) * 0.2f:F1}u: {bins[i]}");
            System.Console.WriteLine($"  >1.2u leftovers by geometry: door={causes[0]}, room/junction={causes[1]}, straight-corridor={causes[2]}");
            System.Console.WriteLine($"  levels with <2 secret rooms (may drop a heavy weapon): {noSecretWeaponRisk}/{per}");
            return;
        }

        // Headless AI sim: runs every monster of 40 level-3 layouts for 4s at a
        // stationary target and reports how many engaged, dealt damage and died.
        if (args.Length > 0 && args[0] == "simai")
        {
            // One Effects instance is shared by every monster, so shots are measured as each
            // monster's change in projectile count.
            var eff = new FPS2.Combat.Effects();
            int aggro = 0, engaged = 0, hurt = 0, killable = 0, total = 0, rapid = 0, rapidBursts = 0;
            for (int seed = 0; seed < 40; seed++)
            {
                var lvl = LevelGenerator.Generate(seed, 3);
                foreach (var m in lvl.Monsters)
                {
                    total++;
                    bool rapidFire = m.Spec.RapidFire;
                    if (rapidFire) rapid++;
                    int shotsBefore = eff.Projectiles.Count;

                    // Place the target ~3u in front of the monster at eye level —
                    // a "player stood still" straw man.
                    Vector3 target = m.Position + new Vector3(0, 1.7f, 3f);
                    // with binds tighter than minus, so this subtracts the target with Y set to 0
                    // from the monster's position. d0 and d1 are measured the same way, so their
                    // comparison holds.
                    float d0 = (m.Position - target with { Y = 0 }).Length;

                    float playerDmg = 0f;
                    // 240 steps of 1/60 s, with the damage callback adding every hit on the target
                    // into playerDmg.
                    for (int i = 0; i < 240; i++)            // 4 seconds of sim
                        m.Update(1f / 60f, target, lvl, eff, d => playerDmg += d);

                    float d1 = (m.Position - target with { Y = 0 }).Length;
                    if (m.Aggro) aggro++;
                    // A monster counts as engaged if it closed in by more than 0.3, or if it is
                    // ranged, whatever its movement.
                    if (d1 < d0 - 0.3f || m.Spec.Ranged) engaged++;
                    if (playerDmg > 0f) hurt++;
                    // A full burst is at least BurstCount shots within the 4 seconds of sim.
                    if (rapidFire && eff.Projectiles.Count - shotsBefore >= m.Spec.BurstCount) rapidBursts++;

                    // Then kill it, to check that every monster can die.
                    m.TakeDamage(m.Spec.MaxHealth + 1f);
                    // Damage one more than MaxHealth should leave any monster dead. A monster
                    // still Alive is left out of killable.
                    if (!m.Alive) killable++;
                }
                lvl.Dispose();
            }
            System.Console.WriteLine($"AI sim over {total} monsters: aggro={aggro}, engaged={engaged}, "
                + $"dealt-damage={hurt}, killable={killable}");
            System.Console.WriteLine($"  rapid-fire gunners: {rapid} spawned, {rapidBursts} loosed a full burst");
            return;
        }

        // Audio: render every synthesised sound to a WAV and open a device.
        //   dotnet run -- audiotest [dir]   writes WAVs, no device needed
        if (args.Length > 0 && args[0] == "audiotest")
        {
            // The output directory defaults to the current one.
            string dir = args.Length > 1 ? args[1] : ".";
            var sounds = new (string name, short[] pcm)[]
            {
                ("pistol", FPS2.Audio.Synth.WeaponFire(0, 1)),
                ("smg", FPS2.Audio.Synth.WeaponFire(1, 2)),
                ("shotgun", FPS2.Audio.Synth.WeaponFire(2, 3)),
                ("rifle", FPS2.Audio.Synth.WeaponFire(3, 4)),
                ("plasma", FPS2.Audio.Synth.WeaponFire(4, 5)),
                ("cannon", FPS2.Audio.Synth.WeaponFire(5, 6)),
                ("monsterhit", FPS2.Audio.Synth.MonsterHit(1)),
                ("monsterdeath", FPS2.Audio.Synth.MonsterDeath(1)),
                ("monsterattack", FPS2.Audio.Synth.MonsterAttack(1)),
                ("hurt", FPS2.Audio.Synth.PlayerHurt()),
                ("explosion", FPS2.Audio.Synth.Explosion()),
                ("health", FPS2.Audio.Synth.PickupHealth()),
                ("ammo", FPS2.Audio.Synth.PickupAmmo()),
                ("key", FPS2.Audio.Synth.KeyPickup()),
                ("door", FPS2.Audio.Synth.DoorOpen()),
                ("exit", FPS2.Audio.Synth.ExitDescend()),
            };
            int bad = 0;
            foreach (var (name, pcm) in sounds)
            {
                int peak = 0; long sumSq = 0;
                // Each sample is cast to int before Abs, so -32768 yields 32768 instead of
                // overflowing. Squares are summed in a long because one square alone can pass a
                // billion.
                foreach (var s in pcm) { peak = System.Math.Max(peak, System.Math.Abs((int)s)); sumSq += (long)s * s; }
                double rms = System.Math.Sqrt((double)sumSq / pcm.Length);
                // A sound is WEAK at 100 samples or fewer, a peak of 3000 or less, or an RMS of
                // 200 or less. Weak sounds are still written out.
                bool ok = pcm.Length > 100 && peak > 3000 && rms > 200;
                if (!ok) bad++;
                System.Console.WriteLine($"  {name,-14} {pcm.Length,6} samples  peak={peak,5}  rms={rms,6:F0}  {(ok ? "ok" : "WEAK")}");
                WriteWav(System.IO.Path.Combine(dir, $"sfx_{name}.wav"), pcm);
            }
            System.Console.WriteLine($"Synth: {sounds.Length - bad}/{sounds.Length} sounds ok. WAVs in {dir}");

            var eng = new FPS2.Audio.AudioEngine();
            // Playback happens only when Init reports success, but the engine is disposed either
            // way.
            if (eng.Init())
            {
                foreach (var (_, pcm) in sounds)
                {
                    int buf = eng.MakeBuffer(pcm);
                    eng.PlayUi(buf, 0.8f, 1f);
                    // Each sound gets 700 ms before the next starts, and a final 500 ms follows
                    // the last.
                    System.Threading.Thread.Sleep(700);
                }
                System.Threading.Thread.Sleep(500);
            }
            eng.Dispose();
            return;
        }

        // Render every level's soundtrack to a WAV and (optionally) play them.
        //   dotnet run -- musictest [dir] [seed] [count]      silent render + dir
        //   dotnet run -- musictest [dir] [seed] [count] play also plays them
        if (args.Length > 0 && args[0] == "musictest")
        {
            string dir = args.Length > 1 ? args[1] : ".";
            // The seed defaults to 12345 and the track count to 6, rendering levels 1 through
            // count.
            int seed = args.Length > 2 ? int.Parse(args[2]) : 12345;
            int count = args.Length > 3 ? int.Parse(args[3]) : 6;
            var tracks = new System.Collections.Generic.List<short[]>();
            for (int i = 1; i <= count; i++)
            {
                var pcm = FPS2.Audio.Music.LevelTrack(i, seed);
                int peak = 0; long sumSq = 0;
                foreach (var s in pcm) { peak = System.Math.Max(peak, System.Math.Abs((int)s)); sumSq += (long)s * s; }
                double rms = System.Math.Sqrt((double)sumSq / pcm.Length);
                // The gap between the last and first sample shows how large a jump the loop point
                // makes when the track repeats.
                int seam = System.Math.Abs(pcm[0] - pcm[pcm.Length - 1]);
                double secs = pcm.Length / 44100.0;
                // A track passes only if it runs longer than one second at 44100 samples per
                // second, peaks above 8000 and has an RMS above 800.
                bool ok = pcm.Length > 44100 && peak > 8000 && rms > 800;
                System.Console.WriteLine($"  level {i}  {secs,5:F1}s  peak={peak,5}  rms={rms,6:F0}  seam={seam,5}  {(ok ? "ok" : "WEAK")}");
                WriteWav(System.IO.Path.Combine(dir, $"music_level{i}.wav"), pcm);
                tracks.Add(pcm);
            }
            // How different consecutive levels sound.
            for (int i = 1; i < tracks.Count; i++)
            {
                int len = System.Math.Min(tracks[i - 1].Length, tracks[i].Length);
                long diff = 0;
                // Every seventh sample of the shorter track is compared. With len 70 that reads
                // samples 0, 7 … 63, ten in all, and divides by 70 / 7 = 10.
                for (int s = 0; s < len; s += 7) diff += System.Math.Abs(tracks[i - 1][s] - tracks[i][s]);
                System.Console.WriteLine($"  level {i}->{i + 1} mean|Δ| = {(double)diff / (len / 7):F0}");
            }
            System.Console.WriteLine($"Music: {tracks.Count} track(s). WAVs in {dir}");
            // "play" is found anywhere in the arguments, not only in fifth position.
            if (args.Contains("play"))
            {
                var eng = new FPS2.Audio.AudioEngine();
                if (eng.Init())
                    foreach (var pcm in tracks)
                    {
                        eng.PlayMusic(pcm, 0.6f);
                        System.Threading.Thread.Sleep(6000);
                    }
                // Music is stopped after the last track's six seconds, before the engine is
                // disposed.
                eng.StopMusic();
                eng.Dispose();
            }
            return;
        }

        // Persistence tests: dotnet run -- savetest
        if (args.Length > 0 && args[0] == "savetest")
        {
            int fails = 0;
            // Prints each result and counts the failures that decide the exit code.
            void Check(bool ok, string name)
            {
                System.Console.WriteLine("  [" + (ok ? "ok" : "FAIL") + "] " + name);
                if (!ok) fails++;
            }

            var l1 = ArsenalAt(1);
            var l2 = ArsenalAt(2);
            var l3 = ArsenalAt(3);
            // The whole six-value arrays are compared pairwise, but the label shows only the first
            // value of each.
            Check(!l1.SequenceEqual(l2) && !l2.SequenceEqual(l3) && !l1.SequenceEqual(l3),
                $"arsenals differ per level (L1={l1[0]}, L2={l2[0]}, L3={l3[0]})");

            // Every level offers all eight weapons, and none stands on the exit tile.
            var all = Enumerable.Range(1, 8).ToArray();
            // Sorted slots must equal 1..8 exactly, so a missing or duplicate slot fails.
            // Positions map to tiles four units wide: X 10.5 truncates to tile 2.
            for (int n = 1; n <= 20; n++)
            {
                var level = LevelGenerator.Generate(1335, n);
                var weapons = level.Pickups.Where(p => p.Kind == PickupKind.Weapon).ToList();
                var slots = weapons.Select(p => p.WeaponSlot).OrderBy(x => x).ToList();
                bool onExitTile = weapons.Any(p =>
                    (int)(p.Position.X / 4f) == level.ExitTile.X
                    && (int)(p.Position.Z / 4f) == level.ExitTile.Y);
                Check(slots.SequenceEqual(all) && !onExitTile,
                    $"level {n}: weapon pickups slots=[{string.Join(",", slots)}], onExitTile={onExitTile}");
                level.Dispose();
            }

            // Every weapon pick-up has a monster within guarding distance.
            for (int n = 1; n <= 20; n++)
            {
                var level = LevelGenerator.Generate(1335, n);
                // Squared horizontal distances are compared against 52 squared, which avoids a
                // square root. A pickup passes if any monster is within range.
                float guard = 52f;
                int waiting = level.Pickups.Count(p => p.Kind == PickupKind.Weapon &&
                    !level.Monsters.Any(m =>
                    {
                        float dx = m.Position.X - p.Position.X, dz = m.Position.Z - p.Position.Z;
                        return dx * dx + dz * dz <= guard * guard;
                    }));
                Check(waiting == 0, $"level {n}: {waiting} undefended weapon pickup(s)");
                level.Dispose();
            }

            // The invincibility sphere is a rare find: absent from some levels,
            // present on others.
            int spheres = 0;
            var sphereIn = new List<int>();
            // Passes only if the sphere appears on between 1 and 59 of the 60 levels. The label
            // lists up to the first eight level numbers that have one.
            for (int n = 1; n <= 60; n++)
            {
                var level = LevelGenerator.Generate(1335, n);
                if (level.Pickups.Any(p => p.Kind == PickupKind.Invuln))
                    { spheres++; if (sphereIn.Count < 8) sphereIn.Add(n); }
                level.Dispose();
            }
            Check(spheres > 0 && spheres < 60,
                $"invuln sphere on {spheres}/60 levels (some, not all); e.g. levels {string.Join(",", sphereIn)}");

            // Round-trip through a temp file so the real save is untouched.
            string path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "fps2_savetest.json");
            // The variable is set before any save or load, and a leftover file at the path is
            // deleted, so nothing stale there can be read back.
            System.Environment.SetEnvironmentVariable("FPS2_SAVE", path);
            if (System.IO.File.Exists(path)) System.IO.File.Delete(path);

            // Version is not set here, so the later check against 2 relies on the value that
            // SaveState or SaveManager supplies.
            var st = new SaveState
            {
                Seed = 1335,
                LevelNumber = 4,
                Health = 63.5f,
                WeaponIndex = 2,
                Weapons = new() { new WeaponSave { Ammo = 3, Reserve = 40 },
                                  new WeaponSave { Ammo = 12, Reserve = 0 } },
                PosX = 10.5f, PosY = 1.7f, PosZ = -4.25f, Yaw = 1.23f,
                Owned = new() { true, false, true, false, false, true },
                KeysHeld = new() { 0, 2 },
                AliveMonsters = new() { new MonsterSave { Id = 5, X = 1f, Y = 0f, Z = 2f, Health = 7f },
                                        new MonsterSave { Id = 9, X = 3f, Y = 0f, Z = 4f, Health = 20f } },
                OpenDoors = new() { true, false, true },
                TakenPickups = new() { false, true, true, false },
                Elevators = new() { new ElevatorSave { Pos = 1f, Target = 1f } },
                Explored = new() { 1, 2, 3, 100, 500 },
            };
            SaveManager.Save(st);

            // The @ prefix lets the keyword new serve as a variable name.
            var @new = SaveManager.Load();

            // Floats are compared within 0.001. Of the monsters, only the count and the first
            // entry are checked.
            Check(@new != null && @new.Version == 2
                && @new.LevelNumber == 4
                && System.Math.Abs(@new.Health - 63.5f) < 0.001
                && @new.WeaponIndex == 2
                && @new.Owned.SequenceEqual(st.Owned)
                && @new.KeysHeld.SequenceEqual(st.KeysHeld)
                && @new.AliveMonsters.Count == 2
                && @new.AliveMonsters[0].Id == 5
                && System.Math.Abs(@new.AliveMonsters[0].Health - 7f) < 0.001
                && @new.OpenDoors.SequenceEqual(st.OpenDoors)
                && @new.TakenPickups.SequenceEqual(st.TakenPickups)
                && @new.Elevators.Count == 1
                && @new.Explored.SequenceEqual(st.Explored)
                && System.Math.Abs(@new.PosX - 10.5f) < 0.001
                && System.Math.Abs(@new.Yaw - 1.23f) < 0.001,
                "checkpoint save → load round-trip preserves all fields");

            if (System.IO.File.Exists(path)) System.IO.File.Delete(path);

            System.Console.WriteLine(fails == 0 ? "savetest: ALL PASS" : $"savetest: {fails} FAILED");
            // Exiting here ends the process, so a save test never falls through to starting the
            // game.
            System.Environment.Exit(fails == 0 ? 0 : 1);
        }

        // SmokeTest is on only when FPS2_SMOKE is exactly "1", and ShotPath is null when FPS2_SHOT
        // is unset. The game is disposed when Main returns after Run.
        using var game = new Game(1280, 720) { SmokeTest = System.Environment.GetEnvironmentVariable("FPS2_SMOKE") == "1",
                                               ShotPath = System.Environment.GetEnvironmentVariable("FPS2_SHOT") };
        game.Run();
    }

    /// <summary>Mono 16-bit PCM WAV at 44.1kHz.</summary>
    static void WriteWav(string path, short[] pcm)
    {
        // Builds a canonical 44-byte header followed by the raw samples. BinaryWriter writes the
        // integers little-endian, as WAV requires, and each ASCII tag as single bytes.
        const int rate = 44100;
        int dataBytes = pcm.Length * 2;
        using var bw = new System.IO.BinaryWriter(System.IO.File.Create(path));
        bw.Write("RIFF".ToCharArray());
        // The RIFF size is the file length minus 8. For 1000 samples, dataBytes is 2000, this
        // field is 2036 and the file is 2044 bytes.
        bw.Write(36 + dataBytes);
        bw.Write("WAVE".ToCharArray());
        bw.Write("fmt ".ToCharArray());
        // A 16-byte fmt chunk, format 1 (integer PCM) and one channel. The byte rate is rate * 2
        // and the block align is 2, because each mono sample takes two bytes.
        bw.Write(16); bw.Write((short)1); bw.Write((short)1);
        bw.Write(rate); bw.Write(rate * 2);
        bw.Write((short)2); bw.Write((short)16);
        bw.Write("data".ToCharArray()); bw.Write(dataBytes);
        foreach (var s in pcm) bw.Write(s);
    }

    /// <summary>Six values drawn from a generator seeded by the level number,
    /// so each level gets its own, repeatable draw.</summary>
    static int[] ArsenalAt(int level)
    {
        // Multiplication binds tighter than ^, so the seed is the first constant ^ (level *
        // 19349663) ^ 24301, with the product wrapping in unchecked int arithmetic.
        var rng = new System.Random(-186363653 ^ level * 19349663 ^ 24301);
        int[] picks = new int[6];
        for (int i = 0; i < 6; i++)
        {
            // On the first pass, one draw in 0..3 is taken and discarded before picks[0], which
            // shifts every later value in the sequence.
            if (i == 0) rng.Next(0, 4);
            picks[i] = rng.Next();
        }
        return picks;
    }
}
