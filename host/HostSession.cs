// The host's part, as the loader and the game would do it: builds a small world with the stand-ins, loads the plug-in
// (each [BepInPlugin] class on a game object of its own), then runs commands a line each and frames of the engine.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using UnityEngine;

namespace Host
{
    /// <summary>
    /// Builds one run on a fresh or given working directory and keeps the loaded plug-in instance.
    /// Run takes script lines one at a time, and every command that acts advances at least one
    /// engine frame, so the plug-in has seen the input before the next line reads the screen or the
    /// world.
    /// </summary>
    public sealed class HostSession
    {
        public string WorkDir { get; }
        public ValheimCheatMenu.Plugin Plugin { get; private set; }
        public HostWorld World { get; }

        public HostSession(string workDir = null)
        {
            // Without a directory each session gets its own temporary folder, so its config files
            // start empty. Restart passes the same folder, so the new plug-in reads what the old
            // one saved.
            WorkDir = workDir ?? Path.Combine(Path.GetTempPath(), "host-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(WorkDir);
            // StubEngine.Reset comes before the world and the plug-in are created, because both
            // add objects that the next frames will run.
            StubEngine.Reset();
            // The config path is set before any plug-in component is added, because a BepInEx
            // plug-in binds its config file under Paths.ConfigPath.
            Paths.ConfigPath = Path.Combine(WorkDir, "config");
            Directory.CreateDirectory(Paths.ConfigPath);
            World = new HostWorld(WorkDir);
            // Each type in the plug-in's assembly that carries BepInPlugin gets a GameObject named
            // by the attribute's GUID. Only the ValheimCheatMenu.Plugin instance is kept in
            // Plugin; the others live only in the scene.
            foreach (Type type in typeof(ValheimCheatMenu.Plugin).Assembly.GetTypes())
            {
                var info = (BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin));
                if (info == null) continue;
                var holder = new GameObject(info.GUID);
                Component plugin = holder.AddComponent(type);
                if (plugin is ValheimCheatMenu.Plugin p) Plugin = p;
            }
            // One frame runs right after loading, so the plug-in has been through a frame before
            // the first command.
            StubEngine.Frame();
        }

        /// <summary>A new session on the same working directory, as after a restart of the game.</summary>
        public HostSession Restart() => new HostSession(WorkDir);

        public string Run(string line)
        {
            line = line.Trim();
            // Blank lines and lines starting with # return an empty string, so command files can
            // hold notes.
            if (line.Length == 0 || line.StartsWith("#")) return "";
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // rest is everything after the command word with its inner spacing kept. Free-text
            // commands use it, such as "click Save" or "type hello world".
            string rest = line.Substring(words[0].Length).Trim();
            switch (words[0].ToLowerInvariant())
            {
                // Numeric arguments go through int.Parse or float.Parse. A missing word or a bad
                // number throws, and Program prints that exception and goes on with the next line.
                case "frames": Frames(int.Parse(words[1])); return "";
                case "key": PressKeys(words[1], 1); return "";
                // "hold KEY N" keeps the chord down for N frames; without a count it acts like
                // "key".
                case "hold": PressKeys(words[1], words.Length > 2 ? int.Parse(words[2]) : 1); return "";
                case "click": return Click(rest);
                case "type": StubEngine.Type(rest); StubEngine.Frame(); return "";
                case "mouse": StubEngine.MoveMouse(float.Parse(words[1]), float.Parse(words[2])); StubEngine.Frame(); return "";
                case "aim": World.Aim(new Vector3(float.Parse(words[1]), float.Parse(words[2]), float.Parse(words[3]))); StubEngine.Frame(); return "";
                // Both words share one handler; the flag tells it which one was typed.
                case "equip": case "unequip": return Equip(words[0].ToLowerInvariant() == "equip", rest);
                case "piece": return ChoosePiece(rest);
                case "drag": return Drag(rest);
                case "scroll": StubEngine.Scroll(float.Parse(words[1]), float.Parse(words[2]), float.Parse(words[3])); StubEngine.Frame(); return "";
                case "damage": return Damage(words[1], float.Parse(words[2]));
                case "screen": return Screen();
                case "world": return World.Describe();
                case "config": return Config();
                default: return "unknown command: " + words[0] + "\n";
            }
        }

        public void Frames(int count) { for (int i = 0; i < count; i++) StubEngine.Frame(); }

        /// <summary>
        /// For a one-frame press, the last key of a chord such as "ctrl+s" is sent as a press and
        /// the keys before it are held, so the modifiers are down in the frame the key goes down.
        /// With more frames every key is held, e.g. "hold shift+w 3" holds both for the three
        /// frames that then run.
        /// </summary>
        private static void PressKeys(string chord, int frames)
        {
            string[] parts = chord.Split('+');
            foreach (string part in parts)
            {
                KeyCode key = ParseKey(part);
                if (frames == 1 && part == parts[parts.Length - 1]) StubEngine.PressKey(key);
                else StubEngine.HoldKey(key, frames);
            }
            for (int i = 0; i < frames; i++) StubEngine.Frame();
        }

