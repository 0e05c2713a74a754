using UnityEngine;

namespace TeamWars
{
    /// <summary>
    /// Tracks whether any extraction point is mid-animation, with a short settle grace after the
    /// animation stops.
    /// </summary>
    internal static class TeamExtractionGuard
    {
        // Keep the animation flag raised briefly after the animation actually stops.
        private const float SettleSeconds = 2f;

        /// <summary>
        /// Starts far in the past so the grace check is false until an animation is actually seen.
        /// </summary>
        private static float lastAnimSeen = -1000f;

        /// <summary>Forgets the last seen animation time.</summary>
        public static void Reset()
        {
            lastAnimSeen = -1000f;
        }

        /// <summary>
        /// Latches the last time any point's live animation was seen, so AnimActive can ride out
        /// the settle grace window.
        /// </summary>
        public static void Poll()
        {
            // Outside a running level nothing is latched, so the grace window can only lapse.
            if (!RunManager.instance || !SemiFunc.RunIsLevel()) return;
            foreach (var point in TeamRound.CheckPoints())
            {
                if (point == null || !GameInternals.IsExtractionAnim(point)) continue;
                lastAnimSeen = Time.time;
                // One animating point is enough, so the other points are skipped.
                return;
            }
        }

        /// <summary>
        /// True while any extraction point is mid-animation (or within the post-animation settle
        /// grace).
        /// </summary>
        public static bool AnimActive()
        {
            foreach (var point in TeamRound.CheckPoints())
            {
                if (point == null || !GameInternals.IsExtractionAnim(point)) continue;
                lastAnimSeen = Time.time;
                return true;
            }
            // Example: an animation last seen at 10.0 keeps this true until 12.0 and false from
            // 12.0 on.
            return Time.time - lastAnimSeen < SettleSeconds;
        }

        /// <summary>
        /// True when the valuable is in an extraction point AND an animation is underway (or inside
        /// the settle grace).
        /// </summary>
        public static bool IsSheltered(ValuableObject valuable)
        {
            // The animation check runs only for valuables inside an extraction point. It also
            // refreshes the latched time.
            if (!valuable || !GameInternals.IsInExtraction(valuable)) return false;
            return AnimActive();
        }
    }

    /// <summary>Team mode is disabled outside multiplayer.</summary>
    internal static class TeamGate
    {
        public static bool Disabled
        {
            get
            {
                // If the query throws, this returns false, so team mode stays enabled.
                try { return !SemiFunc.IsMultiplayer(); }
                catch (System.Exception) { return false; }
            }
        }
    }
}
