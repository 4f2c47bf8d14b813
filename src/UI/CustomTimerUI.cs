/*
 * HUD element that draws the remaining time on the cloned energy UI. A coroutine waits for game
 * assets, finds the text component, fills SemiUI's fields, borrows the emoji sprite asset so the
 * clock icon renders, then hides itself and marks itself ready. Each frame it shows or hides
 * itself by timer state, the HUD config and the stats screen, and rebuilds the text only when the
 * time has moved, while paused, or after it was hidden. A time-up event writes zeros directly.
 */
using TMPro;
using UnityEngine;
using System.Collections.Generic;
using System.Collections;
using CustomTimer.Core;
using Object = UnityEngine.Object;
using HarmonyLib;
using System.Diagnostics.CodeAnalysis;

namespace CustomTimer.UI
{
    [SuppressMessage("ReSharper", "Unity.IncorrectMethodSignature")]
    internal class CustomTimerUI : SemiUI
    {
        private TextMeshProUGUI text = null!;
        /// <summary>
        /// Starts at -1 so the first real update always renders, since the displayed time is
        /// clamped to zero or above.
        /// </summary>
        private float lastTime = -1f;
        /// <summary>
        /// Update does nothing until StartRoutine has finished setting up.
        /// </summary>
        private bool ready = false;

        public override void Start()
        {
            StartCoroutine(StartRoutine());
        }

        /// <summary>
        /// Runs as a coroutine so it can poll once per frame until AssetManager exists.
        /// </summary>
        private IEnumerator StartRoutine()
        {
            while (AssetManager.instance == null)
                yield return null;

            text = GetComponent<TextMeshProUGUI>();
            if (text == null)
                text = GetComponentInChildren<TextMeshProUGUI>(true);

            if (text == null)
            {
                CustomTimer.Logger.LogWarning("[CustomTimerUI] TextMeshProUGUI not found");
                enabled = false;
                yield break;
            }

            // SemiUI's text and rect fields are filled before base.Start() is called.
            uiText = text;
            textRectTransform = text.GetComponent<RectTransform>();

            // Supplies an empty list only when the field is null.
            doNotDisable ??= [];
            base.Start();

            text.richText = true;
            // In TextMeshPro the margin is (left, top, right, bottom). A right margin of -500
            // extends the text area past the cloned box to fit the longer timer string.
            text.margin += new Vector4(0, 0, -500, 0);
            text.fontSize *= 0.833f;

            // Connect SpriteAsset from BigMessageUI
            if (BigMessageUI.instance != null)
            {
                // emojiText is read by reflection through Traverse. Its sprite asset is what the
                // <sprite name=clock> tag below is resolved against.
                TextMeshProUGUI? bigMessageEmojiText =
                    Traverse.Create(BigMessageUI.instance)
                        .Field("emojiText")
                        .GetValue<TextMeshProUGUI>();

                if (bigMessageEmojiText != null)
                {
                    text.spriteAsset = bigMessageEmojiText.spriteAsset;
                    TimerLog.Debug($"[CustomTimerUI] SpriteAsset linked (BigMessageUI)");
                }
                else
                {
                    CustomTimer.Logger.LogWarning($"[CustomTimerUI] BigMessageUI emojiText is null");
                }
            }

            Hide();
            ready = true;
        }

        public override void Update()
        {
            if (!ready || text == null)
                return;

            base.Update();

            var timerManager = TimerManager.Instance;
            bool timerActive = timerManager != null && timerManager.IsActive;
            // While StatsUI's showTimer is above zero, the timer stays hidden.
            bool hideForStats = StatsUI.instance != null && StatsUI.instance.showTimer > 0;

            if (!timerActive || !Config.TimerConfigValues.EnableHUD || hideForStats)
            {
                text.text = "";
                // The cleared text is rebuilt when shown again, even if the time has not moved.
                lastTime = -1f;
                Hide();
                return;
            }

            Show();

#pragma warning disable CS8602
            // Negative time is shown as zero.
            float time = Mathf.Max(0f, timerManager.CurrentTime);

            // Skips rebuilding the string when the change is under 10 ms, except while paused.
            if (Mathf.Abs(time - lastTime) < 0.01f && !timerManager.IsPaused)
                return;

            lastTime = time;

            // Example: 125.4567 s gives min 2, sec 5, ms 456 (125456.7 mod 1000, floored), which
            // displays as 02:05.456.
            int min = Mathf.FloorToInt(time / 60);
            int sec = Mathf.FloorToInt(time % 60);
            int ms = Mathf.FloorToInt((time * 1000) % 1000);

            string colorTag = GetTimeColorTag(time);

            // The closing color tag is added only when an opening tag was returned.
            text.text =
                "<size=120%><sprite name=clock></size> " +
                colorTag +
                $"<b>{min:00}:{sec:00}.{ms:000}</b>" +
                (string.IsNullOrEmpty(colorTag) ? "" : "</color>");
#pragma warning restore CS8602
        }

        /// <summary>
        /// Pause takes priority and shows grey. Otherwise 30 s or less is red, 60 s or less is
        /// yellow, and above that no tag is used, so the base white stays. For example, 45 s
        /// returns yellow.
        /// </summary>
        private string GetTimeColorTag(float time)
        {
            if (TimerManager.Instance?.IsPaused == true)
                return "<color=#888888>";

            if (time <= 30f)
                return "<color=#ff3b3b>";

            if (time <= 60f)
                return "<color=#ffd93b>";

            return "";
        }

        /// <summary>
        /// Subscribes only if the TimerManager exists at the moment of enabling.
        /// </summary>
        private void OnEnable()
        {
            if (TimerManager.Instance != null)
            {
                TimerManager.Instance.TimeUpEvent += OnTimeUp;
            }
        }

        private void OnDisable()
        {
            if (TimerManager.Instance != null)
            {
                TimerManager.Instance.TimeUpEvent -= OnTimeUp;
            }
        }

        private void OnTimeUp()
        {
            ForceZero();
        }

        /// <summary>
        /// Writes the zero display directly, bypassing the change check in Update.
        /// </summary>
        private void ForceZero()
        {
            if (text == null)
                return;

            text.text =
                "<size=120%><sprite name=clock></size> " +
                "<color=#ff3b3b><b>00:00.000</b></color>";
        }
    }
}
