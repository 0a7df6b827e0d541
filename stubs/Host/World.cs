// The start's world (host program, not a stand-in of a product part): does the game's part - ground, camera,
// services, content - lets the BepInEx stand-in's chainloader load the plugins, places units the way the placement
// UI does, starts the battle, runs frames and reports deaths, damage and health. The start and the tests use it alike.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using DM;
using HarmonyLib;
using Landfall.MonoBatch;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using Landfall.TABS.GameState;
using Landfall.TABS.UnitPlacement;
using UnityEngine;

namespace Host
{
    /// <summary>One unit the host placed.</summary>
    public sealed class PlacedUnit
    {
        public Team Team { get; internal set; }
        /// <summary>1-based number within its team.</summary>
        public int Number { get; internal set; }
        public UnitBlueprint Blueprint { get; internal set; }
        public Unit Unit { get; internal set; }
        public Vector3 Point { get; internal set; }
        /// <summary>Set once its death (or removal) was reported.</summary>
        public bool Reported { get; internal set; }

        public string Label => Team + "#" + Number + " " + Blueprint.Name;

        public bool Dead => Unit == null || Unit.dead || (Unit.data != null && Unit.data.Dead);

        public float Health => Unit != null && Unit.data != null ? Unit.data.health : 0f;

        public float MaxHealth => Unit != null && Unit.data != null ? Unit.data.maxHealth : 0f;
    }

    public sealed class World : ILogListener, IDisposable
    {
        /// <summary>Half the distance between the two teams' front lines (m).</summary>
        public const float FrontGap = 10f;
        /// <summary>Gap between neighbouring units' footprints (m).</summary>
        public const float Gap = 1.5f;
        public const int UnitsPerRow = 10;
        /// <summary>Spots tried for one unit before it is given up.</summary>
        public const int MaxSpots = 60;

        private static readonly FieldInfo CursorObject = AccessTools.Field(typeof(PlacementCursor), "m_cursorObject");

        private readonly List<string> lines = new List<string>();
        private readonly HashSet<string> startedSources = new HashSet<string>();
        private readonly Dictionary<UnitBlueprint, UnitButton> buttons = new Dictionary<UnitBlueprint, UnitButton>();
        private readonly Dictionary<Team, Row> rows = new Dictionary<Team, Row>();
        private bool disposed;

        /// <summary>The world being run (the damage ledger's hooks write to it).</summary>
        public static World Current { get; private set; }

        /// <summary>
        /// Makes a new world: resets the engine (seeding UnityEngine.Random with <paramref name="seed"/>), sets the
        /// BepInEx folder (<paramref name="root"/>, default ./BepInEx), and builds the ground, the camera, the game's
        /// services, the placement cursor and brush, and the content and unit databases. Every log line goes to
        /// <see cref="Lines"/> and, when given, to <paramref name="output"/>.
        /// </summary>
        public World(int seed = 0, string root = null, TextWriter output = null, bool trace = false)
        {
            if (Current != null) Current.Dispose();
            Current = this;
            Output = output;
            EngineLoop.Reset(seed);
            EngineLoop.Trace = trace;
            EngineLoop.TraceWriter = WriteLine;
            Chainloader.Initialize(root);
            lock (BepInEx.Logging.Logger.Listeners) BepInEx.Logging.Logger.Listeners.Add(this);
            Application.logMessageReceived += OnEngineLog;
            EngineLoop.Updated += ReportDeaths;
            Ledger = new DamageLedger(this);
            DamageLedger.Install();
            Build();
        }

        public TextWriter Output { get; }
        /// <summary>Every line of the run: plugin and BepInEx lines as BepInEx prints them, engine and host lines.</summary>
        public IReadOnlyList<string> Lines => lines;
        public DamageLedger Ledger { get; }
        public List<PlacedUnit> Units { get; } = new List<PlacedUnit>();

        public GameObject Ground { get; private set; }
        public Camera Camera { get; private set; }
        public GameStateManager State { get; private set; }
        public GameModeService Modes { get; private set; }
        public MonoBatchService Batch { get; private set; }
        public SoundPlayer Sound { get; private set; }
        public GlobalSettingsHandler Settings { get; private set; }
        public PlacementCursor Cursor { get; private set; }
        public BrushBehaviourBase Brush { get; private set; }

