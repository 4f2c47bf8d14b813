/*
 * After GoalUI.Start, in a level with the timer enabled, resets all timer state and then creates
 * or reuses the timer HUD, so each level's display starts from fresh state.
 */
using CustomTimer.Core;
using CustomTimer.UI;
using CustomTimer.Config;
using HarmonyLib;

namespace CustomTimer.Patch
{
    [HarmonyPatch(typeof(GoalUI), "Start")]
    internal static class GoalUI_Start_Patch
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
            if (!SemiFunc.RunIsLevel())
                return;

            // When disabled, it just won't create the UI
            if (!TimerConfigValues.Enabled)
                return;

            TimerLog.Debug("[CustomTimer] GoalUI.Start → create Timer UI");

            // Always force the state to reset before the new UI appears
            TimerReset.ResetAll();

            // The returned object is not used. Repeated calls return the existing HUD.
            TimerUIFactory.CreateOrGet();
        }
    }
}
