/*
 * When PunManager wakes, attaches one CustomTimerNet to the same GameObject, so its RPCs use that
 * object's PhotonView.
 */
using CustomTimer.Net;
using HarmonyLib;


namespace CustomTimer.Patch
{
    [HarmonyPatch(typeof(PunManager), "Awake")]
    internal class PunManager_Awake_Patch
    {
        private static void Postfix(PunManager __instance)
        {
            // This means we are already active
            if (__instance.GetComponent<CustomTimerNet>() != null)
                return;

            __instance.gameObject.AddComponent<CustomTimerNet>();
            TimerLog.Debug("[CustomTimer] CustomTimerNet attached to PunManager");
        }
    }
}
