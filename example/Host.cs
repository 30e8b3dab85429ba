/*
 * Drives the plug-in through a text scenario, one line at a time. The constructor builds the
 * player, map and camera and publishes them through the static Player.m_localPlayer and
 * Camera.main. Run turns each line into a change to the world or into a number of stepped frames.
 * Show and Dispose print what the plug-in has put into the world or left behind. The host and the
 * plug-in share state only through engine statics (Time, Input, Camera.main, GUI.drawn) and the
 * plug-in's config, so lines act strictly in the order they are read. Nothing reaches the plug-in
 * before a "load" line, though earlier frames still advance the clock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace EasyPortal.Example
{
    /// <summary>
    /// Plays the game and the loader for the plug-in: a small world (the local player, the map, a
    /// camera at the player's eyes, portals), the plug-in added to a GameObject as the loader does,
    /// and frames stepped at a fixed rate, each calling Update, then OnGUI for a Layout and a Repaint
    /// event. Runs one scenario line at a time.
    /// </summary>
    public sealed class Host : IDisposable
    {
        public const float FrameSeconds = 0.125f;
        private const float EyeHeight = 1.6f;

        private readonly TextWriter _out;
        /// <summary>
        /// Portals in the order they were built. "demolish N" counts from 1 in this list, and a
        /// demolished portal stays in it, so later numbers never shift.
        /// </summary>
        private readonly List<TeleportWorld> _portals = new List<TeleportWorld>();
        private readonly Player _player;
        private readonly Minimap _map;

        public Host(TextWriter output)
        {
            _out = output;
            // Each host restarts the clock at 0, since Time is static and an earlier host may have
            // advanced it.
            Time.time = 0f;
            _player = new GameObject("Player").AddComponent<Player>();
            Player.m_localPlayer = _player;
            _map = new GameObject("Minimap").AddComponent<Minimap>();
            Camera.main = new GameObject("Main Camera").AddComponent<Camera>();
            MovePlayer(0f, 0f, 0f);
        }

        public EasyPortalPlugin Plugin { get; private set; }

        public List<Minimap.PinData> Pins
        {
            // Read through reflection from the map's private m_pins list, the same list the
            // plug-in's pin code changes.
            get { return (List<Minimap.PinData>)AccessTools.Field(typeof(Minimap), "m_pins").GetValue(_map); }
        }

        public void Run(string line)
        {
            // Null separators split on any whitespace, and with empty entries dropped a blank line
            // gives no words, so it is skipped like a # line.
            string[] w = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0 || w[0].StartsWith("#")) return;
            _out.WriteLine("> " + line.Trim());
            switch (w[0])
            {
                case "load":
                    Plugin = new GameObject("BepInEx_Manager").AddComponent<EasyPortalPlugin>();
                    break;
                case "portal":
                    // The words after the coordinates form the tag, rejoined by single spaces:
                    // "portal 10 -4 my   base" gives the tag "my base".
                    Build(Number(w[1]), Number(w[2]), string.Join(" ", w.Skip(3)));
                    break;
                case "demolish":
                    Object.Destroy(_portals[int.Parse(w[1]) - 1].gameObject);
                    break;
                case "player":
                    // Without a third number the camera keeps its current facing.
                    MovePlayer(Number(w[1]), Number(w[2]), w.Length > 3 ? Number(w[3]) : Camera.main.yaw);
                    break;
                case "set":
                    // Matched on the raw line because a section name may hold spaces: "set [A B]
                    // Key = 5" gives section "A B", key "Key" and value "5". An entry the plug-in
                    // never bound makes the indexer throw.
                    Match m = Regex.Match(line, @"^\s*set\s+\[(.+)\]\s*(\S+)\s*=(.*)$");
                    Plugin.Config[m.Groups[1].Value, m.Groups[2].Value].SetSerializedValue(m.Groups[3].Value.Trim());
                    break;
                case "key":
                    // The + words are only separators: "key F9 + LeftControl" puts both keys down
                    // in one single frame.
                    Frame(w.Skip(1).Where(k => k != "+").Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k)));
                    break;
                case "wait":
                    // Seconds round to whole frames: "wait 1" steps 8 frames, "wait 0.3" rounds
                    // 2.4 down to 2, and 0.0625 s or less steps none.
                    for (int i = (int)Math.Round(Number(w[1]) / FrameSeconds); i > 0; i--) Frame(new KeyCode[0]);
                    break;
                case "show":
                    Show();
                    break;
                default:
                    throw new FormatException("unknown scenario line: " + line);
            }
        }

        private static float Number(string s)
        {
            return float.Parse(s, CultureInfo.InvariantCulture);
        }

        private void Build(float x, float z, string tag)
        {
            GameObject go = new GameObject("portal");
            go.transform.position = new Vector3(x, 0f, z);
            go.AddComponent<ZNetView>();
            TeleportWorld portal = go.AddComponent<TeleportWorld>();
            portal.SetText(tag);
            _portals.Add(portal);
        }

        private void MovePlayer(float x, float z, float yaw)
        {
            _player.transform.position = new Vector3(x, 0f, z);
            Camera.main.transform.position = new Vector3(x, EyeHeight, z);
            Camera.main.yaw = yaw;
        }

        private void Frame(IEnumerable<KeyCode> keys)
        {
            Input.pressed.UnionWith(keys);
            // The clock moves before Update, so the first frame after construction sees Time.time
            // = 0.125.
            Time.deltaTime = FrameSeconds;
            Time.time += FrameSeconds;
            GUI.drawn.Clear();
            if (Plugin != null)
            {
                Plugin.SendMessage("Update");
                // OnGUI runs twice per frame, first with a new Layout event and then with the same
                // event switched to Repaint, the order Unity uses.
                Event.current = new Event { type = EventType.Layout };
                Plugin.SendMessage("OnGUI");
                Event.current.type = EventType.Repaint;
                Plugin.SendMessage("OnGUI");
            }
            // Keys last exactly one frame; GetKey and GetKeyDown both read this set.
            Input.pressed.Clear();
        }

        private void Show()
        {
            _out.WriteLine("  t = {0:0.###} s, player at {1}, facing {2:0}°", Time.time, Xz(_player.transform.position), Camera.main.yaw);
            foreach (LineRenderer b in Object.FindObjectsOfType<LineRenderer>())
                _out.WriteLine("  beam   at {0}, {1:0} m high, {2:0.00} m wide, {3}",
                    Xz(b.GetPosition(0)), b.GetPosition(1).y - b.GetPosition(0).y, b.startWidth, b.startColor);
            foreach (Light l in Object.FindObjectsOfType<Light>())
                _out.WriteLine("  light  at {0}, range {1:0}, intensity {2:0.00}, {3}", Xz(l.transform.position), l.range, l.intensity, l.color);
            foreach (GUI.Drawing d in GUI.drawn)
                _out.WriteLine("  drawn  {0} \"{1}\" at ({2:0}, {3:0}) {4:0}x{5:0}{6}, {7}", d.kind, d.text, d.position.x, d.position.y,
                    d.position.width, d.position.height, d.angle != 0f ? string.Format(", turned {0:0}°", d.angle) : "", d.color);
            foreach (Minimap.PinData p in Pins)
                _out.WriteLine("  pin    \"{0}\" {1} at {2}{3}", p.m_name, p.m_type, Xz(p.m_pos), p.m_save ? ", saved" : "");
        }

        private static string Xz(Vector3 v)
        {
            // One decimal and invariant culture: (12.34, 0, -5) prints as "(12.3, -5)".
            return string.Format(CultureInfo.InvariantCulture, "({0:0.#}, {1:0.#})", v.x, v.z);
        }

        /// <summary>Destroys the plug-in as the loader does, then the world.</summary>
        public void Dispose()
        {
            if (Plugin != null)
            {
                _out.WriteLine("> unload");
                Object.Destroy(Plugin.gameObject);
                // Counts what is left after the plug-in's object is destroyed: live beam and light
                // components, and the Harmony prefixes and postfixes still on TeleportWorld.Awake.
                // Null patch info, when nothing was ever patched, counts as 0.
                Patches patches = Harmony.GetPatchInfo(AccessTools.Method(typeof(TeleportWorld), "Awake"));
                _out.WriteLine("  highlight objects alive: {0}, patches on TeleportWorld.Awake: {1}",
                    Object.FindObjectsOfType<LineRenderer>().Length + Object.FindObjectsOfType<Light>().Length,
                    patches == null ? 0 : patches.Postfixes.Count + patches.Prefixes.Count);
            }
            // Portals demolished earlier already compare equal to null, so Destroy skips them.
            foreach (TeleportWorld p in _portals) Object.Destroy(p.gameObject);
            Object.Destroy(_player.gameObject);
            Object.Destroy(_map.gameObject);
            Object.Destroy(Camera.main.gameObject);
            // Cleared so that nothing static still points at the destroyed player or camera.
            Player.m_localPlayer = null;
            Camera.main = null;
        }
    }
}
