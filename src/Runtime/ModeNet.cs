/*
 * Carries mode packets over Photon: Send raises an RPC through the local player's character
 * PhotonView, and the receiving side passes the sender and raw bytes to the ModeController
 * instance's OnPacket.
 */
using UnityEngine;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using PeakMode.Core;
using Zorro.Core;

namespace PeakMode.Runtime
{
    public class ModeNet : MonoBehaviour
    {
        /// <summary>
        /// Receiver for the RPC that Send raises by the name "PeakModeRpc", so the method name and
        /// that string must stay in step; packets are dropped when no controller exists.
        /// </summary>
        [PunRPC]
        public void PeakModeRpc(byte[] payload, PhotonMessageInfo info)
        {
            var c = ModeController.Instance;
            if (c != null) c.OnPacket(info.Sender, payload);
        }

        /// <summary>
        /// Returns false without sending when there is no local player, character or PhotonView,
        /// since an RPC needs a view to travel through.
        /// </summary>
        public static bool Send(byte[] payload, RpcTarget target)
        {
            var player = Player.localPlayer;
            var ch = player != null ? player.character : null;
            if (ch == null || ch.photonView == null) return false;
            ch.photonView.RPC("PeakModeRpc", target, payload);
            return true;
        }
    }
}
