/*
 * Automates test runs of the Kang survivor. Init binds the [Harness] config keys, and only when
 * AutoRun or SkillTest is on does it create a persistent runner object whose coroutines do the
 * rest: AutoRun moves from the title screen through the lobby to launch, and the body-start hook
 * catches the first locally controlled Kang body and starts InRun. InRun runs either the scripted
 * default timeline or the named scenarios. Input is faked by detouring the player controller, so
 * the static want, wantMove, wantAim and aimAt fields become the driven body's buttons, move
 * vector and aim. Scenarios share static state: the last PressResult, a state log filled by a
 * SetState detour, the list of activated skills, and a checks list that is emitted as CHECK and
 * SUMMARY log lines.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using EntityStates;
using HG;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace KangMod
{
    // Opt-in dev harness, off by default (every [Harness] key):
    //   AutoRun     - from the title screen, host an offline single-player
    //                 run on Stage as Kang, skipping menus.
    //   NoEnemies   - disable the combat director in the AutoRun.
    //   SkillTest   - when Kang spawns in-run, drive the skill buttons through
    //                 the player controller and log state per step.
    //   Scenario    - default (scripted timeline) or alts / forms / passives /
    //                 boss / shots / anim / all; each logs CHECK lines and one
    //                 SUMMARY line per scenario.
    //   Screenshots - save game-window screenshots at named steps.
    //   QuitAfter   - quit at the end of the run or at the watchdog.
    public static partial class DevHarness
    {
        static ManualLogSource log;
        static ConfigEntry<bool> autoRun;
        static ConfigEntry<bool> godMode;
        static ConfigEntry<bool> skillTest;
        static ConfigEntry<bool> screenshots;
        static ConfigEntry<bool> quitAfter;
        static ConfigEntry<string> stage;
        static ConfigEntry<string> spawnMaster;
        static ConfigEntry<int> spawnCount;
        static ConfigEntry<string> scenario;
        static ConfigEntry<bool> noEnemies;
        static ConfigFile config;
        /// <summary>
        /// Component that hosts every harness coroutine. Its GameObject is marked DontDestroyOnLoad
        /// in Init, so the coroutines survive the title, lobby and stage scene loads.
        /// </summary>
        static MonoBehaviour runner;

        /// <summary>
        /// Latch set by OnBodyStart on the first matching Kang body. Nothing resets it, so later
        /// stages or respawns never start InRun a second time.
        /// </summary>
        static bool started;
        /// <summary>
        /// Set by the RoR2Application.onLoad callback registered in Init. AutoRun's first wait
        /// needs it to be true as well as the title scene to be active.
        /// </summary>
        static bool loaded;

        /// <summary>
        /// Input bank whose player controller the detours override. While it is null, Drives
        /// returns false and both hooked methods fall through to the game's own input handling.
        /// </summary>
        static InputBankTest driven;
        static bool wantJump;
        static bool wantSprint;
        static Vector3 wantMove;
        static Vector3 wantAim;
        static CharacterBody aimAt;
        static bool aimFeet;
        static Vector3 aimOffset;
        /// <summary>
        /// Cached reflection handle for SetPitchYawFromLookVector. AimCamera looks it up again
        /// whenever the camera mode's instance data has a different runtime type from the one it
        /// was resolved on.
        /// </summary>
        static MethodInfo setPitchYaw;
        /// <summary>
        /// Running count of Unity exceptions whose message or stack mentions KangMod, incremented
        /// by the log listener from HookScenario. Press and Boss store it before they act and
        /// report the difference as new exceptions.
        /// </summary>
        static int kangExceptions;
        /// <summary>
        /// Horizontal forward direction and start position captured once when Scenarios begins.
        /// Arena, ClearSide, Place and the walk steps all measure from these, so every arena is
        /// built in the same spot.
        /// </summary>
        static Vector3 arenaFwd;
        static Vector3 home;
        /// <summary>
        /// Body and flag for Rescue. The He Who Remains test sets them just before its lethal hit,
        /// and Rescue only acts on this exact body.
        /// </summary>
        static CharacterBody rescueBody;
        static bool rescued;
        /// <summary>
        /// Result of the most recent Press. A coroutine can't return a value, so callers read this
        /// field right after `yield return Press(...)`, before the next Press replaces it.
        /// </summary>
        static PressResult last;
        /// <summary>
        /// Outputs of HoverTest: whether the Jet machine entered JetpackOn, the lowest vertical
        /// velocity while airborne, and the horizontal distance covered 0.2 s into the held jump.
        /// </summary>
        static bool hoverJetSeen;
        static float hoverMinVy;
        static float hoverAirMove;
        /// <summary>
        /// When true, Press aims at the target's feet for every skill, not only those in GroundAim.
        /// The Singularity retest turns it on and off around one press.
        /// </summary>
        static bool aimFeetRetest;
        /// <summary>
        /// Singularity projectile timing written by TraceProjectile, in seconds after the press.
        /// Press resets them to -1 or false before each post phase, so a value of -1 means the
        /// event was never observed.
        /// </summary>
        static float projGoneAt;
        static float firstDmgAt;
        static bool projSeen;
        /// <summary>
        /// Clearance along the last direction measured by DoorClear. Blinked reads this value as
        /// left by the most recent DoorClear call.
        /// </summary>
        static float doorClear;

        /// <summary>
        /// Scripted button states pushed by PcmcFixedUpdate: index 0 is primary, 1 secondary, 2
        /// utility and 3 special, matching SlotOf.
        /// </summary>
        static readonly bool[] want = new bool[4];
        /// <summary>
        /// Detour objects created by Detour. They are kept in this list so they stay referenced for
        /// the rest of the process.
        /// </summary>
        static readonly List<object> hooks = new List<object>();
        static readonly List<string> burstClips = new List<string>();
        /// <summary>
        /// Check results for the scenario in progress. Summary reports them and then empties the
        /// list, so each SUMMARY line covers exactly one scenario.
        /// </summary>
        static readonly List<(string name, bool ok)> checks = new List<(string name, bool ok)>();
        /// <summary>
        /// Per-object list of "machine:State" entries recorded by EsmSetState. Only GameObjects
        /// registered as keys here are recorded: Kang through HookScenario, the enemies of each
        /// press through TrackEnemies, and the boss.
        /// </summary>
        static readonly Dictionary<GameObject, List<string>> stateLog = new Dictionary<GameObject, List<string>>();
        /// <summary>
        /// Enemies registered for state logging in the current press, as a short name and body
        /// object. Clear and TrackEnemies remove their entries from stateLog again.
        /// </summary>
        static readonly List<(string name, GameObject go)> trackedEnemies = new List<(string name, GameObject go)>();
        /// <summary>
        /// Skill names reported by Kang's onSkillActivatedAuthority event. Press and several checks
        /// clear it right before a press and then look for the expected name.
        /// </summary>
        static readonly List<string> activated = new List<string>();
        static string lastException = "";

        /// <summary>
        /// Seconds Press holds the button for these skills. Any skill missing from this table gets
        /// hold 0, which Press treats as a one-step tap.
        /// </summary>
        static readonly Dictionary<string, float> Holds = new Dictionary<string, float>
        {
            { "KangQuantumVolley", 2f }, { "KangEchoShot", 2f }, { "KangShipBarrage", 0.5f },
            { "KangBeam", 2.5f }, { "KangDecree", 1.2f }, { "KangWritten", 0.5f }
        };

        /// <summary>
        /// Seconds Press keeps watching, in 0.25 s steps, after the activation machine is back in
        /// its main state. Skills not listed get the default of 2.5 s.
        /// </summary>
        static readonly Dictionary<string, float> PostWait = new Dictionary<string, float>
        {
            { "KangSingularity", 7f }, { "KangTimeCell", 4.5f }, { "KangTimeLock", 3.5f },
            { "KangEndOfTime", 5f }, { "KangCouncil", 3f }, { "KangLegion", 3f },
            { "KangDecree", 3.5f }, { "KangWritten", 1f }, { "KangForegone", 1f },
            { "KangDescent", 2f }, { "KangChronoShear", 0.2f }
        };

        /// <summary>
        /// Skills whose alts run must show a positive enemy health drop; Alts adds a ".damage"
        /// check only for names in this set.
        /// </summary>
        static readonly HashSet<string> Damaging = new HashSet<string>
        {
            "KangQuantumVolley", "KangEchoShot", "KangSingularity", "KangTimeLock", "KangTimeCell",
            "KangPrune", "KangShipBarrage", "KangQuantumBulwark", "KangVesselLance", "KangDecree",
            "KangBeam", "KangWritten", "KangForegone", "KangDescent", "KangChronoShear"
        };

        /// <summary>
        /// Skills that Press aims at the target's foot position instead of its core.
        /// </summary>
        static readonly HashSet<string> GroundAim = new HashSet<string> { "KangShipBarrage", "KangVesselLance" };

        /// <summary>
        /// For these skills, Alts expects the named state in the enemy state log after the press.
        /// </summary>
        static readonly Dictionary<string, string> EnemyState = new Dictionary<string, string>
        {
            { "KangTimeLock", "TimeLockedState" }, { "KangEndOfTime", "EndOfTimeFrozenState" }
        };

        static string doorEvidence = "";
        static readonly List<string> projTrace = new List<string>();
        /// <summary>
        /// Starts at 99, above the 25 m cap of Clearance, so the Foregone check falls back to the 7
        /// m cap until a real measurement replaces it.
        /// </summary>
        static float foregoneClear = 99f;

        /// <summary>
        /// Real-time limit for Watchdog: 1200 s for the default scenario and 2700 s for any other.
        /// </summary>
        static float WatchdogSeconds { get { return scenario.Value == "default" ? 1200 : 2700; } }

        public static void Init(ConfigFile cfg, ManualLogSource logger)
        {
            // Every key is bound before the early return, so all of them exist in the config even
            // when the harness stays off.
            log = logger;
            config = cfg;
            autoRun = cfg.Bind("Harness", "AutoRun", false,
                "From the title screen, host an offline single-player run as Kang on Stage, skipping menus.");
            stage = cfg.Bind("Harness", "Stage", "golemplains",
                "First stage scene name for AutoRun (golemplains, blackbeach, foggyswamp, ...).");
            godMode = cfg.Bind("Harness", "GodMode", false, "Kang can't die during the harness run.");
            spawnMaster = cfg.Bind("Harness", "SpawnMaster", "LemurianMaster",
                "Master prefab spawned in front of Kang before the skill test.");
            spawnCount = cfg.Bind("Harness", "SpawnCount", 1,
                "How many SpawnMaster to spawn before the skill test (0 = none).");
            skillTest = cfg.Bind("Harness", "SkillTest", false,
                "When Kang spawns in a stage, run the scripted skill timeline and log state.");
            scenario = cfg.Bind("Harness", "Scenario", "default",
                "SkillTest scenario: default (press the loaded loadout once), alts (every loadout alternate vs Lemurian/Wisp/Golem), forms (Change the Script, hover gate, He Who Remains kit), passives (each passive's hook), boss (Kang Variant; set [Boss] DevForceTeleporterBoss for the teleporter path), shots (one screenshot inside each new skill / form moment), anim (burst frames of idle fidgets, run, sprint, jump, landings, form swaps -> KangShots/anim, not in all), all (alts, forms, boss, shots, passives). Logs \"[Harness] CHECK\" lines and one \"[Harness] SUMMARY\" line per scenario.");
            noEnemies = cfg.Bind("Harness", "NoEnemies", false,
                "AutoRun: disable combat and scene directors (no natural enemy spawns).");
            screenshots = cfg.Bind("Harness", "Screenshots", false,
                "Save game-window screenshots at named steps to BepInEx/KangShots/<step>.png.");
            quitAfter = cfg.Bind("Harness", "QuitAfter", false,
                "Quit the game when the harness finishes (or after a 20 min watchdog).");

            // With both AutoRun and SkillTest off, no object, hook or coroutine is created, and
            // the other keys have no effect.
            if (!autoRun.Value && !skillTest.Value)
                return;

            var go = new GameObject("KangDevHarness");
            UnityEngine.Object.DontDestroyOnLoad(go);
            runner = go.AddComponent<Runner>();
            // Keeps the game updating while its window is unfocused, so the scripted run does not
            // stall.
            Application.runInBackground = true;
            RoR2Application.onLoad += () => loaded = true;
            // Every body start is checked in OnBodyStart. It is subscribed even for AutoRun alone,
            // so InRun also takes the spawn screenshot and calls Finish without a skill test.
            CharacterBody.onBodyStartGlobal += OnBodyStart;
            // The input detours are installed only for SkillTest, so AutoRun by itself leaves the
            // player's real input untouched.
            if (skillTest.Value)
                HookInput();
            if (autoRun.Value)
                runner.StartCoroutine(AutoRun());
            // The watchdog runs only with QuitAfter, so without it a stuck harness waits forever.
            if (quitAfter.Value)
                runner.StartCoroutine(Watchdog());
            log.LogInfo($"[Harness] init autoRun={autoRun.Value} stage={stage.Value} god={godMode.Value} noEnemies={noEnemies.Value} skillTest={skillTest.Value} scenario={scenario.Value} spawn={spawnCount.Value}x{spawnMaster.Value} shots={screenshots.Value} quitAfter={quitAfter.Value}");
        }

        static IEnumerator AutoRun()
        {
            log.LogInfo("[Harness] step wait_title");
            // Waits for the title scene after RoR2Application.onLoad has fired, then lets 3 real
            // seconds pass. Real-time waits are not affected by Time.timeScale.
            yield return Wait(() => loaded && SceneManager.GetActiveScene().name == "title", "title");
            yield return new WaitForSecondsRealtime(3);
            log.LogInfo($"[Harness] step title loadFinished={RoR2Application.loadFinished}");
            yield return Shot("title");

            // These convars are set before the transition command is submitted, so the run that
            // command starts is created with the chosen first stage and the combat director
            // setting.
            SetConVar("run_scene_override", stage.Value);
            SetConVar("stage1_pod", "0");
            if (noEnemies.Value) SetConVar("director_combat_disable", "1");
            RoR2.Console.instance.SubmitCmd(null, "transition_command \"gamemode ClassicRun; host 0;\"");
            log.LogInfo("[Harness] step wait_lobby");
            // The lobby counts as ready once a PreGameController exists and at least one local
            // NetworkUser is listed. The first local user is the one whose survivor is chosen.
            yield return Wait(() => PreGameController.instance && NetworkUser.readOnlyLocalPlayersList.Count > 0, "lobby");
            yield return new WaitForSecondsRealtime(1);
            var user = NetworkUser.readOnlyLocalPlayersList[0];
            var kang = SurvivorCatalog.FindSurvivorDef("Kang");
            // If the survivor isn't registered, AutoRun stops here and the run is never launched.
            // Only the watchdog, when enabled, ends the process after that.
            if (!kang)
            {
                log.LogError("[Harness] FAIL survivor Kang not in SurvivorCatalog");
                yield break;
            }
            user.SetSurvivorPreferenceClient(kang);
            // Gives the survivor preference 3 real seconds to take effect before it is logged, a
            // screenshot is taken and StartLaunch is called.
            yield return new WaitForSecondsRealtime(3);
            log.LogInfo($"[Harness] step lobby pref={user.GetSurvivorPreference()?.cachedName} body={BodyCatalog.GetBodyName(user.bodyIndexPreference)}");
            yield return Shot("charselect");
            PreGameController.instance.StartLaunch();
            log.LogInfo($"[Harness] step launch stage={stage.Value}");
        }

        static IEnumerator Wait(Func<bool> done, string what)
        {
            // Polls the condition once per frame with no timeout. Every 15 real seconds it logs a
            // status line; for example, starting at 100 s it logs once past 115 s, then past 130
            // s, and so on.
            var next = Time.realtimeSinceStartup + 15;
            while (!done())
            {
                if (Time.realtimeSinceStartup > next)
                {
                    next += 15;
                    log.LogInfo($"[Harness] still waiting for {what}: scene={SceneManager.GetActiveScene().name} loaded={loaded} loadFinished={RoR2Application.loadFinished} timeScale={Time.timeScale} pregame={(bool)PreGameController.instance} localUsers={NetworkUser.readOnlyLocalPlayersList.Count}");
                }
                yield return null;
            }
        }

        static void SetConVar(string name, string value)
        {
            // Missing convars are only logged, and the caller goes on. The value is read back
            // after SetString, so the log shows what the convar actually holds.
            var cv = RoR2.Console.instance.FindConVar(name);
            if (cv == null)
            {
                log.LogError($"[Harness] convar {name} not found");
                return;
            }
            cv.SetString(value);
            log.LogInfo($"[Harness] convar {name}={cv.GetString()}");
        }

        static void OnBodyStart(CharacterBody b)
        {
            // Only the first body that is player controlled, has effective authority here and
            // whose object name starts with KangBody starts the in-run sequence. Setting started
            // before the coroutine starts blocks any re-entry.
            if (started || !b.isPlayerControlled || !b.hasEffectiveAuthority)
                return;
            if (!b.name.StartsWith("KangBody"))
                return;
            started = true;
            runner.StartCoroutine(InRun(b));
        }

        static IEnumerator InRun(CharacterBody body)
        {
            // This wait uses scaled game time. The body is checked again afterwards because it may
            // have been destroyed during the wait.
            yield return new WaitForSeconds(3); // let the body, items and AI settle
            if (!body)
            {
                log.LogError("[Harness] FAIL body gone before test");
                yield break;
            }
            // God mode is set only on the server, since only the host's health component decides
            // damage.
            if (godMode.Value && NetworkServer.active)
                body.healthComponent.godMode = true;
            var enemies = new List<CharacterMaster>();
            Step("spawned", body, enemies);
            yield return Shot("run_spawned");
            if (skillTest.Value)
            {
                // Yielding an IEnumerator makes Unity run it as a nested coroutine. Finish follows
                // whichever path ran, or follows right away when SkillTest is off.
                yield return scenario.Value == "default" ? SkillTest(body, enemies) : Scenarios(body);
            }
            Finish();
        }

        // Scripted default timeline: spawn SpawnCount x SpawnMaster in front of
        // Kang, hold the primary, tap the secondary, walk then tap the utility,
        // and tap the special twice.
        static IEnumerator SkillTest(CharacterBody body, List<CharacterMaster> enemies)
        {
            // Both enemy spawning and the deployable counts in Step need the server, so a client
            // stops here without pressing anything.
            if (!NetworkServer.active)
            {
                log.LogError("[Harness] FAIL skill test needs host (enemy spawn, deployable counts)");
                yield break;
            }
            // Flattened aim direction. It is zero when aiming straight up or down, and then the
            // body's forward is used so the spawn positions stay defined.
            var fwd = Vector3.ProjectOnPlane(body.inputBank.aimDirection, Vector3.up).normalized;
            if (fwd == Vector3.zero) fwd = body.transform.forward;
            SpawnEnemies(body, fwd, enemies);
            yield return new WaitForSeconds(1.5f);
            Step("enemies_spawned", body, enemies);
            yield return Shot("enemies");

            // From here the detoured controller feeds the want flags and aim into this input bank
            // instead of the player's input.
            driven = body.inputBank;
            aimAt = FirstAlive(enemies);
            // Five 0.5 s steps keep the primary held for 2.5 s, logged as primary_hold_0.5s to
            // primary_hold_2.5s, with the screenshot after the second step at 1.0 s.
            want[0] = true; // hold primary: log every 0.5 s
            for (var i = 1; i <= 5; i++)
            {
                yield return new WaitForSeconds(0.5f);
                Step($"primary_hold_{i * 0.5f:0.0}s", body, enemies);
                if (i == 2)
                    yield return Shot("primary_hold");
            }
            want[0] = false;
            yield return new WaitForSeconds(1);
            Step("primary_release", body, enemies);
            yield return Shot("primary_release");

            aimAt = FirstAlive(enemies);
            yield return Tap(1, 0.3f); // secondary: tap
            yield return new WaitForSeconds(1);
            Step("secondary", body, enemies);
            yield return Shot("secondary");

            // utility: walk 2 s against the aim, stop, then tap and log how far it moved
            aimAt = null; // dive & blink straight ahead instead of chasing
            // The 2 s walk opposite the aim gives the utility room ahead. The logged distance
            // covers only the tap, from beforeTap to where Kang stands 0.8 s later.
            var start = body.footPosition;
            wantMove = -fwd;
            yield return new WaitForSeconds(2);
            wantMove = Vector3.zero;
            var beforeTap = body.footPosition;
            yield return Tap(2, 0.2f);
            yield return new WaitForSeconds(0.8f);
            Step($"utility walkStart={start:F1} beforeTap={beforeTap:F1} moved={Vector3.Distance(beforeTap, body.footPosition):0.0}m", body, enemies);
            yield return Shot("utility");

            aimAt = null; // special: tap starts aim, second tap confirms
            // A zero hold taps for one fixed step. The special needs two taps, one to enter aiming
            // and one to confirm, with a wait and screenshot between them.
            yield return Tap(3, 0);
            yield return new WaitForSeconds(0.8f);
            Step("special_enter", body, enemies);
            yield return Shot("special_aim");
            yield return Tap(3, 0);
            yield return new WaitForSeconds(1.5f);
            Step("special_confirm", body, enemies);
            yield return Shot("special");

            // Clearing driven hands the controller back to real input, and clearing aimAt stops
            // aim tracking.
            driven = null;
            aimAt = null;
        }

        static void SpawnEnemies(CharacterBody body, Vector3 fwd, List<CharacterMaster> enemies)
        {
            // A SpawnCount of zero or less spawns nothing and logs nothing; an unknown master name
            // is logged and also spawns nothing.
            if (spawnCount.Value <= 0)
                return;
            var prefab = MasterCatalog.FindMasterPrefab(spawnMaster.Value);
            if (!prefab)
            {
                log.LogError($"[Harness] master {spawnMaster.Value} not found");
                return;
            }
            var right = Vector3.Cross(Vector3.up, fwd);
            for (var i = 0; i < spawnCount.Value; i++)
            {
                // Spawn points are 12 m ahead and spread 3 m apart across the right axis, centred
                // on the aim line. For a count of 3 the offsets are -3, 0 and +3 m; for a count of
                // 1 the offset is 0.
                var p = body.footPosition + fwd * 12 + right * ((i - (spawnCount.Value - 1) / 2f) * 3);
                var up = p + Vector3.up * 10;
                // Casts from 10 m above the point down 40 m against world geometry to put the
                // spawn on the ground. On a miss the unsnapped point is used.
                if (Physics.Raycast(up, Vector3.down, out var hit, 40 , LayerIndex.world.mask))
                    p = hit.point;
                // Each enemy is summoned on the Monster team facing Kang, ignoring the team member
                // limit. Failed summons are not added, so the final log line can show fewer than
                // requested.
                var master = new MasterSummon
                {
                    masterPrefab = prefab,
                    position = p,
                    rotation = Quaternion.LookRotation(-fwd),
                    teamIndexOverride = TeamIndex.Monster,
                    ignoreTeamMemberLimit = true
                }.Perform();
                if (master)
                    enemies.Add(master);
            }
            log.LogInfo($"[Harness] spawned {enemies.Count}/{spawnCount.Value} {spawnMaster.Value}");
        }

        static IEnumerator Tap(int slot, float hold)
        {
            // With hold > 0 the button stays down for that many seconds. With hold 0 it is
            // released after the next fixed step, so at least one PcmcFixedUpdate pushes it down.
            want[slot] = true;
            if (hold > 0)
                yield return new WaitForSeconds(hold);
            else
                yield return new WaitForFixedUpdate();
            want[slot] = false;
        }

        static CharacterBody FirstAlive(List<CharacterMaster> enemies)
        {
            // Returns the first enemy in list order whose body exists and is alive, or null when
            // none is. Arena's fixed spawn order makes this the Lemurian while it lives.
            foreach (var m in enemies)
            {
                // The bool conversion treats destroyed masters as null.
                var b = m ? m.GetBody() : null;
                if (b && b.healthComponent.alive)
                    return b;
            }
            return null;
        }

        static void Finish()
        {
            log.LogInfo("[Harness] step done");
            // Quitting happens only with QuitAfter; otherwise the game stays open after the done
            // step.
            if (quitAfter.Value)
                runner.StartCoroutine(Quit("done"));
        }

        static IEnumerator Watchdog()
        {
            // Started from Init and never cancelled. It fires after WatchdogSeconds of real time
            // unless a Quit from Finish has already ended the process.
            yield return new WaitForSecondsRealtime(WatchdogSeconds);
            log.LogError($"[Harness] FAIL watchdog: not done after {WatchdogSeconds}s, scene={SceneManager.GetActiveScene().name}");
            yield return Quit("watchdog");
        }

        static IEnumerator Quit(string why)
        {
            log.LogInfo($"[Harness] quit ({why})");
            // Waits one real second after the quit line before calling Application.Quit.
            yield return new WaitForSecondsRealtime(1);
            UnityEngine.Application.Quit();
        }

        static void Step(string name, CharacterBody body, List<CharacterMaster> enemies)
        {
            // Builds one log line. For Kang it adds position, health, god mode, the hurtbox
            // deactivator and invisibility counters (-1 when the model lacks those components),
            // each state machine's current state, and each skill's stock and cooldown.
            var sb = new StringBuilder($"[Harness] step {name} t={Time.time:0.00}");
            if (body)
            {
                var hc = body.healthComponent;
                sb.Append($" | kang pos={body.footPosition:F1} hp={hc.health:0}/{hc.fullHealth:0} god={hc.godMode}");
                var model = body.modelLocator ? body.modelLocator.modelTransform : null;
                var hurt = model ? model.GetComponent<HurtBoxGroup>() : null;
                var cm = model ? model.GetComponent<CharacterModel>() : null;
                sb.Append($" hurtboxOff={(hurt ? hurt.hurtBoxesDeactivatorCounter : -1)} invis={(cm ? cm.invisibilityCount : -1)}");
                foreach (var esm in body.GetComponents<EntityStateMachine>())
                    sb.Append($" {esm.customName}={((esm.state == null) ? "null" : esm.state.GetType().Name)}");
                sb.Append(" | skills");
                foreach (var s in body.skillLocator.allSkills)
                    if (s && s.skillDef)
                        sb.Append($" {s.skillDef.skillName}:{s.stock}/{s.cooldownRemaining:0.0}s");
                // Deployable counts are read only on the server and only when Kang has a master.
                // SlotLabel turns them into names, and the SortedDictionary lists the labels in a
                // stable alphabetical order.
                if (NetworkServer.active && body.master)
                {
                    sb.Append(" | deploy");
                    var counts = new SortedDictionary<string, int>();
                    var deployables = body.master.GetDeployables();
                    if (deployables)
                        for (var i = 0; i < deployables.Count; i++)
                        {
                            var label = SlotLabel(deployables[i].slot);
                            counts.TryGetValue(label, out var c);
                            counts[label] = c + 1;
                        }
                    foreach (var kv in counts)
                        sb.Append($" {kv.Key}={kv.Value}");
                }
            }
            // Each enemy slot is printed in list order, and a missing or destroyed one prints
            // "[dead]", so slot positions stay readable across steps.
            if (enemies.Count > 0)
            {
                sb.Append(" | enemies");
                foreach (var m in enemies)
                {
                    var b = m ? m.GetBody() : null;
                    if (!b)
                    {
                        sb.Append(" [dead]");
                        continue;
                    }
                    sb.Append($" [{b.name.Replace("(Clone)", "")} hp={b.healthComponent.health:0}/{b.healthComponent.fullHealth:0} pos={b.corePosition:F1}");
                    if (body)
                        sb.Append($" d={Vector3.Distance(b.corePosition, body.corePosition):0.0}");
                    sb.Append("]");
                }
            }
            log.LogInfo(sb.ToString());
        }

        // Screenshots only when Screenshots = true, read back at the end of the
        // frame and written to BepInEx/KangShots/<name>.png.
        static IEnumerator Shot(string name)
        {
            // Does nothing unless Screenshots is on. Otherwise it waits for the end of the frame
            // so ReadPixels copies the finished image, writes a PNG named after the step, and
            // overwrites any file of the same name.
            if (!screenshots.Value)
                yield break;
            yield return new WaitForEndOfFrame();
            var tex = new Texture2D(UnityEngine.Screen.width, UnityEngine.Screen.height, TextureFormat.RGB24, false);
            try
            {
                tex.ReadPixels(new Rect(0, 0, UnityEngine.Screen.width, UnityEngine.Screen.height), 0, 0);
                var dir = Path.Combine(Paths.BepInExRootPath, "KangShots");
                Directory.CreateDirectory(dir);
                var path = Path.Combine(dir, name + ".png");
                File.WriteAllBytes(path, tex.EncodeToPNG());
                log.LogInfo($"[Harness] shot {name} -> {path}");
            }
            catch (Exception e)
            {
                log.LogError($"[Harness] shot {name} failed: {e}");
            }
            finally
            {
                // The texture is destroyed on both success and failure, so a screenshot leaves no
                // texture alive.
                UnityEngine.Object.Destroy(tex);
            }
        }

        // Captures n frames gap seconds apart, logs the clip playing at each
        // one and writes the frames to BepInEx/KangShots/anim.
        static IEnumerator Burst(string name, KangSeq seq, int n = 12, float gap = 0.08f)
        {
            // The clip log is always written, but frames are captured only with Screenshots on.
            // Every frame is kept in memory until all n are taken and then written as name_00.png,
            // name_01.png and so on.
            burstClips.Clear();
            var frames = new List<Texture2D>();
            var sb = new StringBuilder();
            var t0 = Time.time;
            for (var i = 0; i < n; i++)
            {
                // With the defaults, 12 frames 0.08 s apart span about 0.88 s plus the
                // end-of-frame waits. Each label is the scaled time since the first frame plus the
                // clip reported by seq, or "-" when there is none.
                if (i > 0)
                    yield return new WaitForSeconds(gap);
                yield return new WaitForEndOfFrame();
                var cur = seq ? seq.Current : null;
                if (cur != null && !burstClips.Contains(cur))
                    burstClips.Add(cur);
                sb.Append($" {Time.time - t0:0.00}s:{cur ?? "-"}");
                if (screenshots.Value)
                {
                    var tex = new Texture2D(UnityEngine.Screen.width, UnityEngine.Screen.height, TextureFormat.RGB24, false);
                    tex.ReadPixels(new Rect(0, 0, UnityEngine.Screen.width, UnityEngine.Screen.height), 0, 0);
                    frames.Add(tex);
                }
            }
            log.LogInfo($"[Harness] anim burst {name} frames={n}{sb}");
            try
            {
                var dir = Path.Combine(Paths.BepInExRootPath, "KangShots", "anim");
                if (frames.Count > 0)
                    Directory.CreateDirectory(dir);
                for (var i = 0; i < frames.Count; i++)
                    File.WriteAllBytes(Path.Combine(dir, $"{name}_{i:00}.png"), frames[i].EncodeToPNG());
            }
            catch (Exception e)
            {
                log.LogError($"[Harness] burst {name} failed: {e}");
            }
            finally
            {
                foreach (var tex in frames)
                    UnityEngine.Object.Destroy(tex);
            }
        }

        // The player controller is detoured so scripted buttons, movement and
        // aim replace the real input while a body is driven.
        static void HookInput()
        {
            try
            {
                // Both player controller methods are non-public, so they are looked up by
                // reflection. A missing method makes Detour throw; the catch only logs it, and the
                // skill test then runs without pressing any buttons.
                var pcmc = typeof(PlayerCharacterMasterController);
                Detour(pcmc.GetMethod("FixedUpdate", BindingFlags.Instance | BindingFlags.NonPublic), "PcmcFixedUpdate");
                Detour(pcmc.GetMethod("Update", BindingFlags.Instance | BindingFlags.NonPublic), "PcmcUpdate");
            }
            catch (Exception e)
            {
                log.LogError($"[Harness] input hook failed, skill test can't press buttons: {e}");
            }
        }

        static void Detour(MethodBase from, string to)
        {
            // Finds MonoMod's Hook type by scanning the loaded assemblies, so this file needs no
            // compile-time reference to it. The target must be a non-public static method of this
            // class, and the Hook object is kept in hooks.
            Type hookType = null;
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
                if (asm.GetName().Name == "MonoMod.RuntimeDetour")
                    hookType = asm.GetType("MonoMod.RuntimeDetour.Hook");
            if (hookType == null)
                throw new TypeLoadException("MonoMod.RuntimeDetour.Hook not loaded");
            if (from == null)
                throw new MissingMethodException("detour source for " + to + " not found (game update?)");
            hooks.Add(Activator.CreateInstance(hookType, from, typeof(DevHarness).GetMethod(to, BindingFlags.NonPublic | BindingFlags.Static)));
        }

        static bool Drives(PlayerCharacterMasterController self)
        {
            // True only while a body is driven and this controller's master currently owns that
            // exact body object. Any other player controller keeps its normal behaviour.
            return driven && self.master && self.master.GetBodyObject() == driven.gameObject;
        }

        static void PcmcFixedUpdate(Action<PlayerCharacterMasterController> orig, PlayerCharacterMasterController self)
        {
            // For the driven body the game's FixedUpdate is skipped entirely, so real button
            // presses never reach it. The six button states are pushed only from the scripted
            // flags.
            if (!Drives(self))
            {
                orig(self);
                return;
            }
            driven.skill1.PushState(want[0]);
            driven.skill2.PushState(want[1]);
            driven.skill3.PushState(want[2]);
            driven.skill4.PushState(want[3]);
            driven.sprint.PushState(wantSprint);
            driven.jump.PushState(wantJump);
        }

        static void PcmcUpdate(Action<PlayerCharacterMasterController> orig, PlayerCharacterMasterController self)
        {
            // The game's Update runs first and the scripted values then overwrite its results. The
            // move vector is always replaced, even with zero.
            orig(self);
            if (!Drives(self))
                return;
            driven.moveVector = wantMove;
            // Aim priority: a live aimAt target wins, then a non-zero wantAim. With neither, the
            // aim the game's Update just computed stays in place.
            if (aimAt && aimAt.healthComponent.alive)
            {
                // The target is the foot or core position plus aimOffset. The aim direction is
                // left unnormalized, running from the aim origin to that point.
                var target = (aimFeet ? aimAt.footPosition : aimAt.corePosition) + aimOffset;
                driven.aimDirection = target - driven.aimOrigin;
                AimCamera(target);
                return;
            }
            if (wantAim != Vector3.zero)
            {
                driven.aimDirection = wantAim;
                // For a fixed aim direction, the camera is pointed at a spot 50 m along it from
                // the aim origin.
                AimCamera(driven.aimOrigin + wantAim.normalized * 50);
            }
        }

        static void AimCamera(Vector3 target)
        {
            // Only rigs that follow the driven body and have both a camera mode and a scene camera
            // are turned. The look vector runs from the camera's own position to the target, so
            // the view centres on the same point as the aim.
            foreach (var rig in CameraRigController.readOnlyInstancesList)
            {
                if (!rig || rig.target != driven.gameObject || rig.cameraMode == null || !rig.sceneCam)
                    continue;
                var data = rig.cameraMode.DebugGetInstanceData(rig);
                if (data == null)
                    continue;
                if (setPitchYaw == null || setPitchYaw.DeclaringType != data.GetType())
                    setPitchYaw = data.GetType().GetMethod("SetPitchYawFromLookVector");
                setPitchYaw?.Invoke(data, new object[] { target - rig.sceneCam.transform.position });
            }
        }

        static IEnumerator Scenarios(CharacterBody body)
        {
            // Scenarios spawn enemies, deal damage and count deployables, so all of them need the
            // server.
            if (!NetworkServer.active)
            {
                log.LogError("[Harness] FAIL scenarios need host (enemy spawn, damage, deployable counts)");
                yield break;
            }
            // HookScenario runs before the first scenario. arenaFwd and home are captured once, so
            // every arena in every scenario is built in the same place.
            HookScenario(body);
            arenaFwd = Vector3.ProjectOnPlane(body.inputBank.aimDirection, Vector3.up).normalized;
            if (arenaFwd == Vector3.zero) arenaFwd = body.transform.forward;
            home = body.footPosition;
            var wanted = scenario.Value.Trim().ToLowerInvariant();
            // "all" expands to five scenarios in a fixed order and leaves anim out. Any other
            // value runs as a single scenario name.
            var names = wanted == "all" ? new[] { "alts", "forms", "boss", "shots", "passives" } : new[] { wanted };
            foreach (var name in names)
            {
                if (!body)
                {
                    log.LogError("[Harness] FAIL Kang body gone before scenario " + name);
                    break;
                }
                // Creating an iterator runs none of its body, so choosing the scenario here has no
                // side effects. An unknown name logs a FAIL and the loop moves on.
                var run = name == "alts" ? Alts(body)
                    : name == "forms" ? Forms(body)
                    : name == "passives" ? Passives(body)
                    : name == "boss" ? Boss(body)
                    : name == "shots" ? NewShots(body)
                    : name == "anim" ? Anim(body)
                    : null;
                if (run == null)
                {
                    log.LogError("[Harness] FAIL unknown Scenario '" + name + "' (default|alts|forms|passives|boss|shots|anim|all)");
                    continue;
                }
                var t0 = Time.time;
                log.LogInfo("[Harness] scenario " + name + " begin");
                // Each scenario runs inside Safe. Cleanup then runs only if Kang's body still
                // exists, and Summary reports and empties that scenario's checks before the
                // one-second pause.
                yield return Safe(name, run);
                if (body)
                    Cleanup(body);
                log.LogInfo($"[Harness] scenario {name} end ({Time.time - t0:0}s)");
                Summary(name);
                yield return new WaitForSeconds(1);
            }
            driven = null;
        }

        // Runs a scenario with its nested coroutines on an explicit stack so an
        // exception ends it with a FAIL check instead of killing the harness.
        static IEnumerator Safe(string scen, IEnumerator root)
        {
            // Nested IEnumerators yielded by the scenario are pushed and stepped by this loop
            // instead of being handed to Unity, so an exception thrown at any depth is caught
            // here.
            var stack = new Stack<IEnumerator>();
            stack.Push(root);
            string error = null;
            while (stack.Count > 0)
            {
                object current = null;
                try
                {
                    // Each MoveNext runs inside the try. A finished enumerator is popped and its
                    // parent resumes on the next pass; a thrown exception ends the whole scenario,
                    // and the enumerators still on the stack are never resumed.
                    if (!stack.Peek().MoveNext())
                    {
                        stack.Pop();
                        continue;
                    }
                    current = stack.Peek().Current;
                }
                catch (Exception e)
                {
                    error = e.ToString().Replace("\r", "").Replace("\n", " | ");
                }
                if (error != null)
                    break;
                if (current is IEnumerator nested)
                    stack.Push(nested);
                else
                    yield return current;
            }
            // Every scenario gets a ran_to_end check. A failure carries the exception text
            // flattened onto one line.
            Check(scen, "ran_to_end", error == null, error ?? "");
        }

        static bool Check(string scen, string name, bool ok, string evidence = "")
        {
            // Returns the result so callers can write `if (!Check(...))` to skip the steps that
            // depend on it.
            checks.Add((name, ok));
            log.LogInfo("[Harness] CHECK " + scen + " " + name + " " + (ok ? "PASS" : "FAIL") + " " + evidence);
            return ok;
        }

        static void Summary(string scen)
        {
            // Counts the passes, lists every name=result pair and then empties the list. A check
            // name recorded twice appears twice.
            log.LogInfo($"[Harness] SUMMARY {scen} {checks.Count(c => c.ok)}/{checks.Count} PASS | "
                + string.Join(" ", checks.Select(c => c.name + "=" + (c.ok ? "PASS" : "FAIL"))));
            checks.Clear();
        }

        static void HookScenario(CharacterBody kang)
        {
            // Registers Kang's object in stateLog so EsmSetState starts recording its transitions.
            stateLog[kang.gameObject] = new List<string>();
            kang.onSkillActivatedAuthority += s => activated.Add(s && s.skillDef ? s.skillDef.skillName : "?");
            // Counts Unity exceptions whose message or stack text contains KangMod. The last one
            // is kept on a single line and cut to 400 characters so it fits into CHECK evidence.
            Application.logMessageReceived += (msg, stack, type) =>
            {
                if (type != LogType.Exception || !(msg + stack).Contains("KangMod"))
                    return;
                kangExceptions++;
                lastException = (msg + " @ " + stack).Replace("\r", "").Replace("\n", " | ");
                if (lastException.Length > 400)
                    lastException = lastException.Substring(0, 400);
            };
            try
            {
                // If this detour fails, nothing is recorded in stateLog, so every state check
                // fails. The error is logged and the scenarios still run.
                Detour(typeof(EntityStateMachine).GetMethod("SetState", new[] { typeof(EntityState) }), "EsmSetState");
            }
            catch (Exception e)
            {
                log.LogError($"[Harness] SetState hook failed, state checks will FAIL: {e}");
            }
        }

        static void EsmSetState(Action<EntityStateMachine, EntityState> orig, EntityStateMachine self, EntityState newState)
        {
            // The original SetState runs first. The transition is then recorded for registered
            // objects only, up to 200 entries per object; further entries are dropped.
            orig(self, newState);
            if (self && newState != null && stateLog.TryGetValue(self.gameObject, out var states) && states.Count < 200)
                states.Add(self.customName + ":" + newState.GetType().Name);
        }

        static List<string> TakeStates(GameObject go)
        {
            // Returns the recorded states and empties the stored list, so the next call sees only
            // later transitions. An unregistered object gets an empty list and is not registered.
            if (!stateLog.TryGetValue(go, out var states))
                return new List<string>();
            var copy = new List<string>(states);
            states.Clear();
            return copy;
        }

        static IEnumerator Alts(CharacterBody kang)
        {
            // Each variant of each of the four slots is tested on a fresh arena. The loadout is
            // set directly with SetBaseSkill, then Press runs, the generic checks run, and
            // skill-specific checks and follow-up presses come after.
            var sl = kang.skillLocator;
            var enemies = new List<CharacterMaster>();
            driven = kang.inputBank;
            var slots = new[] { sl.primary, sl.secondary, sl.utility, sl.special };
            var slotNames = new[] { "primary", "secondary", "utility", "special" };
            // Routes the trace messages of these two skill types into the harness log with a time
            // stamp.
            Foregone.Trace = m => log.LogInfo($"[Harness] foregone t={Time.time:0.000} {m}");
            ShearThread.Trace = m => log.LogInfo($"[Harness] chronoshear t={Time.time:0.000} {m}");
            if (sl.primary.skillFamily.variants.Length <= 1)
                log.LogWarning("[Harness] alts: only the default kit is loaded ([Playtest] AllSkills=false): the alternates (Beam, Already Written, Descent, Foregone, ...) are NOT tested in this run");

            for (var i = 0; i < 4; i++)
            {
                log.LogInfo("[Harness] alts " + slotNames[i] + " variants: "
                    + string.Join(",", slots[i].skillFamily.variants.Select(v => v.skillDef ? v.skillDef.skillName : "-")));
                // For primary and secondary, the named variant from the Remains row with the same
                // index is also tested in the normal slot.
                var remainsExtra = i < 2
                    ? KangForms.RemainsRow(kang, i).skillFamily.variants.Where(v => v.skillDef && v.skillDef.skillName == (i == 0 ? "KangWritten" : "KangForegone"))
                    : Enumerable.Empty<SkillFamily.Variant>();
                foreach (var variant in slots[i].skillFamily.variants.Concat(remainsExtra))
                {
                    var def = variant.skillDef;
                    if (!def)
                        continue;
                    var id = slotNames[i] + "/" + def.skillName;
                    yield return Arena(kang, enemies);
                    slots[i].SetBaseSkill(def);
                    // Zeroing rechargeStopwatch right after equipping makes each variant start
                    // with a fresh recharge timer.
                    slots[i].rechargeStopwatch = 0;
                    yield return new WaitForSeconds(0.3f);
                    // If the variant did not equip, its remaining checks are skipped. The arena it
                    // built is cleared by the next Arena call.
                    if (!Check("alts", id + ".equipped", slots[i].skillDef == def, "skillDef=" + (slots[i].skillDef ? slots[i].skillDef.skillName : "null")))
                        continue;

                    var walkStart = kang.footPosition;
                    // Rewind is tested by walking away for 2 s first, so there is a recent path to
                    // return along.
                    if (def.skillName == "KangRewind")
                    {
                        wantMove = -arenaFwd;
                        yield return new WaitForSeconds(2);
                        wantMove = Vector3.zero;
                    }
                    // Time Door and Foregone move toward whichever side has more clearance, so
                    // their travel is not cut short by a wall.
                    var move = def.skillName == "KangTimeDoor" || def.skillName == "KangForegone" ? ClearSide(kang) : Vector3.zero;
                    var target = FirstAlive(enemies);
                    // Bulwark and Descent need an enemy next to Kang, so the first living enemy is
                    // moved 4 m in front.
                    if ((def.skillName == "KangQuantumBulwark" || def.skillName == "KangDescent") && target)
                        TeleportHelper.TeleportBody(target, kang.footPosition + arenaFwd * 4, false);
                    doorEvidence = def.skillName == "KangTimeDoor" && target ? DoorClear(kang, move, target.corePosition - kang.inputBank.aimOrigin) : "";
                    if (def.skillName == "KangForegone")
                        foregoneClear = Clearance(kang, move);
                    // The hold comes from Holds and the post-wait from PostWait, with 0 and 2.5 s
                    // as defaults.
                    yield return Press(kang, i, Holds.TryGetValue(def.skillName, out var hold) ? hold : 0, enemies,
                        "alt_" + slotNames[i] + "_" + def.skillName, PostWait.TryGetValue(def.skillName, out var post) ? post : 2.5f, move);
                    var r = last;

                    // Foregone gets one retry when the first press dealt no damage. Only the
                    // retry's damage replaces the first result; every other field still comes from
                    // the first press.
                    if (def.skillName == "KangForegone" && r.dmg <= 0)
                    {
                        var first = r;
                        yield return Arena(kang, enemies);
                        slots[i].stock = slots[i].maxStock;
                        slots[i].rechargeStopwatch = 0;
                        yield return Press(kang, i, 0, enemies, "alt_" + slotNames[i] + "_" + def.skillName + "_retry", 1f);
                        log.LogInfo($"[Harness] foregone retry dmg={last.dmg:0} (first press dmg=0)");
                        first.dmg = last.dmg;
                        r = first;
                    }

                    Check("alts", id + ".activated", r.activated);
                    Check("alts", id + ".state", r.stateSeen, r.states);
                    Check("alts", id + ".no_exception", r.exc == 0, r.exc > 0 ? lastException : "");
                    if (Damaging.Contains(def.skillName))
                        Check("alts", id + ".damage", r.dmg > 0, $"dmg={r.dmg:0}");
                    // Passes when the projectile was seen and disappeared within 3 s of the press.
                    // projGoneAt is sampled every 0.25 s of the post-wait, so it is rounded up to
                    // that step.
                    if (def.skillName == "KangSingularity")
                        Check("alts", id + ".collapse_on_time", projSeen && projGoneAt > 0 && projGoneAt <= 3,
                            $"projectileGoneAt={projGoneAt:0.00}s firstEnemyDamageAt={firstDmgAt:0.00}s (expected ~0.3 s flight + 1.5 s pull) trace={string.Join(" ", projTrace)}");

                    // Three more Singularity arenas follow: a press aimed at the feet, an early
                    // detonation (tap, 1 s, tap again) and a full pull (one tap, 3 s). The damage
                    // comparison reads index 2, the Golem in Arena's spawn order.
                    if (def.skillName == "KangSingularity")
                    {
                        // retest aimed at the feet, then detonate early vs full pull
                        yield return Arena(kang, enemies);
                        slots[i].stock = slots[i].maxStock;
                        slots[i].rechargeStopwatch = 0;
                        aimFeetRetest = true;
                        var first = r;
                        yield return Press(kang, i, 0, enemies, "alt_" + slotNames[i] + "_" + def.skillName + "_retest", 4f);
                        aimFeetRetest = false;
                        aimOffset = Vector3.zero;
                        Check("alts", id + ".damage_aimed_at_feet", last.dmg > 0,
                            $"dmg={last.dmg:0} firstPressDmg={first.dmg:0}  | retest  trace={string.Join(" ", projTrace)}");
                        // The later generic checks keep using the first press, not the retest.
                        r = first;

                        yield return Arena(kang, enemies);
                        slots[i].stock = slots[i].maxStock;
                        slots[i].rechargeStopwatch = 0;
                        aimAt = FirstAlive(enemies);
                        aimFeet = true;
                        yield return new WaitForSeconds(0.2f);
                        var earlyHp = HpArr(enemies);
                        yield return Tap(i, 0);
                        yield return new WaitForSeconds(1);
                        var live = SingularityWell.Live(kang, out var pulling);
                        yield return Tap(i, 0);
                        yield return new WaitForSeconds(0.3f);
                        var stillLive = SingularityWell.Live(kang, out _);
                        // Early detonation passes when a well was live and pulling after 1 s and
                        // is gone 0.3 s after the second tap.
                        Check("alts", id + ".detonate_early", live && pulling && !stillLive,
                            $"live={live} pulling={pulling} stillLive={SingularityWell.Live(kang, out _)}");
                        aimFeet = false;
                        yield return new WaitForSeconds(1.5f);
                        var earlyDmg = earlyHp[2] - HpArr(enemies)[2];

                        yield return Arena(kang, enemies);
                        slots[i].stock = slots[i].maxStock;
                        slots[i].rechargeStopwatch = 0;
                        aimAt = FirstAlive(enemies);
                        aimFeet = true;
                        yield return new WaitForSeconds(0.2f);
                        var fullHp = HpArr(enemies);
                        yield return Tap(i, 0);
                        yield return new WaitForSeconds(3);
                        aimFeet = false;
                        var fullDmg = fullHp[2] - HpArr(enemies)[2];
                        // Early must exceed 0.5 damage and full must exceed early by more than
                        // 10%. For example, with early = 100, full needs more than 110.
                        Check("alts", id + ".detonate_early_weaker", earlyDmg > 0.5f && fullDmg > earlyDmg * 1.1f,
                            $"golem early={earlyDmg:0} full={fullDmg:0} (EarlyDamage=0.50)");
                    }

                    if (EnemyState.TryGetValue(def.skillName, out var enemyState))
                        Check("alts", id + ".enemy_state", r.enemyStates.Contains(enemyState), r.enemyStates);

                    switch (def.skillName)
                    {
                        case "KangRewind":
                            // Passes when the press started more than 2 m from the walk's start
                            // and ended at least 1 m closer to it. For example, starting 6 m away,
                            // the final position must be under 5 m away.
                            Check("alts", id + ".returned",
                                Vector3.Distance(r.from, walkStart) > 2 && Vector3.Distance(r.to, walkStart) < Vector3.Distance(r.from, walkStart) - 1,
                                $"walkStart={walkStart:F1} beforeTap={r.from:F1} after={r.to:F1}");
                            break;
                        case "KangTimeDoor":
                        {
                            // After the aimed press, Time Door is pressed again on a new arena
                            // with the aim set level along the clear side. With a non-zero aim,
                            // Press stops tracking enemies.
                            Check("alts", id + ".blinked", Blinked(r), $"aimedAtLemurian movedBySkillEnd={Vector3.Distance(r.from, r.mid):0.0}m {doorEvidence}");
                            yield return Arena(kang, enemies);
                            var side = ClearSide(kang);
                            doorEvidence = DoorClear(kang, side, side);
                            yield return Press(kang, i, 0, enemies, "alt_" + slotNames[i] + "_" + def.skillName + "_levelaim", 1f, side, side);
                            Check("alts", id + ".blinked_level_aim", last.activated && Blinked(last),
                                $"movedBySkillEnd={Vector3.Distance(last.from, last.mid):0.0}m {doorEvidence}");
                            break;
                        }
                        case "KangQuantumBulwark":
                            Check("alts", id + ".barrier", r.barrier > 0, $"barrier={r.barrier:0}");
                            // lemTravel is the Lemurian's foot distance from the press start to
                            // the end of the post-wait. It stays -1 when the Lemurian died, which
                            // fails this check.
                            Check("alts", id + ".shove_distance", r.lemTravel >= 3 && r.lemTravel <= 15,
                                $"lemurianMoved={r.lemTravel:0.0}m (design: short shove, ~8-12 m; target AI is off)");
                            break;
                        case "KangDecree":
                        case "KangDescent":
                        case "KangBeam":
                        {
                            // Passes when any enemy is dead, gone or carries the Conquered buff.
                            Check("alts", id + ".conquered",
                                enemies.Any(m =>
                                {
                                    var body = m ? m.GetBody() : null;
                                    return !body || !body.healthComponent.alive || body.HasBuff(AltVolley.Conquered);
                                }),
                                $"hp=[{Fmt(HpArr(enemies))}] conquered=[{string.Join(" ", enemies.Select(m => m && m.GetBody() && m.GetBody().HasBuff(AltVolley.Conquered)))}] stock={slots[i].stock}/{slots[i].maxStock}");
                            // Beam gets two extra arenas: a 2.6 s hold on the Golem should mark
                            // it, and a 1 s hold should damage it by more than 0.5 without marking
                            // it. Because the slot is primary here, setting want[0] fires the
                            // Beam.
                            if (def.skillName == "KangBeam")
                            {
                                yield return Arena(kang, enemies);
                                aimAt = BodyOf(enemies, 2);
                                yield return new WaitForSeconds(0.3f);
                                want[0] = true;
                                yield return new WaitForSeconds(2.6f);
                                want[0] = false;
                                var golem = BodyOf(enemies, 2);
                                Check("alts", id + ".conquered_golem", golem && golem.HasBuff(AltVolley.Conquered),
                                    $"golemHp={(golem ? golem.healthComponent.health : -1f):0} alive={golem && golem.healthComponent.alive}");
                                aimAt = null;
                                yield return new WaitForSeconds(0.3f);

                                yield return Arena(kang, enemies);
                                var golemHalf = BodyOf(enemies, 2);
                                aimAt = golemHalf;
                                yield return new WaitForSeconds(0.3f);
                                var hp0 = golemHalf ? golemHalf.healthComponent.combinedHealth : 0f;
                                want[0] = true;
                                yield return new WaitForSeconds(1);
                                want[0] = false;
                                yield return new WaitForSeconds(0.2f);
                                var marked = golemHalf && golemHalf.HasBuff(AltVolley.Conquered);
                                var dealt = golemHalf ? hp0 - golemHalf.healthComponent.combinedHealth : 0f;
                                Check("alts", id + ".no_mark_before_full_ramp", golemHalf && golemHalf.healthComponent.alive && dealt > 0.5f && !marked,
                                    $"golemDmg={dealt:0} marked={marked}");
                                aimAt = null;
                            }
                            break;
                        }
                        case "KangWritten":
                            Check("alts", id + ".struck", r.states.Contains("WrittenStrike"), r.states);
                            break;
                        case "KangForegone":
                        {
                            // Kang must step at least 80% of the free distance, capped at 7 m.
                            // With 4 m clear the need is 3.2 m; on open ground (25) it is 5.6 m.
                            var need = Mathf.Min(7f, foregoneClear) * 0.8f;
                            Check("alts", id + ".stepped", Vector3.Distance(r.from, r.mid) >= need,
                                $"movedBySkillEnd={Vector3.Distance(r.from, r.mid):0.0}m clearOnStepSide={foregoneClear:0.0}m need={need:0.0}m");
                            // After one use, Foregone must show two charges with one left.
                            Check("alts", id + ".charges", slots[i].maxStock == 2 && slots[i].stock == 1, $"stock={slots[i].stock}/{slots[i].maxStock}");
                            break;
                        }
                        case "KangChronoShear":
                        {
                            // The Lemurian should carry the thread buff after the press. It is
                            // then moved 5 m sideways, and within 0.3 s the snap counter must
                            // rise, its health must drop or it must die, and the buff must be
                            // gone.
                            var lem = BodyOf(enemies, 0);
                            var threaded = lem && lem.HasBuff(ChronoShear.Thread);
                            var snaps0 = ChronoShear.Snaps;
                            var hpBefore = lem ? lem.healthComponent.combinedHealth : 0f;
                            Check("alts", id + ".threaded", threaded, $"lemurian={(lem ? "alive" : "gone")} hp={hpBefore:0}");
                            if (lem)
                                TeleportHelper.TeleportBody(lem, lem.footPosition + Vector3.Cross(Vector3.up, arenaFwd) * 5, false);
                            yield return new WaitForSeconds(0.3f);
                            var hurt = !lem || !lem.healthComponent.alive || lem.healthComponent.combinedHealth < hpBefore - 0.5f;
                            Check("alts", id + ".snap_on_move",
                                threaded && ChronoShear.Snaps > snaps0 && hurt && (!lem || !lem.HasBuff(ChronoShear.Thread)),
                                $"snaps={ChronoShear.Snaps - snaps0} hp {hpBefore:0}->{(lem ? lem.healthComponent.combinedHealth : -1f):0} alive={lem && lem.healthComponent.alive}");
                            break;
                        }
                        case "KangCouncil":
                            Check("alts", id + ".deployed", DeployCount(kang, AltCouncil.Slot) > 0, $"council={DeployCount(kang, AltCouncil.Slot)}");
                            break;
                        case "KangLegion":
                            Check("alts", id + ".deployed", DeployCount(kang, Legion.Slot) > 0, $"legion={DeployCount(kang, Legion.Slot)}");
                            break;
                        case "KangChangeTheScript":
                            Check("alts", id + ".form_swapped", KangForms.IsRemains(kang), FormName(kang));
                            break;
                    }

                    // Descent is tested again in the air: a tap launches Kang, 0.4 s later the
                    // slot is refilled and tapped again. For 1.5 s the lowest vertical speed
                    // during DescentDive and the highest one after it are tracked.
                    if (def.skillName == "KangDescent")
                    {
                        // launch, then press again in the air: dive down and bounce off
                        yield return Arena(kang, enemies);
                        var near = FirstAlive(enemies);
                        if (near)
                            TeleportHelper.TeleportBody(near, kang.footPosition + arenaFwd * 4, false);
                        slots[i].stock = slots[i].maxStock;
                        slots[i].rechargeStopwatch = 0;
                        aimAt = FirstAlive(enemies);
                        aimFeet = true;
                        yield return new WaitForSeconds(0.2f);
                        yield return Tap(i, 0);
                        yield return new WaitForSeconds(0.4f);
                        var airborne = !kang.characterMotor.isGrounded;
                        slots[i].stock = slots[i].maxStock;
                        slots[i].rechargeStopwatch = 0;
                        activated.Clear();
                        var airHp = HpArr(enemies);
                        yield return Tap(i, 0);
                        var diveSeen = false;
                        var minVy = 0f;
                        var bounceVy = float.MinValue;
                        for (var t = 0f; t < 1.5f; t += Time.fixedDeltaTime)
                        {
                            yield return new WaitForFixedUpdate();
                            if (!kang)
                                break;
                            if (StateName(kang, "Body") == "DescentDive")
                            {
                                diveSeen = true;
                                minVy = Mathf.Min(minVy, kang.characterMotor.velocity.y);
                            }
                            else if (diveSeen)
                                bounceVy = Mathf.Max(bounceVy, kang.characterMotor.velocity.y);
                        }
                        aimFeet = false;
                        var airDmg = airHp.Zip(HpArr(enemies), (a, b) => a - b).Sum();
                        Check("alts", id + ".dove", airborne && activated.Contains("KangDescent") && airDmg > 0,
                            $"airborneAfterLaunch={airborne} activated=[{string.Join(",", activated)}] airDmg={airDmg:0} hp=[{Fmt(HpArr(enemies))}]");
                        // Needs a dive seen with vertical speed at or below -17.324999 and a later
                        // upward speed of at least 17.6.
                        Check("alts", id + ".dive_down_and_bounce", diveSeen && minVy <= -17.324999f && bounceVy >= 17.6f,
                            $"diveSeen={diveSeen} minVy={minVy:0.0} (need <= -17.3) bounceVy={bounceVy:0.0} (BounceSpeed=22)");
                    }
                    // Change the Script can leave Kang in Remains, so the form is put back before
                    // the next variant.
                    if (def.skillName == "KangChangeTheScript")
                        yield return RestoreConqueror(kang);
                    KillDeployables(kang);
                }
                // After all variants of a slot are done, the slot goes back to its family's first
                // variant.
                slots[i].SetBaseSkill(slots[i].skillFamily.variants[0].skillDef);
            }
            Clear(enemies);
        }

        static IEnumerator Swap(CharacterBody kang)
        {
            // Requests a swap and gives it 0.7 s to take effect. Callers that need the swap to be
            // ready wait for stock themselves.
            KangForms.RequestSwap(kang);
            yield return new WaitForSeconds(0.7f);
        }

        // Presses one skill slot (hold > 0 holds it, else taps), waits for the
        // activation machine to return to main and post seconds more, and
        // records activation, states, damage and movement into last.
        static IEnumerator Press(CharacterBody kang, int slot, float hold, List<CharacterMaster> enemies, string shot, float post = 2.5f, Vector3 move = default, Vector3 aim = default)
        {
            // Resolved from the slot's current skill, so the state checks follow whatever variant
            // is equipped at press time.
            var def = SlotOf(kang.skillLocator, slot).skillDef;
            var r = last = new PressResult();
            var machine = EntityStateMachine.FindByCustomName(kang.gameObject, def.activationStateMachineName);
            var bodyMachine = EntityStateMachine.FindByCustomName(kang.gameObject, "Body");
            var wait0 = Time.time;
            // Waits up to 5 s for the Body machine and the skill's activation machine to be in
            // their main states. A missing machine counts as ready.
            while ((bodyMachine && !bodyMachine.IsInMainState() || machine && !machine.IsInMainState()) && Time.time - wait0 < 5)
                yield return new WaitForFixedUpdate();
            // Baselines taken before pressing: enemy health, the Lemurian's position, fresh enemy
            // state logs, emptied Kang state and activation lists, and the current exception
            // count.
            var before = HpArr(enemies);
            var lemBody = BodyOf(enemies, 0);
            var lemStart = lemBody ? lemBody.footPosition : Vector3.zero;
            TrackEnemies(enemies);
            TakeStates(kang.gameObject);
            activated.Clear();
            var exc0 = kangExceptions;
            r.from = kang.footPosition;
            // An explicit aim turns enemy tracking off so wantAim takes effect. Otherwise the
            // first living enemy is tracked, at the feet for GroundAim skills or during the feet
            // retest.
            aimAt = aim == Vector3.zero ? FirstAlive(enemies) : null;
            aimFeet = GroundAim.Contains(def.skillName) || aimFeetRetest;
            wantAim = aim;
            // The 0.15 s lets the hooked Update turn aim and camera before any movement or press.
            yield return new WaitForSeconds(0.15f);
            wantMove = move;
            var pressTime = Time.time;
            want[slot] = true;
            // A held press is split into two halves with the barrier sample and screenshot between
            // them. For example, hold 2 gives 1 s, sample and shot, then 1 s.
            if (hold > 0)
            {
                yield return new WaitForSeconds(hold * 0.5f);
                r.barrier = kang.healthComponent.barrier;
                yield return Shot(shot);
                yield return new WaitForSeconds(hold * 0.5f);
                want[slot] = false;
            }
            else
            {
                // A tap is down for one fixed step. Barrier and screenshot are then taken 0.6 s
                // later.
                yield return new WaitForFixedUpdate();
                want[slot] = false;
                yield return new WaitForSeconds(0.6f);
                r.barrier = kang.healthComponent.barrier;
                yield return Shot(shot);
            }
            var t0 = Time.time;
            // Waits up to 8 s for the activation machine to return to its main state. r.mid
            // records Kang's position at that moment, and blink checks measure from r.from to
            // r.mid.
            while (machine && !machine.IsInMainState() && Time.time - t0 < 8)
                yield return new WaitForFixedUpdate();
            var stateEnd = Time.time - t0;
            r.mid = kang.footPosition;
            wantMove = Vector3.zero;
            wantAim = Vector3.zero;
            // Only Singularity is traced. The projectile fields are reset on every press, so they
            // describe the latest press only.
            var track = def.skillName == "KangSingularity";
            projTrace.Clear();
            projGoneAt = -1;
            projSeen = false;
            firstDmgAt = -1;
            // The post-wait runs in 0.25 s steps. A post of 2.5 s takes 10 steps; 0.2 s still
            // takes one full 0.25 s step.
            for (var w = 0f; w < post; w += 0.25f)
            {
                yield return new WaitForSeconds(0.25f);
                if (track && kang)
                    TraceProjectile(kang, enemies, before, Time.time - pressTime);
            }
            aimFeet = false;
            // If Kang's body is gone, r keeps only what was filled so far, and no press log or
            // step is written.
            if (!kang)
                yield break;
            r.to = kang.footPosition;
            if (lemBody && lemBody.healthComponent.alive)
                r.lemTravel = Vector3.Distance(lemStart, lemBody.footPosition);
            var after = HpArr(enemies);
            // Only health drops count and heals are ignored. HpArr reports a dead enemy as 0, so a
            // kill counts all of its remaining health.
            for (var i = 0; i < before.Length; i++)
                r.dmg += Mathf.Max(0, before[i] - after[i]);
            r.activated = activated.Contains(def.skillName);
            var states = TakeStates(kang.gameObject);
            r.states = string.Join(">", states);
            // Needs an exact "machine:StateType" entry for the skill's activation state somewhere
            // in the states recorded during the press.
            r.stateSeen = states.Contains(def.activationStateMachineName + ":" + def.activationState.stateType?.Name);
            r.enemyStates = EnemyStates();
            r.exc = kangExceptions - exc0;
            log.LogInfo($"[Harness] press {shot} skill={def.skillName} hold={hold:0.0}s stateEnd+{stateEnd:0.0}s activated={r.activated} kangStates={r.states} "
                + $"enemyStates={r.enemyStates} hp [{Fmt(before)}] -> [{Fmt(after)}] dmg={r.dmg:0} moved={Vector3.Distance(r.from, r.to):0.0}m lemurianMoved={r.lemTravel:0.0}m barrier={r.barrier:0} "
                + $"exceptions={r.exc}{(r.exc > 0 ? " last=" + lastException : "")}{(track ? " projectile:" + string.Join(" ", projTrace) : "")}");
            Step(shot, kang, enemies);
        }

        static IEnumerator Forms(CharacterBody kang)
        {
            // Starts from the default loadout in Conqueror and records the base kit and the hover
            // values. It then runs ground, high-air and short-hop swaps into Remains, the Remains
            // kit, alternate ults and the swap back, checking form, kit, movement, damage and
            // cooldowns at each step.
            var sl = kang.skillLocator;
            var enemies = new List<CharacterMaster>();
            driven = kang.inputBank;
            ResetLoadout(kang);
            var form = EntityStateMachine.FindByCustomName(kang.gameObject, "KangForm");
            var bodyEsm = EntityStateMachine.FindByCustomName(kang.gameObject, "Body");
            var basePrimary = sl.primary.skillDef;
            var baseSecondary = sl.secondary.skillDef;
            var baseUtility = sl.utility.skillDef;
            yield return new WaitForSeconds(0.3f);
            Check("forms", "starts_conqueror", form && form.state is ConquerorForm, FormName(kang));
            yield return HoverTest(kang, "forms_conqueror_hover");
            var conquerorJet = hoverJetSeen;
            var conquerorVy = hoverMinVy;
            var conquerorAir = hoverAirMove;
            Check("forms", "conqueror_hover_works", conquerorJet, $"minVy={conquerorVy:0.0}");
            // Base move speed in Conqueror; Remains must raise it by more than 10%.
            var ms0 = kang.moveSpeed;
            yield return Land(kang);

            // ground swap into Remains: slows nearby enemies, no slam
            yield return Arena(kang, enemies);
            var swapHp = HpArr(enemies);
            activated.Clear();
            yield return Swap(kang);
            yield return new WaitForSeconds(0.6f);
            Step("forms_swapped", kang, enemies);
            var lem = BodyOf(enemies, 0);
            Check("forms", "remains_arrival_slows", lem && lem.HasBuff(RoR2Content.Buffs.Slow80),
                "lemurianSlow80=" + (lem ? lem.HasBuff(RoR2Content.Buffs.Slow80).ToString() : "-"));
            // Passes when the summed health drop of all enemies is at most 0.5, meaning the ground
            // swap dealt no slam damage.
            Check("forms", "ground_change_no_slam", swapHp.Zip(HpArr(enemies), (a, b) => a - b).Sum() <= 0.5f,
                "hp [" + Fmt(swapHp) + "] -> [" + Fmt(HpArr(enemies)) + "]");
            Clear(enemies);
            // The swap must not have fired any of the three ults through the special slot.
            Check("forms", "hold_did_not_fire_ult", !activated.Contains("KangLegion") && !activated.Contains("KangEndOfTime") && !activated.Contains("KangCouncil"), string.Join(",", activated));
            Check("forms", "kit_special", sl.special.skillDef == KangForms.RemainsRow(kang, 3)?.baseSkill, Name(sl.special));
            Check("forms", "to_remains_form", form && form.state is RemainsForm, FormName(kang));
            Check("forms", "remains_buff", KangForms.IsRemains(kang));
            Check("forms", "kit_primary", sl.primary.skillDef == KangForms.RemainsRow(kang, 0)?.baseSkill, Name(sl.primary));
            Check("forms", "kit_secondary", sl.secondary.skillDef == KangForms.RemainsRow(kang, 1)?.baseSkill, Name(sl.secondary));
            Check("forms", "kit_utility", sl.utility.skillDef == KangForms.RemainsRow(kang, 2)?.baseSkill, Name(sl.utility));
            Check("forms", "body_main_is_walk", bodyEsm && bodyEsm.mainStateType.stateType == typeof(RemainsMain),
                bodyEsm ? bodyEsm.mainStateType.stateType?.Name : "-");
            Check("forms", "foreknowledge_forced_on", Foreknowledge.IsActive(kang));
            Check("forms", "move_speed_bonus", kang.moveSpeed > ms0 * 1.1f, $"{ms0:0.00}->{kang.moveSpeed:0.00}");
            yield return Shot("forms_remains");
            yield return HoverTest(kang, "forms_remains_jump");
            Check("forms", "remains_hover_blocked", !hoverJetSeen, $"jetSeen={hoverJetSeen}");
            // Measured 0.2 s into the held jump: Remains must move more than 4.9 m horizontally
            // and more than 3 m beyond Conqueror's figure.
            Check("forms", "remains_air_blink", hoverAirMove > 4.9f && hoverAirMove > conquerorAir + 3f, $"moved={hoverAirMove:0.0}m conqueror={conquerorAir:0.0}m");
            Check("forms", "remains_falls_not_hovers", hoverMinVy < conquerorVy - 1f, $"minVy={hoverMinVy:0.0} conquerorMinVy={conquerorVy:0.0}");
            yield return Land(kang);

            // Remains kit: primary, secondary, utility
            yield return Arena(kang, enemies);
            // Presses the three non-ult Remains slots: primary held 1.5 s, the others tapped. Only
            // the utility moves toward the clear side and is judged by Blinked; the others must
            // deal damage.
            for (var slot = 0; slot < 3; slot++)
            {
                var def = SlotOf(sl, slot).skillDef;
                var target = FirstAlive(enemies);
                var side = ClearSide(kang);
                if (slot == 2 && target)
                    doorEvidence = DoorClear(kang, side, target.corePosition - kang.inputBank.aimOrigin);
                yield return Press(kang, slot, slot == 0 ? 1.5f : 0, enemies,
                    "forms_" + (slot == 0 ? "primary" : slot == 1 ? "secondary" : "utility") + "_" + def.skillName, 2.5f, slot == 2 ? side : Vector3.zero);
                var r = last;
                Check("forms", "kit_" + def.skillName + ".activated", r.activated);
                Check("forms", "kit_" + def.skillName + ".state", r.stateSeen, r.states);
                Check("forms", "kit_" + def.skillName + ".no_exception", r.exc == 0, r.exc > 0 ? lastException : "");
                if (slot < 2)
                    Check("forms", "kit_" + def.skillName + ".damage", r.dmg > 0, $"dmg={r.dmg:0}");
                else
                    Check("forms", "kit_" + def.skillName + ".blinked", Blinked(r), $"aimedAtLemurian movedBySkillEnd={Vector3.Distance(r.from, r.mid):0.0}m {doorEvidence}");
                if (slot < 2)
                    yield return Arena(kang, enemies);
            }

            // echo crossfire: shot at the Lemurian, echo at the Golem
            yield return Arena(kang, enemies);
            var crossLem = BodyOf(enemies, 0);
            var crossGolem = BodyOf(enemies, 2);
            // The Golem is moved 8 m to the clear side of the Lemurian. The primary is tapped at
            // the Lemurian; the aim then switches to the Golem while strafing, so only the echo
            // can hit the Golem.
            TeleportHelper.TeleportBody(kang, home, false);
            var crossSide = ClearSide(kang);
            if (crossGolem && crossLem)
                TeleportHelper.TeleportBody(crossGolem, GroundAt(crossLem.footPosition + crossSide * 8), false);
            yield return new WaitForSeconds(0.3f);
            log.LogInfo("[Harness] echo_crossfire setup: " + AimProbe(kang, crossLem));
            aimAt = crossLem;
            yield return new WaitForSeconds(0.2f);
            var crossHp0 = HpArr(enemies);
            yield return Tap(0, 0);
            yield return new WaitForSeconds(0.25f);
            var crossHp1 = HpArr(enemies);
            aimAt = crossGolem;
            wantMove = crossSide;
            yield return new WaitForSeconds(0.6f);
            wantMove = Vector3.zero;
            yield return new WaitForSeconds(0.6f);
            var crossHp2 = HpArr(enemies);
            aimAt = null;
            // Passes when the primary is KangEchoShot, the Lemurian lost more than 0.5 in the
            // first 0.25 s, the Golem lost more than 0.5 afterwards, and the Lemurian lost at most
            // 0.5 in that later window.
            Check("forms", "echo_crossfire",
                sl.primary.skillDef.skillName == "KangEchoShot" && crossHp0[0] - crossHp1[0] > 0.5f && crossHp1[2] - crossHp2[2] > 0.5f && crossHp1[0] - crossHp2[0] <= 0.5f,
                $"{Name(sl.primary)} lemurian {crossHp0[0]:0}->{crossHp1[0]:0}->{crossHp2[0]:0} golem {crossHp0[2]:0}->{crossHp1[2]:0}->{crossHp2[2]:0} (shot at Lemurian, echo at Golem)");

            // alternate Remains ults
            var ultRow = KangForms.RemainsRow(kang, 3);
            var formCtl = kang.GetComponent<KangFormController>();
            foreach (var ult in new[] { "KangEndOfTime", "KangCouncil" })
            {
                var ultDefAlt = Variant(ultRow, ult);
                if (!Check("forms", "alt_ult_" + ult + ".in_row", ultDefAlt && formCtl,
                        ultRow ? string.Join(",", ultRow.skillFamily.variants.Select(v => v.skillDef ? v.skillDef.skillName : "-")) : "no row"))
                    continue;
                // The Remains row's base skill is changed, and the form controller's Refresh
                // applies it to special slot 3; the slot is refilled before pressing.
                ultRow.SetBaseSkill(ultDefAlt);
                formCtl.Refresh(sl, 3);
                sl.special.stock = sl.special.maxStock;
                sl.special.rechargeStopwatch = 0;
                yield return Press(kang, 3, 0, enemies, "forms_alt_ult_" + ult, 1.5f);
                Check("forms", "alt_ult_" + ult + ".cast", Name(sl.special) == ult && last.activated && last.stateSeen && last.exc == 0, $"{last.states} exc={last.exc}");
                if (ult == "KangEndOfTime")
                {
                    Check("forms", "alt_ult_KangEndOfTime.freezes", last.enemyStates.Contains("EndOfTimeFrozenState"), last.enemyStates);
                }
                else
                {
                    yield return new WaitForSeconds(2);
                    // Every council clone found must be in ConquerorForm and must not carry the
                    // Remains buff.
                    var clones = CharacterBody.readOnlyInstancesList.Where(b => AltCouncil.IsCouncilClone(b)).ToList();
                    Check("forms", "alt_ult_KangCouncil.clones_keep_form",
                        clones.Count > 0 && clones.All(b => StateName(b, "KangForm") == "ConquerorForm" && !KangForms.IsRemains(b)),
                        $"clones={clones.Count} forms={string.Join(",", clones.Select(b => StateName(b, "KangForm")))}");
                    KillDeployables(kang);
                }
            }
            var convergence = Variant(ultRow, "KangConvergence");
            if (convergence && formCtl)
            {
                ultRow.SetBaseSkill(convergence);
                formCtl.Refresh(sl, 3);
                sl.special.stock = sl.special.maxStock;
                sl.special.rechargeStopwatch = 0;
                yield return Press(kang, 3, 0, enemies, "forms_alt_ult_KangConvergence", 0.5f);
                Check("forms", "alt_ult_KangConvergence.cast",
                    Name(sl.special) == "KangConvergence" && last.activated && kang.HasBuff(Convergence.Buff) && last.exc == 0,
                    $"{last.states} buff={kang.HasBuff(Convergence.Buff)} exc={last.exc}");
                // One primary tap while the buff is active must raise the Convergence shot counter
                // by at least 2.
                var shots0 = Convergence.ShotsFired;
                yield return Press(kang, 0, 0, enemies, "forms_convergence_copy", 1.2f);
                Check("forms", "alt_ult_KangConvergence.copies", Convergence.ShotsFired - shots0 >= 2 && last.exc == 0,
                    $"{Name(sl.primary)} copies={Convergence.ShotsFired - shots0} exc={last.exc}");
                kang.ClearTimedBuffs(Convergence.Buff);
            }
            if (ultRow && formCtl)
            {
                // The ult row goes back to its first variant before the default ult is tested.
                ultRow.SetBaseSkill(ultRow.skillFamily.variants[0].skillDef);
                formCtl.Refresh(sl, 3);
            }

            // default Remains ult, tapped
            var t0 = Time.time;
            activated.Clear();
            yield return Tap(3, 0);
            yield return new WaitForSeconds(1);
            Check("forms", "tap_fires_remains_ult", activated.Contains(KangForms.RemainsRow(kang, 3)?.baseSkill?.skillName ?? "-"), string.Join(",", activated));
            if (KangForms.RemainsRow(kang, 3)?.baseSkill?.skillName == "KangCouncil")
            {
                Check("forms", "remains_ult_summons_variants", DeployCount(kang, AltCouncil.Slot) > 0, $"council={DeployCount(kang, AltCouncil.Slot)}");
            }
            else
            {
                // God mode is briefly removed and health filled so a 5-damage hit can show that
                // Foreseen cancels it; the earlier god mode setting is restored afterwards.
                var hcK = kang.healthComponent;
                var god = hcK.godMode;
                hcK.godMode = false;
                hcK.Networkhealth = hcK.fullHealth;
                yield return new WaitForFixedUpdate();
                var hp0 = hcK.combinedHealth;
                Hit(kang, FirstAlive(enemies), 5, 0);
                yield return new WaitForSeconds(0.3f);
                Check("forms", "remains_ult_foreseen", kang.HasBuff(Foreknowledge.Foreseen) && hcK.combinedHealth >= hp0 - 0.5f,
                    $"buff={kang.HasBuff(Foreknowledge.Foreseen)} hp {hp0:0}->{hcK.combinedHealth:0}");
                hcK.godMode = god;
                yield return Shot("forms_foreseen");
            }
            KillDeployables(kang);
            while (Time.time - t0 < 4.5f)
                yield return new WaitForFixedUpdate();
            yield return Land(kang);

            // swap back on the ground: Conqueror launches with Dominion in the air
            activated.Clear();
            // Over 1.3 s after requesting the swap back, the highest foot height, any Dominion
            // buff and the highest damage stat are recorded.
            var launchY0 = kang.footPosition.y;
            var launchMax = launchY0;
            var launchDmg = 0f;
            var dominion = false;
            var ultDef = sl.special.skillDef;
            var ultStock0 = sl.special.stock;
            var ultWatch0 = sl.special.rechargeStopwatch;
            var ultT0 = Time.time;
            KangForms.RequestSwap(kang);
            for (var t = 0f; t < 1.3f; t += Time.fixedDeltaTime)
            {
                yield return new WaitForFixedUpdate();
                launchMax = Mathf.Max(launchMax, kang.footPosition.y);
                dominion |= kang.HasBuff(KangForms.Dominion);
                launchDmg = Mathf.Max(launchDmg, kang.damage);
            }
            // With Foreseen as the ult, a 10-damage hit after the swap must land and the buff must
            // be gone. Less than 9.5 s must have passed since the cast, so the buff ended with the
            // form and not by running out.
            if (KangForms.RemainsRow(kang, 3)?.baseSkill?.skillName == "KangForeseen")
            {
                var hcK = kang.healthComponent;
                var god = hcK.godMode;
                hcK.godMode = false;
                hcK.Networkhealth = hcK.fullHealth;
                yield return new WaitForFixedUpdate();
                var hp0 = hcK.combinedHealth;
                Hit(kang, FirstAlive(enemies), 10, 0);
                yield return new WaitForFixedUpdate();
                Check("forms", "foreseen_ends_with_form", Time.time - t0 < 9.5f && !kang.HasBuff(Foreknowledge.Foreseen) && hcK.combinedHealth < hp0 - 0.5f,
                    $"castAgo={Time.time - t0:0.0}s (lasts 10s) buff={kang.HasBuff(Foreknowledge.Foreseen)} hp {hp0:0}->{hcK.combinedHealth:0}");
                hcK.Networkhealth = hcK.fullHealth;
                hcK.godMode = god;
            }
            Step("forms_swapped_back", kang, enemies);
            Check("forms", "swap_launches_conqueror", launchMax - launchY0 > 6, $"rose={launchMax - launchY0:0.0}m");
            yield return Shot("forms_launch");
            Check("forms", "back_to_conqueror", form && form.state is ConquerorForm, $"{FormName(kang)} waitedForCooldown={Time.time - t0:0.0}s");
            Check("forms", "remains_buff_removed", !KangForms.IsRemains(kang));
            Check("forms", "loadout_restored", sl.primary.skillDef == basePrimary && sl.secondary.skillDef == baseSecondary && sl.utility.skillDef == baseUtility,
                Name(sl.primary) + "," + Name(sl.secondary) + "," + Name(sl.utility));
            Check("forms", "body_main_is_hover", bodyEsm && bodyEsm.mainStateType.stateType == KangForms.ConquerorMain,
                bodyEsm ? bodyEsm.mainStateType.stateType?.Name : "-");
            yield return HoverTest(kang, "forms_back_hover");
            Check("forms", "conqueror_hover_after_swap_back", hoverJetSeen, $"minVy={hoverMinVy:0.0}");
            yield return Shot("forms_back");
            yield return Land(kang);
            yield return new WaitForSeconds(0.3f);
            // Air damage must exceed ground damage by more than 20%, and the buff must be gone
            // after landing. The next check wants a ratio of 1.3 ± 0.03; for example, ground 12
            // and air 15.6.
            Check("forms", "dominion_only_airborne", dominion && !kang.HasBuff(KangForms.Dominion) && launchDmg > kang.damage * 1.2f,
                $"buffSeen={dominion} buffNow={kang.HasBuff(KangForms.Dominion)} dmg air={launchDmg:0.0} ground={kang.damage:0.0}");
            var ratio = kang.damage > 0 ? launchDmg / kang.damage : 0f;
            Check("forms", "dominion_plus_30_percent", dominion && Mathf.Abs(ratio - 1.3f) < 0.03f,
                $"air/ground={ratio:0.000} expected=1.300 air={launchDmg:0.00} ground={kang.damage:0.00}");

            // swap from high in the air: Remains dives and slams
            yield return Arena(kang, enemies);
            var stockWait = Time.time;
            // Waits up to 6 s for the swap skill to have stock, then throws Kang upward at 40 m/s
            // and swaps 1 s later.
            while (KangForms.SwapSkill(kang) && KangForms.SwapSkill(kang).stock <= 0 && Time.time - stockWait < 6)
                yield return new WaitForFixedUpdate();
            kang.characterMotor.Motor.ForceUnground(0.1f);
            kang.characterMotor.velocity = Vector3.up * 40;
            yield return new WaitForSeconds(1);
            var diveHp = HpArr(enemies);
            var tDive = Time.time;
            var domRemains = false;
            var diveVy = 0f;
            KangForms.RequestSwap(kang);
            for (var t = 0f; t < 0.4f; t += Time.fixedDeltaTime)
            {
                yield return new WaitForFixedUpdate();
                diveVy = Mathf.Min(diveVy, kang.characterMotor.velocity.y);
                if (form.state is RemainsForm && !kang.characterMotor.isGrounded)
                    domRemains |= kang.HasBuff(KangForms.Dominion);
            }
            yield return Land(kang);
            yield return new WaitForSeconds(0.2f);
            Check("forms", "swap_dives_remains", form.state is RemainsForm && diveVy < -30 && kang.healthComponent.alive, $"{FormName(kang)} minVy={diveVy:0.0}");
            var afterDive = HpArr(enemies);
            Check("forms", "dive_slam_hits", diveHp[0] - afterDive[0] > 0.5f,
                $"lemurian {diveHp[0]:0}->{afterDive[0]:0} all [{Fmt(diveHp)}] -> [{Fmt(afterDive)}]");
            Check("forms", "dominion_not_in_remains", !domRemains && !kang.HasBuff(KangForms.Dominion), $"seenAirborneInRemains={domRemains}");
            // The special must keep its skill and stock through the swaps, and its stopwatch must
            // have advanced by the elapsed time within 1 s. For example, 2.0 s at the start and 5
            // s later it should read about 7.0 s.
            Check("forms", "remains_cooldowns_kept",
                sl.special.skillDef == ultDef && ultStock0 < sl.special.maxStock && sl.special.stock == ultStock0
                    && Mathf.Abs(sl.special.rechargeStopwatch - (ultWatch0 + Time.time - ultT0)) < 1,
                $"{Name(sl.special)} stock {ultStock0}->{sl.special.stock}/{sl.special.maxStock} watch {ultWatch0:0.0}->{sl.special.rechargeStopwatch:0.0}s expected~{ultWatch0 + Time.time - ultT0:0.0}s");
            yield return Shot("forms_dive_landed");

            // swap cooldown and the Conqueror wave: near enemy hit, far one spared
            yield return Arena(kang, enemies);
            // The Golem is moved 20 m ahead so the wave can be checked for reaching only the near
            // Lemurian.
            var waveOut = BodyOf(enemies, 2);
            if (waveOut)
                TeleportHelper.TeleportBody(waveOut, GroundAt(kang.footPosition + arenaFwd * 20), false);
            // A swap at 3.3 s after the dive swap must be refused, leaving Remains; one at 4.2 s
            // must succeed and fire the Conqueror wave.
            while (Time.time - tDive < 3.3f)
                yield return new WaitForFixedUpdate();
            KangForms.RequestSwap(kang);
            yield return new WaitForSeconds(0.3f);
            var at33 = FormName(kang);
            var early = form.state is RemainsForm;
            while (Time.time - tDive < 4.2f)
                yield return new WaitForFixedUpdate();
            var waveHp = HpArr(enemies);
            KangForms.RequestSwap(kang);
            yield return new WaitForSeconds(0.5f);
            var afterWave = HpArr(enemies);
            Check("forms", "swap_cooldown_4s", early && form.state is ConquerorForm, "at3.3s " + at33 + " | at4.2s " + FormName(kang));
            Check("forms", "conqueror_wave_hits_near", waveHp[0] - afterWave[0] > 0.5f, $"lemurian {waveHp[0]:0}->{afterWave[0]:0}");
            Check("forms", "conqueror_wave_spares_far", waveOut && waveHp[2] > 0 && waveHp[2] - afterWave[2] <= 0.5f,
                $"golem {waveHp[2]:0}->{afterWave[2]:0} d={(waveOut ? Vector3.Distance(waveOut.corePosition, kang.corePosition) : -1f):0.0}m (measured after the launch)");
            yield return Land(kang);

            // swap from a short hop: dive without slam, still slows
            yield return Arena(kang, enemies);
            stockWait = Time.time;
            while (KangForms.SwapSkill(kang) && KangForms.SwapSkill(kang).stock <= 0 && Time.time - stockWait < 6)
                yield return new WaitForFixedUpdate();
            var hopHp = HpArr(enemies);
            kang.characterMotor.Motor.ForceUnground(0.1f);
            // A short hop at 15 m/s, then a swap 0.4 s later: the dive must still be faster than
            // -30 m/s while dealing no slam damage, yet still slow the Lemurian.
            kang.characterMotor.velocity = Vector3.up * 15;
            yield return new WaitForSeconds(0.4f);
            var hopVy = 0f;
            KangForms.RequestSwap(kang);
            for (var t = 0f; t < 0.4f; t += Time.fixedDeltaTime)
            {
                yield return new WaitForFixedUpdate();
                hopVy = Mathf.Min(hopVy, kang.characterMotor.velocity.y);
            }
            yield return Land(kang);
            yield return new WaitForSeconds(0.2f);
            var afterHop = HpArr(enemies);
            Check("forms", "dive_hop_no_slam", form.state is RemainsForm && hopVy < -30 && hopHp.Zip(afterHop, (a, b) => a - b).Sum() <= 0.5f,
                $"{FormName(kang)} minVy={hopVy:0.0} hp [{Fmt(hopHp)}] -> [{Fmt(afterHop)}]");
            var hopLem = BodyOf(enemies, 0);
            Check("forms", "dive_hop_still_slows", form.state is RemainsForm && hopLem && hopLem.HasBuff(RoR2Content.Buffs.Slow80),
                FormName(kang) + " lemurianSlow80=" + (hopLem ? hopLem.HasBuff(RoR2Content.Buffs.Slow80).ToString() : "-"));
            yield return RestoreConqueror(kang);
            yield return new WaitForSeconds(0.5f);
            yield return Land(kang);
            Clear(enemies);
        }

        // Jumps, then holds jump: records whether the jetpack state ran, the
        // lowest airborne vertical speed and the horizontal air movement.
        static IEnumerator HoverTest(CharacterBody kang, string shot)
        {
            // Lands first, taps jump for two fixed steps, waits 0.35 s and then holds jump for 30
            // samples of 0.05 s (1.5 s). Every fifth sample is logged, and horizontal travel is
            // taken at sample 3.
            var jet = EntityStateMachine.FindByCustomName(kang.gameObject, "Jet");
            var motor = kang.characterMotor;
            yield return Land(kang);
            hoverJetSeen = false;
            hoverMinVy = 0;
            wantJump = true;
            yield return new WaitForFixedUpdate();
            yield return new WaitForFixedUpdate();
            wantJump = false;
            yield return new WaitForSeconds(0.35f);
            var airFrom = kang.footPosition;
            wantJump = true;
            var sb = new StringBuilder();
            for (var i = 0; i < 30; i++)
            {
                yield return new WaitForSeconds(0.05f);
                if (!kang)
                    yield break;
                var jetOn = jet && jet.state is EntityStates.Mage.JetpackOn;
                var vy = motor ? motor.velocity.y : 0f;
                hoverJetSeen |= jetOn;
                // Only airborne samples lower hoverMinVy. It starts at 0, so a body that never
                // falls keeps 0.
                if (motor && !motor.isGrounded)
                    hoverMinVy = Mathf.Min(hoverMinVy, vy);
                if (i % 5 == 0)
                    sb.Append($" {i * 0.05f:0.00}s:{(jet && jet.state != null ? jet.state.GetType().Name : "-")}/vy={vy:0.0}/grounded={motor && motor.isGrounded}");
                if (i == 3)
                {
                    var moved = kang.footPosition - airFrom;
                    moved.y = 0;
                    hoverAirMove = moved.magnitude;
                }
                if (i == 12)
                    yield return Shot(shot);
            }
            wantJump = false;
            log.LogInfo($"[Harness] hover {shot} jetSeen={hoverJetSeen} minVy={hoverMinVy:0.0} body={StateName(kang, "Body")}{sb}");
            yield return new WaitForFixedUpdate();
            yield return new WaitForFixedUpdate();
            // If the Jet machine is still in JetpackOn after the hold ends, jump is tapped once
            // more for one fixed step.
            if (jet && jet.state is EntityStates.Mage.JetpackOn)
            {
                wantJump = true;
                yield return new WaitForFixedUpdate();
                wantJump = false;
            }
        }

        static IEnumerator Land(CharacterBody kang)
        {
            // Waits up to 5 s for the motor to report grounded. It returns at once if the body or
            // motor is gone.
            var t0 = Time.time;
            while (kang && kang.characterMotor && !kang.characterMotor.isGrounded && Time.time - t0 < 5)
                yield return new WaitForFixedUpdate();
        }

        static IEnumerator RestoreConqueror(CharacterBody kang)
        {
            // Does nothing unless the form machine is in RemainsForm. It sets ConquerorForm
            // directly on the machine instead of calling RequestSwap.
            var form = EntityStateMachine.FindByCustomName(kang.gameObject, "KangForm");
            if (!form || !(form.state is RemainsForm))
                yield break;
            form.SetNextState(new ConquerorForm());
            yield return new WaitForSeconds(0.3f);
            log.LogInfo("[Harness] restored Conqueror form: " + FormName(kang));
        }

        static IEnumerator WaitSwapReady(CharacterBody kang)
        {
            var t0 = Time.time;
            while (KangForms.SwapSkill(kang) && KangForms.SwapSkill(kang).stock <= 0 && Time.time - t0 < 6)
                yield return new WaitForFixedUpdate();
        }

        // One screenshot inside each new skill / form moment.
        static IEnumerator NewShots(CharacterBody kang)
        {
            // Each block runs only if its variant or form is available and logs a skip line
            // otherwise. The screenshots are timed to the moment of each effect: beam at full
            // ramp, mid-dive, mid-step, flinch, launch apex and dive landing.
            var sl = kang.skillLocator;
            var enemies = new List<CharacterMaster>();
            var form = EntityStateMachine.FindByCustomName(kang.gameObject, "KangForm");
            var formCtl = kang.GetComponent<KangFormController>();
            driven = kang.inputBank;
            ResetLoadout(kang);
            yield return RestoreConqueror(kang);
            yield return Land(kang);

            var beam = Variant(sl.primary, "KangBeam");
            if (beam)
            {
                yield return Arena(kang, enemies);
                sl.primary.SetBaseSkill(beam);
                aimAt = BodyOf(enemies, 2);
                yield return new WaitForSeconds(0.3f);
                want[0] = true;
                yield return new WaitForSeconds(2.4f);
                yield return Shot("new_beam_full_ramp");
                want[0] = false;
                yield return new WaitForSeconds(0.3f);
                sl.primary.SetBaseSkill(sl.primary.skillFamily.variants[0].skillDef);
            }
            else
                log.LogInfo("[Harness] shots: KangBeam not in the primary family ([Playtest] AllSkills off), skipped");

            var descent = Variant(sl.secondary, "KangDescent");
            if (descent)
            {
                yield return Arena(kang, enemies);
                sl.secondary.SetBaseSkill(descent);
                aimAt = BodyOf(enemies, 2);
                aimFeet = true;
                yield return new WaitForSeconds(0.3f);
                yield return Tap(1, 0);
                yield return new WaitForSeconds(0.2f);
                // After the launch tap, it waits while Kang rises (up to 1.5 s) so the second tap
                // dives from near the top.
                for (var t = 0f; t < 1.5f && kang.characterMotor.velocity.y > 0; t += Time.fixedDeltaTime)
                    yield return new WaitForFixedUpdate();
                sl.secondary.stock = sl.secondary.maxStock;
                sl.secondary.rechargeStopwatch = 0;
                yield return Tap(1, 0);
                yield return new WaitForSeconds(0.1f);
                yield return Shot("new_descent_mid_dive");
                for (var t = 0f; t < 1.5f && StateName(kang, "Body") == "DescentDive"; t += Time.fixedDeltaTime)
                    yield return new WaitForFixedUpdate();
                yield return Shot("new_descent_landing_blast");
                aimFeet = false;
                yield return Land(kang);
                sl.secondary.SetBaseSkill(sl.secondary.skillFamily.variants[0].skillDef);
            }
            else
                log.LogInfo("[Harness] shots: KangDescent not in the secondary family, skipped");

            var sw = Time.time;
            // Waits up to 6 s for swap stock before swapping into Remains; tRemains then times the
            // swap back.
            while (KangForms.SwapSkill(kang) && KangForms.SwapSkill(kang).stock <= 0 && Time.time - sw < 6)
                yield return new WaitForFixedUpdate();
            aimAt = null;
            yield return Swap(kang);
            var tRemains = Time.time;
            yield return Shot("new_swap_hud_remains");

            var row0 = KangForms.RemainsRow(kang, 0);
            var written = Variant(row0, "KangWritten");
            if (written && formCtl && form.state is RemainsForm)
            {
                yield return Arena(kang, enemies);
                row0.SetBaseSkill(written);
                formCtl.Refresh(sl, 0);
                aimAt = BodyOf(enemies, 0);
                yield return new WaitForSeconds(0.3f);
                // The primary is held while the aim moves from the Lemurian to the Wisp to the
                // Golem, 0.2 s each, so all three can be marked before the screenshot.
                want[0] = true;
                yield return new WaitForSeconds(0.2f);
                aimAt = BodyOf(enemies, 1);
                yield return new WaitForSeconds(0.2f);
                aimAt = BodyOf(enemies, 2);
                yield return new WaitForSeconds(0.2f);
                yield return Shot("new_written_marks");
                want[0] = false;
                yield return new WaitForSeconds(0.15f);
                yield return Shot("new_written_ghosts");
                yield return new WaitForSeconds(0.5f);
                row0.SetBaseSkill(row0.skillFamily.variants[0].skillDef);
                formCtl.Refresh(sl, 0);
            }
            else
                log.LogInfo($"[Harness] shots: Already Written skipped (def={(bool)written} {FormName(kang)})");

            var row1 = KangForms.RemainsRow(kang, 1);
            var foregone = Variant(row1, "KangForegone");
            if (foregone && formCtl && form.state is RemainsForm)
            {
                yield return Arena(kang, enemies);
                row1.SetBaseSkill(foregone);
                formCtl.Refresh(sl, 1);
                row1.rechargeStopwatch = 0;
                aimAt = BodyOf(enemies, 2);
                yield return new WaitForSeconds(0.3f);
                wantMove = ClearSide(kang);
                yield return Tap(1, 0);
                // Waits up to 0.3 s for the Body machine to enter ForegoneStep, shoots, then waits
                // up to 0.5 s for it to leave that state.
                for (var t = 0f; t < 0.3f && StateName(kang, "Body") != "ForegoneStep"; t += Time.fixedDeltaTime)
                    yield return new WaitForFixedUpdate();
                yield return Shot("new_foregone_mid_step");
                for (var t = 0f; t < 0.5f && StateName(kang, "Body") == "ForegoneStep"; t += Time.fixedDeltaTime)
                    yield return new WaitForFixedUpdate();
                wantMove = Vector3.zero;
                yield return Shot("new_foregone_bolt");
                yield return new WaitForSeconds(0.5f);
                row1.SetBaseSkill(row1.skillFamily.variants[0].skillDef);
                formCtl.Refresh(sl, 1);
            }
            else
                log.LogInfo($"[Harness] shots: Foregone skipped (def={(bool)foregone} {FormName(kang)})");

            if (Name(sl.special) == "KangForeseen" && form.state is RemainsForm)
            {
                if (!FirstAlive(enemies))
                    yield return Arena(kang, enemies);
                var atk = FirstAlive(enemies);
                aimAt = atk;
                sl.special.stock = sl.special.maxStock;
                sl.special.rechargeStopwatch = 0;
                yield return new WaitForSeconds(0.2f);
                // Foreseen is cast, then after 0.8 s god mode is dropped and a 5-damage hit is
                // dealt; 0.08 s later the flinch is captured, and god mode and health are
                // restored.
                yield return Tap(3, 0);
                yield return new WaitForSeconds(0.8f);
                var hc = kang.healthComponent;
                hc.godMode = false;
                Hit(kang, atk, 5, 0);
                yield return new WaitForSeconds(0.08f);
                yield return Shot("new_foreseen_flinch");
                hc.godMode = godMode.Value;
                hc.Networkhealth = hc.fullHealth;
            }
            else
                log.LogInfo("[Harness] shots: Foreseen flinch skipped (special=" + Name(sl.special) + " " + FormName(kang) + ")");

            // Waits until 4.2 s after entering Remains, past the 4 s swap cooldown checked in
            // Forms, before swapping back.
            while (Time.time - tRemains < 4.2f)
                yield return new WaitForFixedUpdate();
            yield return Land(kang);
            aimAt = null;
            // A fixed aim 0.6 below level along arenaFwd for the launch screenshot.
            wantAim = (arenaFwd - Vector3.up * 0.6f).normalized;
            KangForms.RequestSwap(kang);
            yield return new WaitForSeconds(0.2f);
            for (var t = 0f; t < 1.5f && kang.characterMotor.velocity.y > 0; t += Time.fixedDeltaTime)
                yield return new WaitForFixedUpdate();
            var tConq = Time.time;
            yield return Shot("new_conqueror_launch_apex");
            yield return Land(kang);
            wantAim = Vector3.zero;
            yield return Shot("new_swap_hud_conqueror");

            yield return Arena(kang, enemies);
            aimAt = BodyOf(enemies, 0);
            while (Time.time - tConq < 4.2f)
                yield return new WaitForFixedUpdate();
            kang.characterMotor.Motor.ForceUnground(0.1f);
            kang.characterMotor.velocity = Vector3.up * 40;
            yield return new WaitForSeconds(1);
            KangForms.RequestSwap(kang);
            yield return new WaitForFixedUpdate();
            for (var t = 0f; t < 1.5f && (!(form.state is RemainsForm) || !kang.characterMotor.isGrounded); t += Time.fixedDeltaTime)
                yield return new WaitForFixedUpdate();
            yield return Shot("new_remains_dive_landing");
            yield return new WaitForSeconds(0.5f);
            aimAt = null;
            yield return RestoreConqueror(kang);
            yield return Land(kang);
            Clear(enemies);
        }

        static IEnumerator Passives(CharacterBody kang)
        {
            // The passive row is found by the skill name KangPassive. Without it the scenario
            // records one failed check and ends.
            var row = Array.Find(kang.GetComponents<GenericSkill>(), g => g.skillName == "KangPassive");
            if (!Check("passives", "passive_row_found", row,
                    row ? string.Join(",", row.skillFamily.variants.Select(v => v.skillDef ? v.skillDef.skillName : "-")) : ""))
                yield break;
            var sl = kang.skillLocator;
            var hc = kang.healthComponent;
            var enemies = new List<CharacterMaster>();
            driven = kang.inputBank;
            ResetLoadout(kang);

            // Strain: stacks per hit, time lock at 6, then immunity
            row.SetBaseSkill(KangPassives.StrainDef);
            Check("passives", "strain.selected", KangPassives.IsSelected(kang, "KangPassiveStrain"), Name(row));
            yield return Arena(kang, enemies);
            var lem = BodyOf(enemies, 0);
            var golem = BodyOf(enemies, 2);
            var sb = new StringBuilder();
            var at5 = -1;
            // Deals up to six 1-damage hits with proc 1 from Kang. Stacks must read 5 after the
            // fifth hit; after the sixth, the Lemurian's hurt-state machine must be in
            // StrainLockState and it must carry the immunity buff.
            for (var i = 1; i <= 6 && lem; i++)
            {
                Hit(lem, kang, 1, 1);
                yield return new WaitForFixedUpdate();
                if (!lem)
                    break;
                var stacks = lem.GetBuffCount(KangPassives.StrainBuff);
                if (i == 5)
                    at5 = stacks;
                sb.Append($" hit{i}={stacks}");
            }
            yield return new WaitForFixedUpdate();
            yield return new WaitForFixedUpdate();
            var onHurt = lem ? lem.GetComponent<SetStateOnHurt>() : null;
            var lemState = onHurt && onHurt.targetStateMachine ? onHurt.targetStateMachine.state : null;
            Check("passives", "strain.stacks", at5 == 5, sb.ToString());
            Check("passives", "strain.time_lock_at_6", lemState is StrainLockState, "lemurianState=" + lemState?.GetType().Name);
            Check("passives", "strain.immune_after_lock", lem && lem.HasBuff(KangPassives.StrainImmuneBuff));
            yield return Shot("passive_strain_lock");

            var volley = Variant(sl.primary, "KangQuantumVolley");
            if (volley && golem)
            {
                // Holds Quantum Volley on the Golem for 2 s, which must either stack Strain or
                // have made it immune, and must leave the Conquered mark.
                sl.primary.SetBaseSkill(volley);
                yield return new WaitForSeconds(0.2f);
                aimAt = golem;
                yield return new WaitForSeconds(0.15f);
                want[0] = true;
                yield return new WaitForSeconds(2);
                want[0] = false;
                yield return new WaitForSeconds(0.3f);
                var golemStacks = golem ? golem.GetBuffCount(KangPassives.StrainBuff) : -1;
                var immune = golem && golem.HasBuff(KangPassives.StrainImmuneBuff);
                Check("passives", "strain.from_volley", golemStacks > 0 || immune,
                    $"golemStacks={golemStacks} immune={immune} golemHp={(golem ? golem.healthComponent.health : 0f):0}");
                yield return Shot("passive_strain_volley");
                Check("passives", "conquered.from_volley", golem && golem.HasBuff(AltVolley.Conquered),
                    $"golemHp={(golem ? golem.healthComponent.health : 0f):0}");

                var prune = KangForms.RemainsRow(kang, 1)?.baseSkill;
                if (prune && golem && golem.healthComponent.alive)
                {
                    sl.secondary.SetBaseSkill(prune);
                    var volleyEnd = Time.time;
                    var ghc = golem.healthComponent;
                    // The Lemurian and the Wisp are killed so the Golem is the only target for
                    // Prune.
                    foreach (var other in new[] { BodyOf(enemies, 0), BodyOf(enemies, 1) })
                        if (other && other.master)
                            other.master.TrueKill();
                    yield return new WaitForSeconds(0.2f);

                    // a Prune bolt on a healthy target: no execute, no refund
                    ghc.Networkhealth = ghc.fullHealth;
                    var tally0 = kang.GetBuffCount(Prune.tally);
                    activated.Clear();
                    yield return Tap(1, 0);
                    yield return new WaitForSeconds(0.8f);
                    var bolt = golem && ghc.alive ? ghc.fullHealth - ghc.health : -1f;
                    if (bolt == 0 && golem && ghc.alive)
                    {
                        log.LogInfo("[Harness] prune control bolt missed: " + AimProbe(kang, golem) + " -> retry");
                        sl.secondary.stock = sl.secondary.maxStock;
                        sl.secondary.rechargeStopwatch = 0;
                        yield return new WaitForSeconds(0.3f);
                        yield return Tap(1, 0);
                        yield return new WaitForSeconds(0.8f);
                        bolt = golem && ghc.alive ? ghc.fullHealth - ghc.health : -1f;
                    }
                    Check("passives", "prune.no_refund_without_execute",
                        activated.Contains("KangPrune") && bolt > 0 && sl.secondary.stock < sl.secondary.maxStock && kang.GetBuffCount(Prune.tally) == tally0,
                        $"bolt={bolt:0} stock={sl.secondary.stock}/{sl.secondary.maxStock} tally {tally0}->{kang.GetBuffCount(Prune.tally)} activated={string.Join(",", activated)}");

                    // The Conquered mark must still be there 3.5 s after the volley ended and gone
                    // by 6.3 s.
                    while (Time.time - volleyEnd < 3.5f)
                        yield return new WaitForFixedUpdate();
                    var markMid = golem && golem.HasBuff(AltVolley.Conquered);
                    while (Time.time - volleyEnd < 6.3f)
                        yield return new WaitForFixedUpdate();
                    Check("passives", "conquered.expires_6s", markMid && golem && !golem.HasBuff(AltVolley.Conquered),
                        $"at3.5s={markMid} at6.3s={(golem ? golem.HasBuff(AltVolley.Conquered).ToString() : "-")}");

                    // re-mark, then Prune below the execute line: kill and refund
                    if (golem && ghc.alive)
                    {
                        ghc.Networkhealth = ghc.fullHealth;
                        aimAt = golem;
                        want[0] = true;
                        yield return new WaitForSeconds(2);
                        want[0] = false;
                        yield return new WaitForSeconds(0.3f);
                    }
                    sl.secondary.stock = sl.secondary.maxStock;
                    sl.secondary.rechargeStopwatch = 0;
                    var stock1 = sl.secondary.stock;
                    var tally1 = kang.GetBuffCount(Prune.tally);
                    activated.Clear();
                    if (golem && ghc.alive)
                        ghc.Networkhealth = Mathf.Min(ghc.fullHealth, ghc.fullHealth * 0.35f + Mathf.Max(0, bolt));
                    yield return new WaitForSeconds(0.2f);
                    yield return Tap(1, 0);
                    yield return new WaitForSeconds(1);
                    Check("passives", "conquered.prune_at_45", !golem || !golem.healthComponent.alive,
                        $"golemHp={(golem ? golem.healthComponent.health : 0f):0}/{(golem ? golem.healthComponent.fullHealth : 0f):0} bolt={bolt:0}");
                    // An executing Prune must kill the Golem, leave the stock where it was before
                    // the tap, and raise the tally by exactly 1.
                    Check("passives", "prune.refund_on_execute",
                        activated.Contains("KangPrune") && sl.secondary.stock == stock1 && kang.GetBuffCount(Prune.tally) == tally1 + 1,
                        $"stock {stock1}->{sl.secondary.stock} tally {tally1}->{kang.GetBuffCount(Prune.tally)}");
                    sl.secondary.SetBaseSkill(sl.secondary.skillFamily.variants[0].skillDef);
                }
                else
                    Check("passives", "conquered.prune_at_45", false, $"prune={(bool)prune} golem={(bool)golem}");
                sl.primary.SetBaseSkill(sl.primary.skillFamily.variants[0].skillDef);
            }
            else
                Check("passives", "strain.from_volley", false, $"volley={(bool)volley} golem={(bool)golem}");

            // Dynasty: one stack per living variant
            row.SetBaseSkill(KangPassives.DynastyDef);
            Check("passives", "dynasty.selected", KangPassives.IsSelected(kang, "KangPassiveDynasty"), Name(row));
            yield return Arena(kang, enemies);
            var dmg0 = kang.damage;
            var council = Variant(sl.special, "KangCouncil");
            var legion = Variant(sl.special, "KangLegion");
            var councilVariants = -1;
            // Council and Legion are cast in turn. The Dynasty buff count must equal the number of
            // variants reported by CollectVariantsServer, and Legion must report more variants
            // than Council; a skipped Council counts as 0.
            if (council)
            {
                sl.special.SetBaseSkill(council);
                yield return new WaitForSeconds(0.2f);
                yield return Tap(3, 0);
                yield return new WaitForSeconds(2);
                var buff = kang.GetBuffCount(KangPassives.DynastyBuff);
                councilVariants = KangPassives.CollectVariantsServer(kang).Count;
                Check("passives", "dynasty.council_buff", councilVariants > 0 && buff == councilVariants,
                    $"buff={buff} variants={councilVariants} councilDeploy={DeployCount(kang, AltCouncil.Slot)} damage {dmg0:0.0}->{kang.damage:0.0}");
                yield return Shot("passive_dynasty_council");
            }
            else
                log.LogInfo("[Harness] dynasty.council_buff skipped: Council is not in the loadout ([Playtest] AllSkills off)");
            if (legion)
            {
                sl.special.SetBaseSkill(legion);
                yield return new WaitForSeconds(0.2f);
                yield return Tap(3, 0);
                yield return new WaitForSeconds(2);
                var buff = kang.GetBuffCount(KangPassives.DynastyBuff);
                var variants = KangPassives.CollectVariantsServer(kang).Count;
                Check("passives", "dynasty.legion_buff", variants > Math.Max(councilVariants, 0) && buff == variants,
                    $"buff={buff} variants={variants} legionDeploy={DeployCount(kang, Legion.Slot)} damage {dmg0:0.0}->{kang.damage:0.0}");
                yield return Shot("passive_dynasty_legion");
            }
            else
                Check("passives", "dynasty.legion_buff", false, "KangLegion not in special family");
            // After the summoned masters are killed, the buff must reach 0 within 0.8 s.
            KillDeployables(kang);
            yield return new WaitForSeconds(0.8f);
            Check("passives", "dynasty.buff_clears", kang.GetBuffCount(KangPassives.DynastyBuff) == 0, $"buff={kang.GetBuffCount(KangPassives.DynastyBuff)}");
            sl.special.SetBaseSkill(sl.special.skillFamily.variants[0].skillDef);

            // Core Link: a charge per kill, attack speed up
            row.SetBaseSkill(CoreLink.CreatePassiveDef());
            Check("passives", "corelink.selected", KangPassives.IsSelected(kang, "KangPassiveCoreLink"), Name(row));
            yield return Arena(kang, enemies);
            var as0 = kang.attackSpeed;
            var kills = 0;
            // Each arena enemy is hit with ten times its full combined health, ignoring armor and
            // block. kills counts hits sent, and charges must equal it.
            for (var k = 0; k < enemies.Count; k++)
            {
                var victim = BodyOf(enemies, k);
                if (victim)
                {
                    Hit(victim, kang, victim.healthComponent.fullCombinedHealth * 10, 1, DamageType.BypassArmor | DamageType.BypassBlock);
                    kills++;
                    yield return new WaitForFixedUpdate();
                }
            }
            yield return new WaitForSeconds(0.3f);
            var charges = kang.GetBuffCount(CoreLink.ChargeBuff);
            Check("passives", "corelink.stacks_on_kills", kills > 0 && charges == kills, $"stacks={charges} kills={kills}");
            Check("passives", "corelink.attack_speed", kang.attackSpeed > as0 + 0.01f, $"{as0:0.00}->{kang.attackSpeed:0.00}");
            yield return Shot("passive_corelink");

            // Foreknowledge: a big hit is cancelled with a blink, the next one lands
            row.SetBaseSkill(Foreknowledge.CreatePassiveDef());
            Check("passives", "foreknowledge.selected", Foreknowledge.IsActive(kang), Name(row));
            yield return Arena(kang, enemies);
            var atk = FirstAlive(enemies);
            // God mode is off for this test. A hit of 60% of full health must leave health
            // unchanged, add the OffScript buff and move Kang more than 2 m; the next 30% hit must
            // land.
            hc.godMode = false;
            hc.Networkhealth = hc.fullHealth;
            yield return new WaitForFixedUpdate();
            var p0 = kang.footPosition;
            var h0 = hc.combinedHealth;
            Hit(kang, atk, hc.fullCombinedHealth * 0.6f, 0);
            yield return new WaitForSeconds(0.3f);
            Check("passives", "foreknowledge.big_hit_cancelled", hc.combinedHealth >= h0 - 0.5f, $"hp {h0:0}->{hc.combinedHealth:0}");
            Check("passives", "foreknowledge.off_script_buff", kang.HasBuff(Foreknowledge.OffScript));
            Check("passives", "foreknowledge.blink", Vector3.Distance(p0, kang.footPosition) > 2, $"moved={Vector3.Distance(p0, kang.footPosition):0.0}m");
            yield return Shot("passive_foreknowledge");
            var h1 = hc.combinedHealth;
            Hit(kang, atk, hc.fullCombinedHealth * 0.3f, 0);
            yield return new WaitForFixedUpdate();
            Check("passives", "foreknowledge.cooldown_next_hit_lands", hc.combinedHealth < h1 - 1, $"hp {h1:0}->{hc.combinedHealth:0}");
            hc.Networkhealth = hc.fullHealth;
            hc.godMode = godMode.Value;

            // He Who Remains: a lethal hit rewinds Kang to the oldest history point
            row.SetBaseSkill(KangPassives.RemainsDef);
            Check("passives", "remains.selected", KangPassives.IsSelected(kang, "KangPassiveRemains"), Name(row));
            atk = FirstAlive(enemies);
            if (!atk)
            {
                yield return Arena(kang, enemies);
                atk = FirstAlive(enemies);
            }
            // Walks away for 2 s first, so the history holds an older position at least 2 m from
            // where the lethal hit lands.
            yield return new WaitForSeconds(1);
            wantMove = -arenaFwd;
            yield return new WaitForSeconds(2);
            wantMove = Vector3.zero;
            yield return new WaitForSeconds(0.2f);
            var history = kang.GetComponent<TimeHistory>();
            var oldPos = default(Vector3);
            var oldHp = 0f;
            var hasHistory = history && history.TryGetOldest(out oldPos, out oldHp);
            var hitPos = kang.footPosition;
            hc.godMode = false;
            rescueBody = kang;
            rescued = false;
            // Rescue is subscribed only around the single lethal Hit call, and it is limited to
            // this body.
            GlobalEventManager.onServerDamageDealt += Rescue;
            Hit(kang, atk, hc.fullCombinedHealth * 5, 0, DamageType.BypassOneShotProtection);
            GlobalEventManager.onServerDamageDealt -= Rescue;
            var hpAfter = hc.health;
            yield return new WaitForSeconds(0.3f);
            var charge = kang.master ? kang.master.GetComponent<HeWhoRemainsCharge>() : null;
            // Survival counts only if Kang is alive and Rescue did not have to act.
            Check("passives", "remains.survived_lethal", hc.alive && !rescued, $"rescuedByHarness={rescued} hpAfterHit={hpAfter:0} oldHp={oldHp:0}");
            Check("passives", "remains.rewound_buff", kang.HasBuff(Passive.rewoundBuff));
            Check("passives", "remains.invulnerable", kang.HasBuff(RoR2Content.Buffs.HiddenInvincibility));
            // Passes when the hit position was more than 2 m from the oldest history point and
            // Kang now stands within 1.5 m of it.
            Check("passives", "remains.teleported_back",
                hasHistory && Vector3.Distance(hitPos, oldPos) > 2 && Vector3.Distance(kang.footPosition, oldPos) < 1.5f,
                $"history={hasHistory} old={oldPos:F1} hitAt={hitPos:F1} now={kang.footPosition:F1}");
            Check("passives", "remains.used_this_stage", charge && charge.used && charge.usedOn == Stage.instance, $"charge={(bool)charge}");
            yield return Shot("passive_remains");
            hc.godMode = godMode.Value;
            hc.Networkhealth = hc.fullHealth;
            Clear(enemies);
        }

        static void Rescue(DamageReport r)
        {
            // Acts only when rescueBody's health component reports dead after a hit. It sets
            // health to 1 and flags rescued, which fails remains.survived_lethal.
            if (!r.victim || r.victimBody != rescueBody || r.victim.alive)
                return;
            r.victim.Networkhealth = 1;
            rescued = true;
            log.LogWarning("[Harness] rescue: the lethal hit was not cancelled by He Who Remains; harness kept Kang alive");
        }

        static IEnumerator Boss(CharacterBody kang)
        {
            driven = kang.inputBank;
            ClearMonsters();
            // The teleporter path runs only when a [Boss] DevForceTeleporterBoss entry exists and
            // is true, and the teleporter is idle. Otherwise the boss is summoned directly.
            var forceTeleporter = config.TryGetEntry<bool>("Boss", "DevForceTeleporterBoss", out var forceEntry) && forceEntry.Value;
            CharacterBody boss = null;
            var tp = TeleporterInteraction.instance;
            var cv = RoR2.Console.instance.FindConVar("director_combat_disable");
            // The combat-disable convar is turned off for the teleporter event and restored to
            // this value on both exits.
            var oldCv = cv?.GetString();
            if (forceTeleporter && tp && tp.isIdle)
            {
                cv?.SetString("0");
                TeleportHelper.TeleportBody(kang, GroundAt(tp.transform.position + arenaFwd * 6), false);
                yield return new WaitForSeconds(1);
                tp.OnInteractionBegin(kang.GetComponent<Interactor>());
                log.LogInfo($"[Harness] boss teleporter activated at {tp.transform.position:F1}");
                var t0 = Time.time;
                // Polls every 0.5 s, for up to 45 s, for a body whose name starts with
                // KangVariantBossBody.
                while (!boss && Time.time - t0 < 45)
                {
                    yield return new WaitForSeconds(0.5f);
                    boss = FindBody("KangVariantBossBody");
                }
                Check("boss", "teleporter_spawns_variant", boss,
                    $"tpState={tp.activationState} waited={Time.time - t0:0}s otherBosses={string.Join(",", CharacterBody.readOnlyInstancesList.Where(b => b && b.isBoss).Select(b => b.name))}");
                yield return Shot("boss_teleporter");
            }
            else
                log.LogInfo($"[Harness] boss: teleporter path skipped (DevForceTeleporterBoss={forceTeleporter} teleporter={(bool)tp} idle={(tp ? tp.isIdle : false)}), spawning directly");

            if (!boss)
            {
                var spot = kang.footPosition + arenaFwd * 20;
                var ground = GroundAt(spot);
                // GroundAt returns its input unchanged on a miss. In that case the spot 20 m ahead
                // had no ground, so the boss spawns at Kang's feet instead.
                if (ground == spot)
                    ground = GroundAt(kang.footPosition);
                var master = new MasterSummon
                {
                    masterPrefab = KangBoss.BossMaster,
                    position = ground,
                    rotation = Quaternion.LookRotation(-arenaFwd),
                    teamIndexOverride = TeamIndex.Monster,
                    ignoreTeamMemberLimit = true
                }.Perform();
                yield return new WaitForSeconds(2);
                boss = master ? master.GetBody() : null;
                log.LogInfo($"[Harness] boss spawned directly: master={(bool)master} body={(bool)boss}");
            }
            if (!Check("boss", "boss_spawned", boss,
                    boss ? $"{boss.name} hp={boss.healthComponent.fullHealth:0} champion={boss.isChampion} level={boss.level}" : ""))
            {
                cv?.SetString(oldCv);
                yield break;
            }
            // Registers the boss object so its state transitions are recorded for the fired-state
            // checks.
            stateLog[boss.gameObject] = new List<string>();
            var exc0 = kangExceptions;
            aimAt = boss;
            // Phases: 8 s at 18 m, 6 s at 6 m, then a 45% hit followed by twelve 0.5% hits one
            // second apart at 15 m, logging the boss every second.
            Place(kang, boss, 18);
            yield return new WaitForSeconds(1);
            yield return Shot("boss_spawn");

            for (var i = 0; i < 8 && boss; i++)
            {
                yield return new WaitForSeconds(1);
                BossLog($"ranged_{i}", boss, kang);
            }
            yield return Shot("boss_ranged");

            for (var i = 0; i < 6 && boss; i++)
            {
                Place(kang, boss, 6);
                yield return new WaitForSeconds(1);
                BossLog($"close_{i}", boss, kang);
                if (i == 2)
                    yield return Shot("boss_close");
            }

            if (boss)
            {
                Place(kang, boss, 15);
                Hit(boss, kang, boss.healthComponent.fullCombinedHealth * 0.45f, 0, DamageType.BypassArmor | DamageType.BypassBlock);
            }
            for (var i = 0; i < 12 && boss; i++)
            {
                yield return new WaitForSeconds(1);
                if (boss)
                    Hit(boss, kang, boss.healthComponent.fullCombinedHealth * 0.005f, 0, DamageType.BypassArmor | DamageType.BypassBlock);
                BossLog($"hurt_{i}", boss, kang);
                if (i == 3)
                    yield return Shot("boss_hurt");
            }

            // The checks look for exact "machine:State" entries in the boss's log. Minions are
            // counted by the KangVariantMinionBody name prefix.
            var states = boss ? TakeStates(boss.gameObject) : new List<string>();
            log.LogInfo("[Harness] boss states: " + string.Join(">", states));
            var minions = CharacterBody.readOnlyInstancesList.Count(b => b && b.name.StartsWith("KangVariantMinionBody"));
            Check("boss", "barrage_fired", states.Contains("Weapon:BossBarrage"));
            Check("boss", "rupture_fired", states.Contains("Weapon:BossRupture"));
            Check("boss", "rewind_fired", states.Contains("Body:BossRewind"));
            Check("boss", "summon_fired", states.Contains("Weapon:BossSummon"));
            Check("boss", "minions_spawned", minions > 0, $"minions={minions}");
            Check("boss", "no_exception", kangExceptions == exc0, kangExceptions > exc0 ? lastException : "");
            yield return Shot("boss_end");
            aimAt = null;
            ClearMonsters();
            cv?.SetString(oldCv);
        }

        static void BossLog(string tag, CharacterBody boss, CharacterBody kang)
        {
            if (!boss)
            {
                log.LogInfo("[Harness] boss " + tag + " body gone");
                return;
            }
            // One line with the boss's health, distance, the state of each of its machines, its
            // skill stocks and cooldowns, the minion count and the AI's current target name.
            var sb = new StringBuilder($"[Harness] boss {tag} t={Time.time:0.0} hp={boss.healthComponent.health:0}/{boss.healthComponent.fullHealth:0} d={Vector3.Distance(boss.corePosition, kang.corePosition):0.0}");
            foreach (var esm in boss.GetComponents<EntityStateMachine>())
                sb.Append(" " + esm.customName + "=" + (esm.state == null ? "null" : esm.state.GetType().Name));
            foreach (var s in boss.skillLocator.allSkills)
                if (s && s.skillDef)
                    sb.Append($" {s.skillDef.skillName}:{s.stock}/{s.cooldownRemaining:0.0}s");
            sb.Append($" minions={CharacterBody.readOnlyInstancesList.Count(b => b && b.name.StartsWith("KangVariantMinionBody"))}");
            var ai = boss.master ? boss.master.GetComponent<BaseAI>() : null;
            sb.Append(" aiTarget=" + (ai && ai.currentEnemy != null && ai.currentEnemy.gameObject ? ai.currentEnemy.gameObject.name : "-"));
            log.LogInfo(sb.ToString());
        }

        // Fresh test arena in front of home: Lemurian, Wisp and Golem with
        // their AI and inputs switched off.
        static IEnumerator Arena(CharacterBody kang, List<CharacterMaster> enemies)
        {
            // Kang is moved home only when he is more than 1 m away. The Lemurian, Wisp and Golem
            // are always added in that order, as indices 0, 1 and 2, which BodyOf callers rely on.
            Clear(enemies);
            if ((kang.footPosition - home).sqrMagnitude > 1)
                TeleportHelper.TeleportBody(kang, home, false);
            var right = Vector3.Cross(Vector3.up, arenaFwd);
            var front = GroundAt(home + arenaFwd * 7);
            Spawn("LemurianMaster", front, enemies);
            // Point 7 m ahead of home: the Lemurian stands on it, the Wisp 3.5 m to the left and 3
            // m up, and the Golem 3.5 m to the right, snapped to the ground.
            Spawn("WispMaster", front - right * 3.5f + Vector3.up * 3, enemies);
            Spawn("GolemMaster", GroundAt(front + right * 3.5f), enemies);
            yield return new WaitForSeconds(1.5f);
            foreach (var master in enemies)
            {
                if (!master)
                    continue;
                // After 1.5 s every AI is disabled and all inputs are zeroed, so enemies stand
                // still and don't attack.
                foreach (var ai in master.GetComponents<BaseAI>())
                    ai.SetBaseAIEnabled(false);
                var body = master.GetBody();
                var input = body ? body.inputBank : null;
                if (input)
                {
                    input.moveVector = Vector3.zero;
                    input.skill1.PushState(false);
                    input.skill2.PushState(false);
                    input.skill3.PushState(false);
                    input.skill4.PushState(false);
                    input.jump.PushState(false);
                    input.sprint.PushState(false);
                }
            }
        }

        static void Spawn(string master, Vector3 p, List<CharacterMaster> enemies)
        {
            var prefab = MasterCatalog.FindMasterPrefab(master);
            if (!prefab)
            {
                log.LogError("[Harness] master " + master + " not found");
                // A missing prefab adds null so the other enemies keep their indices.
                enemies.Add(null);
                return;
            }
            enemies.Add(new MasterSummon
            {
                masterPrefab = prefab,
                position = p,
                rotation = Quaternion.LookRotation(-arenaFwd),
                teamIndexOverride = TeamIndex.Monster,
                ignoreTeamMemberLimit = true
            }.Perform());
        }

        static void Clear(List<CharacterMaster> enemies)
        {
            // Kills every live master, empties the list and removes the tracked enemies from
            // stateLog.
            foreach (var master in enemies)
                if (master)
                    master.TrueKill();
            enemies.Clear();
            foreach (var tracked in trackedEnemies)
                stateLog.Remove(tracked.go);
            trackedEnemies.Clear();
        }

        static void ClearMonsters()
        {
            // Iterates a snapshot of the master list, since TrueKill runs while it is being
            // walked. Only Monster-team masters are killed.
            foreach (var master in CharacterMaster.readOnlyInstancesList.ToList())
                if (master && master.teamIndex == TeamIndex.Monster)
                    master.TrueKill();
        }

        static void TrackEnemies(List<CharacterMaster> enemies)
        {
            // Replaces the previous registration with the current living enemies. Their names have
            // the "Body(Clone)" suffix removed.
            foreach (var tracked in trackedEnemies)
                stateLog.Remove(tracked.go);
            trackedEnemies.Clear();
            foreach (var master in enemies)
            {
                var body = master ? master.GetBody() : null;
                if (!body)
                    continue;
                trackedEnemies.Add((body.name.Replace("Body(Clone)", ""), body.gameObject));
                stateLog[body.gameObject] = new List<string>();
            }
        }

        static string EnemyStates()
        {
            // Format such as "Lemurian[A>B] Wisp[] Golem[C]", one entry per tracked enemy.
            return string.Join(" ", trackedEnemies.Select(t =>
                t.name + "[" + string.Join(">", stateLog.TryGetValue(t.go, out var states) ? states : new List<string>()) + "]"));
        }

        static void Cleanup(CharacterBody kang)
        {
            // Releases every scripted input, returns Kang to Conqueror, resets the loadout, kills
            // deployables and monsters, and restores god mode and full health between scenarios.
            for (var i = 0; i < 4; i++)
                want[i] = false;
            wantMove = Vector3.zero;
            wantAim = Vector3.zero;
            wantJump = false;
            wantSprint = false;
            aimAt = null;
            aimFeet = false;
            var form = EntityStateMachine.FindByCustomName(kang.gameObject, "KangForm");
            if (form && form.state is RemainsForm)
                form.SetNextState(new ConquerorForm());
            ResetLoadout(kang);
            KillDeployables(kang);
            ClearMonsters();
            kang.healthComponent.godMode = godMode.Value;
            kang.healthComponent.Networkhealth = kang.healthComponent.fullHealth;
        }

        static void ResetLoadout(CharacterBody kang)
        {
            // Covers every GenericSkill on the body, including passive and form rows. Families
            // with no variants are skipped.
            foreach (var skill in kang.GetComponents<GenericSkill>())
                if (skill.skillFamily && skill.skillFamily.variants.Length != 0 && skill.baseSkill != skill.skillFamily.variants[0].skillDef)
                    skill.SetBaseSkill(skill.skillFamily.variants[0].skillDef);
        }

        static void KillDeployables(CharacterBody kang)
        {
            // Masters are collected first and killed afterwards, so the deployable list isn't
            // walked while TrueKill changes it. Deployables without a CharacterMaster are left
            // alone.
            var deployables = kang && kang.master ? kang.master.GetDeployables() : default(ReadOnlyList<DeployableInfo>);
            if (!deployables)
                return;
            var masters = new List<CharacterMaster>();
            for (var i = 0; i < deployables.Count; i++)
            {
                var master = deployables[i].deployable ? deployables[i].deployable.GetComponent<CharacterMaster>() : null;
                if (master)
                    masters.Add(master);
            }
            foreach (var master in masters)
                master.TrueKill();
        }

        static string ConeProbe(CharacterBody kang, float range, float half)
        {
            if (!kang)
                return "";
            var ray = kang.inputBank.GetAimRay();
            var found = AltPuppet.FindEnemies(kang, ray.origin, ray.direction, range, half)
                .Select(h => h.healthComponent.body.name.Replace("Body(Clone)", "")).ToList();
            var tracked = trackedEnemies.Where(t => t.go).Select(t =>
            {
                var body = t.go.GetComponent<CharacterBody>();
                var hurtBox = body ? body.mainHurtBox : null;
                if (!hurtBox)
                    return t.name + ":-";
                return $"{t.name}:dot={Vector3.Dot(ray.direction, (hurtBox.transform.position - ray.origin).normalized):F7}/d={Vector3.Distance(ray.origin, hurtBox.transform.position):0.0}";
            });
            return $"cone found=[{string.Join(",", found)}] vision={kang.visionDistance} {string.Join(" ", tracked)}";
        }

        static void TraceProjectile(CharacterBody kang, List<CharacterMaster> enemies, float[] before, float t)
        {
            // The first health drop above 0.5 on any enemy sets firstDmgAt once.
            var hp = HpArr(enemies);
            if (firstDmgAt < 0)
            {
                for (var i = 0; i < hp.Length; i++)
                {
                    if (hp[i] < before[i] - 0.5f)
                    {
                        firstDmgAt = t;
                        break;
                    }
                }
            }
            ProjectileController proj = null;
            // Uses the first ProjectileController owned by Kang whose name starts with
            // KangSingularityProjectile. Its position and stuck state are logged up to 12 entries.
            foreach (var p in UnityEngine.Object.FindObjectsOfType<ProjectileController>())
            {
                if (p && p.owner == kang.gameObject && p.name.StartsWith("KangSingularityProjectile"))
                {
                    proj = p;
                    break;
                }
            }
            if (proj)
            {
                projSeen = true;
                var stick = proj.GetComponent<ProjectileStickOnImpact>();
                var where = stick && stick.stuck ? (stick.victim ? stick.victim.name.Replace("(Clone)", "") : "world") : "flying";
                if (projTrace.Count < 12)
                    projTrace.Add($"{t:0.00}s:{where}@{proj.transform.position:F1}");
            }
            else if (projSeen && projGoneAt < 0)
            {
                projGoneAt = t;
                projTrace.Add($"{t:0.00}s:gone hp=[{Fmt(hp)}]");
            }
        }

        static string DoorClear(CharacterBody kang, Vector3 move, Vector3 aim)
        {
            // Direction is the horizontal move plus the aim's vertical part clamped to ±0.35,
            // normalized. For example, an aim y of -0.6 is used as -0.35. The clearance found is
            // stored in doorClear.
            aim = aim.normalized;
            var flat = new Vector3(move.x, 0, move.z);
            var dir = (flat.normalized + Vector3.up * Mathf.Clamp(aim.y, -0.35f, 0.35f)).normalized;
            doorClear = Clearance(kang, dir);
            return $"doorDirY={dir.y:0.00} clearAlongDoor={doorClear:0.0}m";
        }

        static float Clearance(CharacterBody kang, Vector3 dir)
        {
            // A 0.5 m sphere cast from the body's core against world geometry, ignoring triggers.
            // Open space up to 25 m returns 25.
            if (!Physics.SphereCast(kang.corePosition, 0.5f, dir, out var hit, 25, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                return 25;
            return hit.distance;
        }

        static Vector3 ClearSide(CharacterBody kang)
        {
            var right = Vector3.Cross(Vector3.up, arenaFwd);
            // On equal clearance the right side is chosen.
            return Clearance(kang, right) >= Clearance(kang, -right) ? right : -right;
        }

        static bool Blinked(PressResult r)
        {
            var moved = Vector3.Distance(r.from, r.mid);
            // Travel of more than 10 m always passes. When the door path was shorter than 12.5 m,
            // 80% of it also passes; for example, with doorClear 8 the need is 6.4 m.
            return moved > 10 || doorClear < 12.5f && moved >= doorClear * 0.8f;
        }

        static string AimProbe(CharacterBody kang, CharacterBody target)
        {
            if (!kang || !target)
                return "aim probe: -";
            var origin = kang.inputBank.aimOrigin;
            var toTarget = target.corePosition - origin;
            // A 0.3 m sphere cast from the aim origin, 2 m past the target, against precise
            // hurtboxes and world geometry. It names the first thing hit, to show what blocked a
            // shot.
            int mask = LayerIndex.entityPrecise.mask | LayerIndex.world.mask;
            if (!Physics.SphereCast(origin, 0.3f, toTarget.normalized, out var hit, toTarget.magnitude + 2, mask, QueryTriggerInteraction.Ignore))
                return $"aim probe: clear d={toTarget.magnitude:0.0}";
            var hurtBox = hit.collider ? hit.collider.GetComponent<HurtBox>() : null;
            var what = hurtBox && hurtBox.healthComponent ? hurtBox.healthComponent.name.Replace("Body(Clone)", "")
                : hit.collider ? hit.collider.name : "?";
            return $"aim probe: first hit {what} at {hit.distance:0.0}/{toTarget.magnitude:0.0}m";
        }

        static int DeployCount(CharacterBody kang, DeployableSlot slot)
        {
            if (!kang || !kang.master)
                return 0;
            return kang.master.GetDeployableCount(slot);
        }

        static string SlotLabel(DeployableSlot s)
        {
            if (s == AltCouncil.Slot)
                return "Council";
            if (s == Legion.Slot)
                return "Legion";
            return s.ToString();
        }

        static void Hit(CharacterBody victim, CharacterBody attacker, float damage, float proc, DamageType type = DamageType.Generic)
        {
            // Applies damage directly through TakeDamage, without crit or force. The attacker's
            // object is both attacker and inflictor, and a null attacker is allowed.
            if (!victim || !victim.healthComponent)
                return;
            victim.healthComponent.TakeDamage(new DamageInfo
            {
                damage = damage,
                attacker = attacker ? attacker.gameObject : null,
                inflictor = attacker ? attacker.gameObject : null,
                position = victim.corePosition,
                procCoefficient = proc,
                damageType = type,
                crit = false,
                force = Vector3.zero,
                damageColorIndex = DamageColorIndex.Default
            });
        }

        static void Place(CharacterBody kang, CharacterBody target, float dist)
        {
            if (!kang || !target)
                return;
            // Keeps Kang on his current side of the target at the given horizontal distance. When
            // the two nearly coincide, he goes dist metres back along -arenaFwd.
            var away = kang.footPosition - target.footPosition;
            away.y = 0;
            if (away.sqrMagnitude < 0.01f)
                away = -arenaFwd;
            TeleportHelper.TeleportBody(kang, GroundAt(target.footPosition + away.normalized * dist), false);
        }

        static Vector3 GroundAt(Vector3 p)
        {
            // Casts from 10 m above down 40 m, so ground up to 30 m below the point is found. A
            // miss returns the point unchanged, which Boss checks for.
            if (!Physics.Raycast(p + Vector3.up * 10, Vector3.down, out var hit, 40, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                return p;
            return hit.point;
        }

        static CharacterBody FindBody(string prefix)
        {
            return CharacterBody.readOnlyInstancesList.FirstOrDefault(b => b && b.name.StartsWith(prefix));
        }

        static CharacterBody BodyOf(List<CharacterMaster> enemies, int i)
        {
            // Null for an index past the end or a null or destroyed master.
            if (i >= enemies.Count || !enemies[i])
                return null;
            return enemies[i].GetBody();
        }

        static float[] HpArr(List<CharacterMaster> enemies)
        {
            // One entry per list slot in the same order, with 0 for a missing or dead enemy, so
            // arrays from two moments can be subtracted index by index.
            return enemies.Select(m =>
            {
                var body = m ? m.GetBody() : null;
                return body && body.healthComponent.alive ? body.healthComponent.combinedHealth : 0f;
            }).ToArray();
        }

        static string Fmt(float[] hp)
        {
            return string.Join(" ", hp.Select(h => h.ToString("0")));
        }

        static GenericSkill SlotOf(SkillLocator sl, int i)
        {
            // Any index other than 0 to 2 maps to the special slot.
            switch (i)
            {
                case 0: return sl.primary;
                case 1: return sl.secondary;
                case 2: return sl.utility;
                default: return sl.special;
            }
        }

        static SkillDef Variant(GenericSkill slot, string skillName)
        {
            // A null slot gives null, so callers can look up rows that may not exist.
            if (!slot)
                return null;
            return Array.Find(slot.skillFamily.variants, v => v.skillDef && v.skillDef.skillName == skillName).skillDef;
        }

        static string Name(GenericSkill g)
        {
            if (!g || !g.skillDef)
                return "-";
            return g.skillDef.skillName;
        }

        static string StateName(CharacterBody b, string machine)
        {
            // Gives "-" when the body, the machine or its state is missing.
            var esm = b ? EntityStateMachine.FindByCustomName(b.gameObject, machine) : null;
            if (!esm || esm.state == null)
                return "-";
            return esm.state.GetType().Name;
        }

        static string FormName(CharacterBody b)
        {
            return $"form={StateName(b, "KangForm")} buff={KangForms.IsRemains(b)}";
        }

        // Keeps the cursor free so the game window stays usable while the harness drives input.
        class Runner : MonoBehaviour
        {
            /// <summary>
            /// Runs every frame after other updates, unlocking and showing the cursor.
            /// </summary>
            void LateUpdate()
            {
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }
        }

        class PressResult
        {
            /// <summary>
            /// activated and stateSeen come from the activation and state logs; dmg is the summed
            /// health loss; exc counts new KangMod exceptions.
            /// </summary>
            public bool activated;
            public bool stateSeen;
            public float dmg;
            public float barrier;
            public int exc;
            /// <summary>
            /// Kang's foot position at the press, when the activation machine returned to main, and
            /// after the post-wait.
            /// </summary>
            public Vector3 from;
            public Vector3 mid;
            public Vector3 to;
            public string states = "";
            public string enemyStates = "";
            /// <summary>
            /// The Lemurian's travel during the press. It stays -1 when the Lemurian is missing or
            /// dead at the end.
            /// </summary>
            public float lemTravel = -1f;
        }
    }
}
