/*
 * Runs three separate features that share only plugin settings and logging. On a server with a
 * valid Discord webhook, posts are queued as JSON bodies and a coroutine sends them one at a time
 * with a two second gap. That sender honours Discord rate limits, and the queue drops its oldest
 * entry when more than twenty wait; a periodic post also lists the players online. For the local
 * player, a swim hook takes the vertical velocity from before the game's swim step and overrides
 * it to dive, surface or sink, while a per-frame tick drains and refills breath, deals drowning
 * damage and shows a breath bar and an underwater tint. A postfix on Player.Update turns a
 * configured key into a dodge toward the move or look direction.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Timers;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace MidgardPlus.Content
{
    /// <summary>
    /// Server-side queue of Discord webhook posts; Tick must be called regularly to validate the
    /// URL, schedule roster posts and start the sending coroutine, while Post only enqueues.
    /// </summary>
    internal static class DiscordFeed
    {
        /// <summary>
        /// Upper bound on waiting posts; Post drops the oldest beyond this, but never the one
        /// currently being sent.
        /// </summary>
        private const int MaxQueue = 20;
        /// <summary>
        /// Seconds between sends, and also the minimum wait after a rate limit answer.
        /// </summary>
        private const float Gap = 2f;
        /// <summary>
        /// Consecutive 429 answers tolerated for the head post before it is dropped.
        /// </summary>
        private const int MaxTries = 5;

        private static string[] _prefixes;
        /// <summary>
        /// Last raw setting seen; compared ordinally so Trim runs only when the setting actually
        /// changes.
        /// </summary>
        private static string _rawWebhook;
        private static string _trimmedWebhook = "";
        /// <summary>
        /// A webhook containing whitespace, quotes or line breaks is rejected rather than cleaned
        /// up.
        /// </summary>
        private static readonly char[] BadInUrl = { ' ', '"', '\n', '\r' };

        private static readonly string Slashes = new string('/', 2);
        /// <summary>
        /// True only on the server with a valid webhook, so clients never post.
        /// </summary>
        internal static bool Active => ZNet.instance != null && ZNet.instance.IsServer() && Valid(Webhook);

        private static string Webhook
        {
            get
            {
                string raw = Plugin.DiscordWebhookUrl == null ? "" : (Plugin.DiscordWebhookUrl.Value ?? "");
                if (!string.Equals(raw, _rawWebhook, StringComparison.Ordinal))
                {
                    _rawWebhook = raw;
                    _trimmedWebhook = raw.Trim();
                }
                return _trimmedWebhook;
            }
        }
        /// <summary>
        /// FIFO of ready JSON bodies; the head is always the next to send and stays there through
        /// retries.
        /// </summary>
        private static readonly LinkedList<string> Pending = new LinkedList<string>();
        /// <summary>
        /// Node currently being sent, so Post's overflow trimming skips it and Finish can still
        /// remove it afterwards.
        /// </summary>
        private static LinkedListNode<string> _inFlight;
        /// <summary>
        /// Set while Pump runs so Tick starts only one coroutine at a time.
        /// </summary>
        private static bool _pumping;
        /// <summary>
        /// Earliest realtime for the next send, pushed forward by Gap or by a rate limit wait.
        /// </summary>
        private static float _nextSend;
        private static int _tries;
        /// <summary>
        /// Next roster post time; -1 means not scheduled, so the first roster post comes a full
        /// interval after the feed becomes ready.
        /// </summary>
        private static float _nextOnline = -1f;
        private static float _nextCheck;

        /// <summary>
        /// Together with _warnedFor, keeps the invalid URL warning to once per distinct URL, keyed
        /// by its hash code.
        /// </summary>
        private static bool _warned;
        private static int _warnedFor;
        /// <summary>
        /// Last warning logged by Problem, used to suppress repeats; cleared by a successful send.
        /// </summary>
        private static string _lastProblem;

        private static readonly string[] Hosts =
        {
            "discord.com", "discordapp.com"
        };

        /// <summary>
        /// Accepts a URL only if it starts, ignoring case, with one of the prefixes and has more
        /// after it, so the bare prefix alone is rejected.
        /// </summary>
        private static bool Valid(string url)
        {
            if (string.IsNullOrEmpty(url)) return false;
            if (url.IndexOfAny(BadInUrl) >= 0) return false;
            if (_prefixes == null)
            {
                _prefixes = new string[Hosts.Length];
                for (int i = 0; i < Hosts.Length; i++)
                    _prefixes[i] = "https:" + Slashes + Hosts[i] + "/api/webhooks/";
            }
            foreach (string prefix in _prefixes)
            {
                if (url.Length <= prefix.Length) continue;
                if (url.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        internal static void Tick()
        {
            if (Game.instance == null || Game.instance.IsShuttingDown()) return;
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;

            float now = Time.realtimeSinceStartup;

            // The URL is rechecked every five seconds rather than every frame.
            if (now >= _nextCheck)
            {
                _nextCheck = now + 5f;
                string url = Webhook;
                // An empty URL simply means the feed is off and never warns; only a non-empty
                // invalid one does.
                if (url.Length > 0 && !Valid(url))
                {
                    int key = url.GetHashCode();
                    if (!_warned || key != _warnedFor)
                    {
                        _warned = true;
                        _warnedFor = key;
                        Plugin.Log.LogWarning("Discord webhook URL isn't a Discord webhook link, so the " +
                            "Discord feed stays off.");
                    }
                }
            }

            bool ready = Active;

            // Interval in minutes, clamped to 0..1440; 0 disables roster posts.
            int online = Plugin.DiscordOnlineMinutes != null
                ? Mathf.Clamp(Plugin.DiscordOnlineMinutes.Value, 0, 1440)
                : 0;
            // Disabled or not ready resets the schedule and the first ready tick arms it, e.g. 30
            // minutes gives the first roster post 1800 seconds later, then one every 1800 seconds.
            if (online <= 0 || !ready)
            {
                _nextOnline = -1f;
            }
            else if (_nextOnline < 0f)
            {
                _nextOnline = now + online * 60f;
            }
            else if (now >= _nextOnline)
            {
                _nextOnline = now + online * 60f;
                List<string> list = Leaderboard.OnlineNames();
                // An empty server posts nothing but still waits a full interval before checking
                // again.
                if (list.Count > 0)
                    Post("On " + ServerName() + " right now (" + list.Count + "): " +
                        string.Join(", ", list.Select(Name).ToArray()) + ".");
            }

            // The coroutine runs on Leaderboard's runner and clears _pumping itself when the queue
            // empties.
            if (!_pumping && Pending.Count > 0 && ready)
            {
                _pumping = true;
                Leaderboard.Runner().StartCoroutine(Pump());
            }
        }

        /// <summary>
        /// Enqueues one message as a webhook JSON body; does nothing while the feed is inactive, so
        /// messages aren't buffered while it is off.
        /// </summary>
        internal static void Post(string text)
        {
            if (string.IsNullOrEmpty(text) || !Active) return;
            StringBuilder body = new StringBuilder("{\"username\":\"MidgardPlus\",\"content\":");
            // Text is capped at 1900 characters before escaping, under Discord's 2000 character
            // content limit.
            Leaderboard.JsonString(body, text.Length > 1900 ? text.Substring(0, 1900) : text);
            // An empty parse list tells Discord not to resolve any mentions in the text.
            body.Append(",\"allowed_mentions\":{\"parse\":[]}}");
            Pending.AddLast(body.ToString());
            // With 21 queued and the head in flight, the second entry is removed instead of the
            // head.
            while (Pending.Count > MaxQueue)
            {
                LinkedListNode<string> oldest = Pending.First;
                if (oldest == _inFlight) oldest = oldest.Next;
                if (oldest == null) break;
                Pending.Remove(oldest);
                Plugin.Log.LogDebug("Discord queue is full, dropped the oldest post.");
            }
        }

        /// <summary>
        /// Strips control characters and Discord markdown or mention characters, stops at 32 kept
        /// characters, then trims; e.g. "@**Bob**" becomes "Bob", and a name made only of such
        /// symbols becomes Someone.
        /// </summary>
        internal static string Name(string raw)
        {
            StringBuilder sb = new StringBuilder();
            string value = raw ?? "";
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if (char.IsControl(c)) continue;
                if ("@*_~`|>#[]()<:\\".IndexOf(c) >= 0) continue;
                sb.Append(c);
                if (sb.Length >= 32) break;
            }
            string clean = sb.ToString().Trim();
            return clean.Length == 0 ? "Someone" : clean;
        }

        /// <summary>
        /// Falls back from the configured name to ZNet's server name field, then the world name,
        /// then "the server"; Someone counts as empty because Name returns it for blank input.
        /// </summary>
        private static string ServerName()
        {
            string name = Plugin.DiscordServerName != null ? Name(Plugin.DiscordServerName.Value) : "";
            if (name == "Someone" || name.Length == 0)
            {
                string raw = "";
                // Read by reflection; any failure just leaves the name empty so the next fallback
                // is tried.
                try { raw = Traverse.Create(typeof(ZNet)).Field("m_ServerName").GetValue<string>() ?? ""; }
                catch (Exception) { raw = ""; }
                if (string.IsNullOrEmpty(raw) && ZNet.World != null) raw = ZNet.World.m_name;
                name = string.IsNullOrEmpty(raw) ? "" : Name(raw);
            }
            return name.Length == 0 || name == "Someone" ? "the server" : name;
        }

        /// <summary>
        /// Sends queued posts one by one, waiting for _nextSend before each; Finish decides whether
        /// the head is removed or retried on the next pass.
        /// </summary>
        private static IEnumerator Pump()
        {
            while (Pending.Count > 0)
            {
                float wait = _nextSend - Time.realtimeSinceStartup;
                if (wait > 0f) yield return new WaitForSecondsRealtime(wait);

                // If the feed was switched off or the server stopped during the wait, everything
                // still waiting is discarded.
                if (!Active)
                {
                    Pending.Clear();
                    break;
                }
                // The queue may have been cleared by Shutdown during the wait.
                if (Pending.Count == 0) break;

                LinkedListNode<string> node = Pending.First;
                UnityWebRequest request = Build(node.Value);
                if (request == null)
                {
                    Remove(node);
                    _nextSend = Time.realtimeSinceStartup + Gap;
                    continue;
                }

                // Marks the head as in flight while the request is outstanding so Post won't drop
                // it.
                _inFlight = node;
                yield return request.SendWebRequest();
                _inFlight = null;
                Finish(request, node);
            }
            _pumping = false;
            yield break;
        }

        /// <summary>
        /// Creates a JSON POST to the current webhook with a 15 second timeout; returns null if
        /// construction throws, and Pump then drops that post.
        /// </summary>
        private static UnityWebRequest Build(string body)
        {
            try
            {
                UnityWebRequest request = new UnityWebRequest(Webhook, "POST");
                request.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(body));
                request.downloadHandler = new DownloadHandlerBuffer();
                request.SetRequestHeader("Content-Type", "application/json");
                request.timeout = 15;
                return request;
            }
            catch (Exception e)
            {
                Problem("Discord post couldn't start: " + Sanitize(e.Message));
                return null;
            }
        }

        /// <summary>
        /// Handles the answer for the head post and always disposes the request. A 429 keeps the
        /// post at the head for a retry after the server's wait, clamped to 2..600 seconds; any
        /// other answer removes it, and non-2xx codes or transport errors are logged.
        /// </summary>
        private static void Finish(UnityWebRequest request, LinkedListNode<string> node)
        {
            try
            {
                float now = Time.realtimeSinceStartup;
                long code = request.responseCode;
                _nextSend = now + Gap;

                if (code == 429)
                {
                    float wait = RetryAfter(request);
                    _nextSend = now + Mathf.Clamp(wait, Gap, 600f);
                    _tries++;
                    // After the fifth consecutive 429 the post is given up, so one message can't
                    // hold the queue forever.
                    if (_tries >= MaxTries)
                    {
                        _tries = 0;
                        Remove(node);
                        Problem("Discord kept rate limiting, dropped a post.");
                    }
                    else
                    {
                        Plugin.Log.LogDebug("Discord asked to wait " + wait.ToString("0.#", CultureInfo.InvariantCulture) + "s.");
                    }
                    return;
                }

                // The counter resets on any non-429 answer, so MaxTries counts only consecutive
                // rate limits.
                _tries = 0;
                Remove(node);
                if (code >= 200 && code < 300)
                {
                    // Success clears the last warning so a later identical failure gets logged
                    // again.
                    _lastProblem = null;
                    return;
                }

                Problem("Discord post failed (" +
                    (code > 0 ? "HTTP " + code : Sanitize(request.error ?? "no answer")) + ").");
            }
            catch (Exception e)
            {
                Remove(node);
                Problem("Discord post failed: " + Sanitize(e.Message));
            }
            finally
            {
                request.Dispose();
            }
        }

        /// <summary>
        /// Seconds to wait, read from the JSON retry_after field, else the Retry-After header, else
        /// 5. E.g. a body with "retry_after": 0.75 yields 0.75, which Finish raises to the 2 second
        /// Gap.
        /// </summary>
        private static float RetryAfter(UnityWebRequest request)
        {
            string body = request.downloadHandler != null ? request.downloadHandler.text : null;
            if (body == null) body = "";
            float wait;
            Match match = Regex.Match(body, "\"retry_after\"\\s*:\\s*([0-9]+(\\.[0-9]+)?)");
            if (match.Success && float.TryParse(match.Groups[1].Value, NumberStyles.Float,
                CultureInfo.InvariantCulture, out wait)) return wait;
            string header = request.GetResponseHeader("Retry-After");
            if (!string.IsNullOrEmpty(header) && float.TryParse(header, NumberStyles.Float,
                CultureInfo.InvariantCulture, out wait)) return wait;
            return 5f;
        }

        /// <summary>
        /// Removes only if the node still belongs to Pending, since Shutdown or an inactive feed
        /// may already have cleared it.
        /// </summary>
        private static void Remove(LinkedListNode<string> node)
        {
            if (node != null && node.List == Pending) Pending.Remove(node);
        }

        /// <summary>
        /// Logs a warning unless it equals the previous one, so a steady failure is logged once.
        /// </summary>
        private static void Problem(string message)
        {
            if (message == _lastProblem) return;
            _lastProblem = message;
            Plugin.Log.LogWarning(message);
        }

        /// <summary>
        /// Masks the configured webhook, any http or https link and any api/webhooks path in error
        /// text, so the webhook token doesn't reach the log.
        /// </summary>
        private static string Sanitize(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            string url = Webhook;
            if (url.Length > 0) text = text.Replace(url, "(webhook)");
            text = Regex.Replace(text, @"(?i)https?:/{2}\S+", "(link)");
            return Regex.Replace(text, @"(?i)api/webhooks/\S+", "(webhook)");
        }

        /// <summary>
        /// Drops every queued post and resets the in-flight marker, the roster schedule and the
        /// retry count.
        /// </summary>
        internal static void Shutdown()
        {
            Pending.Clear();
            _inFlight = null;
            _nextOnline = -1f;
            _tries = 0;
        }
    }

    /// <summary>
    /// Local-player diving: AfterSwim steers vertical swim velocity, and Tick manages breath,
    /// drowning damage, the breath bar and underwater camera state, which KeepCameraUnder and
    /// ApplyFog then read.
    /// </summary>
    internal static class Diving
    {
        /// <summary>
        /// Private Character fields are read through field refs; if any of them fails to resolve,
        /// Ready stays false and diving is disabled.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, float> WaterLevel =
            SafeAccess.FieldRef<Character, float>("m_waterLevel");
        private static readonly AccessTools.FieldRef<Character, float> TarLevel =
            SafeAccess.FieldRef<Character, float>("m_tarLevel");
        private static readonly AccessTools.FieldRef<Character, Rigidbody> Body =
            SafeAccess.FieldRef<Character, Rigidbody>("m_body");
        private static readonly AccessTools.FieldRef<Character, Vector3> MoveDir =
            SafeAccess.FieldRef<Character, Vector3>("m_moveDir");
        private static readonly AccessTools.FieldRef<Character, Vector3> LookDir =
            SafeAccess.FieldRef<Character, Vector3>("m_lookDir");

        private static readonly Func<Player, bool> TakeInput =
            SafeAccess.Call<Func<Player, bool>>(typeof(Player), "TakeInput");

        /// <summary>
        /// A water level at or below this means the character isn't in water.
        /// </summary>
        private const float NoWater = -9000f;
        private const float RefillSeconds = 3f;
        /// <summary>
        /// Vertical speed change per second toward the target, e.g. 8 × 0.02 s gives 0.16 per frame
        /// at 50 fps.
        /// </summary>
        private const float VerticalAcceleration = 8f;
        /// <summary>
        /// Upward drift target when sinking with no dive, surface or forward input.
        /// </summary>
        private const float Buoyancy = 0.6f;

        private static readonly Color TintColor = new Color(0.1f, 0.45f, 0.5f, 0.3f);
        private static readonly Color FogColor = new Color(0.12f, 0.38f, 0.42f, 1f);

        /// <summary>
        /// Time.time of the last frame AfterSwim took control; starts at -100 so DivingRecently
        /// begins false.
        /// </summary>
        private static float _lastDiveTime = -100f;
        /// <summary>
        /// Breath as a fraction from 0 to 1, where 1 is full.
        /// </summary>
        private static float _breath = 1f;
        private static float _drownTimer;
        private static float _breathSkillTimer;
        private static float _heavyMessageTime = -100f;

        /// <summary>
        /// Set each Tick when the camera is below the liquid surface while diving; drives the tint
        /// and ApplyFog.
        /// </summary>
        internal static bool CameraUnder;

        private static GameObject _bar;
        private static RectTransform _barRect;
        private static RectTransform _fill;
        private static GameObject _overlay;

        private static bool Ready =>
            Body != null && WaterLevel != null && TarLevel != null && MoveDir != null && LookDir != null;

        private static bool Enabled => Ready && Plugin.UnderwaterDiving != null && Plugin.UnderwaterDiving.Value;

        /// <summary>
        /// Diving counts as active for 0.3 seconds after AfterSwim last acted.
        /// </summary>
        private static bool DivingRecently => Time.time - _lastDiveTime < 0.3f;

        /// <summary>
        /// Returns the body's vertical velocity, or 0 without a body; AfterSwim eases from this
        /// value rather than from whatever the swim step left.
        /// </summary>
        internal static float BeforeSwim(Character character)
        {
            Rigidbody body = Body != null ? Body(character) : null;
            return body != null ? body.linearVelocity.y : 0f;
        }

        /// <summary>
        /// Acts only for the local player in water that lies above any tar. It takes over when the
        /// dive key is held (not encumbered, with stamina) or when the player is more than 0.3
        /// below the swim level; otherwise the game's swimming is left untouched.
        /// </summary>
        internal static void AfterSwim(Character character, float verticalBefore, float dt)
        {
            Player player = Player.m_localPlayer;
            if (player == null || character != player || !Enabled || player.IsDead() || player.IsTeleporting() || player.IsAttached()) return;

            float waterLevel = WaterLevel(player);
            if (waterLevel < NoWater || waterLevel < TarLevel(player)) return;

            Rigidbody body = Body(player);
            if (body == null) return;

            // Normal floating height: the player's swim depth below the surface.
            float level = waterLevel - player.m_swimDepth;
            float y = player.transform.position.y;
            bool input = TakeInput(player);
            bool wantsDive = input && DiveHeld();
            if (wantsDive && player.IsEncumbered())
            {
                if (Time.time - _heavyMessageTime > 2f && MessageHud.instance != null)
                {
                    _heavyMessageTime = Time.time;
                    MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, Loc.T("featb_dive_too_heavy"));
                }
                wantsDive = false;
            }
            bool haveStamina = player.HaveStamina();
            if (!haveStamina) wantsDive = false;

            bool sinking = y < level - 0.3f;
            if (!wantsDive && !sinking) return;
            _lastDiveTime = Time.time;

            // Jump while diving or submerged means surfacing.
            bool surface = input && (ZInput.GetButton("Jump") || ZInput.GetButton("JoyJump"));
            float swimSpeed = player.m_swimSpeed;

            Vector3 look = LookDir(player);
            Vector3 flatLook = look;
            flatLook.y = 0f;
            flatLook.Normalize();
            float forward = Vector3.Dot(MoveDir(player), flatLook);

            bool movingDown = false;
            float targetY;
            // Dive alone goes down at swim speed and jump alone goes up; with both held, the later
            // cases decide. Submerged with forward or back input follows the look pitch, e.g.
            // looking 30° down (y ≈ -0.5) and moving forward at swim speed 2 gives -1. Otherwise a
            // submerged player drifts up at Buoyancy, and anything else holds at 0.
            if (wantsDive && !surface)
            {
                targetY = -swimSpeed;
                movingDown = true;
            }
            else if (surface && !wantsDive)
            {
                targetY = swimSpeed;
                movingDown = true;
            }
            else if (sinking && Mathf.Abs(forward) > 0.1f)
            {
                targetY = look.normalized.y * forward * swimSpeed;
            }
            else
            {
                targetY = sinking ? Buoyancy : 0f;
            }

            // Without stamina the target is at least half swim speed upward, so the player rises.
            if (!haveStamina) targetY = Mathf.Max(targetY, swimSpeed * 0.5f);

            Vector3 velocity = body.linearVelocity;
            velocity.y = Mathf.MoveTowards(verticalBefore, targetY, VerticalAcceleration * dt);
            body.linearVelocity = velocity;
            // Gravity is off so only the eased velocity moves the player vertically during this
            // step.
            body.useGravity = false;

            // Stamina drains only for pure vertical movement off the ground, using the game's swim
            // drain between its min and max skill values plus equipment and status effect
            // modifiers.
            if (movingDown && MoveDir(player).magnitude <= 0.1f && !player.IsOnGround())
            {
                float skillFactor = player.GetSkills().GetSkillFactor(Skills.SkillType.Swim);
                float drain = Mathf.Lerp(player.m_swimStaminaDrainMinSkill, player.m_swimStaminaDrainMaxSkill, skillFactor);
                drain += drain * player.GetEquipmentSwimStaminaModifier();
                player.GetSEMan().ModifySwimStaminaUsage(drain, ref drain, true);
                player.UseStamina(dt * drain * Game.m_moveStaminaRate);
            }
        }

        /// <summary>
        /// True while diving recently and the player's eye is below the water surface.
        /// </summary>
        internal static bool KeepCameraUnder()
        {
            Player player = Player.m_localPlayer;
            if (player == null || !Enabled || player.IsDead() || player.IsTeleporting() || !DivingRecently) return false;
            float water = WaterLevel(player);
            return water > NoWater && player.m_eye != null && player.m_eye.position.y < water;
        }

        /// <summary>
        /// Tints the fog and raises its density to at least 0.08 while the camera is underwater;
        /// fog that is already denser is left as it is.
        /// </summary>
        internal static void ApplyFog()
        {
            if (!CameraUnder) return;
            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead()) return;
            RenderSettings.fogColor = FogColor;
            RenderSettings.fogDensity = Mathf.Max(RenderSettings.fogDensity, 0.08f);
        }

        /// <summary>
        /// Runs once per frame and resets CameraUnder first, so it is false unless this frame
        /// confirms it. When diving is off, or the player is dead, teleporting, headless or without
        /// a HUD, breath refills at once and the bar and overlay are hidden.
        /// </summary>
        internal static void Tick()
        {
            CameraUnder = false;
            Player player = Player.m_localPlayer;
            if (player == null || !Enabled || player.IsDead() || player.IsTeleporting() ||
                Hud.instance == null || GUIManager.IsHeadless())
            {
                _breath = 1f;
                _drownTimer = 0f;
                Hide();
                return;
            }

            float dt = Time.deltaTime;
            float waterLevel = WaterLevel(player);
            bool inWater = waterLevel > NoWater && waterLevel >= TarLevel(player);
            // Being underwater needs actual swimming and the head 0.1 below the surface.
            bool underWater = inWater && player.IsSwimming() && player.GetHeadPoint().y < waterLevel - 0.1f;

            if (underWater)
            {
                // Seconds of full breath: the setting (at least 1, default 45) times the skill
                // multiplier. E.g. 45 × 1 at dt 0.02 drains about 0.00044 per frame, so breath
                // runs out after 45 seconds.
                float seconds = Mathf.Max(1f, Plugin.DivingBreathSeconds != null ? Plugin.DivingBreathSeconds.Value : 45f) * MidgardSkills.BreathMultiplier();
                _breath = Mathf.Max(0f, _breath - dt / seconds);
                // The breathing skill gains 0.5 once per second spent underwater.
                _breathSkillTimer += dt;
                if (_breathSkillTimer >= 1f)
                {
                    _breathSkillTimer = 0f;
                    if (MidgardSkills.Active && MidgardSkills.Breathing != 0 && Player.m_localPlayer != null)
                        Player.m_localPlayer.RaiseSkill(MidgardSkills.Breathing, 0.5f);
                }
                // With breath empty, drowning damage hits once per second.
                if (_breath <= 0f)
                {
                    _drownTimer += dt;
                    if (_drownTimer >= 1f)
                    {
                        _drownTimer = 0f;
                        Drown(player);
                    }
                }
            }
            else
            {
                _drownTimer = 0f;
                // Refills from empty to full in RefillSeconds, which is 3 seconds.
                _breath = Mathf.Min(1f, _breath + dt / RefillSeconds);
            }

            Camera camera = Utils.GetMainCamera();
            // The camera check uses the liquid level at the camera's own position, 0.05 below the
            // surface, and only while diving recently.
            if (camera != null && inWater && DivingRecently)
            {
                Vector3 at = camera.transform.position;
                CameraUnder = at.y < Floating.GetLiquidLevel(at) - 0.05f;
            }

            // The bar stays visible after surfacing until breath is full again.
            UpdateBar(underWater || _breath < 1f);
            UpdateOverlay(CameraUnder);
        }

        /// <summary>
        /// Held check that includes the modifiers; unlike the dodge key, it is true on every frame
        /// the key stays down.
        /// </summary>
        private static bool DiveHeld()
        {
            if (Plugin.DiveKey == null) return false;
            KeyboardShortcut shortcut = Plugin.DiveKey.Value;
            if (shortcut.MainKey == KeyCode.None || !Input.GetKey(shortcut.MainKey)) return false;
            foreach (KeyCode modifier in shortcut.Modifiers)
                if (!Input.GetKey(modifier)) return false;
            return true;
        }

        private static void Drown(Player player)
        {
            HitData hit = new HitData();
            // Damage is one twentieth of max health, rounded up, e.g. 150 max health gives 8 per
            // hit.
            hit.m_damage.m_damage = Mathf.Ceil(player.GetMaxHealth() / 20f);
            hit.m_point = player.GetCenterPoint();
            hit.m_dir = Vector3.down;
            hit.m_pushForce = 0f;
            hit.m_hitType = HitData.HitType.Drowning;
            player.Damage(hit);
        }

        private static void Hide()
        {
            if (_bar != null && _bar.activeSelf) _bar.SetActive(false);
            if (_overlay != null && _overlay.activeSelf) _overlay.SetActive(false);
        }

        /// <summary>
        /// Shows or hides the bar and creates it on first show; if the HUD root is missing,
        /// creation is retried on the next show.
        /// </summary>
        private static void UpdateBar(bool show)
        {
            if (!show)
            {
                if (_bar != null && _bar.activeSelf) _bar.SetActive(false);
                return;
            }
            if (_bar == null)
            {
                CreateBar();
                if (_bar == null) return;
            }
            if (!_bar.activeSelf) _bar.SetActive(true);

            RectTransform stamina = Hud.instance.m_staminaBar2Root;
            // Follows the stamina bar every frame, sitting 34 units above it scaled by its world
            // scale.
            if (stamina != null)
                _barRect.position = stamina.position + stamina.up * (34f * stamina.lossyScale.y);

            // Fill width tracks breath: an anchorMax x of 0.5 fills half the bar inside the 2 unit
            // inset.
            _fill.anchorMax = new Vector2(_breath, 1f);
        }

        /// <summary>
        /// Builds a 180×12 dark bar at bottom centre, 170 up, with an inset light-blue fill and a
        /// right-aligned label to its left; raycast targets are off so the bar doesn't take mouse
        /// input.
        /// </summary>
        private static void CreateBar()
        {
            if (Hud.instance.m_rootObject == null) return;

            _bar = new GameObject("MidgardPlusBreath", typeof(RectTransform));
            _barRect = (RectTransform)_bar.transform;
            _barRect.SetParent(Hud.instance.m_rootObject.transform, false);
            _barRect.anchorMin = new Vector2(0.5f, 0f);
            _barRect.anchorMax = new Vector2(0.5f, 0f);
            _barRect.pivot = new Vector2(0.5f, 0.5f);
            _barRect.sizeDelta = new Vector2(180f, 12f);
            _barRect.anchoredPosition = new Vector2(0f, 170f);
            PanelScale.Attach(_barRect, Vector2.zero, 1f, null);

            Image background = _bar.AddComponent<Image>();
            background.color = new Color(0f, 0f, 0f, 0.6f);
            background.raycastTarget = false;

            GameObject fillObject = new GameObject("Fill", typeof(RectTransform));
            _fill = (RectTransform)fillObject.transform;
            _fill.SetParent(_barRect, false);
            _fill.anchorMin = Vector2.zero;
            _fill.anchorMax = Vector2.one;
            _fill.offsetMin = new Vector2(2f, 2f);
            _fill.offsetMax = new Vector2(-2f, -2f);
            Image fill = fillObject.AddComponent<Image>();
            fill.color = new Color(0.45f, 0.8f, 1f, 0.95f);
            fill.raycastTarget = false;

            GUIManager gui = GUIManager.Instance;
            if (gui != null)
            {
                GameObject textObject = gui.CreateText(
                    Loc.T("featb_dive_breath"), _barRect,
                    new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(-34f, 0f),
                    gui.AveriaSerif, 14, gui.ValheimBeige, true, Color.black, 60f, 20f, false);
                Text label = textObject != null ? textObject.GetComponent<Text>() : null;
                if (label != null)
                {
                    label.alignment = TextAnchor.MiddleRight;
                    label.raycastTarget = false;
                }
            }
        }

        /// <summary>
        /// Lazily builds its own full-screen overlay canvas with a translucent teal tint, sorted at
        /// -50 so canvases with a higher order draw over it.
        /// </summary>
        private static void UpdateOverlay(bool show)
        {
            if (!show)
            {
                if (_overlay != null && _overlay.activeSelf) _overlay.SetActive(false);
                return;
            }
            if (_overlay == null)
            {
                _overlay = new GameObject("MidgardPlusUnderwater", typeof(RectTransform));
                Canvas canvas = _overlay.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                canvas.sortingOrder = -50;

                GameObject tintObject = new GameObject("Tint", typeof(RectTransform));
                RectTransform rect = (RectTransform)tintObject.transform;
                rect.SetParent(_overlay.transform, false);
                rect.anchorMin = Vector2.zero;
                rect.anchorMax = Vector2.one;
                rect.offsetMin = Vector2.zero;
                rect.offsetMax = Vector2.zero;
                Image tint = tintObject.AddComponent<Image>();
                tint.color = TintColor;
                tint.raycastTarget = false;
            }
            if (!_overlay.activeSelf) _overlay.SetActive(true);
        }
    }

    /// <summary>
    /// Harmony postfix that performs a dodge when the configured key goes down.
    /// </summary>
    [HarmonyPatch]
    internal static class DodgeKey
    {
        private static readonly Action<Player, Vector3> DodgeToward =
            SafeAccess.Call<Action<Player, Vector3>>(typeof(Player), "Dodge");
        private static readonly AccessTools.FieldRef<Character, Vector3> MoveDir =
            SafeAccess.FieldRef<Character, Vector3>("m_moveDir");
        private static readonly AccessTools.FieldRef<Character, Vector3> LookDir =
            SafeAccess.FieldRef<Character, Vector3>("m_lookDir");
        /// <summary>
        /// Set after the first exception so the error is logged only once.
        /// </summary>
        private static bool _failed;

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player), "Update")]
        private static void ReadKey(Player __instance)
        {
            long timingStart = Timing.Begin();
            try
            {
                // Acts only for the local player on the frame the key is pressed, and only when
                // every needed reflection member resolved.
                if (__instance == null || MoveDir == null || LookDir == null || DodgeToward == null ||
                    __instance != Player.m_localPlayer || !Pressed()) return;
                if (Ui.Busy() || CompanionStyler.IsOpen || Hud.InRadial() || PlayerController.HasInputDelay ||
                     GameCamera.InFreeFly() || __instance.IsDead() || __instance.IsAttached()) return;

                // Uses flattened movement input; without movement, it uses the flattened look
                // direction, reversed while blocking, so standing still dodges forward, or
                // backward when blocking.
                Vector3 toward = MoveDir(__instance);
                toward.y = 0f;
                if (toward.magnitude < 0.1f)
                {
                    toward = LookDir(__instance);
                    toward.y = 0f;
                    if (__instance.IsBlocking()) toward = -toward;
                }
                // Looking straight up or down leaves no horizontal direction, so no dodge happens.
                if (toward.sqrMagnitude < 0.01f) return;
                DodgeToward(__instance, toward.normalized);
            }
            catch (Exception e)
            {
                if (!_failed)
                {
                    _failed = true;
                    Plugin.Log.LogError("Dodge key tripped up. The game carries on, and this is only logged once. " + e);
                }
            }
            finally
            {
                // Timing is recorded even on an early return or an exception.
                Timing.Add(ReadKeyTiming, timingStart);
            }
        }

        /// <summary>
        /// Registered when the class is initialised; names the measurement that Timing.Add records.
        /// </summary>
        private static readonly int ReadKeyTiming = Timing.Part("The dodge key after Player.Update");

        /// <summary>
        /// True only on the frame the main key goes down while all modifiers are held; KeyCode.None
        /// disables the key.
        /// </summary>
        private static bool Pressed()
        {
            if (Plugin.DodgeKey == null) return false;
            KeyboardShortcut shortcut = Plugin.DodgeKey.Value;
            if (shortcut.MainKey == KeyCode.None || !Input.GetKeyDown(shortcut.MainKey)) return false;
            foreach (KeyCode modifier in shortcut.Modifiers)
                if (!Input.GetKey(modifier)) return false;
            return true;
        }
    }
}
