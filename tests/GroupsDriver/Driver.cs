// Test helper for tests/MidgardPatchesTests.cs: a plugin loaded in a child host (role client) beside
// MidgardPlus. Once the local player is in the world and the server is there, it prints "READY id=<player
// id>"; each message shown to the player is printed as "MESSAGE text"; an invitation to a guild or a
// party is answered by typing "/guild accept" or "/party accept" into the chat box, as a player would; each ping
// that reaches the player is printed as "PING from <name>".
// With MP_DRIVER_TALK=1 the player talks: their microphone picks up a steady tone every frame.
using BepInEx;
using UnityEngine;

namespace GroupsDriver
{
    [BepInPlugin("tests.groupsdriver", "Groups driver", "1.0.0")]
    [BepInDependency("midgardplus", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Driver : BaseUnityPlugin
    {
        private bool ready;
        private int seen;
        private readonly System.Collections.Generic.HashSet<Chat.WorldTextInstance> pings = new System.Collections.Generic.HashSet<Chat.WorldTextInstance>();
        private readonly bool talk = System.Environment.GetEnvironmentVariable("MP_DRIVER_TALK") == "1";
        private double phase;

        private void Update()
        {
            Player me = Player.m_localPlayer;
            if (me == null || ZNet.instance == null || ZNet.instance.GetServerPeer() == null || MessageHud.instance == null) return;
            if (!ready && Time.time > 1f)
            {
                ready = true;
                System.Console.WriteLine("READY id=" + me.GetPlayerID());
            }
            if (talk)
            {
                float[] tone = new float[Mathf.RoundToInt(Time.deltaTime * 16000f)];
                for (int i = 0; i < tone.Length; i++, phase += 2.0 * System.Math.PI * 440.0 / 16000.0) tone[i] = 0.5f * (float)System.Math.Sin(phase);
                Microphone.Hear("", tone);
            }
            foreach (Chat.WorldTextInstance ping in Chat.instance.GetPingWorldTexts())
                if (pings.Add(ping)) System.Console.WriteLine("PING from " + ping.m_name);
            while (seen < MessageHud.instance.m_shown.Count)
            {
                string text = MessageHud.instance.m_shown[seen++].text;
                System.Console.WriteLine("MESSAGE " + text);
                if (text.Contains("invites you to the guild")) Say("/guild accept");
                else if (text.Contains("invites you to their party")) Say("/party accept");
            }
        }

        private static void Say(string line)
        {
            Chat.instance.Type(line);
            Chat.instance.InputText();
        }
    }
}
