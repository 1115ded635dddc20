// The host's small world, built with the stand-ins as the game would have it loaded: flat terrain, the local player with an
// inventory, the prefabs that the menu lists (items of several kinds, creatures, building pieces, fuel devices, a chest, a
// ward, effects, projectiles, a boss altar), some pieces already built and chests with items. Describe() prints it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Host
{
    /// <summary>
    /// The constructor order is load-bearing. The system object with ZNetScene and ObjectDB comes
    /// first, because Prefab adds to Scene.m_prefabs and Item adds to Items.m_items. Items come
    /// before creatures, the altar and the pieces, because drops, fuel and costs look prefabs up in
    /// _prefabs, and an unknown name throws KeyNotFoundException. Describe reads the game's own
    /// static lists, so objects created later by the plug-in appear in it as well.
    /// </summary>
    public sealed class HostWorld
    {
        public Player Player { get; }
        public ZNetScene Scene { get; }
        public ObjectDB Items { get; }
        private readonly Dictionary<string, GameObject> _prefabs = new Dictionary<string, GameObject>();

        public HostWorld(string workDir)
        {
            new ZDOMan(1);
            var system = new GameObject("_System");
            system.AddComponent<ZNet>().m_world = new World("HostWorld", 7001);
            Scene = system.AddComponent<ZNetScene>();
            system.AddComponent<ZoneSystem>();
            Items = system.AddComponent<ObjectDB>();
            foreach (Type type in new[] { typeof(ClutterSystem), typeof(Hud), typeof(InventoryGui), typeof(Minimap), typeof(MessageHud),
                typeof(EnemyHud), typeof(MaterialMan), typeof(RandEventSystem) }) system.AddComponent(type);
            // Each effect is created as its own subclass and given the name that
            // ConfigureEffectDamage switches on ("Burning", "Poison", "Frost"), so a lookup by
            // name gets the matching type.
            foreach (string effect in new[] { "Burning", "Poison", "Frost" })
            {
                StatusEffect se = effect == "Burning" ? ScriptableObject.CreateInstance<SE_Burning>()
                    : effect == "Poison" ? ScriptableObject.CreateInstance<SE_Poison>() : ScriptableObject.CreateInstance<SE_Frost>();
                se.name = effect;
                Items.m_StatusEffects.Add(se);
            }
            // A 3×3 grid of heightmaps sits at -64, 0 and 64 on each horizontal axis, centred on
            // the origin.
            for (int x = -1; x <= 1; x++)
                for (int z = -1; z <= 1; z++)
                {
                    var map = new GameObject("Heightmap");
                    map.transform.position = new Vector3(x * 64, 0, z * 64);
                    map.AddComponent<Heightmap>();
                }

            var I = ItemDrop.ItemData.ItemType.Material;
            Item("Wood", "Wood", I, 50); Item("Stone", "Stone", I, 50); Item("Coal", "Coal", I, 50); Item("Resin", "Resin", I, 50);
            Item("SwordIron", "Iron sword", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1);
            Item("ShieldWood", "Wood shield", ItemDrop.ItemData.ItemType.Shield, 1);
            Item("HelmetLeather", "Leather helmet", ItemDrop.ItemData.ItemType.Helmet, 1);
            Item("ArmorLeatherChest", "Leather tunic", ItemDrop.ItemData.ItemType.Chest, 1);
            // Item returns the ItemDrop, so CookedMeat's shared data also gets a food value of 30.
            Item("CookedMeat", "Cooked meat", ItemDrop.ItemData.ItemType.Consumable, 20).m_itemData.m_shared.m_food = 30;
            Item("ArrowWood", "Wood arrow", ItemDrop.ItemData.ItemType.Ammo, 100);
            Item("TrophyBoar", "Boar trophy", ItemDrop.ItemData.ItemType.Trophy, 20);
            Item("Hammer", "Hammer", ItemDrop.ItemData.ItemType.Tool, 1);
            Item("Cultivator", "Cultivator", ItemDrop.ItemData.ItemType.Tool, 1);

            // Effects and projectiles are created before the creatures and the altar, because the
            // altar's start effect is looked up in _prefabs["vfx_spawn"].
            Effect("vfx_spawn"); Effect("sfx_boss_start");
            Projectile("bow_projectile", 20); Projectile("fireball_projectile", 40);

            // The last argument must name an item created above, because Creature looks it up in
            // _prefabs: a Boar drops one TrophyBoar.
            Creature("Boar", "Boar", Character.Faction.ForestMonsters, 20, "TrophyBoar");
            Creature("Greyling", "Greyling", Character.Faction.ForestMonsters, 30, "Resin");
            Creature("Deer", "Deer", Character.Faction.AnimalsVeg, 15, "CookedMeat");
            // Creature returns the Character, so the boss flag is set on the prefab's component.
            // The altar's OfferingBowl then points to that prefab and to vfx_spawn as its start
            // effect.
            Character boss = Creature("Eikthyr", "Eikthyr", Character.Faction.Boss, 500, "TrophyBoar");
            boss.m_boss = true;
            var altar = Prefab("BossStone_Eikthyr");
            var bowl = altar.AddComponent<OfferingBowl>();
            bowl.m_bossPrefab = boss.gameObject;
            bowl.m_spawnBossStartEffects.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = _prefabs["vfx_spawn"] } };

            // The arguments are prefab name, display name, collider size, WearNTear health and
            // (item, amount) cost pairs; each cost item must already exist.
            Piece("woodwall", "Wood wall", new Vector3(2, 2, 0.2f), 400, ("Wood", 2));
            Piece("wood_wall_half", "Wood wall half", new Vector3(2, 1, 0.2f), 300, ("Wood", 1));
            Piece("wood_floor", "Wood floor", new Vector3(2, 0.2f, 2), 300, ("Wood", 2));
            Piece("wood_stair", "Wood stair", new Vector3(1, 2, 2), 300, ("Wood", 2));
            Piece("wood_pole", "Wood pole", new Vector3(0.2f, 2, 0.2f), 200, ("Wood", 1));
            Piece("stone_wall_2x1", "Stone wall", new Vector3(2, 1, 0.5f), 1000, ("Stone", 6));
            Piece("stone_floor_2x2", "Stone floor", new Vector3(2, 0.5f, 2), 1000, ("Stone", 6));
            Piece("stone_stair", "Stone stair", new Vector3(1, 2, 2), 1000, ("Stone", 6));
            Piece("stone_wall_4x2", "Stone wall 4x2", new Vector3(4, 2, 0.5f), 1500, ("Stone", 10));
            Piece("stone_pillar", "Stone pillar", new Vector3(0.5f, 2, 0.5f), 1000, ("Stone", 4));
            // Each call returns the Piece, so extra behaviour is added to its object here: a door,
            // fuel devices with Wood or Coal as fuel, a chest, and a ward with an 8 m radius.
            Piece("wood_door", "Wood door", new Vector3(1, 2, 0.2f), 200, ("Wood", 4)).gameObject.AddComponent<Door>();
            Piece("fire_pit", "Campfire", new Vector3(1, 0.5f, 1), 100, ("Stone", 5)).gameObject.AddComponent<Fireplace>().m_fuelItem = Drop("Wood");
            Piece("smelter", "Smelter", new Vector3(2, 3, 2), 1500, ("Stone", 20)).gameObject.AddComponent<Smelter>().m_fuelItem = Drop("Coal");
            var oven = Piece("piece_oven", "Stone oven", new Vector3(2, 2, 2), 1000, ("Stone", 15)).gameObject.AddComponent<CookingStation>();
            oven.m_useFuel = true; oven.m_fuelItem = Drop("Wood");
            Piece("piece_chest_wood", "Chest", new Vector3(1, 1, 0.6f), 200, ("Wood", 10)).gameObject.AddComponent<Container>();
            Piece("guard_stone", "Ward", new Vector3(0.5f, 1.5f, 0.5f), 400, ("Stone", 5)).gameObject.AddComponent<PrivateArea>().m_radius = 8f;

            // The hammer's piece table holds the building pieces.
            var table = StubEngine.NewPrefab("_HammerPieceTable").AddComponent<PieceTable>();
            // The filter runs at this point, so the table holds only the piece prefabs created
            // above it. The table itself comes from StubEngine.NewPrefab rather than Prefab, so it
            // is not in the scene's prefab list.
            table.m_pieces = Scene.m_prefabs.Where(p => p.GetComponent<Piece>() != null).ToList();
            // Only the Hammer gets a piece table; the Cultivator is created without one.
            Drop("Hammer").m_itemData.m_shared.m_buildPieces = table;

            var body = Prefab("Player");
            body.AddComponent<Player>().m_health = 100;
            // The live player is an instance of the registered Player prefab, placed at the
            // origin. Its ID 1001 is also Build's default creator, so pieces built without a
            // creator argument belong to this player.
            Player = Object.Instantiate(body, Vector3.zero, Quaternion.identity).GetComponent<Player>();
            Player.SetPlayerID(1001, "Host");
            Player.m_localPlayer = Player;
            Inventory bag = Player.GetInventory();
            foreach (var (name, count) in new[] { ("Wood", 40), ("Stone", 30), ("Coal", 10), ("CookedMeat", 5), ("SwordIron", 1),
                ("HelmetLeather", 1), ("ArmorLeatherChest", 1), ("Hammer", 1) })
                Give(bag, name, count);
            // The MainCamera tag lets lookups of the main camera by tag find this object.
            var camera = new GameObject("Main Camera") { tag = "MainCamera" };
            camera.AddComponent<GameCamera>();

            // The two walls stand 2 m apart along x, the width of a woodwall, so they sit edge to
            // edge.
            Build("woodwall", new Vector3(6, 0, 4), 0); Build("woodwall", new Vector3(8, 0, 4), 0);
            Build("wood_floor", new Vector3(7, 0, 6), 0); Build("wood_pole", new Vector3(9, 0, 6), 0);
            Build("fire_pit", new Vector3(-4, 0, 3), 0); Build("smelter", new Vector3(-8, 0, 6), 0);
            // Each chest is filled after it is built, through its Container's own inventory.
            Give(Build("piece_chest_wood", new Vector3(3, 0, 3), 0).GetComponent<Container>().GetInventory(), "Wood", 20);
            Give(Build("piece_chest_wood", new Vector3(12, 0, -8), 90).GetComponent<Container>().GetInventory(), "ShieldWood", 1);
            // The ward and the chest 1 m beside it have creator 2002, not the local player. The
            // ward is switched on, so that chest lies inside an enabled 8 m area belonging to
            // another ID.
            GameObject ward = Build("guard_stone", new Vector3(-30, 0, -30), 0, 2002);
            ward.GetComponent<PrivateArea>().SetEnabled(true);
            Give(Build("piece_chest_wood", new Vector3(-31, 0, -30), 0, 2002).GetComponent<Container>().GetInventory(), "Wood", 10);
            // While no menu is open the game holds the cursor.
            Cursor.lockState = CursorLockMode.Locked; Cursor.visible = false;
        }

        /// <summary>
        /// Every prefab gets a ZNetView and is registered by name in both _prefabs and the scene's
        /// prefab list. A repeated name replaces the dictionary entry but adds a second list entry.
        /// </summary>
        private GameObject Prefab(string name)
        {
            GameObject prefab = StubEngine.NewPrefab(name);
            prefab.AddComponent<ZNetView>();
            _prefabs[name] = prefab;
            Scene.m_prefabs.Add(prefab);
            return prefab;
        }

        /// <summary>
        /// Drop throws for a name not in _prefabs and returns null when that prefab has no
        /// ItemDrop.
        /// </summary>
        private ItemDrop Drop(string name) => _prefabs[name].GetComponent<ItemDrop>();

        private ItemDrop Item(string name, string display, ItemDrop.ItemData.ItemType type, int stack)
        {
            var drop = Prefab(name).AddComponent<ItemDrop>();
            var shared = drop.m_itemData.m_shared;
            // The display name is registered under "$item_" plus the lower-cased prefab name, e.g.
            // "SwordIron" becomes "$item_swordiron", which localizes to "Iron sword".
            shared.m_name = "$item_" + name.ToLowerInvariant();
            shared.m_itemType = type;
            shared.m_maxStackSize = stack;
            // Every item gets a blank 32×32 icon, so code that draws item icons always has one
            // sprite to use.
            shared.m_icons = new[] { Sprite.Create(new Texture2D(32, 32), new Rect(0, 0, 32, 32), new Vector2(16, 16)) };
            Localization.instance.AddWord(shared.m_name, display);
            Items.m_items.Add(drop.gameObject);
            return drop;
        }

        private void Effect(string name) => Prefab(name);

        private void Projectile(string name, float damage) => Prefab(name).AddComponent<Projectile>().m_damage.m_pierce = damage;

        /// <summary>
        /// Creatures are built as Humanoid with MonsterAI, and each drops exactly one of the named
        /// item.
        /// </summary>
        private Character Creature(string name, string display, Character.Faction faction, float health, string drop)
        {
            GameObject prefab = Prefab(name);
            var creature = prefab.AddComponent<Humanoid>();
            creature.m_name = "$enemy_" + name.ToLowerInvariant();
            creature.m_faction = faction;
            creature.m_health = health;
            Localization.instance.AddWord(creature.m_name, display);
            prefab.AddComponent<MonsterAI>();
            prefab.AddComponent<CharacterDrop>().m_drops.Add(new CharacterDrop.Drop { m_prefab = _prefabs[drop], m_amountMin = 1, m_amountMax = 1 });
            return creature;
        }

        private Piece Piece(string name, string display, Vector3 size, float health, params (string Item, int Amount)[] cost)
        {
            GameObject prefab = Prefab(name);
            prefab.layer = LayerMask.NameToLayer("piece");
            var piece = prefab.AddComponent<Piece>();
            piece.m_name = "$piece_" + name.ToLowerInvariant();
            piece.m_resources = cost.Select(c => new Piece.Requirement { m_resItem = Drop(c.Item), m_amount = c.Amount }).ToArray();
            Localization.instance.AddWord(piece.m_name, display);
            prefab.AddComponent<WearNTear>().m_health = health;
            prefab.AddComponent<BoxCollider>().size = size;
            // The collider's centre is raised by half its height, so the box starts at the pivot
            // and rises from the ground. For woodwall, size (2, 2, 0.2) gives centre (0, 1, 0) and
            // a box from y 0 to 2.
            prefab.GetComponent<BoxCollider>().center = new Vector3(0, size.y / 2, 0);
            // Snap points at the box's corners; a stair's run from its bottom front edge to its top back edge.
            foreach (float x in new[] { -size.x / 2, size.x / 2 })
                foreach (float y in new[] { 0f, size.y })
                    foreach (float z in name.Contains("stair") ? new[] { y == 0 ? -size.z / 2 : size.z / 2 } : new[] { -size.z / 2, size.z / 2 })
                    { Transform snap = new GameObject("_snappoint").transform; snap.SetParent(prefab.transform, false); snap.localPosition = new Vector3(x, y, z); }
            return piece;
        }

        private GameObject Build(string name, Vector3 position, float yaw, long creator = 1001)
        {
            GameObject built = Object.Instantiate(_prefabs[name], position, Quaternion.Euler(0, yaw, 0));
            built.GetComponent<Piece>().SetCreator(creator, default);
            return built;
        }

        /// <summary>
        /// The named item is added through Inventory.AddItem with the count given; the remaining
        /// arguments are always the same.
        /// </summary>
        private static void Give(Inventory inventory, string name, int count) => inventory.AddItem(name, count, 1, 0, 0, "");

        /// <summary>Turns the player and points the camera's centre ray at a world point.</summary>
        public void Aim(Vector3 point)
        {
            Transform camera = GameCamera.instance.transform;
            Vector3 flat = point - Player.transform.position;
            flat.y = 0;
            // The player turns only about the vertical axis. When the point is within 1 cm
            // horizontally (squared 0.0001), the rotation is left alone, since LookRotation needs
            // a non-zero direction.
            if (flat.sqrMagnitude > 0.0001f) Player.transform.rotation = Quaternion.LookRotation(flat);
            // m_freeFly is read by reflection; a free camera only turns toward the point and keeps
            // its place.
            if (Field<bool>(GameCamera.instance, "m_freeFly")) { camera.rotation = Quaternion.LookRotation(point - camera.position); return; }
            // A following camera stands behind the eye along its own heading, so its centre ray always passes the eye.
            Vector3 eye = (Player.m_eye != null ? Player.m_eye : Player.transform).position + Vector3.up * 1.6f;
            camera.rotation = Quaternion.LookRotation(point - eye);
            camera.position = eye - camera.forward * GameCamera.instance.m_distance;
        }

        public string Describe()
        {
            var text = new StringBuilder();
            Player player = Player.m_localPlayer;
            if (player != null)
            {
                text.AppendLine($"player {player.GetPlayerName()} at {player.transform.position} health {player.GetHealth():0.#}/{player.GetMaxHealth():0.#}");
                text.AppendLine("  inventory: " + Stacks(player.GetInventory()));
                // The tool and piece are printed only in place mode. An index past the end of the
                // build list prints "-".
                if (player.InPlaceMode())
                    text.AppendLine($"  build tool {player.GetBuildTool().m_shared.m_name}, piece {(player.m_selectedPiece < player.m_buildPieces.Count ? Name(player.m_buildPieces[player.m_selectedPiece]) : "-")}");
            }
            text.AppendLine($"cursor {(Cursor.lockState == CursorLockMode.Locked ? "locked" : "free")} {(Cursor.visible ? "shown" : "hidden")}");
            if (GameCamera.instance != null)
                text.AppendLine($"camera at {GameCamera.instance.transform.position} fov {GameCamera.instance.GetCamera().fieldOfView:0.#}" +
                    (Hud.instance != null ? $" hud {(Hud.instance.IsVisible() ? "shown" : "hidden")}" : ""));
            foreach (Character c in Character.GetAllCharacters().Where(c => c != null && !(c is Player)))
            {
                string ai = "";
                if (c.GetBaseAI() is MonsterAI monster)
                    ai = $" alerted {monster.IsAlerted()} target {Name(monster.GetTargetCreature())} follow {Name(monster.GetFollowTarget())}";
                // Stars are the level minus one, so a level 1 creature shows 0. The AI part is
                // filled only for MonsterAI.
                text.AppendLine($"character {Name(c)} ({c.m_name}) at {c.transform.position} health {c.GetHealth():0.#}/{c.GetMaxHealth():0.#} " +
                    $"stars {c.GetLevel() - 1} scale {c.transform.localScale.y:0.##}{(c.IsDead() ? " dead" : "")}{ai}");
            }
            foreach (Piece p in global::Piece.GetAllPieces().Where(p => p != null))
            {
                var wear = p.GetComponent<WearNTear>();
                text.Append($"piece {Name(p)} at {p.transform.position} yaw {p.transform.eulerAngles.y:0.#}");
                if (wear != null) text.Append($" health {wear.GetHealth():0.#}/{wear.m_health:0.#}");
                // Any component type with a public GetFuel method is reported by reflection, so
                // fuel devices need no names here.
                foreach (var fuel in p.GetComponents<Component>().Where(c => c.GetType().GetMethod("GetFuel") != null))
                    text.Append($" fuel {(float)fuel.GetType().GetMethod("GetFuel").Invoke(fuel, null):0.##}");
                var chest = p.GetComponent<Container>();
                if (chest != null) text.Append(" holds: " + Stacks(chest.GetInventory()));
                text.AppendLine();
            }
            // Only drops active in the hierarchy are listed.
            foreach (ItemDrop drop in ItemDrop.GetInstances().Where(d => d != null && d.gameObject.activeInHierarchy))
                text.AppendLine($"drop {drop.m_itemData.m_shared.m_name} x{drop.m_itemData.m_stack} at {drop.transform.position}");
            // s_instances is read by reflection; if the field is not found the loop runs over an
            // empty sequence.
            var comps = (System.Collections.IEnumerable)typeof(TerrainComp).GetField("s_instances", BindingFlags.NonPublic | BindingFlags.Static)?.GetValue(null);
            foreach (TerrainComp comp in comps?.Cast<TerrainComp>() ?? Enumerable.Empty<TerrainComp>())
            {
                float[] level = Field<float[]>(comp, "m_levelDelta");
                bool[] height = Field<bool[]>(comp, "m_modifiedHeight"), paint = Field<bool[]>(comp, "m_modifiedPaint");
                if (level == null) continue;
                text.AppendLine($"terrain {comp.transform.position}: {height.Count(m => m)} vertices raised/lowered " +
                    $"(level {level.Min():0.##}..{level.Max():0.##}), {paint.Count(m => m)} painted, " +
                    $"{comp.GetComponent<ZNetView>().GetZDO().GetByteArray("ValheimCheatMenu.BiomeCover.v1".GetStableHashCode())?.Count(b => b != 0) ?? 0} cover cells");
            }
            if (player != null && Heightmap.FindHeightmap(player.transform.position) is Heightmap map && map.GetWorldHeight(player.transform.position, out float ground))
                text.AppendLine($"ground under player {ground:0.##}");
            return text.ToString();
        }

        /// <summary>
        /// Field finds a public or non-public instance field by name on the object's runtime type.
        /// </summary>
        private static T Field<T>(object target, string name) =>
            (T)target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance)?.GetValue(target);

        /// <summary>
        /// Unity appends "(Clone)" to instantiated object names, so removing it gives the prefab
        /// name. Unity's == null is also true for destroyed objects, which print "-".
        /// </summary>
        internal static string Name(Object o) => o == null ? "-" : o.name.Replace("(Clone)", "");

        /// <summary>
        /// Stacks are listed by grid row, then by column, with equipped items marked.
        /// </summary>
        private static string Stacks(Inventory inventory) => string.Join(", ", inventory.GetAllItems().OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x).Select(i =>
            $"{i.m_shared.m_name} x{i.m_stack}{(i.m_equipped ? " (equipped)" : "")}"));
    }
}
