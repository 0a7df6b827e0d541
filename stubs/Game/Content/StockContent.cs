// Stands in for the game's code: the stock factions and unit blueprints the game ships with.
using System;
using System.Collections.Generic;
using DM;
using Landfall.TABS.Spawning;
using TFBGames;
using UnityEngine;

namespace Landfall.TABS
{
    /// <summary>
    /// The game's own factions and units (64 blueprints in 11 factions): humanoid bodies of 2 m at size 1 with a
    /// melee weapon or a ranged weapon; three of them fly (Wings, BalloonBackPack, Fly). Live health is
    /// <see cref="UnitBlueprint.health"/> x 100.
    /// </summary>
    public static class StockContent
    {
        public const int FirstFactionId = 1001;
        public const int FirstUnitId = 2001;

        sealed class Row
        {
            public string Name;
            public int Faction;
            public float Size = 1f, Mass = 1f, Health, Speed = 1f;
            public int Cost;
            public float Damage, Reach;
            public bool Ranged, Arc = true;
            public float ProjectileSpeed = 40f, Interval = 2f;
            public Type Flight;
            public float FlightHeight = 14f;
        }

        static readonly string[] Factions =
        {
            "FACTION_TRIBAL", "FACTION_FARMER", "FACTION_MEDIEVAL", "FACTION_ANCIENT", "FACTION_VIKING", "FACTION_DYNASTY",
            "FACTION_RENAISSANCE", "FACTION_PIRATE", "FACTION_SPOOKY", "FACTION_SECRET", "FACTION_LEGACY"
        };

        static Row Melee(string name, int faction, float size, float mass, float health, int cost, float damage, float length, float speed = 1f) =>
            new Row { Name = name, Faction = faction, Size = size, Mass = mass, Health = health, Cost = cost, Damage = damage, Reach = length, Speed = speed };

        static Row Ranged(string name, int faction, float size, float mass, float health, int cost, float damage, float range,
            float projectileSpeed, float interval, bool arc = true, float speed = 1f) =>
            new Row { Name = name, Faction = faction, Size = size, Mass = mass, Health = health, Cost = cost, Damage = damage, Reach = range,
                Ranged = true, ProjectileSpeed = projectileSpeed, Interval = interval, Arc = arc, Speed = speed };

        static Row Flying(Row row, Type flight, float height)
        {
            row.Flight = flight;
            row.FlightHeight = height;
            return row;
        }

