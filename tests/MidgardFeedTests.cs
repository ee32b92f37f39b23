/*
 * Starts a dedicated server in a child process with Discord posting turned on for deaths, boss
 * kills, joins and leaves, and sends its Discord requests to a local receiver. This process then
 * joins as a client, fells a boss, dies and leaves. Each event must show up as a post, and the
 * webhook token must never appear in the server's output.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>002 MidgardPlus: the Discord feed's posts as things happen, from a dedicated server.</summary>
    public partial class MidgardCoreTests
    {
        [Fact]
        public void DiscordFeedPostsAJoinADeathABossKillAndTheLeaving()
        {
            using DiscordWebhook.Receiver receiver = new DiscordWebhook.Receiver(Game.FreePort());
            // The child's root holds only this config file; its webhook path's last part is the
            // token that the final check looks for in the server output.
            string root = ChildHost.NewRoot("discord", new string[0],
                ("midgardplus.cfg", "[9 - Discord]\nDiscord webhook URL = https://discord.com/api/webhooks/7/token\nPost deaths = true\nPost boss kills = true\nPost joins and leaves = true\n"));
            int port = Game.FreePort();
            using ChildHost server = ChildHost.Start("server", root, port, null, ("UNITY_WEBREQUEST_REDIRECTS", "discord.com=" + receiver.BaseAddress));
            // Each check steps this process's engine until some received post body contains the
            // text, with a limit of 20.
            bool Posted(string text) => Engine.RunUntil(() => receiver.Posts.Any(p => p.body.Contains(text)), 20, 0);
            try
            {
                Assert.True(server.WaitFor("Started as server", 30), string.Join("\n", server.Lines));
                GameStart.Start(GameStart.Role.Client, port, "Skald");
                Assert.True(Engine.RunUntil(() => Player.m_localPlayer != null, 20));
                Assert.True(Posted("Skald joined."), string.Join("\n", server.Lines));

                Player me = Player.m_localPlayer;
                Character boss = Object.Instantiate(ZNetScene.instance.GetPrefab("Troll"), me.transform.position + Vector3.forward * 3f, Quaternion.identity).GetComponent<Character>();
                // Setting the boss flag on an ordinary Troll is enough to make its death count as
                // a boss kill.
                boss.m_boss = true;
                HitData blow = new HitData(100000f);
                blow.SetAttacker(me);
                boss.Damage(blow);
                Assert.True(Posted("Skald felled "));

                me.Damage(new HitData(100000f));
                Assert.True(Posted("Skald died."));

                // Leaving the server is the event that should produce the "left" post.
                GameStart.Stop();
                Assert.True(Posted("Skald left."));
                Assert.DoesNotContain(server.Lines, l => l.Contains("token"));
            }
            finally { GameStart.Stop(); ChildHost.Delete(root); }
        }
    }
}
