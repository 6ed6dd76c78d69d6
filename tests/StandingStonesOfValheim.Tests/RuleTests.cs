// The rules the jobs rest on, related cases grouped.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;
using static StandingStonesOfValheim.Tests.World;

namespace StandingStonesOfValheim.Tests
{
    /// <summary>
    /// Tests here run one at a time in one shared world, and each starts from the player that
    /// World.Fresh leaves, so any value a test changes by hand must be put back before it ends.
    /// </summary>
    public class RuleTests : InWorld
    {
        [Fact]
        public void StoneDataKeepsWorldValuesPerWorldReadsTheLegacyKeyAndResetsOnlyItsOwn()
        {
            // The key without a world suffix is the legacy form: LastDaily must still read 5 from
            // it, and SetLastDaily must replace it with a key ending in "@" plus the world UID.
            // "OtherMod" is a foreign key that Reset must not touch.
            Me.m_customData["SSoV_Daily_Freyja"] = "5";
            Me.m_customData["OtherMod"] = "x";
            Assert.Equal(5, StoneData.LastDaily(Me, "Freyja"));
            StoneData.SetLastDaily(Me, "Freyja", 7);
            Assert.False(Me.m_customData.ContainsKey("SSoV_Daily_Freyja"));
            Assert.Equal("7", Me.m_customData["SSoV_Daily_Freyja@" + ZNet.instance.GetWorldUID()]);
            // With the UID moved by one, the suffixed key no longer matches, so LastDaily gives
            // -1. The finally puts the UID back so later tests keep their own world.
            long uid = ZNet.instance.m_worldUID;
            ZNet.instance.m_worldUID = uid + 1;
            try { Assert.Equal(-1, StoneData.LastDaily(Me, "Freyja")); }
            finally { ZNet.instance.m_worldUID = uid; }
            // A legacy mark more than a day ahead is not this world's.
            Me.m_customData["SSoV_HelMarkUntil"] = (ZNet.instance.GetTimeSeconds() + EnvMan.instance.m_dayLengthSec * 2).ToString(System.Globalization.CultureInfo.InvariantCulture);
            // The legacy mark lies two day lengths ahead, more than a day, so MarkUntil ignores it
            // and gives 0.
            Assert.Equal(0, StoneData.MarkUntil(Me));
            StoneData.AddFound(Me, "Tyr");
            // A second AddFound of the same id returns false, so a stone is recorded only once.
            Assert.False(StoneData.AddFound(Me, "Tyr"));
            StoneData.Reset(Me);
            Assert.Empty(StoneData.Found(Me));
            // Only the foreign key survives Reset, which shows it removed the suffixed, legacy and
            // found keys alike. The next line removes it because the player carries over to the
            // next test.
            Assert.Equal(new[] { "OtherMod" }, Me.m_customData.Keys.ToArray());
            Me.m_customData.Remove("OtherMod");
        }

        [Fact]
        public void FlatJsonReadsEscapesAndRefusesBadInput()
        {
            var parsed = Texts.ParseFlatJson("\uFEFF{ \"a\": \"x\\ny\\t\\\"q\\\" \\u00e9\", \"a\": \"last\", \"b\": \"\" }");
            Assert.Equal("last", parsed["a"]);
            Assert.Equal("", parsed["b"]);
            Assert.Equal("x\ny\t\"q\" é", Texts.ParseFlatJson("{\"k\":\"x\\ny\\t\\\"q\\\" \\u00e9\"}")["k"]);
            Assert.Empty(Texts.ParseFlatJson(" { } "));
            // Each input must throw: empty text, an array, a non-string value, a trailing comma, a
            // missing colon and an unclosed object.
            foreach (string bad in new[] { "", "[]", "{\"a\": 1}", "{\"a\": \"b\",}", "{\"a\" \"b\"}", "{\"a\": \"b\"" })
                Assert.ThrowsAny<System.Exception>(() => Texts.ParseFlatJson(bad));
        }

