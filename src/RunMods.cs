/*
 * Registers the two run modifiers and supplies the helpers they share. The helpers are an icon
 * lookup with a placeholder fallback, chat broadcasts of language tokens, a hostile-team test and
 * one log source. Init sets up Heat Death before Sacred Timeline, then logs what both registered.
 */
using BepInEx.Logging;
using RoR2;
using System;
using UnityEngine;

namespace KangMod
{
    // Run modifier content (difficulty, artifact) built on stock behaviours.
    public static class RunMods
    {
        public static void Init()
        {
            RunModsHeatDeath.Init();
            RunModsSacredTimeline.Init();
            // Runs after both Init calls, so the index shown is DifficultyIndex.Invalid if the
            // difficulty was rejected.
            Log.LogInfo($"[RunMods] ready: difficulty index {RunModsHeatDeath.Index}, " +
                        $"artifact {RunModsSacredTimeline.Artifact.cachedName}");
        }

        // Mod icon, falling back to a plain placeholder sprite.
        internal static Sprite Icon(string name)
        {
            Sprite icon = KangIcons.Get(name);
            if (icon)
            {
                return icon;
            }

            Log.LogWarning($"[RunMods] icon {name}.png missing, using a placeholder");
            // Uses a 4×4 region of Unity's built-in white texture with a centred pivot, so callers
            // always get a usable sprite.
            return Sprite.Create(Texture2D.whiteTexture, new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f));
        }

        internal static void Broadcast(string token, params string[] args)
        {
            Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = token, paramTokens = args });
        }

        internal static void BroadcastSubject(CharacterBody subject, string token, params string[] args)
        {
            Chat.SubjectFormatChatMessage message = new Chat.SubjectFormatChatMessage { subjectAsCharacterBody = subject };
            message.baseToken = token;
            // A caller that explicitly passes null still sends an empty parameter array.
            message.paramTokens = args ?? Array.Empty<string>();
            Chat.SendBroadcastChat(message);
        }

        // Every hostile team: monsters, lunar and void.
        internal static bool IsEnemyTeam(TeamIndex team)
        {
            return team == TeamIndex.Monster || team == TeamIndex.Lunar || team == TeamIndex.Void;
        }

        internal static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("KangMod.RunMods");
    }
}
