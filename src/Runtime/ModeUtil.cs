/*
 * Shared helpers for the patches: access to the controller, the two gating flags, mapping a
 * character to its Photon actor number, survivor lookup, and a cached scan of the scene's
 * campfires used for the fire safety zone.
 */
using Photon.Pun;
using PeakMode.Core;
using System;
using UnityEngine;
using UnityEngine.UI;
using Zorro.Core;

namespace PeakMode.Runtime
{
    internal static class ModeUtil
    {
        internal static ModeController C => ModeController.Instance;

        /// <summary>HeadStart 与 Active 阶段模式机制生效；纯 Lobby 不生效</summary>
        internal static bool Active
        {
            get
            {
                var c = C;
                if (c == null || !c.ModeEnabled) return false;
                return c.State.Phase == Phase.HeadStart || c.State.Phase == Phase.Active;
            }
        }

        /// <summary>已开启模式（含 Lobby 准备阶段）</summary>
        internal static bool ModeOn
        {
            get
            {
                var c = C;
                return c != null && c.ModeEnabled;
            }
        }

        /// <summary>
        /// 0 means no owner could be read; callers treat it as matching no player.
        /// </summary>
        internal static int ActorOf(Character c)
        {
            if (c == null || c.photonView == null) return 0;
            return c.photonView.OwnerActorNr;
        }

        internal static bool IsSurvivor(Character c)
        {
            var mode = C;
            if (mode == null || c == null) return false;
            int actor = ActorOf(c);
            if (actor == 0) return false;
            // A recorded player entry decides; an unrecorded actor counts as a survivor only once
            // a hunter is set and it is not that hunter.
            if (mode.State.Players.TryGetValue(actor, out var mp))
                return mp.IsSurvivor;
            return mode.State.HunterActor != 0 && actor != mode.State.HunterActor;
        }

        static Campfire[] _fires;
        static float _firesRefreshAt;

        internal static Campfire[] Fires
        {
            get
            {
                // Rescans at most every 5 seconds, so a campfire added in between can be missed
                // for up to that long.
                if (_fires == null || Time.time >= _firesRefreshAt)
                {
                    // 每 5 秒重扫一次场景营火
                    _fires = UnityEngine.Object.FindObjectsByType<Campfire>(FindObjectsSortMode.None);
                    _firesRefreshAt = Time.time + 5f;
                }
                return _fires;
            }
        }

        internal static bool NearLitCampfire(Character c)
        {
            if (c == null) return false;
            var fires = Fires;
            if (fires == null) return false;
            var pos = c.Center;
            for (int i = 0; i < fires.Length; i++)
            {
                var f = fires[i];
                if (f == null || !f.Lit) continue;
                // The larger of the mode's safe radius and the fire's own morale radius is used,
                // so with 10 and 15 a character 12 units away is protected.
                float radius = Mathf.Max(ModeRules.CampfireSafeRadius, f.moraleBoostRadius);
                if (Vector3.Distance(pos, f.Center()) <= radius)
                    return true;
            }
            return false;
        }
    }
}