        private static KeyCode ParseKey(string name)
        {
            switch (name.ToLowerInvariant())
            {
                case "ctrl": return KeyCode.LeftControl;
                case "shift": return KeyCode.LeftShift;
                case "alt": return KeyCode.LeftAlt;
                case "esc": return KeyCode.Escape;
                case "enter": return KeyCode.Return;
            }
            // A single digit maps to a number-row key, so "5" gives Alpha5. Other names parse as
            // KeyCode names without regard to case, e.g. "f5" gives F5, and an unknown name
            // throws.
            if (name.Length == 1 && char.IsDigit(name[0])) return (KeyCode)Enum.Parse(typeof(KeyCode), "Alpha" + name);
            return (KeyCode)Enum.Parse(typeof(KeyCode), name, true);
        }

        /// <summary>The last control whose text contains TEXT, or with "TEXT n" the n-th.</summary>
        private static StubControl Find(string text)
        {
            // The trailing word is split off only when it is an integer, so "Wood wall half"
            // searches its whole text. n counts from 1 in paint order and is clamped to the last
            // hit: "Save 5" with two hits picks the second. Without n, the last painted match is
            // taken.
            int nth = 0;
            int space = text.LastIndexOf(' ');
            if (space > 0 && int.TryParse(text.Substring(space + 1), out int n)) { nth = n; text = text.Substring(0, space); }
            // Only controls recorded in StubEngine.LastRepaint are searched, so a control can be
            // found only after a frame has painted it.
            var hits = StubEngine.LastRepaint.Where(r => r.Text != null && r.Text.Contains(text)).ToList();
            if (hits.Count == 0) return null;
            return nth > 0 ? hits[Math.Min(nth, hits.Count) - 1] : hits[hits.Count - 1];
        }

        private static string Click(string text)
        {
            StubControl hit = Find(text);
            if (hit == null) return "no control with text: " + text + "\n";
            StubEngine.Click(hit.Rect.center.x, hit.Rect.center.y);
            StubEngine.Frame();
            return "";
        }

        private static string Drag(string text)
        {
            // The six characters of " shift" are cut off before splitting on "->". Shift is held
            // for four frames, the same four frames that run after the drag, so it stays down
            // through the whole gesture.
            bool shift = text.EndsWith(" shift");
            string[] ends = (shift ? text.Substring(0, text.Length - 6) : text).Split("->");
            if (ends.Length != 2) return "drag FROM -> TO [shift]\n";
            StubControl from = Find(ends[0].Trim()), to = Find(ends[1].Trim());
            if (from == null || to == null) return "no control with text: " + (from == null ? ends[0] : ends[1]).Trim() + "\n";
            if (shift) StubEngine.HoldKey(KeyCode.LeftShift, 4);
            StubEngine.Drag(from.Rect.center.x, from.Rect.center.y, to.Rect.center.x, to.Rect.center.y);
            for (int i = 0; i < 4; i++) StubEngine.Frame();
            return "";
        }

        /// <summary>The local player puts an inventory item on or takes it off.</summary>
        private string Equip(bool on, string prefab)
        {
            // The item is matched by its drop prefab's name, e.g. "SwordIron", and the first
            // matching stack is used.
            ItemDrop.ItemData item = World.Player.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab);
            if (item == null) return "no item in the inventory: " + prefab + "\n";
            if (on) World.Player.EquipItem(item); else World.Player.UnequipItem(item);
            StubEngine.Frame();
            return "";
        }

        /// <summary>Chooses a piece of the held tool's table, as the build menu does.</summary>
        private string ChoosePiece(string prefab)
        {
            int index = World.Player.m_buildPieces.FindIndex(p => p.name == prefab);
            if (index < 0) return "no piece in the held tool's table: " + prefab + "\n";
            // No frame runs here, so the new selection takes effect at the next command that runs
            // a frame.
            World.Player.m_selectedPiece = index;
            return "";
        }

        /// <summary>The nearest piece of the prefab to the player takes the damage through the game's damage path.</summary>
        private string Damage(string prefab, float amount)
        {
            Vector3 at = World.Player.transform.position;
            // Piece names go through HostWorld.Name, which strips "(Clone)", so built pieces match
            // their prefab name. Pieces without WearNTear are skipped, and the nearest remaining
            // one by squared distance takes the hit.
            WearNTear wear = Piece.GetAllPieces().Where(p => p != null && HostWorld.Name(p) == prefab).Select(p => p.GetComponent<WearNTear>())
                .Where(w => w != null).OrderBy(w => (w.transform.position - at).sqrMagnitude).FirstOrDefault();
            if (wear == null) return "no piece: " + prefab + "\n";
            // Only the generic damage value is set on the hit, and it goes through
            // WearNTear.Damage.
            wear.Damage(new HitData { m_damage = new HitData.DamageTypes { m_damage = amount } });
            StubEngine.Frame();
            return "";
        }

        private static string Screen()
        {
            var text = new StringBuilder();
            foreach (var r in StubEngine.LastRepaint)
                text.AppendLine($"{r.Kind,-10} {Clean(r.Text),-50} ({r.Rect.x:0},{r.Rect.y:0} {r.Rect.width:0}x{r.Rect.height:0})");
            return text.ToString();
        }

        private static string Clean(string text) => (text ?? "").Replace("\n", " ");

        private static string Config()
        {
            var text = new StringBuilder();
            // Every .cfg file under the config path is printed after a "== name" header line.
            foreach (string file in Directory.GetFiles(Paths.ConfigPath, "*.cfg"))
                text.AppendLine("== " + Path.GetFileName(file)).Append(File.ReadAllText(file));
            return text.ToString();
        }
    }
}
