/*
 * Binds the three switches for what the server posts to its Discord webhook, each on by default
 * under "9 - Discord".
 */
namespace MidgardPlus
{
    public partial class Plugin
    {
        /// <summary>What the server's Discord feed posts as it happens.</summary>
        private void BindDiscordPosts()
        {
            // By their text, each switch posts only once the Discord webhook URL is set, so
            // turning one on alone sends nothing.
            Content.DiscordPosts.Joins = Bind("9 - Discord", "Post joins and leaves", true, "Post joins and leaves. The server posts to the Discord webhook when a player joins or leaves. Needs Discord webhook URL. This is a server setting.");
            Content.DiscordPosts.Deaths = Bind("9 - Discord", "Post deaths", true, "Post deaths. The server posts to the Discord webhook when a player dies, and who killed them when it was another player. Needs Discord webhook URL. This is a server setting.");
            Content.DiscordPosts.Bosses = Bind("9 - Discord", "Post boss kills", true, "Post boss kills. The server posts to the Discord webhook when a player fells a boss. Needs Discord webhook URL. This is a server setting.");
        }
    }
}
