/*
 * Intercepts outgoing chat. Slash commands that CustomTimerCommand recognises are consumed: the
 * message is cleared and the original send is skipped, while anything else passes through
 * unchanged. /time toggles pause, /timeset sets the remaining seconds, and /timemapset stores a
 * per-level time in config for levels the resolver classes as Other. All three are host-only, and
 * the first two push the new state to clients.
 */
using CustomTimer.Config;
using CustomTimer.Core;
using HarmonyLib;
using CustomTimer.Net;

namespace CustomTimer.Patch
{
    [HarmonyPatch(typeof(ChatManager), nameof(ChatManager.MessageSend))]
    internal static class ChatManager_MessageSend_Patch
    {
        [HarmonyPrefix]
        private static bool Prefix(ChatManager __instance, bool _possessed)
        {
            string message = __instance.chatMessage;
            if (string.IsNullOrWhiteSpace(message) || !message.StartsWith("/"))
                return true;

            // A recognised command is consumed even when a non-host is refused, so it never
            // reaches chat.
            if (CustomTimerCommand.TryHandle(message))
            {
                __instance.chatMessage = "";
                return false;
            }

            return true;
        }
    }

    internal static class CustomTimerCommand
    {
        public static bool TryHandle(string message)
        {
            // Splits on single spaces and lowercases only the command word. For example, "/TimeSet
            // 300" gives args ["/TimeSet", "300"] and matches "/timeset" with 300 seconds.
            string[] args = message.Split(' ');
            switch (args[0].ToLowerInvariant())
            {
                case "/time":
                    HandleTime();
                    return true;

                case "/timeset":
                    HandleTimeSet(args);
                    return true;

                case "/timemapset":
                    HandleTimeMapSet(args);
                    return true;
            }

            return false;
        }

        private static void HandleTime()
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer())
            {
                CustomTimer.Logger.LogInfo("[Timer] Host only command");
                return;
            }

            TimerManager.Instance.TogglePause();

            // Time is synced before the pause state, so clients receive both after a toggle.
            CustomTimerNet.Instance.SyncTimer(TimerManager.Instance.CurrentTime);
            CustomTimerNet.Instance.BroadcastPause(TimerManager.Instance.IsPaused);
        }

        private static void HandleTimeSet(string[] args)
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer())
            {
                CustomTimer.Logger.LogInfo("[Timer] Host only command");
                return;
            }

            // A missing or non-integer argument ends the command silently. A negative integer
            // still parses.
            if (args.Length < 2 || !int.TryParse(args[1], out int seconds))
                return;

            TimerManager.Instance.ApplyForcedTime(seconds);

            CustomTimerNet.Instance.SyncTimer(TimerManager.Instance.CurrentTime);
        }

        private static void HandleTimeMapSet(string[] args)
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer())
            {
                CustomTimer.Logger.LogInfo("[Timer] Host only command");
                return;
            }

            if (args.Length < 2 || !int.TryParse(args[1], out int seconds))
                return;

            string level = LevelContext.CurrentLevelName;
            // Overrides are stored only for levels that the resolver places in
            // StageCategory.Other.
            if (StageCategoryResolver.Resolve(level) != StageCategory.Other)
                return;

            TimerConfig.AddOrUpdateStageOverride(level, seconds);
        }
    }
}
