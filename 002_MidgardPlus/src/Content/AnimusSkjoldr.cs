using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// The glowing wolf eyes, lamp and rim glow of the Animus Skjoldr shield legendary. The eyes
    /// are read out of the shield's own model, one glowing ball per eye; the rim is a lifted shell
    /// of the triangles the model marks in its vertex red.
    ///
    /// Dull but never off at nil growth, brighter with growth; the rim only comes on near full
    /// growth.
    /// </summary>
    internal static partial class AnimusSkjoldr
    {
        internal const string Model = "MP_LegendModel_AnimusSkjoldr";
        internal const string EyesName = "MP_SkjoldrEyes";

        internal const string Key = "MP_SkjoldrEyes";

        // How the eyes glow and how big they are, dull and bright.
        internal const float DullGlow = 0.35f;
        internal const float BrightGlow = 3.4f;
        internal const float DullSize = 0.9f;
        internal const float BrightSize = 1.9f;
        internal const float BrightLamp = 1.1f;

        internal const float MostReach = 0.035f;

        internal const string RimName = "rim";
        internal const float RimFrom = 0.75f;
        internal const float RimBright = 1.6f;

        // Lifts the duplicated rim shell off the plate, as a fraction of the mesh's size, so it
        // does not fight the plate for depth.
        internal const float RimLift = 0.0006f;

        // A triangle belongs to the rim when its brightest vertex red is above this.
        internal const float RimLit = 0.02f;

        internal static readonly Rect EyeUv = new Rect(0.5f, 0.75f, 0.0625f, 0.0625f);

        private static readonly Color Fallback = new Color(0.38f, 0.95f, 0.8f, 1f);

        private static readonly Dictionary<Mesh, Vector4[]> Found = new Dictionary<Mesh, Vector4[]>();

        private static Material _rimSkin;

        private static Mesh _ball;
        private static Material _skin;

        internal static int Built { get; private set; }

        /// <summary>
        /// Adds the eyes, lamp and rim to a freshly built model of this legendary. Left alone on a
        /// headless server, on another legendary, and when the wolf's eyes cannot be read out of
        /// the model; the log only mentions the eyes when they are there.
        /// </summary>
        internal static void Dress(Legend legend, GameObject made)
        {
            if (legend == null || made == null || legend.Prefab != "MP_Legend_AnimusSkjoldr" || GUIManager.IsHeadless())
            {
                return;
            }
            try
            {
                MeshFilter filter = Face(made);
                Vector4[] eyes = Eyes(filter);
                if (eyes == null)
                {
                    Plugin.Log.LogWarning("Supporter legendaries: " + legend.Prefab + " found no wolf eyes in its model, so they do not wake with it. Everything else is unaffected.");
                    return;
                }

                // An eyes object left from an earlier dress of the same model is removed first, so
                // eyes are never doubled.
                Transform stale = filter.transform.Find(EyesName);
                if (stale != null)
                {
                    Object.DestroyImmediate(stale.gameObject);
                }

                // A legend colour with zero alpha counts as unset and the fallback teal is used.
                Color tone = legend.Lit.a > 0f ? legend.Lit : Fallback;
                GameObject glow = new GameObject(EyesName) { layer = filter.gameObject.layer };
                glow.transform.SetParent(filter.transform, false);
                SkjoldrEyes skjoldrEyes = glow.AddComponent<SkjoldrEyes>();
                skjoldrEyes.Tone = tone;
                skjoldrEyes.Glows = new Renderer[eyes.Length];
                skjoldrEyes.Sizes = new float[eyes.Length];

                Vector3 centre = Vector3.zero;
                for (int i = 0; i < eyes.Length; i++)
                {
                    GameObject ball = new GameObject("eye" + i) { layer = glow.layer };
                    ball.transform.SetParent(glow.transform, false);
                    ball.transform.localPosition = new Vector3(eyes[i].x, eyes[i].y, eyes[i].z);
                    // The mesh gives a radius and the unit sphere has a diameter of 1, so the
                    // scale is twice the radius.
                    float size = eyes[i].w * 2f;
                    ball.transform.localScale = Vector3.one * size * DullSize;
                    ball.AddComponent<MeshFilter>().sharedMesh = Ball();
                    MeshRenderer lit = ball.AddComponent<MeshRenderer>();
                    lit.sharedMaterial = Skin(tone);
                    lit.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    lit.receiveShadows = false;
                    skjoldrEyes.Glows[i] = lit;
                    skjoldrEyes.Sizes[i] = size;
                    centre += ball.transform.localPosition;
                }

                GameObject lampHost = new GameObject("lamp") { layer = glow.layer };
                lampHost.transform.SetParent(glow.transform, false);
                // The lamp sits at the mean of the eye centres, between the eyes.
                lampHost.transform.localPosition = centre / eyes.Length;
                Light lamp = lampHost.AddComponent<Light>();
                lamp.type = LightType.Point;
                lamp.color = tone;
                lamp.range = 1.4f;
                // Intensity starts at 0 and is left for the eye component to raise with growth.
                lamp.intensity = 0f;
                lamp.shadows = LightShadows.None;
                skjoldrEyes.Lamp = lamp;
                skjoldrEyes.Rim = Rim(filter, glow, tone);

                Built++;
                Plugin.Detail("Supporter legendaries: " + legend.Prefab + " has " + eyes.Length + " wolf eye(s) that wake with it.");
            }
            catch (System.Exception ex)
            {
                // A shield whose eyes could not be set is still usable.
                LegendKit.Warn("the wolf's eyes could not be set", ex);
            }
        }

        /// <summary>
        /// The rim, on a shell of its own: the triangles the mesh marks in its vertex red, lifted
        /// along their normals just off the plate, drawn with an additive glow material. Off
        /// until it is switched on.
        /// </summary>
        private static Renderer Rim(MeshFilter filter, GameObject host, Color tone)
        {
            Mesh mesh = RimMesh(filter.sharedMesh);
            Material skin = mesh != null ? RimSkin() : null;
            if (mesh == null || skin == null)
            {
                Plugin.Detail("Supporter legendaries: Skjoldr's model carries no rim glow, so the rim stays dark at full growth.");
                return null;
            }
            GameObject rim = new GameObject(RimName) { layer = host.layer };
            rim.transform.SetParent(host.transform, false);
            rim.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer lit = rim.AddComponent<MeshRenderer>();
            lit.sharedMaterial = skin;
            lit.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lit.receiveShadows = false;
            lit.enabled = false;
            return lit;
        }

        private static readonly string[] RimShaders =
        {
            "Legacy Shaders/Particles/Additive",
            "Particles/Standard Unlit",
            "Legacy Shaders/Particles/Alpha Blended",
            "Sprites/Default",
        };

        private static readonly Dictionary<Mesh, Mesh> RimMeshes = new Dictionary<Mesh, Mesh>();

        /// <summary>
        /// The rim shell for a mesh, built once per shared mesh. Null when the mesh is not
        /// readable, has no vertex colours, or marks no rim.
        /// </summary>
        internal static Mesh RimMesh(Mesh mesh)
        {
            if (mesh == null)
            {
                return null;
            }
            if (RimMeshes.TryGetValue(mesh, out Mesh built))
            {
                return built;
            }
            Mesh made = null;
            if (mesh.isReadable)
            {
                Vector3[] verts = mesh.vertices;
                Color[] colors = mesh.colors;
                Vector3[] normals = mesh.normals;
                if (colors != null && colors.Length == verts.Length && verts.Length > 0)
                {
                    // The lift scales with the mesh's size: a diagonal of 2 gives a lift of
                    // 0.0012.
                    made = RimCut(verts, normals, colors, mesh.triangles, mesh.bounds.size.magnitude * RimLift);
                }
            }
            // The miss is cached too, so a mesh without a rim is not walked again.
            RimMeshes[mesh] = made;
            return made;
        }

        /// <summary>The triangles whose brightest vertex red is above <see cref="RimLit"/>, lifted
        /// along their normals by <paramref name="lift"/>, with that red as a grey vertex colour.
        /// Null when there are none.</summary>
        internal static Mesh RimCut(Vector3[] verts, Vector3[] normals, Color[] colors, int[] tris, float lift)
        {
            var remap = new Dictionary<int, int>();
            var outVerts = new List<Vector3>();
            var outColors = new List<Color>();
            var outTris = new List<int>();
            // The t + 2 guard skips a trailing partial triangle in an index list whose length is
            // not a multiple of three.
            for (int t = 0; t + 2 < tris.Length; t += 3)
            {
                float peak = Mathf.Max(colors[tris[t]].r, Mathf.Max(colors[tris[t + 1]].r, colors[tris[t + 2]].r));
                if (peak <= RimLit)
                {
                    continue;
                }
                for (int c = 0; c < 3; c++)
                {
                    int src = tris[t + c];
                    // Vertices shared between rim triangles are copied once through the remap, so
                    // the shell keeps the plate's sharing.
                    if (!remap.TryGetValue(src, out int dst))
                    {
                        dst = outVerts.Count;
                        remap[src] = dst;
                        // Without matching normals the shell is not lifted and sits on the plate.
                        Vector3 normal = normals != null && normals.Length == verts.Length ? normals[src] : Vector3.zero;
                        outVerts.Add(verts[src] + normal * lift);
                        float strength = Mathf.Clamp01(colors[src].r);
                        // The red marking becomes the grey and alpha of the shell, so the glow
                        // fades where the marking fades.
                        outColors.Add(new Color(strength, strength, strength, strength));
                    }
                    outTris.Add(dst);
                }
            }
            if (outTris.Count == 0)
            {
                return null;
            }
            var rim = new Mesh { name = "MP_SkjoldrRimGlow" };
            rim.SetVertices(outVerts);
            rim.SetColors(outColors);
            rim.SetTriangles(outTris, 0);
            rim.RecalculateBounds();
            return rim;
        }

        /// <summary>One shared glow material for every rim, from the first of
        /// <see cref="RimShaders"/> that exists; null when none does.</summary>
        private static Material RimSkin()
        {
            if (_rimSkin != null)
            {
                return _rimSkin;
            }
            Shader shader = null;
            for (int i = 0; i < RimShaders.Length && shader == null; i++)
            {
                shader = Shader.Find(RimShaders[i]);
            }
            if (shader == null)
            {
                return null;
            }
            _rimSkin = new Material(shader);
            _rimSkin.name = "MP_SkjoldrRimGlow";
            // The material's own tint is set to black.
            foreach (string colour in new[] { "_Color", "_TintColor" })
            {
                if (_rimSkin.HasProperty(colour))
                {
                    _rimSkin.SetColor(colour, Color.black);
                }
            }
            // Additive blend where the shader allows choosing it.
            if (_rimSkin.HasProperty("_SrcBlend") && _rimSkin.HasProperty("_DstBlend"))
            {
                // One and one is additive blending: source plus destination, unweighted.
                _rimSkin.SetFloat("_SrcBlend", 1f);
                _rimSkin.SetFloat("_DstBlend", 1f);
            }
            if (_rimSkin.HasProperty("_ZWrite"))
            {
                // No depth write, so the transparent shell does not hide what lies behind it.
                _rimSkin.SetFloat("_ZWrite", 0f);
            }
            // Queue 3050 draws the rim after ordinary transparent objects at 3000.
            _rimSkin.renderQueue = 3050;
            return _rimSkin;
        }

        /// <summary>How bright the shield's own rim is for how grown the shield is. Nothing until
        /// three quarters grown, then a smooth rise to full.</summary>
        internal static float Heat(float grown)
        {
            if (grown <= RimFrom)
            {
                return 0f;
            }
            // A smoothstep over 0.75 to 1: at 0.875 grown, t is 0.5 and the heat is 0.5.
            float t = Mathf.Clamp01((grown - RimFrom) / (1f - RimFrom));
            return t * t * (3f - 2f * t);
        }

        /// <summary>
        /// The piece that is the wolf: the first mesh filter under <paramref name="root"/> whose
        /// shared mesh name starts with <see cref="Model"/>.
        /// </summary>
        internal static MeshFilter Face(GameObject root)
        {
            if (root == null)
            {
                return null;
            }
            foreach (MeshFilter filter in root.GetComponentsInChildren<MeshFilter>(true))
            {
                // A null mesh name is read as empty, so StartsWith never sees null.
                string name = filter != null && filter.sharedMesh != null ? filter.sharedMesh.name ?? "" : "";
                if (filter != null && filter.sharedMesh != null && name.StartsWith(Model, System.StringComparison.Ordinal))
                {
                    return filter;
                }
            }
            return null;
        }

        /// <summary>
        /// The centres (xyz) and radii (w) of the wolf's eyes, read out of the mesh itself. Null
        /// when the mesh is not readable or carries no eyes.
        /// </summary>
        internal static Vector4[] Eyes(MeshFilter filter)
        {
            Mesh mesh = filter != null ? filter.sharedMesh : null;
            if (mesh == null)
            {
                return null;
            }
            if (Found.TryGetValue(mesh, out Vector4[] known))
            {
                return known;
            }
            Vector4[] eyes = null;
            if (mesh.isReadable)
            {
                eyes = Split(mesh.vertices, mesh.uv, mesh.bounds.size.magnitude);
            }
            // The miss is cached too: Found keys by the shared mesh, and this runs per created
            // model, so an unreadable mesh is not looked at again.
            Found[mesh] = eyes;
            return eyes;
        }

        private static Mesh Ball()
        {
            if (_ball == null)
            {
                // The engine's own unit sphere, borrowed once and shared by every eye.
                GameObject probe = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                _ball = probe.GetComponent<MeshFilter>().sharedMesh;
                // DestroyImmediate removes the probe at once while the borrowed mesh stays in use.
                Object.DestroyImmediate(probe);
            }
            return _ball;
        }

        private static Material Skin(Color tone)
        {
            // The first tone builds the material, and every later eye shares it, whatever its
            // tone.
            if (_skin == null)
            {
                _skin = LegendKit.Energy(tone);
                _skin.name = "MP_SkjoldrEyeGlow";
            }
            return _skin;
        }

        /// <summary>
        /// How grown the item is, 0..1; nothing while its legend is not awake.
        /// </summary>
        internal static float Grown(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null)
            {
                return 0f;
            }
            if (!LegendWaking.Awake(item))
            {
                return 0f;
            }
            return Mathf.Clamp01(LegendGrowth.Grown(item));
        }

        /// <summary>
        /// The shield the player holds, if it is this legendary; null otherwise.
        /// </summary>
        internal static ItemDrop.ItemData Carried(Player player)
        {
            ItemDrop.ItemData shield = LegendCasts.Shield(player);
            Legend legend = shield == null ? null : SupporterLegendaries.Of(shield.m_shared);
            return legend != null && legend.Prefab == "MP_Legend_AnimusSkjoldr" ? shield : null;
        }

        /// <summary>
        /// The eyes' glow for how grown the shield is, from dull to bright.
        /// </summary>
        internal static float Glow(float grown)
        {
            // Glow rises with the square of growth, so half grown gives a quarter of the way: 0.35
            // plus 0.25 times 3.05, about 1.11.
            return Mathf.Lerp(DullGlow, BrightGlow, grown * grown);
        }

        internal static float Size(float grown)
        {
            return Mathf.Lerp(DullSize, BrightSize, grown);
        }
    }
}
