using HarmonyLib;
using MidgardPlus.Content;

namespace MidgardPlus.Patches
{
    /// <summary>
    /// Proximity voice's standing parts: register the RPCs when the game
    /// starts, run its tick after the network update, place the speaking
    /// marks after the camera moves, and reset it on shutdown.
    /// </summary>
    [HarmonyPatch]
    internal static class VoicePatches
    {
        // One line per session is enough.
        private static bool _tickFailed;
        /// <summary>
        /// Each flag silences only its own error, so a failing tick does not hide a later mark
        /// failure.
        /// </summary>
        private static bool _marksFailed;

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Game), nameof(Game.Start))]
        private static void RegisterVoiceRpcs() { ProximityVoice.RegisterRpcs(); }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Update))]
        private static void VoiceTick()
        {
          long t0 = Timing.Begin();
          // Any exception is caught here, so a voice fault never stops the network update.
          try { ProximityVoice.Tick(); return; }
          catch (System.Exception ex)
          {
              if (!_tickFailed)
              {
                  _tickFailed = true;
                  Plugin.Log.LogError(
                      "Proximity voice tripped up on its tick. " +
                      "The rest of MidgardPlus keeps going. " + ex);
              }
          }
          finally { Timing.Add(VoiceTickTiming, t0); }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(GameCamera), nameof(GameCamera.LateUpdate))]
        private static void VoiceMarks()
        {
            try { ProximityVoice.PlaceMarks(); }
            catch (System.Exception ex)
            {
                if (!_marksFailed)
                {
                    _marksFailed = true;
                    Plugin.Log.LogError(
                        "Proximity voice could not place its speaking marks. " +
                        "The rest of MidgardPlus keeps going. " + ex);
                }
            }
        }

        // Runs before the shutdown itself, so voice state is cleared on the way out.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
        private static void ForgetVoice()
        {
            // Errors here are only warned about, so leaving the game is never interrupted by voice
            // clean-up.
            try { ProximityVoice.Reset(); }
            catch (System.Exception ex)
            {
                Plugin.Log.LogWarning("Proximity voice could not tidy up on leaving: " + ex.Message);
            }
        }
        private static readonly int VoiceTickTiming = Timing.Part("ProximityVoice after ZNet.Update");
    }

    /// <summary>
    /// Routed remote calls have no sender parameter: whoever a voice packet
    /// came from travels on the socket. This keeps that socket with the
    /// reader for exactly the rest of its call.
    /// </summary>
    [HarmonyPatch]
    internal static class VoiceArrival
    {
        internal static ZRpc Rpc;

        [HarmonyPrefix]
        [HarmonyPatch(typeof(ZRoutedRpc), "RPC_RoutedRPC")]
        private static void Arriving(ZRpc rpc, out ZRpc __state) { __state = Rpc; Rpc = rpc; }

        /// <summary>
        /// A finalizer runs even when the call throws, so Rpc never stays pointing at a finished
        /// call.
        /// </summary>
        [HarmonyFinalizer]
        [HarmonyPatch(typeof(ZRoutedRpc), "RPC_RoutedRPC")]
        private static void Arrived(ZRpc __state) { Rpc = __state; }
    }
}
