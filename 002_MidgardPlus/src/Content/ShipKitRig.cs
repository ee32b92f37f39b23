/*
 * Mirrors a ship's upgrade state, held in its networked ZDO, into its fittings, hold size, sail
 * colouring and a boost push. Setup must run first: it registers the two RPC handlers and the
 * wreck refund for any ship, and for the longship alone it snapshots the hull's mass properties,
 * finds the ship's hidden fittings and builds the post and brazier. Update calls Refresh at most
 * every half second, and Refresh does nothing unless the ZDO revision, the global switch, the
 * boost flag or the sail alpha has changed. FixedUpdate, on the owning client only, spends fuel
 * and pushes the rigidbody while MP_boost is set. ShipKitPost is the small solid box that hands
 * hover, interact and item use to ShipKit along with the rig.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using MidgardPlus.Core;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal sealed class ShipKitRig : MonoBehaviour
    {
        /// <summary>
        /// Filled by Setup and read by ShipKit through the rig. Longship gates every fitting step,
        /// so other ships get only the RPCs, the wreck refund and the boost, which draws from the
        /// hold.
        /// </summary>
        internal Ship Ship;
        internal ZNetView View;
        internal Container Hold;
        internal bool Longship;

        /// <summary>
        /// Property ids are looked up once, so the per-renderer calls in DressSails avoid string
        /// lookups.
        /// </summary>
        private static readonly int MainTexId = Shader.PropertyToID("_MainTex");
        private static readonly int ColourId = Shader.PropertyToID("_Color");

        /// <summary>
        /// Static, so the missing-fittings warning is logged once per game process, not once per
        /// longship.
        /// </summary>
        private static bool _toldMissing;

        /// <summary>
        /// These lists are filled once by FindParts from the ship's own Customize children, then
        /// switched on and off by Refresh.
        /// </summary>
        private readonly List<GameObject> _tent = new List<GameObject>();
        private readonly List<GameObject> _shields = new List<GameObject>();
        private readonly List<GameObject> _barrels = new List<GameObject>();
        private readonly List<GameObject> _crates = new List<GameObject>();
        private readonly List<Light> _lampLights = new List<Light>();
        private readonly List<ParticleSystem> _lampFlares = new List<ParticleSystem>();
        /// <summary>
        /// Mast renderers also take the rope renderers, while mast colliders keep only the solid
        /// ones, so lowering the mast never disables a trigger.
        /// </summary>
        private readonly List<Renderer> _mastRenderers = new List<Renderer>();
        private readonly List<Collider> _mastColliders = new List<Collider>();
        /// <summary>
        /// Not readonly because FindParts replaces it with the list from ShipKit.SailRenderers.
        /// </summary>
        private List<Renderer> _sails = new List<Renderer>();

        private Rigidbody _body;
        private WearNTear _wear;
        /// <summary>
        /// Centre of mass and inertia as they were before the kit was added, restored by KeepMass.
        /// </summary>
        private Vector3 _centre;
        private Vector3 _tensor;
        private Quaternion _tensorTurn;
        private bool _measured;
        private Transform _customize;
        private GameObject _lamp;
        private GameObject _kit;
        private GameObject _post;
        private GameObject _brazier;
        private GameObject _fire;
        private MaterialPropertyBlock _block;
        /// <summary>
        /// This starts at uint.MaxValue and _shownAlpha at -1. SailAlpha never returns below 0.1,
        /// so the first Refresh can never match the shown state and always applies.
        /// </summary>
        private uint _seen = uint.MaxValue;
        private bool _shownOn;
        private bool _shownBoost;
        private float _shownAlpha = -1f;
        /// <summary>
        /// Starts at 0, so the first Update refreshes at once.
        /// </summary>
        private float _nextLook;
        /// <summary>
        /// Hold rows already added. It is seeded from ShipKit.ExtraRows, so GrowHold adds only the
        /// difference.
        /// </summary>
        private int _appliedStore;
        private bool _mastDown;
        /// <summary>
        /// Local copy of MP_boost_left. It is read once per boost run, guarded by _burnRead, and
        /// written back at most every two seconds through _nextWrite.
        /// </summary>
        private float _burnLeft;
        private float _nextWrite;
        private bool _burnRead;
        /// <summary>
        /// A letter signature of the parts whose colliders matter; IgnoreOwnHull reruns when it
        /// changes.
        /// </summary>
        private string _shownParts = "";
        private bool _wasBoosting;
        /// <summary>
        /// Cache handed by ref to Floating.GetWaterLevel.
        /// </summary>
        private WaterVolume _water;

        internal bool MastIsDown { get { return _mastDown; } }

        /// <summary>
        /// Returns 0 when the view or its ZDO is not valid rather than reading a missing ZDO.
        /// </summary>
        internal int Bits
        {
            get
            {
                if (View == null || !View.IsValid())
                {
                    return 0;
                }

                return View.GetZDO().GetInt("MP_lsu", 0);
            }
        }

        internal bool Installed(int part)
        {
            return ShipKit.Has(Bits, part);
        }

        /// <summary>
        /// The two RPC names must match what ShipKit sends. Delegate.Combine keeps any destroy
        /// callbacks already on WearNTear. Measure runs before FindParts and BuildKit because both
        /// add kinematic child Rigidbodies. Unity then moves the colliders under them off the
        /// hull's body, which would change the hull's computed centre and inertia.
        /// </summary>
        internal void Setup(Ship ship)
        {
            Ship = ship;
            View = GetComponent<ZNetView>();
            _body = GetComponent<Rigidbody>();
            _wear = GetComponent<WearNTear>();
            Hold = GetComponentInChildren<Container>(true);
            Longship = Utils.GetPrefabName(gameObject) == "VikingShip";

            View.Register<ZPackage>("MP_ShipKit", (sender, pkg) => ShipKit.OnRpc(this, sender, pkg));
            View.Register<ZPackage>("MP_ShipKitNo", (sender, pkg) => ShipKit.OnRefused(this, sender, pkg));

            if (_wear != null)
            {
                _wear.m_onDestroyed = (Action)Delegate.Combine(_wear.m_onDestroyed, new Action(OnWrecked));
            }

            if (!Longship)
            {
                return;
            }

            Measure();
            _appliedStore = ShipKit.ExtraRows(gameObject);
            FindParts();
            BuildKit();
        }

        private void Measure()
        {
            if (_body == null)
            {
                return;
            }

            _centre = _body.centerOfMass;
            _tensor = _body.inertiaTensor;
            _tensorTurn = _body.inertiaTensorRotation;
            _measured = true;
        }

        private void KeepMass()
        {
            if (!_measured || _body == null)
            {
                return;
            }

            _body.centerOfMass = _centre;
            _body.inertiaTensorRotation = _tensorTurn;
            _body.inertiaTensor = _tensor;
        }

        /// <summary>
        /// A depth-first search that checks the root itself before its children and returns the
        /// first match in that order. A null root gives null.
        /// </summary>
        private static Transform Find(Transform root, string name)
        {
            if (root == null)
            {
                return null;
            }

            if (root.name == name)
            {
                return root;
            }

            for (int i = 0; i < root.childCount; i++)
            {
                Transform found = Find(root.GetChild(i), name);
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }

        /// <summary>
        /// Classifies the Customize children by name. ShipTen-prefixed children go to the tent
        /// list. A TraderLamp child becomes the lamp, and if several match, the last one wins.
        /// Under storage, names starting Shield become shields, names starting barrel in any case
        /// become barrels, and everything else becomes a crate.
        /// </summary>
        private void FindParts()
        {
            _customize = Find(transform, "Customize");
            if (_customize != null)
            {
                foreach (Transform child in _customize)
                {
                    if (child.name.StartsWith("ShipTen", StringComparison.Ordinal))
                    {
                        _tent.Add(child.gameObject);
                    }
                    else if (child.name.StartsWith("TraderLamp", StringComparison.Ordinal))
                    {
                        _lamp = child.gameObject;
                    }
                    else if (child.name == "storage")
                    {
                        foreach (Transform fixture in child)
                        {
                            if (fixture.name.StartsWith("Shield", StringComparison.Ordinal))
                            {
                                _shields.Add(fixture.gameObject);
                            }
                            else if (fixture.name.StartsWith("barrel", StringComparison.OrdinalIgnoreCase))
                            {
                                _barrels.Add(fixture.gameObject);
                            }
                            else
                            {
                                _crates.Add(fixture.gameObject);
                            }
                        }
                    }
                }

                if (_lamp != null)
                {
                    _lampLights.AddRange(_lamp.GetComponentsInChildren<Light>(true));
                    _lampFlares.AddRange(_lamp.GetComponentsInChildren<ParticleSystem>(true));
                }

                // A kinematic, gravity-free body on Customize gives the shields, barrels and
                // crates their own body. Turning them on and off then leaves the hull's mass
                // distribution alone.
                Rigidbody seat = _customize.gameObject.GetComponent<Rigidbody>()
                    ?? _customize.gameObject.AddComponent<Rigidbody>();
                seat.isKinematic = true;
                seat.useGravity = false;
            }

            // The shield count is reported but does not trigger the warning.
            if (_customize == null || _lamp == null || _tent.Count == 0)
            {
                // Say it once, so a game update that moves any of them is visible in a log rather than
                // as a ship that quietly loses its own tent.
                if (!_toldMissing)
                {
                    _toldMissing = true;
                    Plugin.Log.LogWarning("Longship upgrades could not find all of the longship's own hidden fittings (tent "
                        + _tent.Count + ", lantern " + (_lamp != null) + ", shields " + _shields.Count
                        + "). A game update may have moved them. The upgrades still work, some just will not show.");
                }
            }

            if (Ship.m_mastObject != null)
            {
                foreach (Renderer r in Ship.m_mastObject.GetComponentsInChildren<Renderer>(true))
                {
                    _mastRenderers.Add(r);
                }

                foreach (Collider c in Ship.m_mastObject.GetComponentsInChildren<Collider>(true))
                {
                    if (!c.isTrigger)
                    {
                        _mastColliders.Add(c);
                    }
                }
            }

            // Ropes go with the mast renderers, so they vanish with a lowered mast.
            Transform ropes = Find(transform, "ropes");
            if (ropes != null)
            {
                _mastRenderers.AddRange(ropes.GetComponentsInChildren<Renderer>(true));
            }

            _sails = ShipKit.SailRenderers(Ship);
        }

        /// <summary>
        /// Builds a container with its own kinematic body holding the clickable post and the
        /// brazier. With no mast, the post sits at ship-local (0, 1.5, 0.55). Otherwise it sits at
        /// the mast's local x, height 1.5 and the mast's z plus 0.25.
        /// </summary>
        private void BuildKit()
        {
            _kit = new GameObject("MP_ShipKit");
            _kit.transform.SetParent(transform, false);

            Rigidbody seat = _kit.AddComponent<Rigidbody>();
            seat.isKinematic = true;
            seat.useGravity = false;

            Vector3 at = new Vector3(0f, 1.5f, 0.55f);
            if (Ship.m_mastObject != null)
            {
                Vector3 localMast = transform.InverseTransformPoint(Ship.m_mastObject.transform.position);
                at = new Vector3(localMast.x, 1.5f, localMast.z + 0.25f);
            }

            _post = new GameObject("MP_ShipKitPost");
            // The post collider sits on the game's non-solid piece layer.
            _post.layer = LayerMask.NameToLayer("piece_nonsolid");
            _post.transform.SetParent(_kit.transform, false);
            _post.transform.localPosition = at;
            _post.AddComponent<BoxCollider>().size = new Vector3(0.5f, 0.8f, 0.3f);
            _post.AddComponent<ShipKitPost>().Rig = this;
            // The deck point (0, 0.95, 1.9) becomes a local position of (0, 1.5, 1.9) at 0.55
            // scale inside BuildBrazier.
            _brazier = BuildBrazier(new Vector3(0f, 0.95f, 1.9f));

            _post.SetActive(ShipKit.On);
        }

        /// <summary>
        /// Returns null when there is no ZNetScene or prefab, and Refresh then skips the brazier
        /// entirely. Otherwise the result starts inactive, and Refresh shows it when part 6 is
        /// installed.
        /// </summary>
        private GameObject BuildBrazier(Vector3 deck)
        {
            // The game's own floor brazier, so the flame, its light, its heat and its crackle are the
            // game's and not a copy of them that goes stale.
            GameObject source = ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab("piece_brazierfloor01") : null;
            if (source == null)
            {
                return null;
            }

            GameObject brazier = new GameObject("MP_ShipBrazier");
            brazier.transform.SetParent(_kit.transform, false);

            brazier.transform.localPosition = deck + Vector3.up * 0.55f;
            brazier.transform.localScale = Vector3.one * 0.55f;

            VehicleLooks.CopyLooks(source, brazier.transform, 99f);

            Transform burning = source.transform.Find("_enabled_high");
            if (burning != null)
            {
                // The burning child is copied with its local layout kept, and it stays off until
                // Refresh lights it.
                _fire = UnityEngine.Object.Instantiate(burning.gameObject, brazier.transform, false);
                _fire.SetActive(false);

                // Only the point light, the flames, the fire loop sound and the warmth are kept.
                // The rest is gathered first and destroyed afterwards, because destroying children
                // while enumerating the transform would skip some of them.
                List<GameObject> drop = new List<GameObject>();
                foreach (Transform part in _fire.transform)
                {
                    string name = part.name;
                    if (name == "Point light" || name == "fx_Brazier_flames" || name == "sfx_fire_loop"
                        || name == "FireWarmth")
                    {
                        continue;
                    }

                    drop.Add(part.gameObject);
                }

                foreach (GameObject part in drop)
                {
                    UnityEngine.Object.DestroyImmediate(part);
                }
            }

            brazier.SetActive(false);
            return brazier;
        }

        /// <summary>
        /// Stops the kit's and Customize's solid colliders from hitting the hull's own solid
        /// colliders. Inactive objects are skipped because GetComponentsInChildren is called
        /// without includeInactive. Unity drops an ignored pair when either collider is
        /// deactivated, so Refresh reruns this whenever the shown parts change.
        /// </summary>
        private void IgnoreOwnHull()
        {
            if (_body == null)
            {
                return;
            }

            List<Collider> hull = new List<Collider>();
            foreach (Collider hit in GetComponentsInChildren<Collider>())
            {
                if (hit == null || !hit.enabled || hit.isTrigger || Mine(hit.transform))
                {
                    continue;
                }

                hull.Add(hit);
            }

            List<Collider> own = new List<Collider>();
            if (_customize != null && _customize.gameObject.activeInHierarchy)
            {
                own.AddRange(_customize.GetComponentsInChildren<Collider>());
            }
            if (_kit != null && _kit.activeInHierarchy)
            {
                own.AddRange(_kit.GetComponentsInChildren<Collider>());
            }

            foreach (Collider part in own)
            {
                if (part == null || part.isTrigger || !part.enabled)
                {
                    continue;
                }

                foreach (Collider over in hull)
                {
                    Physics.IgnoreCollision(part, over, true);
                }
            }
        }

        /// <summary>
        /// Walks up from t until it reaches the ship root. It is true for anything under Customize
        /// or the kit, but the root itself counts as not mine.
        /// </summary>
        private bool Mine(Transform t)
        {
            while (t != null && t != transform)
            {
                if (t == _customize || (_kit != null && t == _kit.transform))
                {
                    return true;
                }

                t = t.parent;
            }

            return false;
        }

        /// <summary>
        /// Hooked to WearNTear destruction in Setup.
        /// </summary>
        private void OnWrecked()
        {
            ShipKit.Refund(this);
        }

        /// <summary>
        /// Runs on every client. The look refresh is throttled to every 0.5 s, and an exception
        /// pushes the next try 30 s out so a repeating error does not flood the log.
        /// </summary>
        private void Update()
        {
            if (View == null || !View.IsValid())
            {
                return;
            }

            if (Time.time >= _nextLook)
            {
                _nextLook = Time.time + 0.5f;
                try
                {
                    Refresh();
                }
                catch (Exception ex)
                {
                    _nextLook = Time.time + 30f;
                    Plugin.Log.LogWarning("Longship upgrades could not update a ship's look: " + ex.Message);
                }
            }

            Player me = Player.m_localPlayer;
            // Only the player steering this ship sees the empty message or can toggle boost.
            // Leaving the helm resets _wasBoosting, so no stale message appears on return.
            if (me != null && me.GetControlledShip() == Ship)
            {
                bool running = View.GetZDO().GetBool("MP_boost", false);
                // The message fires on the frame where MP_boost goes from set to cleared while no
                // cores are aboard.
                if (_wasBoosting && !running && ShipKit.CoresAboard(this) <= 0)
                {
                    me.Message(MessageHud.MessageType.Center, Loc.T("shipkit_boost_empty"));
                }

                _wasBoosting = running;

                if (ShipKit.BoostOn && ShipKit.BoostKeyEntry != null && !Ui.Busy() && Shortcuts.Down(ShipKit.BoostKeyEntry.Value))
                {
                    ShipKit.ToggleBoost(this, me);
                }
            }
            else
            {
                _wasBoosting = false;
            }
        }

        /// <summary>
        /// Returns early when nothing it depends on has changed. The shown state is updated before
        /// the Longship check, so other ships also settle after one pass.
        /// </summary>
        private void Refresh()
        {
            ZDO zdo = View.GetZDO();
            bool stateOn = ShipKit.On;
            bool boosting = ShipKit.BoostOn && zdo.GetBool("MP_boost", false);
            float wanted = SailAlpha();

            if (zdo.DataRevision == _seen && stateOn == _shownOn && boosting == _shownBoost
                && Mathf.Approximately(wanted, _shownAlpha))
            {
                return;
            }

            _seen = zdo.DataRevision;
            _shownOn = stateOn;
            _shownBoost = boosting;
            _shownAlpha = wanted;

            if (!Longship)
            {
                return;
            }

            // This runs before the switch is checked, so a grown hold stays grown even with
            // ShipKit.On false.
            GrowHold(zdo);

            // With the switch off, bits and store read as 0 and every fitting hides, but the flags
            // still read through.
            int bits = stateOn ? zdo.GetInt("MP_lsu", 0) : 0;
            int flags = zdo.GetInt("MP_lsu_flags", 0);
            int store = stateOn ? Mathf.Clamp(zdo.GetInt("MP_lsu_store", 0), 0, 2) : 0;
            // For example, with parts 0, 1 and 3 installed and flags = 2, down is false and tent
            // is true. The lamp shows, but dressed is false, so its lights and flares stay off.
            bool down = ShipKit.Has(bits, 0) && (flags & 1) != 0;
            bool tent = ShipKit.Has(bits, 3) && (flags & 4) == 0;
            bool banner = ShipKit.Has(bits, 1);
            bool dressed = banner && (flags & 2) == 0;
            bool wards = ShipKit.Has(bits, 4);
            // The mast state is left out, so a lowered mast alone keeps Customize hidden.
            bool anything = tent || banner || wards || store > 0;

            if (_customize != null)
            {
                _customize.gameObject.SetActive(anything);

                foreach (GameObject cloth in _tent)
                {
                    cloth.SetActive(tent);
                }

                if (_lamp != null)
                {
                    _lamp.SetActive(banner && !down);
                }

                foreach (Light light in _lampLights)
                {
                    light.enabled = dressed;
                }

                foreach (ParticleSystem flare in _lampFlares)
                {
                    // Flares whose names start with insects stay off even when dressed.
                    flare.gameObject.SetActive(dressed && !flare.name.StartsWith("insects", StringComparison.Ordinal));
                }

                foreach (GameObject shield in _shields)
                {
                    shield.SetActive(wards);
                }

                foreach (GameObject barrel in _barrels)
                {
                    barrel.SetActive(store >= 1);
                }

                foreach (GameObject crate in _crates)
                {
                    crate.SetActive(store >= 2);
                }
            }

            // Mast parts are toggled only on a change. Enabling or disabling hull colliders makes
            // Unity recompute the body's centre and inertia, so KeepMass puts the snapshot back.
            if (down != _mastDown)
            {
                _mastDown = down;

                foreach (Renderer r in _mastRenderers)
                {
                    if (r != null)
                    {
                        r.enabled = !down;
                    }
                }

                foreach (Collider c in _mastColliders)
                {
                    if (c != null)
                    {
                        c.enabled = !down;
                    }
                }

                KeepMass();
            }

            DressSails(ShipKit.Has(bits, 2), zdo, wanted);
            if (_brazier != null)
            {
                bool have = ShipKit.Has(bits, 6);
                _brazier.SetActive(have);
                if (_fire != null)
                {
                    // The fire burns while the brazier holds fuel or while boost runs, even with
                    // zero fuel.
                    _fire.SetActive(have && (zdo.GetInt("MP_lsu_fuel", 0) > 0 || boosting));
                }
            }

            if (_post != null)
            {
                _post.SetActive(stateOn);
            }

            // For example, tent and barrels shown with the switch on gives "atbp". Adding crates
            // gives "atbcp", which reruns IgnoreOwnHull.
            string parts = (anything ? "a" : "") + (tent ? "t" : "") + (store >= 1 ? "b" : "") + (store >= 2 ? "c" : "")
                + (stateOn ? "p" : "") + (down ? "m" : "");
            if (parts != _shownParts)
            {
                _shownParts = parts;
                IgnoreOwnHull();
            }
        }

        /// <summary>
        /// Strength 0.3 gives alpha 0.7. Strength 0.95 gives 0.05, which is clamped up to 0.1. Zero
        /// or negative strength leaves the sails opaque at 1.
        /// </summary>
        private static float SailAlpha()
        {
            float strength = ClearSails.Strength();
            return strength > 0f ? Mathf.Clamp(1f - strength, 0.1f, 1f) : 1f;
        }

        /// <summary>
        /// The shared block is refilled from each renderer, so it never carries one sail's values
        /// onto another. The tint index is clamped into the table, so any stored number is usable.
        /// </summary>
        private void DressSails(bool styled, ZDO zdo, float alpha)
        {
            if (_sails == null || _sails.Count == 0)
            {
                return;
            }

            // A block that says nothing changes nothing, and is the whole of leaving the sails as they
            // were: the renderer then draws them in their own materials.
            if (!styled)
            {
                foreach (Renderer r in _sails)
                {
                    if (r != null)
                    {
                        r.SetPropertyBlock(null);
                    }
                }

                return;
            }

            if (_block == null)
            {
                _block = new MaterialPropertyBlock();
            }

            Color tint = ShipKit.Tints[Mathf.Clamp(zdo.GetInt("MP_lsu_tint", 0), 0, ShipKit.Tints.Length - 1)];
            Texture pattern = ShipKit.PatternTexture(zdo.GetInt("MP_lsu_pattern", 0));
            foreach (Renderer r in _sails)
            {
                if (r == null)
                {
                    continue;
                }

                r.GetPropertyBlock(_block);
                Material shared = r.sharedMaterial;

                Color own = shared != null && shared.HasProperty(ColourId) ? shared.GetColor(ColourId) : Color.white;
                // The material's colour is multiplied by the tint and its alpha is replaced. For
                // example, white with tint (0.8, 0.2, 0.2) at alpha 0.7 gives (0.8, 0.2, 0.2,
                // 0.7).
                Color colour = new Color(own.r * tint.r, own.g * tint.g, own.b * tint.b, alpha);
                if (shared != null && shared.HasProperty(ColourId))
                {
                    _block.SetColor(ColourId, colour);
                }

                if (pattern != null && shared != null && shared.HasProperty(MainTexId))
                {
                    _block.SetTexture(MainTexId, pattern);
                }
                else if (pattern == null)
                {
                    _block.Clear();
                    if (shared != null && shared.HasProperty(ColourId))
                    {
                        _block.SetColor(ColourId, colour);
                    }
                }

                r.SetPropertyBlock(_block);
            }
        }

        /// <summary>
        /// SafeAccess can return null, which GrowHold checks before writing. Writing the private
        /// height grows the live inventory grid, not just the container's setting.
        /// </summary>
        private static readonly AccessTools.FieldRef<Inventory, int> InventoryHeight =
            SafeAccess.FieldRef<Inventory, int>("m_height");

        /// <summary>
        /// Only adds rows. For example, with _appliedStore at 0 and a stored level of 2, two rows
        /// are added, taking a height of 4 to 6, kept within 1 to 20. A lower stored level changes
        /// nothing.
        /// </summary>
        private void GrowHold(ZDO zdo)
        {
            int store = Mathf.Clamp(zdo.GetInt("MP_lsu_store", 0), 0, 2);
            if (store <= _appliedStore || Hold == null)
            {
                return;
            }

            int rows = store - _appliedStore;
            _appliedStore = store;

            Hold.m_height = Mathf.Clamp(Hold.m_height + rows, 1, 20);
            Inventory inv = Hold.GetInventory();
            if (inv != null && InventoryHeight != null)
            {
                InventoryHeight(inv) = Hold.m_height;
            }

            Plugin.Detail("Longship upgrades grew a longship's hold to " + Hold.m_width + " by " + Hold.m_height + ".");
        }

        /// <summary>
        /// Only the owner pushes and spends. Other copies see the result through the ZDO and the
        /// synced body.
        /// </summary>
        private void FixedUpdate()
        {
            if (!ShipKit.BoostOn || View == null || !View.IsValid() || !View.IsOwner() || _body == null)
            {
                return;
            }

            ZDO zdo = View.GetZDO();
            if (!zdo.GetBool("MP_boost", false))
            {
                // Clearing this makes the next boost run reread the stored time left, which the
                // owner may have changed since.
                _burnRead = false;
                return;
            }

            float push = ShipKit.BoostPush(Ship.GetSpeedSetting());
            if (Mathf.Approximately(push, 0f))
            {
                return;
            }

            Vector3 centre = _body.worldCenterOfMass;
            // No push and no fuel spend while the body's centre is more than 1.5 above the water,
            // for example when the ship is beached or airborne.
            if (centre.y - Floating.GetWaterLevel(centre, ref _water) > 1.5f)
            {
                return;
            }

            // Only the owner spends, and the time left is written back for every copy.
            if (!_burnRead)
            {
                _burnRead = true;
                _burnLeft = zdo.GetFloat("MP_boost_left", 0f);
            }

            float dt = Time.fixedDeltaTime;
            // A new core is taken only when the time left runs out. If none can be taken, boost is
            // cleared in the ZDO for every client.
            if (_burnLeft <= 0f)
            {
                if (!TakeCore(zdo))
                {
                    zdo.Set("MP_boost", false);
                    zdo.Set("MP_boost_left", 0f);
                    _burnLeft = 0f;
                    return;
                }

                _burnLeft += ShipKit.CoreSeconds(zdo.GetFloat("MP_boost_skill", 0f));
            }

            // Burn scales with the size of the push. At a 0.02 s step and a push of 1, one second
            // of burn goes per real second, and a push of 0.5 halves that.
            _burnLeft -= dt * Mathf.Abs(push);
            if (Time.time >= _nextWrite)
            {
                _nextWrite = Time.time + 2f;
                zdo.Set("MP_boost_left", Mathf.Max(0f, _burnLeft));
            }

            // The factor dt * 50 is 1 at the default 0.02 s step, which keeps the push per second
            // steady if the step changes. Multiplying by mass and applying it as an impulse makes
            // the speed gain the same for any hull mass.
            float force = Ship.m_sailForceFactor * ShipKit.Strength() * push * (dt * 50f);
            _body.AddForce(transform.forward * (force * _body.mass), ForceMode.Impulse);
        }

        // Own fuel first, then a spare core from the hold.
        private bool TakeCore(ZDO zdo)
        {
            // The ship's own fuel is used only on a longship with the switch on and part 6
            // installed.
            if (Longship && ShipKit.On && Installed(6))
            {
                int own = zdo.GetInt("MP_lsu_fuel", 0);
                if (own > 0)
                {
                    zdo.Set("MP_lsu_fuel", own - 1);
                    return true;
                }
            }

            // No core is taken from a hold that someone has open.
            if (Hold == null || Hold.IsInUse())
            {
                return false;
            }

            Inventory inv = Hold.GetInventory();
            string name = ShipKit.CoreShared();
            if (inv == null || inv.CountItems(name) <= 0)
            {
                return false;
            }

            inv.RemoveItem(name, 1);
            return true;
        }
    }

    /// <summary>
    /// The Rig is set by BuildKit when the post is created.
    /// </summary>
    internal sealed class ShipKitPost : MonoBehaviour, Hoverable, Interactable
    {
        internal ShipKitRig Rig;

        public string GetHoverText()
        {
            return ShipKit.HoverText(Rig);
        }

        public string GetHoverName()
        {
            return Loc.T("shipkit_title");
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            return ShipKit.Interact(Rig, user, hold, alt);
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            // Only an item whose drop prefab is named SurtlingCore is accepted. A non-player
            // Humanoid reaches Feed as null.
            if (item?.m_dropPrefab == null || item.m_dropPrefab.name != "SurtlingCore")
            {
                return false;
            }

            return ShipKit.Feed(Rig, user as Player);
        }
    }
}
