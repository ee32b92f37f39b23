using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    /// <summary>
    /// The size of the hoe's and the cultivator's stroke. "Hoe radius multiplier" sets it for every
    /// stroke; with "Scroll to size the hoe and cultivator" on, the mouse wheel (while the size key is
    /// held, or always with no key set) makes the local player's strokes larger or smaller, in quarter
    /// steps, and the game does not see that wheel turn. The size rides inside the terrain operation to
    /// the peer that owns the ground, which widens the stroke by it, and the tool's marker is drawn at
    /// the same size.
    /// </summary>
    internal static partial class HoeSize
    {
        /// <summary>Marks a terrain operation package that carries a stroke size.</summary>
        private const int SizedFormat = 0x4D505331;
        private const float Step = 0.25f;
        private const float Smallest = 0.5f;
        private const float Largest = 4f;

        public static Synced<float> RadiusMultiplier;
        public static Synced<bool> Scroll;
        public static ConfigEntry<KeyboardShortcut> SizeKey;

        /// <summary>The local player's own size from the wheel.</summary>
        internal static float WheelSize { get; private set; } = 1f;

        private static readonly ConditionalWeakTable<TerrainOp, Sized> Strokes = new ConditionalWeakTable<TerrainOp, Sized>();
        private static readonly ConditionalWeakTable<CircleProjector, Sized> Markers = new ConditionalWeakTable<CircleProjector, Sized>();
        private sealed class Sized { public float Value; }

        /// <summary>The size a stroke of the local player's gets now.</summary>
        internal static float Size => Mathf.Max(0.1f, RadiusMultiplier != null ? RadiusMultiplier.Value : 1f) * WheelSize;

        /// <summary>While the player holds a hoe or cultivator stroke, the wheel sizes it and the game gets no wheel.</summary>
        public static void EatWheel(ref float result)
        {
            if (Mathf.Approximately(result, 0f) || Scroll == null || !Scroll.Value || !HoldsTerrainTool()) return;
            KeyboardShortcut key = SizeKey != null ? SizeKey.Value : KeyboardShortcut.Empty;
            if (key.MainKey != KeyCode.None && !Shortcuts.Held(key)) return;
            float was = WheelSize;
            WheelSize = Mathf.Clamp(WheelSize + Mathf.Sign(result) * Step, Smallest, Largest);
            result = 0f;
            if (!Mathf.Approximately(was, WheelSize))
                Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, Loc.T("hoe_size", Size.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)));
        }

        /// <summary>A stroke of the local player's own tool is made at the size (on a copy of the tool's settings).</summary>
        public static void Scale(TerrainOp instance)
        {
            if (instance == null || instance.m_settings == null || TerrainOp.m_forceDisableTerrainOps || !FromMyTool(instance)) return;
            float size = Size;
            if (Mathf.Approximately(size, 1f)) return;
            instance.m_settings = Copy(instance.m_settings);
            Multiply(instance.m_settings, size);
            Strokes.AddOrUpdate(instance, new Sized { Value = size });
        }

        /// <summary>Sends the stroke with its size: the settings at the tool's own size and the size beside them.</summary>
        public static bool Send(TerrainComp instance, TerrainOp modifier)
        {
            ZNetView view = instance != null ? instance.GetComponent<ZNetView>() : null;
            if (view == null || !view.IsValid() || modifier == null) return true;
            float size = Strokes.TryGetValue(modifier, out Sized sized) ? sized.Value : 1f;
            TerrainOp.Settings settings = Copy(modifier.m_settings);
            settings.m_prefabHash = Utils.GetPrefabName(modifier.gameObject).GetStableHashCode();
            Multiply(settings, 1f / size);
            ZPackage pkg = new ZPackage();
            pkg.Write(modifier.transform.position);
            settings.Serialize(pkg);
            pkg.Write(SizedFormat);
            pkg.Write(size);
            view.InvokeRPC("ApplyOperation", pkg);
            return false;
        }

        /// <summary>The ground's owner widens the stroke by the size it came with, then does it.</summary>
        public static bool Receive(TerrainComp instance, ZPackage pkg)
        {
            ZNetView view = instance != null ? instance.GetComponent<ZNetView>() : null;
            if (view == null || !view.IsValid()) return true;
            if (!view.IsOwner()) return false;
            Vector3 position = pkg.ReadVector3();
            TerrainOp.Settings settings = new TerrainOp.Settings();
            settings.Deserialize(pkg);
            float size = 1f;
            if (pkg.GetPos() + 8 <= pkg.Size() && pkg.ReadInt() == SizedFormat) size = Mathf.Clamp(pkg.ReadSingle(), 0.1f, 20f);
            Multiply(settings, size);
            instance.DoOperation(position, settings);
            return false;
        }

        /// <summary>The marker of the local player's terrain tool is drawn at the stroke's size.</summary>
        public static void SizeTheMarker(CircleProjector instance)
        {
            if (instance == null || instance.GetComponentInParent<TerrainOp>() == null) return;
            Sized baseline = Markers.GetValue(instance, p => new Sized { Value = p.m_radius });
            instance.m_radius = baseline.Value * Size;
        }

        /// <summary>With scrolling switched off, the wheel's size goes back to the tool's own.</summary>
        public static void Tick()
        {
            if ((Scroll == null || !Scroll.Value) && !Mathf.Approximately(WheelSize, 1f)) WheelSize = 1f;
        }

        private static bool HoldsTerrainTool()
        {
            Player me = Player.m_localPlayer;
            Piece selected = me != null && me.InPlaceMode() ? me.GetSelectedPiece() : null;
            return selected != null && selected.GetComponent<TerrainOp>() != null;
        }

        /// <summary>A stroke placed from the piece the local player has selected.</summary>
        private static bool FromMyTool(TerrainOp op)
        {
            Player me = Player.m_localPlayer;
            Piece selected = me != null && me.InPlaceMode() ? me.GetSelectedPiece() : null;
            return selected != null && selected.GetComponent<TerrainOp>() != null && Utils.GetPrefabName(op.gameObject) == selected.name;
        }

        private static void Multiply(TerrainOp.Settings settings, float size)
        {
            settings.m_levelRadius *= size;
            settings.m_raiseRadius *= size;
            settings.m_smoothRadius *= size;
            settings.m_paintRadius *= size;
        }

        private static readonly Func<object, object> Clone = (Func<object, object>)Delegate.CreateDelegate(typeof(Func<object, object>),
            typeof(object).GetMethod("MemberwiseClone", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic));

        private static TerrainOp.Settings Copy(TerrainOp.Settings settings) => (TerrainOp.Settings)Clone(settings);
    }
}
