using System.Collections;
using BepInEx.Logging;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// The life we give the troll after Jotunn hands him a body: his own swings, his bellow, and
    /// nothing else here decides that. His state is his own.
    /// </summary>
    internal sealed class MosskinLife : MonoBehaviour
    {
        private Character _character;
        private Animator _ours;
        private Vector3 _was;
        private float _stamp;
        private bool _moving;
        private bool _dead;
        private float _nextSwing;
        private float _busyUntil;
        private float _nextTidy;
        private int _hidden;
        private bool _bound;
        private bool _tried;

        private void Awake()
        {
            _character = GetComponent<Character>();
            if (_character != null)
                _character.m_name = Loc.Token("mosskin_name");

            // Theirs only if it is one of ours, and only if nothing here managed to wear the
            // troll's body. If we did, his own animator already drives that body and has to go on,
            // so we must not switch it off or it freezes on whichever clip it last reached.
            foreach (var a in GetComponentsInChildren<Animator>(true))
            {
                if (a.runtimeAnimatorController != null
                    && a.runtimeAnimatorController.name.StartsWith("MP_Mosskin"))
                {
                    _ours = a;
                    break;
                }
            }
            // Awake runs before Start binds, so _bound is still false here and this line clears
            // nothing; Wake picks the animator again only when the bind fails.
            if (_bound) _ours = null;

            if (_ours == null && !_bound)
                Plugin.Detail(
                    "Mosskin: the model carries no animator of ours, so it will stand still while it moves.");

            if (_ours != null)
            {
                // Letting a prefab move itself is how these get embedded in the ground.
                _ours.applyRootMotion = false;
                // Ours only drives a rig of its own, so it may stop updating when off screen.
                _ours.cullingMode = AnimatorCullingMode.CullUpdateTransforms;
            }

            // Once, here, where nothing of his own can get in between.
            var f = Mosskin.BodyScale;
            // A tolerance of 0.001 keeps a scale of 1.0004 against a setting of 1.0 from being
            // logged and reset.
            if (Mathf.Abs(transform.localScale.x - f) > 0.001f)
            {
                Plugin.Detail("Mosskin stood up at " + transform.localScale.x.ToString("0.000")
                    + " but the setting asks for " + f.ToString("0.000")
                    + ", so it is set here where nothing can undo it.");
                transform.localScale = Vector3.one * f;
            }

            _was = transform.position;
            _stamp = Time.time;

            // Runs once before the first Update, so the creature's parts are hidden from the first
            // frame rather than after 1.5 seconds.
            Tidy();
        }

        private void Start()
        {
            Bind();
            Measure("at Start, after the rebind");
            // Logs the size a second time after one second, so any later change in scale or bounds
            // shows up beside the Start figure.
            StartCoroutine(Later());
        }

        private IEnumerator Later()
        {
            yield return new WaitForSeconds(1f);
            Measure("one second later");
        }

        /// <summary>How tall what is standing there is, counting only what is drawn.</summary>
        internal static string Span(GameObject go)
        {
            // Starts at the root with no size, so with no drawn renderer at all the answer is
            // "nothing drawn" rather than a box grown from the root's position.
            Bounds b = new Bounds(go.transform.position, Vector3.zero);
            // True until the first drawn renderer replaces the box, so the root position never
            // widens the result.
            bool any = true;
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                // Parts hidden by Tidy are skipped, so the height counts only what is on screen.
                if (r == null || r.forceRenderingOff) continue;
                if (any) { b = r.bounds; any = false; }
                else b.Encapsulate(r.bounds);
            }
            return any ? "nothing drawn" : b.size.y.ToString("0.00") + " m tall";
        }

        private void Measure(string when)
        {
            Plugin.Log.LogInfo("Mosskin size " + when + ": root localScale "
                + transform.localScale.x.ToString("0.000")
                + ", lossyScale " + transform.lossyScale.x.ToString("0.000")
                + ", setting says " + Mosskin.BodyScale.ToString("0.000")
                + ", fit " + MosskinBind.FitScale.ToString("0.000")
                + ", standing " + Span(gameObject) + ".");
        }

        private void Bind()
        {
            // Not again if it worked, and not again if it did not either: the model will not
            // change its mind on the next frame.
            if (_bound || _tried) return;
            // Set before anything can fail, so a throw or a missing body still counts as the one
            // attempt.
            _tried = true;

            // A troll that cannot borrow the skeleton must still stand up.
            var body = transform.Find("MosskinBody");
            if (body == null)
            {
                Plugin.Log.LogWarning("Mosskin has no MosskinBody to rebind, so it will stand stiff. "
                    + "Nothing else is affected.");
                return;
            }
            string note = "";
            try
            {
                // note is only filled when Retarget returns; after a throw it stays empty and the
                // catch reports the exception instead.
                _bound = MosskinBind.Retarget(gameObject, body.gameObject, out note);
            }
            catch (System.Exception e)
            {
                _bound = false;
                Plugin.Log.LogWarning("Mosskin could not borrow the creature's skeleton because it threw: "
                    + e.GetType().Name + " " + e.Message
                    + ". It keeps its own rig and will look stiff. Nothing else is affected.");
                return;
            }

            Plugin.Log.LogInfo(_bound
                ? "Mosskin wears the creature's own skeleton now: " + note
                : "Mosskin could not borrow the creature's skeleton (" + note + "), so it keeps its own rig and will look stiff while it moves.");

            if (_bound)
            {
                // Trees go with the hands they belong in, once those hands are his.
                MosskinTrees.Attach(gameObject, body.gameObject);

                // And it has to keep animating now, or the body it just wore stands still in it.
                var got = 0;
                foreach (var a in GetComponentsInChildren<Animator>(true))
                {
                    // Counts only animators actually changed, so the logged number leaves out
                    // those that were already animating.
                    if (a == null || a.cullingMode == AnimatorCullingMode.AlwaysAnimate) continue;
                    a.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                    got++;
                }
                Plugin.Log.LogInfo("Mosskin weights: " + MosskinBind.Spread_(gameObject)
                    + " Told " + got + " animator(s) to keep animating with the original body hidden.");
            }

            // Only the fallback picks up our animator here; after a successful bind _ours stays as
            // Awake left it.
            if (!_bound) Wake();
        }

        /// <summary>
        /// It got no body of the creature's, so it animates its own clips onto its own rig.
        /// </summary>
        private void Wake()
        {
            foreach (var a in GetComponentsInChildren<Animator>(true))
            {
                if (a.runtimeAnimatorController != null
                    && a.runtimeAnimatorController.name.StartsWith("MP_Mosskin"))
                {
                    _ours = a;
                    _ours.applyRootMotion = false;
                    _ours.cullingMode = AnimatorCullingMode.CullUpdateTransforms;
                    Plugin.Log.LogInfo("Mosskin falls back to its own rig and clips.");
                    return;
                }
            }
        }

        private void Near()
        {
            // Both the local flag and the character are checked, since Update sets _dead only when
            // our animator exists.
            if (_dead || _character == null || _character.IsDead()) return;
            var p = Player.m_localPlayer;
            if (p == null) return;
            // Within 60 m of the local player; checked on the same 1.5 s beat as Tidy, and Play
            // ignores a repeat of the track already playing.
            if (Vector3.Distance(p.transform.position, transform.position) < 60f)
                MosskinMusic.Fight();
        }

        private void Tidy()
        {
            if (BossFx.NoScreen()) return;
            // His own parts are drawn and the creature's are hidden. His own are whatever hangs
            // under MosskinBody, and once the rebind has worked also every piece named
            // "MosskinOn_...", which the rebind moves out of his body.
            var body = transform.Find("MosskinBody");
            var hid = 0;
            var brought = 0;
            // Before the bind succeeds, "MosskinOn_" pieces count as the creature's and get
            // hidden; once it does, the next pass brings them back.
            var got = _bound;
            foreach (var r in GetComponentsInChildren<Renderer>(true))
            {
                if (r == null) continue;
                if ((body != null && r.transform.IsChildOf(body))
                    || (got && r.gameObject.name.StartsWith("MosskinOn_", System.StringComparison.Ordinal)))
                {
                    // Already drawn parts of his own are left alone, so brought counts only those
                    // that were hidden before.
                    if (!r.forceRenderingOff) continue;
                    r.forceRenderingOff = false;
                    brought++;
                    continue;
                }
                // Renderers switched off or already hidden are not counted again, which keeps
                // _hidden a running total of new hides.
                if (!r.enabled || r.forceRenderingOff) continue;
                // And not the trees, which keep their own visibility.
                if (r.GetComponentInParent<MosskinTrees>() != null) continue;
                r.forceRenderingOff = true;
                hid++;
            }
            if (hid > 0 || brought > 0)
            {
                _hidden += hid;
                Plugin.Detail("Mosskin: hid " + hid + " more of the troll's own parts, including whatever it was holding, and brought " + brought + " of his own back out, " + _hidden + " hidden in all.");
            }
        }

        private void Update()
        {
            long t = Timing.Begin();
            try
            {
            // Re-checked every second and a half, since parts can turn up after he spawns.
            if (_character == null) return;
            // _nextTidy starts at 0, so the first Update tidies at once.
            if (Time.time >= _nextTidy)
            {
                _nextTidy = Time.time + 1.5f;
                Tidy();
                Near();
            }
            // No clips in this build, or not ours. He simply stands, and that is all.
            if (_ours == null) return;

            if (!_dead && _character.IsDead())
            {
                _dead = true;
                MosskinMusic.Quiet();
                Fire("Die");
                return;
            }
            // After the death trigger nothing else touches the animator, so the death clip is
            // never overridden by walking.
            if (_dead) return;

            // Speed is judged over a stretch, because a path steps rather than crossing.
            float dt = Time.time - _stamp;
            // At least 0.12 s between samples: moving 0.06 m in 0.12 s gives 0.5 m/s, just over
            // the 0.45 walking threshold.
            if (dt < 0.12f) return;
            var now = transform.position;
            // Height is dropped, so falling or climbing in place does not count as walking; Max
            // guards against a zero interval.
            float v = new Vector3(now.x - _was.x, 0, now.z - _was.z).magnitude / Mathf.Max(0.0001f, dt);
            _was = now;
            _stamp = Time.time;

            // He does not walk while a swing holds him in place.
            bool go = v > 0.45f && Time.time >= _busyUntil;
            // The bool is sent only when it changes, not every sample.
            if (go != _moving)
            {
                _moving = go;
                Set("Moving", go);
            }
            }
            finally { Timing.Add(UpdateTiming, t); }
        }

        internal void Swing()
        {
            if (_dead || _ours == null || Time.time < _nextSwing) return;
            // Another smash can trigger after 0.9 s, while the hold lasts 1.4 s, so a fast second
            // swing extends the stand.
            _nextSwing = Time.time + 0.9f;
            // While it hits, it stands. The swing is what decides this, no one else.
            _busyUntil = Time.time + 1.4f;
            if (_moving) { _moving = false; Set("Moving", false); }
            Fire("Smash");
        }

        internal void Bellow()
        {
            if (_dead || _ours == null) return;
            Fire("Roar");
        }

        private void Set(string name, bool v) { if (Has(name)) _ours.SetBool(name, v); }
        private void Fire(string name) { if (Has(name)) _ours.SetTrigger(name); }

        /// <summary>
        /// Parameters are looked up by name each call, so a controller lacking one of them is
        /// skipped quietly instead of warning.
        /// </summary>
        private bool Has(string name)
        {
            if (_ours == null || _ours.runtimeAnimatorController == null) return false;
            foreach (var p in _ours.parameters)
                if (p.name == name) return true;
            return false;
        }

        // Fixed once, before anything runs.
        private static readonly int UpdateTiming = Timing.Part("MosskinLife.Update, every one of them");
    }
}
