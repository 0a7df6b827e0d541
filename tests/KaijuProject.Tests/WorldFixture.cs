using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Host;
using Landfall.TABS;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace KaijuProject.Tests
{
    [CollectionDefinition("world")]
    public sealed class WorldCollection : ICollectionFixture<WorldFixture> { }

    /// <summary>
    /// The host's own world and chainloader, as the start uses them. The plugins load once per test process, as in the
    /// game, where many battles follow one start; each battle clears the field first.
    /// </summary>
    public sealed class WorldFixture : IDisposable
    {
        readonly Dictionary<string, Battle> shared = new Dictionary<string, Battle>();

        public WorldFixture()
        {
            Root = Path.Combine(Path.GetTempPath(), "kaiju-tests-" + Guid.NewGuid().ToString("N"));
            World = new World(seed: 7, root: Root);
            World.LoadPlugins();
            Started = World.WaitForPlugins();
        }

        public World World { get; }
        public string Root { get; }
        public bool Started { get; }

        /// <summary>A new battle: the field is cleared, the units are placed as the start places them, then it runs.</summary>
        public Battle Fight(string red, string blue, float seconds)
        {
            World.ClearField();
            // Each battle rolls the same dice whichever tests ran before it.
            UnityEngine.Random.InitState(7);
            int mark = World.Lines.Count;
            if (!string.IsNullOrEmpty(red)) World.Place(Team.Red, red);
            if (!string.IsNullOrEmpty(blue)) World.Place(Team.Blue, blue);
            World.StartBattle();
            World.RunSeconds(seconds);
            World.Report();
            return new Battle(World, mark);
        }

        /// <summary>One run of a battle per test process, read by every test that asks for the same battle.</summary>
        public Battle Shared(string red, string blue, float seconds)
        {
            string key = red + "|" + blue + "|" + seconds;
            Battle battle;
            if (!shared.TryGetValue(key, out battle)) shared[key] = battle = Fight(red, blue, seconds);
            return battle;
        }

        public void Dispose()
        {
            World.Dispose();
            try { Directory.Delete(Root, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>What a battle printed and left: its lines, the damage ledger and each placed unit's last state.</summary>
    public sealed class Battle
    {
        public Battle(World world, int mark)
        {
            Lines = world.Lines.Skip(mark).ToList();
            Ledger = world.Ledger.Entries.Select(e => new DamageLedger.Entry { Attacker = e.Attacker, Type = e.Type, Damage = e.Damage, Hits = e.Hits }).ToList();
            Units = world.Units.Select(u => new Outcome(u.Label, u.Team, u.Blueprint.Name, u.Health, u.MaxHealth, u.Dead)).ToList();
        }

        public List<string> Lines { get; }
        public List<DamageLedger.Entry> Ledger { get; }
        public List<Outcome> Units { get; }

        public IEnumerable<string> With(string fragment) => Lines.Where(l => l.Contains(fragment));

        /// <summary>Damage dealt by attackers whose label starts with the prefix, of the given type if one is given.</summary>
        public float Dealt(string attackerPrefix, DamageType? type = null) =>
            Ledger.Where(e => e.Attacker.StartsWith(attackerPrefix, StringComparison.Ordinal) && (type == null || e.Type == type)).Sum(e => e.Damage);
    }

    public sealed class Outcome
    {
        public Outcome(string label, Team team, string name, float health, float maxHealth, bool dead)
        {
            Label = label; Team = team; Name = name; Health = health; MaxHealth = maxHealth; Dead = dead;
        }

        public string Label { get; }
        public Team Team { get; }
        public string Name { get; }
        public float Health { get; }
        public float MaxHealth { get; }
        public bool Dead { get; }
    }
}