        public LandfallContentDatabase Content => ContentDatabase.Instance().LandfallContentDatabase;
        public LandfallUnitDatabase UnitDatabase => LandfallUnitDatabase.GetDatabase();

        /// <summary>The SLMA stand-in, the project's assembly and the damage-number plugin stand-in.</summary>
        public static Assembly[] StandardPluginAssemblies =>
            new[] { typeof(SLMA.SLMAcore).Assembly, typeof(KaijuProject.KaijuBgmSettings).Assembly, typeof(DamageIndicator.TakeDamagePatch).Assembly };

        private void Build()
        {
            // Flat ground: a static box whose top face is y = 0.
            Ground = new GameObject("Ground");
            var ground = Ground.AddComponent<BoxCollider>();
            ground.size = new Vector3(5000f, 20f, 5000f);
            ground.center = new Vector3(0f, -10f, 0f);

            // Camera rig: the rig holds the main camera, which carries the screen shake.
            var rig = new GameObject("Camera rig");
            rig.transform.position = new Vector3(0f, 35f, -90f);
            rig.transform.LookAt(Vector3.zero);
            var cameraObject = new GameObject("Main Camera");
            cameraObject.tag = "MainCamera";
            cameraObject.transform.SetParent(rig.transform, false);
            Camera = cameraObject.AddComponent<Camera>();
            cameraObject.AddComponent<ScreenShake>();

            // Services, registered before anything is spawned (batched behaviours join the batch in Awake).
            var services = new GameObject("Services");
            State = services.AddComponent<GameStateManager>();
            Modes = services.AddComponent<GameModeService>();
            Batch = services.AddComponent<MonoBatchService>();
            Sound = services.AddComponent<SoundPlayer>();
            Settings = services.AddComponent<GlobalSettingsHandler>();
            ServiceLocator.RegisterService(State);
            ServiceLocator.RegisterService(Modes);
            ServiceLocator.RegisterService(Batch);
            ServiceLocator.RegisterService(Sound);
            ServiceLocator.RegisterService(Settings);

            // Placement UI: the cursor and the brush.
            Cursor = new GameObject("Placement cursor").AddComponent<PlacementCursor>();
            Brush = new GameObject("Unit brush").AddComponent<BrushBehaviourBase>();

            // The content (stock factions and units) loads on first use.
            WriteLine("WORLD stock units=" + UnitDatabase.GetUnitList().Count + " factions=" + Content.GetFactions().Count());
        }

        /// <summary>Lets the chainloader load the plugins of the standard assemblies and any others given.</summary>
        public IReadOnlyList<PluginInfo> LoadPlugins(IEnumerable<Assembly> extra = null)
        {
            Chainloader.Start(StandardPluginAssemblies.Concat(extra ?? Enumerable.Empty<Assembly>()));
            return Chainloader.PluginInfos.Values.ToList();
        }

        /// <summary>
        /// Runs frames until every loaded plugin has finished starting: it logged a line containing "_REGISTERED" or an
        /// error, or (having no coroutine Start) it has run its first frame. False if <paramref name="maxSeconds"/> of
        /// game time passed first.
        /// </summary>
        public bool WaitForPlugins(float maxSeconds = 240f)
        {
            EngineLoop.Frame();
            List<PluginInfo> waiting = Chainloader.PluginInfos.Values.Where(HasCoroutineStart).ToList();
            bool done = EngineLoop.RunUntil(() => waiting.All(p => startedSources.Contains(p.Metadata.Name)), maxSeconds);
            foreach (PluginInfo plugin in waiting.Where(p => !startedSources.Contains(p.Metadata.Name)))
                WriteLine("PLUGIN NOT STARTED " + plugin + " after " + maxSeconds + " s");
            return done;
        }

