// One short test a job, each through the mod as the plug-in joins it and as a player acts.
using System.Diagnostics;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static StandingStonesOfValheim.Tests.World;

namespace StandingStonesOfValheim.Tests
{
    /// <summary>
    /// The tests share one world and one player, Me. Tests that change a config value, the
    /// language, the debug log or prefabs set them back in a finally block, so the next test sees
    /// the defaults.
    /// </summary>
    public class JobTests : InWorld
    {
        [Fact]
        public void PluginLoadWritesTheConfigAndUsesAChangedValue()
        {
            // The test checks only that each key and the Thor section header appear somewhere in
            // the config text. That text sits under BepInEx's config path, named by the GUID plus
            // .cfg.
            string cfg = File.ReadAllText(Path.Combine(BepInEx.Paths.ConfigPath, Plugin.Guid + ".cfg"));
            foreach (string key in new[] { "CopiesPerStone", "StoneSpacing", "PlaceInExistingWorlds", "DailyPowerKey", "DebugLog", "[Stone - Thor]", "CarryWeight" })
                Assert.Contains(key, cfg);
            // Binding the same section and key again hands back the entry the plug-in already
            // bound. The default and description given here take no effect, and the new value
            // reaches the plug-in.
            ConfigEntry<float> carry = Plugin.Instance.Config.Bind("Stone - Thor", "CarryWeight", 100f, "");
            carry.Value = 250f;
            // Thor gives 400 carry at the default 100, as the next test checks, so carry is 300
            // plus the setting: with 250 it reads 300 + 250 = 550. The finally puts 100 back
            // because later tests expect 400.
            try { Choose("Thor"); Assert.Equal(550f, Number(Do("status"), @"carry (\d+)")); }
            finally { carry.Value = 100f; }
        }

        [Fact]
        public void NewWorldHoldsEachStoneInItsBiomeAndSpacedApart()
        {
            // Only instances whose prefab name maps to a stone through Stone.ByLocation are kept;
            // the world's other locations are ignored.
            var stones = ZoneSystem.instance.GetLocationList().Where(i => Stone.ByLocation(i.m_location.m_prefabName) != null).ToList();
            foreach (Stone stone in Stone.All)
            {
                var copies = stones.Where(i => Stone.ByLocation(i.m_location.m_prefabName) == stone).ToList();
                // Each stone must have exactly the configured number of copies. GenerateLocations
                // stops after its attempt limit, so a biome too rare for the seed fails here.
                Assert.Equal(Plugin.CopiesPerStone.Value, copies.Count);
                foreach (var copy in copies)
                    Assert.NotEqual(Heightmap.Biome.None, WorldGenerator.instance.GetBiome(copy.m_position) & (stone.Biome | (stone.Coast ? Heightmap.Biome.Ocean : 0)));
            }
            // Pairs are compared on x and z only, so height differences do not count toward the
            // spacing. a.Equals(b) skips comparing an instance with itself.
            foreach (var a in stones) foreach (var b in stones)
                    if (!a.Equals(b)) Assert.True(new Vector2(a.m_position.x - b.m_position.x, a.m_position.z - b.m_position.z).magnitude >= Plugin.StoneSpacing.Value);
            // StoneClearing: 13 m from a stone is cleared, beyond the location's own 12 m.
            Vector3 at = stones[0].m_position + new Vector3(13f, 0f, 0f);
            // InsideClearArea measures distance against each clearing location's m_exteriorRadius.
            // This passes only if some location with m_clearArea set has an exterior radius over
            // 13 around that point. stones[0] throws if no stone was placed.
            Assert.True(ZoneSystem.instance.InsideClearArea(at));
        }

        [Fact]
        public void ExistingWorldGetsItsMissingStonesOutsideZonesHoldingLocations()
        {
            var zones = ZoneSystem.instance;
            // Dropping every Tyr instance makes the world look like one made without Tyr's stones.
            var removed = zones.m_locationInstances.Where(p => Stone.ByLocation(p.Value.m_location.m_prefabName) == Stone.Find("Tyr")).Select(p => p.Key).ToList();
            foreach (var key in removed) zones.m_locationInstances.Remove(key);
            // Snapshot of which location sits in each remaining zone, to prove afterwards that
            // none was moved or replaced.
            var taken = zones.m_locationInstances.ToDictionary(p => p.Key, p => p.Value.m_location.m_prefabName);
            string said = Do("ssov_placestones", "wait 5");
            // The reply must report three added, and the world must then hold three SSoV_Tyr
            // instances, the same count ssov_info reports for Tyr.
            Assert.Contains("added 3 stones", said);
            Assert.Equal(3, zones.GetLocationList().Count(i => i.m_location.m_prefabName == "SSoV_Tyr"));
            // Indexing throws if a zone lost its location. So this fails when a taken zone is
            // emptied, not only when it gets a different location.
            foreach (var pair in taken) Assert.Equal(pair.Value, zones.m_locationInstances[pair.Key].m_location.m_prefabName);
            // After placing, the world must carry ExistingWorlds.DoneKey among its global keys.
            Assert.True(zones.GetGlobalKey(ExistingWorlds.DoneKey));
        }

