using System.Collections.Generic;

namespace MidgardPlus
{
    /// <summary>The mod's own checks: run on its tick and answered to the test console.</summary>
    public static class Diagnostics
    {
        /// <summary>Runs once a frame after the feature ticks. Nothing in this build needs checking each frame.</summary>
        public static void Tick()
        {
        }

        /// <summary>
        /// Answers a console question about the mod's state (the test pilot asks "siege ..."); null when this
        /// build has no answer for it.
        /// </summary>
        public static List<string> Answer(string[] args)
        {
            return null;
        }
    }
}