        static readonly Row[] Rows =
        {
            Melee("UNIT_TRIBAL_CLUB", 0, 1f, 1f, 1f, 70, 30f, 0.8f),
            Melee("UNIT_TRIBAL_PROTECTOR", 0, 1f, 1.2f, 1.8f, 80, 25f, 0.7f),
            Ranged("UNIT_TRIBAL_SPEAR_THROWER", 0, 1f, 1f, 0.9f, 120, 40f, 30f, 25f, 2.2f),
            Ranged("UNIT_TRIBAL_STONER", 0, 1f, 1f, 0.9f, 160, 50f, 28f, 22f, 2.5f),
            Ranged("UNIT_TRIBAL_BONE_MAGE", 0, 1f, 0.9f, 0.8f, 300, 70f, 35f, 30f, 3f, false),
            Melee("UNIT_TRIBAL_CHIEFTAIN", 0, 1.2f, 1.5f, 5f, 400, 60f, 1.2f),
            Melee("UNIT_TRIBAL_MAMMOTH", 0, 3f, 6f, 40f, 2200, 180f, 1.6f, 0.8f),

            Melee("UNIT_FARMER_HALFLING", 1, 0.7f, 0.5f, 0.5f, 50, 20f, 0.5f),
            Melee("UNIT_FARMER_FARMER", 1, 1f, 1f, 1f, 80, 35f, 1f),
            Melee("UNIT_FARMER_HAY_BALER", 1, 1.1f, 1.3f, 2.5f, 140, 45f, 1.2f),
            Ranged("UNIT_FARMER_POTION_SELLER", 1, 1f, 1f, 0.9f, 100, 30f, 25f, 20f, 2.5f),
            Melee("UNIT_FARMER_HARVESTER", 1, 1.2f, 2f, 12f, 400, 90f, 1.5f),
            Melee("UNIT_FARMER_WHEELBARROW", 1, 1f, 1.5f, 3f, 130, 20f, 0.9f, 1.4f),
            Ranged("UNIT_FARMER_SCARECROW", 1, 1.1f, 1f, 1.5f, 250, 40f, 30f, 30f, 2f),

            Melee("UNIT_MEDIEVAL_BARD", 2, 1f, 1f, 0.6f, 60, 10f, 0.5f),
            Melee("UNIT_MEDIEVAL_SQUIRE", 2, 1f, 1.1f, 1.4f, 100, 40f, 1f),
            Ranged("UNIT_MEDIEVAL_ARCHER", 2, 1f, 1f, 0.9f, 140, 45f, 40f, 40f, 2f),
            Ranged("UNIT_MEDIEVAL_HEALER", 2, 1f, 1f, 0.8f, 180, 15f, 25f, 25f, 2f),
            Melee("UNIT_MEDIEVAL_KNIGHT", 2, 1.1f, 1.6f, 6f, 650, 80f, 1.3f),
            Ranged("UNIT_MEDIEVAL_CATAPULT", 2, 1.6f, 3f, 4f, 1000, 300f, 60f, 35f, 5f),
            Melee("UNIT_MEDIEVAL_THEKING", 2, 1.3f, 2f, 12f, 1500, 120f, 1.4f),

            Melee("UNIT_ANCIENT_SHIELD_BEARER", 3, 1f, 1.3f, 4f, 100, 15f, 0.6f),
            Melee("UNIT_ANCIENT_SARISSA", 3, 1f, 1.1f, 1.5f, 120, 45f, 2.2f),
            Melee("UNIT_ANCIENT_HOPLITE", 3, 1f, 1.2f, 2.5f, 180, 55f, 1.3f),
            Ranged("UNIT_ANCIENT_SNAKE_ARCHER", 3, 1f, 1f, 1f, 300, 35f, 40f, 40f, 2f),
            Ranged("UNIT_ANCIENT_BALLISTA", 3, 1.5f, 3f, 4f, 900, 250f, 70f, 60f, 4f, false),
            Melee("UNIT_ANCIENT_MINOTAUR", 3, 2.2f, 4f, 25f, 1600, 150f, 1.4f, 1.2f),
            Ranged("UNIT_ANCIENT_ZEUS", 3, 1.4f, 2f, 15f, 2000, 200f, 50f, 70f, 2.5f, false),

            Melee("UNIT_VIKING_HEADBUTTER", 4, 1f, 1.1f, 1.2f, 90, 35f, 0.6f),
            Ranged("UNIT_VIKING_ICE_ARCHER", 4, 1f, 1f, 1f, 160, 40f, 40f, 40f, 2.2f),
            Melee("UNIT_VIKING_BRAWLER", 4, 1f, 1.3f, 2f, 150, 50f, 0.8f),
            Melee("UNIT_VIKING_BERSERKER", 4, 1f, 1.2f, 4f, 500, 70f, 1f, 1.4f),
            Flying(Ranged("UNIT_VIKING_VALKYRIE", 4, 1f, 1.2f, 5f, 600, 60f, 40f, 30f, 1.8f, false, 1.6f), typeof(Wings), 14f),
            Melee("UNIT_VIKING_LONGSHIP", 4, 1.8f, 4f, 12f, 1000, 90f, 1.2f),
            Melee("UNIT_VIKING_JARL", 4, 1.2f, 1.8f, 10f, 850, 100f, 1.3f),

            Melee("UNIT_DYNASTY_SAMURAI", 5, 1f, 1.2f, 2.5f, 250, 70f, 1.2f),
            Ranged("UNIT_DYNASTY_FIREWORK_ARCHER", 5, 1f, 1f, 1f, 400, 30f, 40f, 35f, 1f),
            Melee("UNIT_DYNASTY_MONK", 5, 1f, 1f, 2f, 270, 45f, 0.6f),
            Melee("UNIT_DYNASTY_NINJA", 5, 1f, 0.9f, 1f, 350, 60f, 0.9f, 1.8f),
            Ranged("UNIT_DYNASTY_HWACHA", 5, 1.4f, 2.5f, 3f, 1000, 40f, 45f, 40f, 0.6f),
            Melee("UNIT_DYNASTY_MONKEY_KING", 5, 1.3f, 1.8f, 15f, 2000, 140f, 1.8f, 1.3f),
            Melee("UNIT_DYNASTY_SAMURAI_GIANT", 5, 4f, 8f, 45f, 4500, 260f, 1.8f, 0.8f),

            Melee("UNIT_RENAISSANCE_PAINTER", 6, 1f, 1f, 0.8f, 60, 20f, 0.6f),
            Melee("UNIT_RENAISSANCE_FENCER", 6, 1f, 1f, 1.5f, 150, 50f, 1.1f, 1.5f),
            Flying(Ranged("UNIT_RENAISSANCE_BALLOON_ARCHER", 6, 1f, 1f, 1.5f, 250, 35f, 35f, 40f, 2f), typeof(BalloonBackPack), 12f),
            Ranged("UNIT_RENAISSANCE_MUSKETEER", 6, 1f, 1f, 1f, 300, 80f, 45f, 80f, 3f, false),
            Melee("UNIT_RENAISSANCE_JESTER", 6, 1f, 0.9f, 1.2f, 200, 30f, 0.7f, 1.3f),
            Ranged("UNIT_RENAISSANCE_DA_VINCI_TANK", 6, 2f, 6f, 20f, 2200, 100f, 45f, 60f, 1.5f, false, 0.7f),

            Ranged("UNIT_PIRATE_FLINTLOCK", 7, 1f, 1f, 1f, 100, 60f, 35f, 70f, 2.5f, false),
            Ranged("UNIT_PIRATE_BLUNDERBUSS", 7, 1f, 1.1f, 1.5f, 250, 80f, 15f, 50f, 3f, false),
            Ranged("UNIT_PIRATE_BOMB_THROWER", 7, 1f, 1f, 1f, 300, 120f, 25f, 20f, 3.5f),
            Ranged("UNIT_PIRATE_HARPOONER", 7, 1f, 1.2f, 2f, 450, 90f, 35f, 45f, 3f, false),
            Ranged("UNIT_PIRATE_CAPTAIN", 7, 1.1f, 1.3f, 6f, 700, 100f, 35f, 70f, 2f, false),
            Ranged("UNIT_PIRATE_CANNON", 7, 1.5f, 4f, 5f, 1200, 350f, 80f, 55f, 4f),

            Melee("UNIT_SPOOKY_SKELETON_WARRIOR", 8, 1f, 0.7f, 0.6f, 50, 30f, 0.9f),
            Ranged("UNIT_SPOOKY_SKELETON_ARCHER", 8, 1f, 0.7f, 0.5f, 90, 35f, 40f, 40f, 2.2f),
            Ranged("UNIT_SPOOKY_CANDLEHEAD", 8, 1f, 1f, 1f, 200, 30f, 30f, 25f, 1.5f, false),
            Melee("UNIT_SPOOKY_VAMPIRE", 8, 1f, 1.1f, 4f, 600, 70f, 0.8f, 1.3f),
            Ranged("UNIT_SPOOKY_PUMPKIN_CATAPULT", 8, 1.5f, 3f, 4f, 900, 250f, 60f, 35f, 5f),
            Ranged("UNIT_SPOOKY_SWORDCASTER", 8, 1f, 1f, 2f, 800, 120f, 40f, 50f, 2.5f, false),
            Flying(Ranged("UNIT_SPOOKY_REAPER", 8, 1.3f, 1.5f, 8f, 1800, 150f, 40f, 40f, 2.5f, false, 1.2f), typeof(Fly), 15f),

            Melee("UNIT_SECRET_TREEGIANT", 9, 3.5f, 6f, 30f, 3000, 200f, 1.6f, 0.8f),
            Melee("UNIT_SECRET_ICEGIANT", 9, 3.8f, 9f, 50f, 3500, 250f, 1.8f, 0.7f),

            Melee("UNIT_LEGACY_WOBBLER", 10, 0.9f, 0.8f, 0.5f, 50, 20f, 0.6f),
        };

