/*
 * Takes manual screenshots on a configurable key and uploads them once the game server grants a
 * one-time ticket. Update follows the current server connection and registers the ticket RPC on
 * each new one. On a key press outside menus and the settings panel, with the feature on and no
 * cycle or cooldown running, it sends a capture request. Ticket checks the reply's 64-character
 * hex token, starts a 120-second cooldown and starts CaptureAndUpload, which grabs the frame,
 * scales it to at most 1280 pixels on its longest side, encodes a JPEG and posts it in the
 * background. _busy spans request to outcome and is cleared by rejection, the deadline,
 * reconnection or the upload's end.
 */
using System;
using System.Collections;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using BepInEx.Logging;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace PRILETIA.Valheim.SkillReporter;

public sealed class ScreenshotReporter : MonoBehaviour
{
    ConfigEntry<bool>? _enabled;
    ConfigEntry<KeyboardShortcut>? _key;
    ConfigEntry<string>? _uploadUrl;
    ManualLogSource? _logger;
    SagaPhotoSettings? _settings;
    ZRpc? _connection;
    /// <summary>
    /// _deadline is when a busy cycle is abandoned; _nextCapture is when the cooldown ends.
    /// </summary>
    bool _busy;
    float _deadline, _nextCapture;
    /// <summary>
    /// One shared client with redirects disabled and a 12-second timeout per request.
    /// </summary>
    private static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(12) };

    public void Initialize(ConfigFile config, ManualLogSource logger)
    {
        _enabled = config.Bind("SagaPhotos", "Enabled", false, "Enable manual screenshots for the public ZALNERO saga. Includes visible game UI/chat; never captures the desktop. No automatic screenshots.");
        _key = config.Bind("SagaPhotos", "ScreenshotKey", new KeyboardShortcut(KeyCode.F10), "Key for a public saga photo. Enable SagaPhotos first. Uploads only to https://valheim.priletia.example. Two-minute cooldown.");
        _uploadUrl = config.Bind("SagaPhotos", "UploadUrl", "https://valheim.priletia.example/api/saga-photo.php", "Where saga photos are uploaded.");
        _logger = logger;
        // The panel shares these config entries, so its toggles take effect here immediately.
        _settings = gameObject.AddComponent<SagaPhotoSettings>();
        _settings.Initialize(config, _enabled, _key, logger);
    }

    void Update()
    {
        var net = ZNet.instance;
        // Only a connected client with a local player has a server RPC; on a server or without a
        // player this is null.
        var rpc = net != null && !net.IsServer() && Player.m_localPlayer != null ? net.GetServerPeer()?.m_rpc : null;
        if (rpc != _connection)
        {
            // A changed or lost connection clears _busy, and the ticket handler is registered on
            // the new RPC.
            _connection = rpc; _busy = false;
            rpc?.Register<string>("PRILETIA_SagaPhotoTicket_v1", Ticket);
        }
        // Stops waiting after the deadline: 12 seconds for the ticket, extended to 100 once a
        // capture starts.
        if (_busy && Time.realtimeSinceStartup > _deadline) { _busy = false; Notify("Screenshot: serveren svarede ikke. Kræver ServerBridge 0.7.0."); }
        if ((_settings?.BlocksScreenshot ?? false) || Menu.IsVisible()) return;
        if (_enabled?.Value != true || rpc == null || _key == null || !_key.Value.IsDown() || _busy) return;
        // The cooldown is set only when a ticket is accepted, so a rejected request doesn't cost
        // the two minutes.
        if (Time.realtimeSinceStartup < _nextCapture) { Notify("Vent 2 minutter mellem billeder til sagaen."); return; }
        _busy = true; _deadline = Time.realtimeSinceStartup + 12f;
        rpc.Invoke("PRILETIA_SagaPhotoRequest_v1", "capture");
    }

    private void Ticket(ZRpc rpc, string json)
    {
        // Ignores replies that aren't awaited now, come from an older connection or exceed 512
        // characters.
        if (!_busy || _enabled?.Value != true || rpc != _connection || json.Length > 512) return;
        try
        {
            JObject data = JObject.Parse(json);
            string? token = (string?)data["Token"];
            // A missing or malformed token ends the cycle and shows the server's Error text when
            // one is given.
            if (token == null || token.Length != 64 || !Regex.IsMatch(token, "^[a-f0-9]{64}$")) { _busy = false; Notify((string?)data["Error"] ?? "Screenshot blev afvist."); return; }
            _deadline = Time.realtimeSinceStartup + 100f;
            _nextCapture = Time.realtimeSinceStartup + 120f;
            StartCoroutine(CaptureAndUpload(token));
        }
        catch (Exception ex) { _busy = false; _logger?.LogWarning("Screenshot ticket: " + ex.GetType().Name); }
    }

    private IEnumerator CaptureAndUpload(string token)
    {
        // Waiting for end of frame makes the capture contain the fully rendered frame, UI
        // included.
        yield return new WaitForEndOfFrame();
        byte[] bytes = null!;
        Texture2D source = null!, encodedTexture = null!;
        RenderTexture encoded = null!;
        RenderTexture? originalRenderTarget = RenderTexture.active;
        try
        {
            if (_enabled?.Value != true || Player.m_localPlayer == null) yield break;
            source = ScreenCapture.CaptureScreenshotAsTexture();
            // For example, 2560x1440 gives scale 0.5 and a 1280x720 image, while screens already
            // at or below 1280 keep scale 1.
            float scale = Math.Min(1f, 1280f / Math.Max(source.width, source.height));
            int w = Math.Max(1, (int)(source.width * scale)), h = Math.Max(1, (int)(source.height * scale));
            encoded = RenderTexture.GetTemporary(w, h, 0);
            Graphics.Blit(source, encoded);
            RenderTexture.active = encoded;
            encodedTexture = new Texture2D(w, h, TextureFormat.RGB24, false);
            encodedTexture.ReadPixels(new Rect(0, 0, w, h), 0, 0);
            encodedTexture.Apply();
            bytes = encodedTexture.EncodeToJPG(75);
            // Re-encodes at quality 50 when the quality-75 JPEG exceeds 1 MiB.
            if (bytes.Length > 1024 * 1024) bytes = encodedTexture.EncodeToJPG(50);
        }
        catch (Exception ex)
        {
            _logger?.LogWarning("Could not capture saga photo: " + ex.GetType().Name);
        }
        finally
        {
            // Restores the render target and frees every temporary texture even when capture
            // throws.
            RenderTexture.active = originalRenderTarget;
            if (encoded != null) RenderTexture.ReleaseTemporary(encoded);
            if (source != null) Destroy(source);
            if (encodedTexture != null) Destroy(encodedTexture);
        }
        // Covers both a capture that threw, leaving bytes null, and a JPEG still above 1 MiB at
        // quality 50.
        if (bytes == null || bytes.Length > 1048576) { _busy = false; Notify("Billedet var for stort til sagaen."); yield break; }
        Notify("Billedet er taget. Sender til sagaen...");
        // Upload runs off the main thread; the coroutine polls it each frame and reports the
        // result back on the main thread.
        Task<bool> upload = Upload(_uploadUrl!.Value, token, bytes);
        while (!upload.IsCompleted) yield return null;
        _busy = false;
        Notify(upload.Status == TaskStatus.RanToCompletion && upload.Result ? "Billede sendt til sagaen!" : "Billedet kunne ikke sendes. Prøv igen senere.");
    }

    private static async Task<bool> Upload(string url, string token, byte[] jpeg)
    {
        using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        try
        {
            // Only a 425 response is retried, after a 2-second wait, for up to 15 tries or until
            // the 60-second token cancels; any other failure status returns false at once.
            for (int attempt = 0; attempt < 15; attempt++)
            {
                using var request = new HttpRequestMessage(HttpMethod.Post, url);
                request.Headers.Add("X-Saga-Token", token);
                request.Content = new ByteArrayContent(jpeg);
                request.Content.Headers.ContentType = new MediaTypeHeaderValue("image/jpeg");
                using HttpResponseMessage response = await Http.SendAsync(request, cancel.Token).ConfigureAwait(false);
                if (response.IsSuccessStatusCode) return true;
                if (response.StatusCode != (HttpStatusCode)425) return false;
                await Task.Delay(2000, cancel.Token).ConfigureAwait(false);
            }
        }
        catch { }
        // Reached after the retries run out, a timeout, cancellation or a network error.
        return false;
    }

    private void Notify(string text)
    {
        _logger?.LogInfo(text);
        // Shown centred on screen only when a local player exists; the message is logged either
        // way.
        if (Player.m_localPlayer != null) Player.m_localPlayer.Message(MessageHud.MessageType.Center, text);
    }
}