        [Fact]
        public void CommandsThatTellWhereOrChangeTheWorldNeedCheats()
        {
            // devcommands toggles cheats. Fresh leaves them on, so this turns them off, and the
            // finally turns them back on.
            Do("devcommands");
            try
            {
                // With cheats off, goto, placestones and findall refuse, while ssov_info still
                // reports counts.
                Assert.Contains("This command needs devcommands.", Do("ssov_goto Tyr"));
                Assert.Contains("This command needs devcommands.", Do("ssov_placestones"));
                Assert.Contains("Cheats are off", Do("ssov_findall"));
                Assert.Contains("Tyr: 3 in the world", Do("ssov_info"));
            }
            finally { Do("devcommands"); }
        }

        [Fact]
        public void ExistingWorldsPutsStonesInTheirBiomeSpacedApartAndNotInTakenZones()
        {
            var zones = ZoneSystem.instance;
            // All Skadi stones are removed first and the remaining keys snapshotted, so only what
            // placestones adds shows as new.
            foreach (var key in zones.m_locationInstances.Where(p => p.Value.m_location.m_prefabName == "SSoV_Skadi").Select(p => p.Key).ToList())
                zones.m_locationInstances.Remove(key);
            var before = zones.m_locationInstances.Keys.ToList();
            Do("ssov_placestones", "wait 5");
            var added = zones.m_locationInstances.Where(p => !before.Contains(p.Key)).ToList();
            // Three new Skadi stones must each lie in Mountain and be at least StoneSpacing apart,
            // measured on x and z, from every other SSoV_ location. Matching the exact position
            // only skips the stone itself.
            Assert.Equal(3, added.Count);
            foreach (var pair in added)
            {
                Assert.Equal("SSoV_Skadi", pair.Value.m_location.m_prefabName);
                Assert.Equal(Heightmap.Biome.Mountain, WorldGenerator.instance.GetBiome(pair.Value.m_position));
                foreach (var other in zones.GetLocationList().Where(i => i.m_location.m_prefabName.StartsWith("SSoV_") && !i.m_position.Equals(pair.Value.m_position)))
                    Assert.True(new Vector2(other.m_position.x - pair.Value.m_position.x, other.m_position.z - pair.Value.m_position.z).magnitude >= Plugin.StoneSpacing.Value);
            }
        }

        private static string Hint(string touched, Vector3 at)
        {
            // Waits before asking, then returns only what the game printed during the following
            // second.
            Do("wait 3");
            Hints.Ask(Stone.Find(touched), at);
            return Do("wait 1");
        }

        [Fact]
        public void HintsNameDirectionAndBandPreferTheSameLandAndSayWhenNoneIsLeft()
        {
            // All stones but Tyr and Eir are marked found, so a hint can point only at those two.
            foreach (Stone stone in Stone.All) if (stone.Id != "Tyr" && stone.Id != "Eir") StoneData.AddFound(Me, stone.Id);
            Vector3 tyr = ZoneSystem.instance.GetLocationList().First(i => i.m_location.m_prefabName == "SSoV_Tyr").m_position;
            // 100 south of Tyr gives north; 100 east and 100 north gives southwest. Both are about
            // 141 or less away, inside the under-700 band.
            Assert.Contains("to the north, not far away", Hint("Tyr", tyr + new Vector3(0f, 0f, -100f)));
            Assert.Contains("to the southwest, not far away", Hint("Tyr", tyr + new Vector3(100f, 0f, 100f)));
            // Touching a meadow stone next to Eir's swamp stone still points at the meadow's Tyr.
            Vector3 eir = ZoneSystem.instance.GetLocationList().First(i => i.m_location.m_prefabName == "SSoV_Eir").m_position;
            float toTyr = ZoneSystem.instance.GetLocationList().Where(i => i.m_location.m_prefabName == "SSoV_Tyr").Min(i => Vector3.Distance(i.m_position, eir));
            // The bands are under 700, under 2000, then beyond. For example, a nearest Tyr 1500
            // away expects "some way off". Eir itself sits at distance 0, so the hint must skip it
            // for a Tyr.
            string far = toTyr < 700f ? "not far away" : toTyr < 2000f ? "some way off" : "far away";
            Assert.Contains(far, Hint("Bragi", eir));
            StoneData.AddFound(Me, "Tyr");
            StoneData.AddFound(Me, "Eir");
            Assert.Contains("No stone is left for you to find in this world.", Hint("Tyr", tyr));
        }

