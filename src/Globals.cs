/*
 * Holds one shared instance of mod-wide state: the logger, six animator hash values that start at
 * -1, and a speed tier for each animator. Constructing it a second time throws, and Instance
 * returns null until the first construction.
 */
using System;
using System.Runtime.CompilerServices;

namespace AthleticAnims {
    public class Globals {
        private static Globals mInstance = null;

        public BepInEx.Logging.ManualLogSource BepInExLogger { get; set; }

        public int AbsSpeedHash { get; set; } = -1;
        public int SpeedSymbolHash { get; set; } = -1;
        public int MotionTimeHash { get; set; } = -1;
        public int ForwardSpeedHash { get; set; } = -1;
        public int SidewaySpeedHash { get; set; } = -1;
        public int TargetSpeedSym { get; set; } = -1;

        /// <summary>
        /// The speed tier state of one animator, so that each player keeps its own.
        /// </summary>
        public class SpeedTier {
            public int CurrentSpeedSym { get; set; } = -1;
            public float DeltaSinceSymSwitchRequest { get; set; }
        }

        /// <summary>
        /// Because the table is weakly keyed, an animator's SpeedTier entry is dropped once that
        /// Animator is garbage collected, so nothing has to remove it by hand.
        /// </summary>
        public ConditionalWeakTable<UnityEngine.Animator, SpeedTier> SpeedTiers { get; } =
            new ConditionalWeakTable<UnityEngine.Animator, SpeedTier>();

        public Globals() {
            if (mInstance != null) {
                throw new Exception("AthleticAnims.Globals: detected multiple instances");
            }
            mInstance = this;
        }

        public static Globals Instance() {
            return mInstance;
        }
    }
}
