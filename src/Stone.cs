/*
 * Defines the fixed list of stones and the numbers each one carries. All is built once, when the
 * class is first used, and lookups by Id (Find) or by location name (ByLocation) are linear scans
 * of it. Each stone's tunable numbers start from their built-in defaults. BindConfig ties each one
 * to a config entry in a section named after the stone, and from then on V reads the config value,
 * which the entry keeps between 0 and Max. Text keys, location names and effect names are all
 * derived from the Id, so renaming an Id changes every one of them.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Utils;
using System.Collections.Generic;
using UnityEngine;

namespace StandingStonesOfValheim
{
    // One number a stone has. Its Name is its key in the config file.
    class StoneValue
    {
        internal readonly string Name;
        internal readonly float Default;
        /// <summary>
        /// Upper bound of the config entry's accepted range; the lower bound is always 0.
        /// </summary>
        internal readonly float Max;
        internal readonly string Description;
        /// <summary>
        /// Null until BindConfig runs; V falls back to Default while it is.
        /// </summary>
        internal ConfigEntry<float> Entry;

        internal StoneValue(string name, float value, float max, string description)
        {
            Name = name;
            Default = value;
            Max = max;
            Description = description;
        }
    }

    // An item and how many of it
    class Offering
    {
        internal readonly string Item;
        internal readonly int Amount;

        internal Offering(string item, int amount)
        {
            Item = item;
            Amount = amount;
        }
    }

    /// <summary>
    /// One standing stone: the biome it stands in, the rune that marks it, the skills it covers,
    /// its numbers and what can be offered to it. Only the private constructor makes stones, and it
    /// is called only in All, so All holds every stone there is.
    /// </summary>
    class Stone
    {
        internal readonly string Id;
        internal readonly StoneKind Kind;
        internal readonly Heightmap.Biome Biome;
        /// <summary>
        /// True only for a stone whose land is ssov_land_coast; the constructor works it out from
        /// the land key rather than taking it as a parameter.
        /// </summary>
        internal readonly bool Coast;
        internal readonly string Land;
        internal readonly Rune Rune;
        /// <summary>
        /// Empty, never null, for stones that list no skills.
        /// </summary>
        internal readonly Skills.SkillType[] Skills;
        internal readonly StoneValue[] Values;
        /// <summary>
        /// Unlike Skills and Values this is kept exactly as passed; every stone in All gets it from
        /// Gift, so it holds one or two offerings.
        /// </summary>
        internal readonly Offering[] Offerings;

        /// <summary>
        /// Njord's biome: three biomes combined as flags for the coast stone.
        /// </summary>
        private const Heightmap.Biome Shore = Heightmap.Biome.Meadows | Heightmap.Biome.BlackForest | Heightmap.Biome.Plains;

        /// <summary>
        /// For Id Tyr: Key ssov_tyr, NameToken $ssov_tyr, LocationName SSoV_Tyr, EffectName
        /// SSoV_SE_Tyr.
        /// </summary>
        internal string Key { get { return "ssov_" + Id.ToLowerInvariant(); } }
        internal string NameToken { get { return "$" + Key; } }
        internal string LocationName { get { return "SSoV_" + Id; } }
        internal string EffectName { get { return "SSoV_SE_" + Id; } }

        internal Color Glow { get { return KindColor(Kind); } }

        private Stone(string id, StoneKind kind, Heightmap.Biome biome, string land, Rune rune,
            Skills.SkillType[] skills, StoneValue[] values, Offering[] offerings)
        {
            Id = id;
            Kind = kind;
            Biome = biome;
            Land = land;
            Coast = land == "ssov_land_coast";
            Rune = rune;
            Skills = skills ?? new Skills.SkillType[0];
            Values = values ?? new StoneValue[0];
            Offerings = offerings;
        }

        // The colour of each kind of stone
        internal static Color KindColor(StoneKind kind)
        {
            // Path is blue, Always green and Cost red; Daily, and any other kind, falls to the
            // default gold.
            switch (kind)
            {
                case StoneKind.Path: return new Color(0.35f, 0.65f, 1f);
                case StoneKind.Always: return new Color(0.4f, 1f, 0.45f);
                case StoneKind.Cost: return new Color(1f, 0.28f, 0.22f);
                default: return new Color(1f, 0.78f, 0.3f);
            }
        }

        /// <summary>
        /// The index counts into Values in the order they are listed in All, and an index past the
        /// end throws. Before BindConfig runs, the built-in Default is used.
        /// </summary>
        internal float V(int index = 0)
        {
            StoneValue value = Values[index];
            return value.Entry != null ? value.Entry.Value : value.Default;
        }

        // A percentage, as the part it is
        internal float P(int index = 0) { return V(index) / 100f; }

        // The effect text, its {0} - {n} slots filled with the stone's numbers
        internal string EffectText()
        {
            // Each number is rounded to a whole one for display; a config value of 12.5 shows as
            // 12, because Mathf.RoundToInt rounds halves to even.
            string[] numbers = new string[Values.Length];
            for (int i = 0; i < Values.Length; i++)
            {
                numbers[i] = Mathf.RoundToInt(V(i)).ToString();
            }
            // Slot {i} takes Values[i], so the effect text's slots must follow the order of the
            // Values list.
            string text = Texts.Get(Key + "_effect", numbers);
            // Freyja's text gets a second line with the key text from DailyPower.
            if (Id == "Freyja")
            {
                text += "\n" + Texts.Get("ssov_daily_key", DailyPower.KeyText());
            }
            return text;
        }

        // Whether a Daily Stone's power is used up today
        internal string DailyText(Player player)
        {
            // Empty for any stone that is not Daily, and when there is no player.
            if (Kind != StoneKind.Daily || player == null) return "";
            return Texts.Get(Powers.UsedToday(player, Id) ? "ssov_daily_used" : "ssov_daily_ready");
        }

        internal static Stone Find(string id)
        {
            // Null or empty ids match nothing; ids are compared exactly, case included.
            if (string.IsNullOrEmpty(id)) return null;
            foreach (Stone stone in All)
            {
                if (stone.Id == id) return stone;
            }
            return null;
        }

        /// <summary>
        /// Same scan as Find but by the derived LocationName, e.g. SSoV_Hel finds Hel.
        /// </summary>
        internal static Stone ByLocation(string locationName)
        {
            foreach (Stone stone in All)
            {
                if (stone.LocationName == locationName) return stone;
            }
            return null;
        }

        /// <summary>
        /// Each value gets the range 0 to Max and its stone's section; for example, Tyr's SkillGain
        /// lands in section Stone - Tyr with default 25 and range 0 to 300. Until this runs, V
        /// returns the defaults.
        /// </summary>
        internal static void BindConfig(ConfigFile config)
        {
            foreach (Stone stone in All)
            {
                foreach (StoneValue value in stone.Values)
                {
                    value.Entry = config.Bind("Stone - " + stone.Id, value.Name, value.Default,
                        new ConfigDescription(value.Description,
                            new AcceptableValueRange<float>(0f, value.Max),
                            Plugin.Admin()));
                }
            }
        }

        // The shared value: how much faster a stone's skills rise, in percent
        private static StoneValue Gain()
        {
            // Returns a new StoneValue on each call, so each Path stone gets its own entry in its
            // own config section.
            return new StoneValue("SkillGain", 25f, 300f,
                "How much faster its skills rise, in percent.");
        }

        private static Offering[] Gift(string item, int amount, string item2, int amount2)
        {
            // A null second item gives a single offering and amount2 is ignored, as for Loki and
            // Njord.
            if (item2 == null)
            {
                return new Offering[] { new Offering(item, amount) };
            }
            return new Offering[] { new Offering(item, amount), new Offering(item2, amount2) };
        }

        /// <summary>
        /// Returns the All array itself, every stone included.
        /// </summary>
        internal static IEnumerable<Stone> Placed()
        {
            return All;
        }

        /// <summary>
        /// This order is the order Find, ByLocation and BindConfig scan in. Within each stone, the
        /// order of its Values fixes the indices V and P use and the {0} - {n} slots of its effect
        /// text, so reordering them shifts both. Path stones share the SkillGain value from Gain;
        /// Daily stones are Baldr and Freyja.
        /// </summary>
        internal static readonly Stone[] All = new Stone[]
        {
            new Stone("Tyr", StoneKind.Path,
                Heightmap.Biome.Meadows,
                "ssov_land_meadows",
                Rune.Tiwaz,
                new Skills.SkillType[] {
                    global::Skills.SkillType.Swords, global::Skills.SkillType.Knives, global::Skills.SkillType.Clubs,
                    global::Skills.SkillType.Polearms, global::Skills.SkillType.Spears, global::Skills.SkillType.Axes,
                    global::Skills.SkillType.Unarmed, global::Skills.SkillType.Blocking,
                },
                new StoneValue[] { Gain() },
                Gift("Flint", 10, "DeerHide", 5)),

            new Stone("Bragi", StoneKind.Always,
                Heightmap.Biome.Meadows,
                "ssov_land_meadows",
                Rune.Mannaz,
                null,
                new StoneValue[] {
                    new StoneValue("RestedLonger", 50f, 300f, "How much longer Rested lasts, in percent."),
                }, Gift("Flint", 10, "DeerHide", 5)),

            new Stone("Frigg", StoneKind.Cost,
                Heightmap.Biome.Meadows,
                "ssov_land_meadows",
                Rune.Othala,
                null,
                new StoneValue[] {
                    new StoneValue("FoodLonger", 50f, 300f, "How much longer food lasts, in percent."),
                    new StoneValue("RunSlower", 10f, 90f, "The cost: how much slower you run, in percent."),
                }, Gift("Flint", 10, "DeerHide", 5)),

            new Stone("Freyr", StoneKind.Path,
                Heightmap.Biome.BlackForest,
                "ssov_land_blackforest",
                Rune.Ingwaz,
                new Skills.SkillType[] { global::Skills.SkillType.WoodCutting, global::Skills.SkillType.Pickaxes, global::Skills.SkillType.Fishing, global::Skills.SkillType.Farming },
                new StoneValue[] { Gain() }, Gift("Copper", 10, "TrollHide", 2)),

            new Stone("Ullr", StoneKind.Path,
                Heightmap.Biome.BlackForest,
                "ssov_land_blackforest",
                Rune.Eihwaz,
                new Skills.SkillType[] { global::Skills.SkillType.Bows, global::Skills.SkillType.Crossbows, global::Skills.SkillType.Sneak },
                new StoneValue[] { Gain() }, Gift("Copper", 10, "TrollHide", 2)),

            new Stone("Hel", StoneKind.Cost,
                Heightmap.Biome.Swamp,
                "ssov_land_swamp",
                Rune.Hagalaz,
                null,
                new StoneValue[] {
                    new StoneValue("LowHealthDamage", 40f, 300f, "How much more damage you deal while your health is low, in percent."),
                    new StoneValue("LowHealthBelow", 30f, 90f, "Below how much of your health (in percent) the extra damage starts."),
                    new StoneValue("MarkWeakness", 25f, 90f, "The cost: Hel's mark after you die with her stone takes this much (in percent) from your max health and stamina, until you take your things back from your grave or a day goes by."),
                },
                Gift("Iron", 10, "Guck", 5)),

            new Stone("Eir", StoneKind.Always,
                Heightmap.Biome.Swamp,
                "ssov_land_swamp",
                Rune.Berkano,
                null,
                new StoneValue[] {
                    new StoneValue("HealthRegen", 50f, 300f, "How much faster your health comes back, in percent."),
                }, Gift("Iron", 10, "Guck", 5)),

            new Stone("Skadi", StoneKind.Always,
                Heightmap.Biome.Mountain,
                "ssov_land_mountain",
                Rune.Isa,
                null,
                new StoneValue[] {
                    new StoneValue("ColdLess", 50f, 100f, "How much of the cold's and freezing's penalties it takes away, in percent."),
                    new StoneValue("FrostResistant", 1f, 1f, "1: you are resistant to frost damage (and the cold can't freeze you, only chill you, as with a frost resistance mead). 0: no."),
                }, Gift("Silver", 10, "WolfPelt", 3)),

            new Stone("Heimdall", StoneKind.Always,
                Heightmap.Biome.Mountain,
                "ssov_land_mountain",
                Rune.Algiz,
                null,
                new StoneValue[] {
                    new StoneValue("Range", 40f, 150f, "How far away (metres) an enemy coming for you shows on the minimap."),
                }, Gift("Silver", 10, "WolfPelt", 3)),

            new Stone("Thor", StoneKind.Always,
                Heightmap.Biome.Plains,
                "ssov_land_plains",
                Rune.Thurisaz,
                null,
                new StoneValue[] {
                    new StoneValue("CarryWeight", 100f, 1000f, "How much more you can carry."),
                }, Gift("BlackMetal", 10, "LoxPelt", 2)),

            new Stone("Baldr", StoneKind.Daily,
                Heightmap.Biome.Plains,
                "ssov_land_plains",
                Rune.Sowilo,
                null,
                new StoneValue[] {
                    new StoneValue("HealthLeft", 20f, 100f, "Once a day, a blow that would kill you leaves you with this much of your health (percent) instead."),
                    new StoneValue("UnharmedSeconds", 3f, 30f, "For how many seconds after that nothing can hurt you."),
                }, Gift("BlackMetal", 10, "LoxPelt", 2)),

            new Stone("Odin", StoneKind.Path,
                Heightmap.Biome.Mistlands,
                "ssov_land_mistlands",
                Rune.Ansuz,
                new Skills.SkillType[] { global::Skills.SkillType.ElementalMagic, global::Skills.SkillType.BloodMagic },
                new StoneValue[] { Gain() }, Gift("Eitr", 5, "BlackCore", 1)),

            new Stone("Freyja", StoneKind.Daily,
                Heightmap.Biome.Mistlands,
                "ssov_land_mistlands",
                Rune.Fehu,
                null,
                new StoneValue[] {
                    new StoneValue("Damage", 15f, 300f, "How much more damage you deal while her blessing lasts, in percent."),
                    new StoneValue("KillHeal", 10f, 100f, "How much of your max health (percent) each kill gives back while it lasts."),
                    new StoneValue("Seconds", 60f, 600f, "How long her blessing lasts."),
                }, Gift("Eitr", 5, "BlackCore", 1)),

            new Stone("Loki", StoneKind.Cost,
                Heightmap.Biome.AshLands,
                "ssov_land_ashlands",
                Rune.Kenaz,
                null,
                new StoneValue[] {
                    new StoneValue("SneakAttack", 50f, 300f, "How much harder your sneak attacks hit, in percent."),
                    new StoneValue("Quieter", 50f, 100f, "How much quieter you are while sneaking, in percent."),
                    new StoneValue("LessHealth", 20f, 90f, "The cost: how much less max health you have, in percent."),
                }, Gift("FlametalNew", 10, null, 0)),

            new Stone("Vidarr", StoneKind.Cost,
                Heightmap.Biome.DeepNorth,
                "ssov_land_deepnorth",
                Rune.Uruz,
                null,
                new StoneValue[] {
                    new StoneValue("MeleeDamage", 20f, 300f, "How much more damage your melee attacks deal, in percent."),
                    new StoneValue("WeakerBlock", 50f, 90f, "The cost: how much weaker your blocks are, in percent."),
                }, Gift("FrostCore", 3, "Frostwood", 10)),

            new Stone("Njord", StoneKind.Always,
                Shore,
                "ssov_land_coast",
                Rune.Laguz,
                null,
                new StoneValue[] {
                    new StoneValue("ShipSpeed", 10f, 100f, "How much faster a ship you steer sails, in percent."),
                    new StoneValue("SwimStamina", 50f, 100f, "How much less stamina swimming costs, in percent."),
                }, Gift("SerpentScale", 5, null, 0)),
        };
    }
}
