/*
 * Photon RPC bridge for the timer. The host sends its current time, forced times and pause state.
 * Receiving methods hand them to TimerManager. Every send method does nothing on non-hosts and in
 * singleplayer.
 */
using CustomTimer.Core;
using Photon.Pun;

namespace CustomTimer.Net
{
    public class CustomTimerNet : MonoBehaviourPun
    {
        /// <summary>
        /// Set by Awake, so the most recently woken component is the one used.
        /// </summary>
        public static CustomTimerNet Instance { get; private set; } = null!;

        private void Awake()
        {
            Instance = this;
        }

        public void SyncTimer(float currentTime)
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer())
                return;

            if (!SemiFunc.IsMultiplayer())
                return;

            // PhotonNetwork.Time is sent with the value so the receiver knows when it was taken.
            base.photonView.RPC("RPC_CustomTimer_SyncTime", RpcTarget.Others,
                currentTime,
                PhotonNetwork.Time);
        }

        [PunRPC]
        private void RPC_CustomTimer_SyncTime(float serverTime, double sentAt)
        {
            // The host ignores syncs; its own clock is authoritative.
            if (SemiFunc.IsMasterClientOrSingleplayer())
                return;

            TimerManager.Instance.ApplyRemoteSync(serverTime, sentAt);
        }

        public void BroadcastSetTime(float newTime)
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer())
                return;

            if (!SemiFunc.IsMultiplayer())
                return;

            // RpcTarget.All includes the sender, so the host applies the forced time through this
            // RPC as well.
            base.photonView.RPC("RPC_CustomTimer_SetTime", RpcTarget.All, newTime);
        }


        [PunRPC]
        private void RPC_CustomTimer_SetTime(float newTime)
        {
            TimerManager.Instance.ApplyForcedTime(newTime);
        }

        public void BroadcastPause(bool paused)
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer())
                return;

            if (!SemiFunc.IsMultiplayer())
                return;

            // Others only. The sender has already set its own pause before broadcasting.
            base.photonView.RPC("RPC_CustomTimer_SetPause", RpcTarget.Others, paused);
        }

        [PunRPC]
        private void RPC_CustomTimer_SetPause(bool paused)
        {
            TimerManager.Instance.SetPaused(paused);
        }
    }
}