        [Fact]
        public void ConsoleCommandsAnswerOnTheServerAndFromAnAdminClientOnly()
        {
            string info = Do("ssov_info");
            Assert.Contains("Tyr: 3 in the world", info);
            Assert.Contains("Teleporting", Do("ssov_goto Bragi"));
            Assert.Contains("Unknown stone Nobody", Do("ssov_goto Nobody"));
            // Astrid and Bjorn each run as a separate client process. The same command answers for
            // Astrid and is refused for Bjorn, so only Astrid is expected to hold admin rights on
            // this server.
            Assert.Contains("Tyr: 3 in the world", Client("Astrid", "ssov_info"));
            Assert.Contains("Only a server admin", Client("Bjorn", "ssov_info"));
        }

        // Runs the example as a client on this machine while this world ticks.
        internal static string Client(string name, string line)
        {
            // Starts the assembly that holds Host under dotnet with a data folder per player name,
            // so each client keeps a separate profile. It connects to this world's port on
            // localhost.
            string dll = typeof(Host).Assembly.Location;
            var start = new ProcessStartInfo("dotnet", "\"" + dll + "\" --data \"" + Path.Combine(Data, name) + "\" --connect localhost:" + Port + " --player " + name)
            { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
            using (Process client = Process.Start(start))
            {
                var output = new System.Text.StringBuilder();
                // Output lines arrive on another thread, so the appends and the final read share a
                // lock on the builder.
                client.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
                client.BeginOutputReadLine();
                // The client reads its script from standard input: a short wait, the command, a
                // wait for the answer, then quit.
                client.StandardInput.WriteLine("wait 0.5");
                client.StandardInput.WriteLine(line);
                client.StandardInput.WriteLine("wait 2");
                client.StandardInput.WriteLine("quit");
                var clock = Stopwatch.StartNew();
                // The server runs in this process, so it must be ticked while the client waits or
                // no reply arrives. Each pass advances game time by 0.05 s but sleeps about 20 ms.
                // Ticking stops after 40 s of wall time.
                while (!client.HasExited && clock.Elapsed.TotalSeconds < 40) { Engine.Tick(0.05f); System.Threading.Thread.Sleep(20); }
                client.WaitForExit();
                lock (output) return output.ToString();
            }
        }

        [Fact]
        public void StandingStoneIsReadChosenAndRemembered()
        {
            string shown = Do("ssov_goto Tyr", "look 12");
            // The hover text must name the stone and show the E key in yellow bold.
            Assert.Contains("Standing Stone of Tyr | [<color=yellow><b>E</b></color>] Read", shown);
            shown = Do("use");
            Assert.Contains("Tyr gave his hand", shown);
            Assert.Contains("You found the Standing Stone of Tyr.", shown);
            Assert.Contains("You chose the Standing Stone of Tyr.", Do("use alt"));
            Game.instance.SavePlayerProfile();
            // After a save, a death and a respawn, StoneData must still report Tyr as both the
            // active stone and a found one.
            Do("die", "wait 4");
            Assert.Equal("Tyr", StoneData.Active(Me).Id);
            Assert.Contains("Tyr", StoneData.Found(Me));
        }

        [Fact]
        public void HintNamesTheWayToTheNearestUnfoundStone()
        {
            string shown = Do("wait 3", "ssov_goto Tyr", "use", "key Escape", "wait 1");
            // Any of eight compass directions and three distance words is accepted, so the test
            // does not depend on where the seed put the other stones.
            Assert.Matches("Another stone stands to the (north|northeast|east|southeast|south|southwest|west|northwest), (not far away|some way off|far away)", shown);
        }

        [Fact]
        public void ChosenStonesEffectChangesThePlayerAndOutlastsDeath()
        {
            Choose("Thor");
            // Thor's carry of 400 must hold both before and after a death and respawn.
            Assert.Equal(400f, Number(Do("status"), @"carry (\d+)"));
            Do("die", "wait 4");
            Assert.Equal(400f, Number(Do("status"), @"carry (\d+)"));
            Choose("Tyr");
            Do("spawn 3");
            // The same attack of 1 raises Swords by 1.25 and Run by 1.00. So Tyr's bonus scales
            // only sword gains, by a quarter.
            Assert.Contains("Swords skill raised by 1.25", Do("attack Swords 1"));
            Assert.Contains("Run skill raised by 1.00", Do("attack Run 1"));
        }

        [Fact]
        public void HeimdallPinsAnEnemyComingAndDropsItWhenItDies()
        {
            Choose("Heimdall");
            Do("spawn 30", "wait 1");
            // One spawned enemy must add exactly one pin. After a 500 hit kills it, the count
            // drops to 0.
            Assert.Contains("1 pins", Do("pins"));
            Do("wait 6", "attack Swords 500", "wait 1");
            Assert.Contains("0 pins", Do("pins"));
        }

        [Fact]
        public void DailyKeyBlessesOnceADayAndAKillHealsWhileBlessed()
        {
            Choose("Freyja");
            Assert.Contains("Freyja blesses you.", Do("key H"));
            // A second press on the same game day is refused.
            Assert.Contains("Freyja has blessed you today already.", Do("key H"));
            Me.SetHealth(10f);
            Do("spawn 2", "attack Swords 500");
            // Health starts at 10, and a kill while blessed must add at least 2.5. The 0.01 allows
            // for float rounding, so 12.49 still passes.
            Assert.True(Me.GetHealth() >= 10f + 2.5f - 0.01f);
        }

        [Fact]
        public void BaldrWardsOffADeadlyBlowOnceADay()
        {
            Choose("Baldr");
            string said = Do("hit 1000");
            Assert.Contains("Baldr turns the deadly blow aside!", said);
            // The 1000 hit is turned aside, leaving health between 5 and 5.5.
            Assert.InRange(Me.GetHealth(), 5f, 5.5f);
            Do("hit 1000");
            // A second deadly hit straight after still leaves the player alive, while one four
            // seconds later kills. So the protection lasts only briefly after the ward fires, and
            // the ward does not fire again.
            Assert.False(Me.IsDead());
            Do("wait 4", "hit 1000");
            Assert.True(Me.IsDead());
        }

        [Fact]
        public void HelsMarkComesWithDeathAndGoesAtTheGrave()
        {
            Choose("Hel");
            Vector3 grave = Me.transform.position;
            Do("die", "wait 4");
            Assert.True(HelMark.IsMarked(Me));
            // After respawn the mark cuts max health to three quarters: 25 × 0.75 = 18.75,
            // compared to two decimals.
            Assert.Equal(25f * 0.75f, Me.GetMaxHealth(), 2);
            // Standing where the player died and using there lifts the mark.
            Me.transform.position = grave;
            Assert.Contains("Hel's mark is lifted.", Do("use"));
            Assert.False(HelMark.IsMarked(Me));
        }

        [Fact]
        public void RuneAltarUnlocksBindsWithOfferingsAndChooses()
        {
            Do("give Stone 20", "give Wood 10");
            // Before any stone is found, the altar piece is unknown and cannot be built, even with
            // its materials at hand.
            Assert.Contains("You don't know that piece.", Do("build Rune Altar"));
            Do("ssov_goto Tyr", "use", "key Escape", "give Stone 20", "give Wood 10");
            Assert.Contains("Built Rune Altar", Do("build Rune Altar"));
            Do("use", "click 0");
            // The first click asks for the offering. Once 10 Flint and 5 DeerHide are in the
            // inventory, the same click binds Tyr and takes all the flint.
            Assert.Contains("You need 10 Flint, 5 DeerHide.", Do("panel"));
            Do("give Flint 10", "give DeerHide 5", "click 0");
            Assert.Contains("The Standing Stone of Tyr is bound to the altar.", Do("panel"));
            Assert.Equal(0, Me.GetInventory().CountItems("$item_flint"));
            Do("click 0");
            // A click after binding chooses the bound stone.
            Assert.Equal("Tyr", StoneData.Active(Me).Id);
            Do("walk 100 100");
            Assert.False(AltarPanel.IsOpen);
        }

        [Fact]
        public void TranslationsComeFromTheFileTheFolderAndTheOverrides()
        {
            Assert.Equal("Standing Stone of Tyr", Localization.instance.Localize("$ssov_tyr"));
            Do("language Norsk");
            Assert.Equal("Tyrs stein", Localization.instance.Localize("$ssov_tyr"));
            string folder = Path.Combine(Texts.OverrideFolder, "English");
            Directory.CreateDirectory(folder);
            // A JSON file in the English override folder replaces the English text once the
            // language is loaded again.
            File.WriteAllText(Path.Combine(folder, "mine.json"), "{ \"$ssov_tyr\": \"Stone of the One-Handed\" }");
            try
            {
                Do("language English");
                Assert.Equal("Stone of the One-Handed", Localization.instance.Localize("$ssov_tyr"));
            }
            finally { Directory.Delete(folder, true); Do("language English"); }
        }

        [Fact]
        public void CompendiumPageShowsItsWholeText()
        {
            Choose("Tyr");
            Plugin.DebugLog.Value = true;
            // Only the start of the 3000-character text is matched in the debug log line: Contains
            // needs just its first three x's.
            try { Assert.Contains("Compendium text is: xxx", Do("compendium " + new string('x', 3000))); }
            finally { Plugin.DebugLog.Value = false; }
            TextsDialog dialog = Engine.Behaviours.OfType<TextsDialog>().First();
            // TextMeshPro's Overflow mode lets text run past the area instead of cutting it, which
            // a long page needs.
            Assert.Equal(TMPro.TextOverflowModes.Overflow, dialog.m_textArea.overflowMode);
        }

        [Fact]
        public void StonesGlowAtNightCarryRunesAndLeanTheirProps()
        {
            Assert.Contains("ShieldSilver, SwordSilver, piece_groundtorch_wood", Do("ssov_goto Heimdall", "wait 1", "look 10"));
            // The nearest StandingStone is a child of the built location, so its parent is the
            // whole stone object.
            GameObject stone = Engine.Behaviours.OfType<StandingStone>().OrderBy(s => Vector3.Distance(s.transform.position, Me.transform.position)).First().transform.parent.gameObject;
            Assert.NotEmpty(stone.GetComponentsInChildren<RuneCarving>());
            Assert.NotEmpty(stone.GetComponentsInChildren<LeanOnStone>());
            Light light = stone.GetComponentInChildren<Light>(true);
            // Pushes the network clock 0.8 of a day length ahead. The assert after four seconds
            // expects the stone's light on and bright, and dim again after NextDay.
            ZNet.instance.m_netTime += EnvMan.instance.m_dayLengthSec * 0.8;
            Do("wait 4");
            Assert.True(light.enabled && light.intensity > 0.5f);
            NextDay();
            Do("wait 4");
            Assert.True(light.intensity < 0.5f);

            // Built again with a grip at the foot of Tyr's sword and a shield with no mesh.
            GameObject sword = PrefabManager.Instance.GetPrefab("SwordBronze");
            MeshFilter shield = PrefabManager.Instance.GetPrefab("ShieldWood").GetComponent<MeshFilter>();
            Mesh mesh = shield.sharedMesh;
            // An extra child named attach on the sword prefab, and a shield with no mesh, test
            // that RegisterLocations still builds every location.
            GameObject grip = new GameObject("attach");
            grip.transform.SetParent(sword.transform, false);
            shield.sharedMesh = null;
            int built = PrefabManager.Container().childCount;
            try
            {
                Assert.DoesNotContain("Could not build", Capture(StoneBuilder.RegisterLocations));
                // Containers added by this build come after the count taken above. So the new Tyr
                // is searched for among those only, not the one built at plug-in load.
                Transform tyr = Enumerable.Range(built, PrefabManager.Container().childCount - built).Select(PrefabManager.Container().GetChild).First(t => t.name == "SSoV_Tyr");
                Transform leaning = tyr.GetComponentsInChildren<MeshFilter>().First(f => f.gameObject.name == "SwordBronze").transform;
                // The sword's first child must sit lower than a point 0.6 up the sword's own y
                // axis, so the sword leans with that end down.
                Assert.True(leaning.GetChild(0).position.y < leaning.TransformPoint(new Vector3(0f, 0.6f, 0f)).y);
            }
            finally
            {
                // DestroyImmediate is needed because Destroy waits for the end of a frame. The
                // loop below tests childCount, which would never drop, so the loop would never
                // end.
                UnityEngine.Object.DestroyImmediate(grip);
                shield.sharedMesh = mesh;
                while (PrefabManager.Container().childCount > built) UnityEngine.Object.DestroyImmediate(PrefabManager.Container().GetChild(built).gameObject);
            }
        }
    }
}
