/*
 * Builds the timer HUD by cloning the game's "Energy" UI object under the same parent. The clone
 * is shifted down and left, its energy behaviour, max-energy label and first image are switched
 * off, its texts are set to white, and CustomTimerUI is attached to drive it. Lookup by name makes
 * repeated calls return the existing object, and the method returns null when no Energy object is
 * found.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Diagnostics.CodeAnalysis;

namespace CustomTimer.UI
{
    [SuppressMessage("ReSharper", "Unity.UnknownTag")]
    internal static class TimerUIFactory
    {
        private const string UI_NAME = "CustomTimerTimerUI";

        public static GameObject? CreateOrGet()
        {
            // Finding an existing object by name prevents a second copy when GoalUI starts again
            // in the same scene.
            var go = GameObject.Find(UI_NAME);
            if (go != null)
            {
                TimerLog.Debug("[CustomTimer] Timer UI already exists");
                return go;
            }

            var energyRoot = GameObject.Find("Energy");
            if (energyRoot == null)
            {
                CustomTimer.Logger.LogWarning("[CustomTimer] Energy UI not found");
                return null;
            }

            // Clone the energy UI next to the original to keep its formatting.
            GameObject timerGO = Object.Instantiate(energyRoot, energyRoot.transform.parent);
            timerGO.name = UI_NAME;

            // Just move it down. Do not touch the parent or the scale.
            timerGO.transform.localPosition -= new Vector3(25, 80, 0);

            // Disable the vanilla energy logic so the copy is controlled manually.
            if (timerGO.TryGetComponent<EnergyUI>(out var energyUI))
                energyUI.enabled = false;

            var energyMax = timerGO.transform.Find("EnergyMax");
            if (energyMax)
            {
                var tmpEnergyMax = energyMax.GetComponent<TextMeshProUGUI>();
                if (tmpEnergyMax != null)
                {
                    tmpEnergyMax.enabled = false;
                }
            }

            // Only the first Image found, including inactive ones, is disabled.
            var image = timerGO.GetComponentInChildren<Image>(true);
            if (image != null)
            {
                image.enabled = false;
            }

            // White is the base colour. CustomTimerUI's rich-text color tags override it for low
            // time and pause.
            var texts = timerGO.GetComponentsInChildren<TextMeshProUGUI>(true);
            foreach (var t in texts)
                t.color = Color.white;

            timerGO.AddComponent<CustomTimerUI>();

            TimerLog.Debug("[CustomTimer] Timer UI created");
            return timerGO;
        }
    }
}