        [Fact]
        public void DailyPowersComeBackTheNextDay()
        {
            Choose("Freyja");
            // The first H uses today's power, so a second one the same day answers "already".
            // NextDay moves net time just past the next day boundary.
            Do("key H");
            Assert.Contains("already", Do("key H"));
            NextDay();
            Assert.Contains("Freyja blesses you.", Do("key H"));
            Choose("Baldr");
            Assert.Contains("Baldr turns", Do("hit 1000", "wait 4"));
            NextDay();
            Assert.Contains("Baldr turns", Do("hit 1000"));
            Choose("Tyr");
            Assert.Contains("Your stone has no power to call.", Do("key H"));
        }

        [Fact]
        public void AltarRefusesInAWardAndBindsFreeWithNoCostCheat()
        {
            // A Rune Altar is built and a ward placed around it. Using the altar inside the ward
            // is refused and the panel stays closed.
            Do("ssov_goto Tyr", "use", "key Escape", "give Stone 20", "give Wood 10", "build Rune Altar", "ward");
            Assert.Contains("This area is protected.", Do("use"));
            Assert.False(AltarPanel.IsOpen);
            foreach (PrivateArea ward in PrivateArea.m_allAreas.ToArray()) if (ward != null) Object.DestroyImmediate(ward.gameObject);
            // Once the ward is gone, free placement lets click 0 bind Tyr without paying. The
            // finally turns it off again.
            Me.m_noPlacementCost = true;
            try
            {
                Do("use", "click 0");
                Assert.True(StoneData.HasBound(Me, "Tyr"));
                Do("key Escape");
                Assert.False(AltarPanel.IsOpen);
            }
            finally { Me.m_noPlacementCost = false; }
        }

        [Fact]
        public void EachStonesEffectGivesItsOwnValues()
        {
            Choose("Eir");
            Me.SetHealth(10f);
            Do("wait 2");
            // Eir starts at 10 health and must be at about 13 after two seconds.
            Assert.InRange(Me.GetHealth(), 12.9f, 13.3f);
            Choose("Frigg");
            Assert.Contains("speed 4.50", Do("run", "status", "run"));
            Me.Eat("Bread", 10f, 20f, 0f, 100f);
            Do("wait 3");
            Assert.InRange(Me.m_foods[0].m_time, 97.9f, 98.1f);
            Choose("Loki");
            Assert.Contains("noise 5.0 of 10", Do("sneak", "status", "sneak"));
            // The bread adds 10 to the base 25, and Loki takes a fifth off: (25 + 10) × 0.8 = 28.
            Assert.Equal((25f + 10f) * 0.8f, Me.GetMaxHealth(), 1);
            Choose("Njord");
            Assert.Contains("swim stamina 5.0 of 10", Do("status"));
            Assert.Contains("Sail force 0.110, rowing force 0.550", Do("sail"));
            Choose("Skadi");
            Assert.Contains("takes 5.0 damage", Do("hit 10 frost"));
            Do("effect Cold");
            Assert.Equal(0.75f, ((SE_Stats)Me.GetSEMan().GetStatusEffects().First(e => e.name == "Cold")).m_healthRegenMultiplier, 3);
            Choose("Bragi");
            Do("rest 2");
            // Bragi's Rested lasts (300 + 60) × 1.5 = 540 seconds.
            Assert.Equal((300f + 60f) * 1.5f, Me.GetSEMan().GetStatusEffects().First(e => e.name == "Rested").m_ttl, 1);
            Choose("Vidarr");
            Assert.Contains("blocks with power 3.0", Do("give ShieldWood", "hit 10 block"));
            Assert.Contains("for 12.0", Do("spawn 2", "attack Swords 10"));
            // Vidarr raises sword damage from 10 to 12 but leaves bows at 10.
            Assert.Contains("for 10.0", Do("attack Bows 10"));
            Choose("Hel");
            Me.SetHealth(Me.GetMaxHealth());
            Assert.Contains("for 10.0", Do("attack Swords 10"));
            Me.SetHealth(5f);
            // Hel leaves a hit at 10 when health is full; at 5 health the same hit does 14.
            Assert.Contains("for 14.0", Do("attack Swords 10"));
        }
    }
}