        private static bool HasCoroutineStart(PluginInfo plugin)
        {
            for (Type t = plugin.Instance != null ? plugin.Instance.GetType() : null; t != null && t != typeof(BaseUnityPlugin); t = t.BaseType)
            {
                MethodInfo start = t.GetMethod("Start", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
                if (start != null) return start.ReturnType == typeof(System.Collections.IEnumerator);
            }
            return false;
        }

        /// <summary>A blueprint by its Name (exact, else ignoring case) or by its DatabaseID number; null if none.</summary>
        public UnitBlueprint FindBlueprint(string nameOrId)
        {
            string key = nameOrId.Trim();
            int id;
            if (int.TryParse(key, out id))
                return Content.GetUnitBlueprint(new DatabaseID(id));
            var all = Content.GetUnitBlueprints().Concat(UnitDatabase.GetUnitList()).Where(b => b != null).ToList();
            return all.FirstOrDefault(b => b.Name == key) ??
                all.FirstOrDefault(b => string.Equals(b.Name, key, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Reads a SPEC: a comma list of units, each a blueprint Name or DatabaseID number with an optional count
        /// ("UNIT_TRIBAL_CLUB*12") and an optional spot where the player puts it ("Mothra Larva 1961@0:600", ground point
        /// x:z in metres; see <see cref="Place(Team, string)"/>). Throws ArgumentException naming an unknown unit.
        /// </summary>
        public List<KeyValuePair<UnitBlueprint, int>> ParseSpec(string spec)
        {
            var result = new List<KeyValuePair<UnitBlueprint, int>>();
            if (string.IsNullOrWhiteSpace(spec)) return result;
            foreach (string part in spec.Split(','))
            {
                string name = part.Trim();
                SplitSpot(ref name);
                if (name.Length == 0) continue;
                int count = 1;
                int star = name.LastIndexOf('*');
                if (star >= 0)
                {
                    if (!int.TryParse(name.Substring(star + 1).Trim(), out count) || count < 0)
                        throw new ArgumentException("bad count in \"" + name + "\"");
                    name = name.Substring(0, star).Trim();
                }
                UnitBlueprint blueprint = FindBlueprint(name);
                if (blueprint == null) throw new ArgumentException("unknown unit \"" + name + "\"");
                result.Add(new KeyValuePair<UnitBlueprint, int>(blueprint, count));
            }
            return result;
        }

        /// <summary>
        /// Places every unit of a SPEC for one team: in the team's rows, or, for an entry with a spot, at that ground point
        /// (each unit tries the spot first, then the spots beside it, as <see cref="PlaceOne"/> does).
        /// </summary>
        public List<PlacedUnit> Place(Team team, string spec)
        {
            var placed = new List<PlacedUnit>();
            if (string.IsNullOrWhiteSpace(spec)) return placed;
            foreach (string part in spec.Split(','))
            {
                string entry = part.Trim();
                Vector3? spot = SplitSpot(ref entry);
                foreach (var unit in ParseSpec(entry))
                {
                    if (!spot.HasValue) { placed.AddRange(Place(team, unit.Key, unit.Value)); continue; }
                    for (int i = 0; i < unit.Value; i++)
                    {
                        PlacedUnit one = PlaceOne(team, unit.Key, spot);
                        if (one != null) placed.Add(one);
                    }
                }
            }
            return placed;
        }

        /// <summary>Takes a trailing "@x:z" spot off a SPEC entry; null if it has none.</summary>
        private static Vector3? SplitSpot(ref string entry)
        {
            int at = entry.LastIndexOf('@');
            if (at < 0) return null;
            string[] xz = entry.Substring(at + 1).Split(':');
            float x, z;
            if (xz.Length != 2 || !float.TryParse(xz[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out x) ||
                !float.TryParse(xz[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out z))
                throw new ArgumentException("bad spot in \"" + entry + "\" (NAME@x:z)");
            entry = entry.Substring(0, at).Trim();
            return new Vector3(x, 0f, z);
        }

        public List<PlacedUnit> Place(Team team, UnitBlueprint blueprint, int count)
        {
            var placed = new List<PlacedUnit>();
            for (int i = 0; i < count; i++)
            {
                PlacedUnit unit = PlaceOne(team, blueprint);
                if (unit != null) placed.Add(unit);
            }
            return placed;
        }

        /// <summary>
        /// Places one unit as a player does: selects its unit button, puts it on the cursor's brush, asks CanPlace at
        /// spots along the team's row (a refused spot is printed and the next one tried), spawns it through the
        /// blueprint's Spawn and gives it its placement boxes. Then one frame runs. With <paramref name="at"/> the
        /// first spot tried is that point and the next ones lie beside it. Null if no spot was accepted.
        /// </summary>
        public PlacedUnit PlaceOne(Team team, UnitBlueprint blueprint, Vector3? at = null)
        {
            ButtonFor(blueprint).SelectUnit(true);
            Quaternion rotation = team == Team.Red ? Quaternion.identity : Quaternion.Euler(0f, 180f, 0f);
            Cursor.transform.SetPositionAndRotation(Vector3.zero, rotation);
            Cursor.ChangedUnitBrush(blueprint);
            Cursor.Update();
            Bounds footprint = CursorFootprint();

            Row row;
            if (!rows.TryGetValue(team, out row)) rows[team] = row = new Row();
            if (row.Count == UnitsPerRow && !at.HasValue) row.NextRow();
            float side = at.HasValue ? 1f : row.Count == 0 ? 0f : (row.Count % 2 == 1 ? 1f : -1f);
            float x = at.HasValue ? at.Value.x : side == 0f ? -footprint.center.x
                : side > 0f ? row.Right + Gap - footprint.min.x : row.Left - Gap - footprint.max.x;
            float z = at.HasValue ? at.Value.z
                : team == Team.Red ? -FrontGap - row.Behind - footprint.max.z : FrontGap + row.Behind - footprint.min.z;
            float step = Mathf.Max(1f, footprint.size.x * 0.5f);

            for (int attempt = 0; attempt < MaxSpots; attempt++)
            {
                var point = new Vector3(x + (side == 0f ? (attempt % 2 == 1 ? 1f : -1f) * ((attempt + 1) / 2) : side * attempt) * step, 0f, z);
                Cursor.transform.position = point;
                if (!Brush.CanPlace(blueprint, team, point, rotation))
                {
                    WriteLine("REFUSED " + team + " " + blueprint.Name + " at " + Format(point) + "; trying the next spot");
                    continue;
                }
                Unit unit;
                blueprint.Spawn(BrushBehaviourBase.RootFromPoint(blueprint, point, rotation), rotation, team, out unit);
                Brush.PlaceUnitBox(unit);
                var placed = new PlacedUnit
                {
                    Team = team,
                    Number = Units.Count(u => u.Team == team) + 1,
                    Blueprint = blueprint,
                    Unit = unit,
                    Point = point
                };
                Units.Add(placed);
                if (!at.HasValue) row.Add(point.x + footprint.min.x, point.x + footprint.max.x, footprint.size.z);
                WriteLine("PLACE " + placed.Label + " at " + Format(point) + " health=" + placed.Health.ToString("0"));
                EngineLoop.Frame();
                return placed;
            }
            WriteLine("NOT PLACED " + team + " " + blueprint.Name + ": no spot accepted in " + MaxSpots + " tries");
            return null;
        }

        private UnitButton ButtonFor(UnitBlueprint blueprint)
        {
            UnitButton button;
            if (!buttons.TryGetValue(blueprint, out button) || button == null)
            {
                button = new GameObject("Unit button " + blueprint.Name).AddComponent<UnitButton>();
                button.Init(blueprint.Entity.GUID, true);
                buttons[blueprint] = button;
            }
            return button;
        }

        /// <summary>The cursor box's ground rectangle relative to the cursor point (world axes).</summary>
        private Bounds CursorFootprint()
        {
            var box = CursorObject.GetValue(Cursor) as Transform;
            Vector3 origin = Cursor.transform.position;
            if (box == null) return new Bounds(Vector3.zero, Vector3.one);
            Vector3 half = box.lossyScale * 0.5f;
            var bounds = new Bounds(box.position - origin, Vector3.zero);
            for (int i = 0; i < 8; i++)
            {
                var corner = new Vector3((i & 1) == 0 ? -half.x : half.x, (i & 2) == 0 ? -half.y : half.y, (i & 4) == 0 ? -half.z : half.z);
                bounds.Encapsulate(box.position - origin + box.rotation * corner);
            }
            return bounds;
        }

        /// <summary>Ends placement: the game state goes to BattleState (placement boxes are removed).</summary>
        public void StartBattle()
        {
            State.EnterBattleState();
            WriteLine("BATTLE START units=" + Units.Count + " (" + string.Join(", ",
                Units.GroupBy(u => u.Team).Select(g => g.Key + " " + g.Count()).ToArray()) + ")");
        }

        /// <summary>
        /// Ends the battle as the game does between two battles: the placed units are destroyed, the ledger and the
        /// placement rows are emptied and the game state goes back to PlacementState.
        /// </summary>
        public void ClearField()
        {
            foreach (PlacedUnit placed in Units)
                if (placed.Unit != null) UnityEngine.Object.Destroy(placed.Unit.gameObject);
            Units.Clear();
            rows.Clear();
            Ledger.Clear();
            State.EnterPlacementState();
            EngineLoop.Frame();
        }

        /// <summary>The gameplay settings row with the given key; ArgumentException if there is none.</summary>
        public SettingsInstance FindSetting(string key)
        {
            SettingsInstance row = Settings.GameplaySettings.FirstOrDefault(r => r != null && r.m_settingsKey == key);
            if (row == null) throw new ArgumentException("unknown setting \"" + key + "\"");
            return row;
        }

        /// <summary>
        /// Chooses an option of a gameplay settings row as the player does in the settings menu: the menu draws a button
        /// per row (its label and chosen option are printed), then the row takes the option and is saved.
        /// </summary>
        public void ChooseSetting(string key, int option)
        {
            SettingsInstance row = FindSetting(key);
            if (option < 0 || option >= row.options.Length) throw new ArgumentException("setting " + key + " has no option " + option);
            WriteLine(Stamp() + "SETTINGS " + string.Join(", ", Settings.GameplaySettings.Select(r => MenuLabel(r) + " = " + r.options[r.currentValue]).ToArray()));
            row.currentValue = option;
            row.SaveSettings();
            WriteLine(Stamp() + "SETTING " + MenuLabel(row) + " = " + row.options[row.currentValue]);
        }

        private static string MenuLabel(SettingsInstance row)
        {
            var button = new GameObject("Settings button").AddComponent<MenuSettingsButton>();
            button.Init(row);
            string label = button.NameText.Text;
            UnityEngine.Object.Destroy(button.gameObject);
            return label;
        }

        /// <summary>Runs frames for the given game seconds; deaths are printed as they happen.</summary>
        public void RunSeconds(float seconds)
        {
            EngineLoop.RunSeconds(seconds);
        }

        /// <summary>Prints the damage ledger and one line per placed unit with its health.</summary>
        public void Report()
        {
            ReportDeaths();
            foreach (string line in Ledger.Lines()) WriteLine(line);
            foreach (PlacedUnit unit in Units)
            {
                WriteLine("UNIT " + unit.Label + " health=" + unit.Health.ToString("0.##") + "/" + unit.MaxHealth.ToString("0.##") +
                    (unit.Unit == null ? " removed" : unit.Dead ? " dead" : " alive"));
            }
        }

        /// <summary>The host's label of a unit: its placement label, else its team and object name.</summary>
        public string LabelOf(Unit unit)
        {
            if (unit == null) return "(none)";
            PlacedUnit placed = Units.FirstOrDefault(u => u.Unit == unit);
            return placed != null ? placed.Label : unit.Team + " " + unit.name;
        }

        private void ReportDeaths()
        {
            foreach (PlacedUnit placed in Units)
            {
                if (placed.Reported || !placed.Dead) continue;
                placed.Reported = true;
                if (placed.Unit == null)
                {
                    WriteLine(Stamp() + "REMOVED " + placed.Label);
                    continue;
                }
                HealthHandler health = placed.Unit.data != null ? placed.Unit.data.healthHandler : null;
                Unit killer = health != null ? health.lastDamager : null;
                DamageType? type = Ledger.LastTypeOn(placed.Unit);
                WriteLine(Stamp() + "DEATH " + placed.Label + " killed by " + LabelOf(killer) +
                    (type.HasValue ? " (" + type.Value + ")" : "") + " health=" + placed.Health.ToString("0.##"));
            }
        }

        private static string Stamp()
        {
            return "[t=" + Time.time.ToString("0.00") + "] ";
        }

        private static string Format(Vector3 v)
        {
            return "(" + v.x.ToString("0.#") + ", " + v.y.ToString("0.#") + ", " + v.z.ToString("0.#") + ")";
        }

        /// <summary>Writes a host line to the output and to <see cref="Lines"/>.</summary>
        public void WriteLine(string line)
        {
            lines.Add(line);
            if (Output != null) Output.WriteLine(line);
        }

        void ILogListener.LogEvent(object sender, LogEventArgs eventArgs)
        {
            string data = eventArgs.Data == null ? "" : eventArgs.Data.ToString();
            if ((eventArgs.Level & (LogLevel.Error | LogLevel.Fatal)) != 0 || data.Contains("_REGISTERED"))
                startedSources.Add(eventArgs.Source.SourceName);
            WriteLine(eventArgs.ToString());
        }

        // The engine prints its own log lines; they are only kept here.
        private void OnEngineLog(string condition, string stackTrace, LogType type)
        {
            lines.Add(type == LogType.Log ? condition : "[" + type + "] " + condition);
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            lock (BepInEx.Logging.Logger.Listeners) BepInEx.Logging.Logger.Listeners.Remove(this);
            Application.logMessageReceived -= OnEngineLog;
            EngineLoop.Updated -= ReportDeaths;
            if (Current == this) Current = null;
        }

        /// <summary>A team's placement row: units go alternately right and left of the first one.</summary>
        private sealed class Row
        {
            public int Count;
            public float Left, Right, Depth, Behind;

            public void Add(float left, float right, float depth)
            {
                Left = Count == 0 ? left : Mathf.Min(Left, left);
                Right = Count == 0 ? right : Mathf.Max(Right, right);
                Depth = Mathf.Max(Depth, depth);
                Count++;
            }

            public void NextRow()
            {
                Behind += Depth + Gap;
                Count = 0;
                Depth = 0f;
            }
        }
    }

    /// <summary>
    /// Damage per attacker and DamageType, from the drop of the victim's health in each HealthHandler.TakeDamage call.
    /// </summary>
    public sealed class DamageLedger
    {
        private static Harmony hooks;
        private readonly World world;
        private readonly Dictionary<string, Entry> entries = new Dictionary<string, Entry>();
        private readonly Dictionary<Unit, DamageType> lastType = new Dictionary<Unit, DamageType>();

        internal DamageLedger(World world)
        {
            this.world = world;
        }

        public sealed class Entry
        {
            public string Attacker;
            public DamageType Type;
            public float Damage;
            public int Hits;
        }

        public IEnumerable<Entry> Entries => entries.Values;

        /// <summary>Total damage dealt by attackers whose label starts with the given text (e.g. "Red").</summary>
        public float Total(string attackerPrefix = "")
        {
            return entries.Values.Where(e => e.Attacker.StartsWith(attackerPrefix, StringComparison.Ordinal)).Sum(e => e.Damage);
        }

        internal void Clear()
        {
            entries.Clear();
            lastType.Clear();
        }

        internal DamageType? LastTypeOn(Unit victim)
        {
            DamageType type;
            return lastType.TryGetValue(victim, out type) ? type : (DamageType?)null;
        }

        internal void Record(HealthHandler handler, Unit damager, DamageType type, float before)
        {
            if (handler == null || handler.data == null) return;
            float dealt = before - handler.data.health;
            if (!(dealt > 0f)) return;
            string attacker = world.LabelOf(damager);
            string key = attacker + "\u0001" + type;
            Entry entry;
            if (!entries.TryGetValue(key, out entry))
                entries[key] = entry = new Entry { Attacker = attacker, Type = type };
            entry.Damage += dealt;
            entry.Hits++;
            Unit victim = handler.data.unit;
            if (victim != null) lastType[victim] = type;
        }

        public IEnumerable<string> Lines()
        {
            yield return "DAMAGE LEDGER (attacker, type: damage over hits)";
            foreach (Entry e in entries.Values.OrderBy(e => e.Attacker, StringComparer.Ordinal).ThenBy(e => e.Type))
                yield return "  " + e.Attacker + ", " + e.Type + ": " + e.Damage.ToString("0.##") + " over " + e.Hits + (e.Hits == 1 ? " hit" : " hits");
        }

        /// <summary>Hooks HealthHandler.TakeDamage once per process; the hooks write to the current world.</summary>
        internal static void Install()
        {
            if (hooks != null) return;
            hooks = new Harmony("host.damage-ledger");
            MethodInfo target = AccessTools.Method(typeof(HealthHandler), "TakeDamage",
                new[] { typeof(float), typeof(Vector3), typeof(Unit), typeof(DamageType) });
            hooks.Patch(target,
                prefix: new HarmonyMethod(typeof(DamageLedger), nameof(Before)) { priority = Priority.First },
                postfix: new HarmonyMethod(typeof(DamageLedger), nameof(After)) { priority = Priority.Last });
        }

        private static void Before(HealthHandler __instance, out float __state)
        {
            __state = __instance != null && __instance.data != null ? __instance.data.health : float.NaN;
        }

        private static void After(HealthHandler __instance, Unit __2, DamageType __3, float __state)
        {
            World world = World.Current;
            if (world != null) world.Ledger.Record(__instance, __2, __3, __state);
        }
    }
}