        /// <summary>Fills the content database and unit list with the stock factions and units (once per database).</summary>
        public static void Load(LandfallContentDatabase content, LandfallUnitDatabase units)
        {
            if (content.GetFaction(new DatabaseID(FirstFactionId)) != null) return;
            var factions = new Faction[Factions.Length];
            var rosters = new List<UnitBlueprint>[Factions.Length];
            for (int i = 0; i < Factions.Length; i++)
            {
                Faction faction = ScriptableObject.CreateInstance<Faction>();
                faction.name = Factions[i];
                faction.Entity = new DatabaseEntity { Name = Factions[i], GUID = new DatabaseID(FirstFactionId + i) };
                factions[i] = faction;
                rosters[i] = new List<UnitBlueprint>();
            }
            for (int i = 0; i < Rows.Length; i++)
            {
                UnitBlueprint blueprint = Build(Rows[i], new DatabaseID(FirstUnitId + i));
                content.AddUnitBlueprint(blueprint);
                units.AddUnit(blueprint);
                rosters[Rows[i].Faction].Add(blueprint);
            }
            for (int i = 0; i < Factions.Length; i++)
            {
                factions[i].Units = rosters[i].ToArray();
                content.AddFaction(factions[i]);
            }
        }

        static UnitBlueprint Build(Row row, DatabaseID id)
        {
            UnitBlueprint blueprint = ScriptableObject.CreateInstance<UnitBlueprint>();
            blueprint.name = row.Name;
            blueprint.Name = row.Name;
            blueprint.Entity = new DatabaseEntity { Name = row.Name, GUID = id };
            blueprint.sizeMultiplier = row.Size;
            blueprint.massMultiplier = row.Mass;
            blueprint.health = row.Health;
            blueprint.cost = row.Cost;
            blueprint.movementSpeedMuiltiplier = row.Speed;
            blueprint.UnitDescription = row.Name;
            blueprint.Vocal = new AudioPathData("Vocals/" + row.Name, Vocal(row));

            float attackRange = row.Ranged ? row.Reach : 0.9f + row.Reach;
            float preferredRange = attackRange * (row.Ranged ? 0.8f : 0.75f);
            blueprint.UnitBase = UnitAssembler.BuildBody(row.Name, 3.5f, attackRange, preferredRange, row.Flight, row.FlightHeight);
            blueprint.RightWeapon = row.Ranged
                ? UnitAssembler.BuildRangedWeapon(row.Name + " weapon", row.Damage, row.ProjectileSpeed, row.Interval, row.Arc, row.Damage * 1.5f)
                : UnitAssembler.BuildMeleeWeapon(row.Name + " weapon", row.Reach, row.Damage, row.Damage * 0.5f);
            return blueprint;
        }

        /// <summary>A short voice: 0.4 s of a tone that is lower the larger the unit.</summary>
        static AudioClip Vocal(Row row)
        {
            const int rate = 22050;
            int samples = (int)(rate * 0.4f);
            var data = new float[samples];
            float pitch = 220f / row.Size;
            for (int i = 0; i < samples; i++)
            {
                float t = i / (float)rate;
                data[i] = 0.5f * Mathf.Sin(2f * Mathf.PI * pitch * t) * (1f - t / 0.4f);
            }
            AudioClip clip = AudioClip.Create(row.Name + " vocal", samples, 1, rate, false);
            clip.SetData(data, 0);
            return clip;
        }
    }
}
