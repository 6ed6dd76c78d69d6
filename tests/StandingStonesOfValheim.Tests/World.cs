// One world for all tests, started by the host's part (example/Host.cs) as the game starts it;
// each test types console lines as a player would and reads what the game shows.
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace StandingStonesOfValheim.Tests
{
    // A test class on this base starts each test with a fresh player.
    public abstract class InWorld
    {
        protected InWorld() { World.Fresh(); }
    }

    internal static class World
    {
        internal static string Data;
        internal static int Port;
        private static bool started;

        internal static Player Me { get { return Player.m_localPlayer; } }

        internal static void Start()
        {
            if (started) return;
            started = true;
            Data = Path.Combine(Path.GetTempPath(), "ssov-tests-" + Guid.NewGuid().ToString("N"));
            // A translation file shipped next to the mod, read when the plug-in loads.
            string folder = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "Translations", "Norsk");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "ssov.json"), "{ \"ssov_tyr\": \"Tyrs stein\" }");
            string log = Capture(() => Host.Start(new Host.Options { Data = Data, Seed = 12345, Listen = 0, Admin = "Astrid" }));
            Port = int.Parse(Regex.Match(log, @"Listening on port (\d+)").Groups[1].Value);
            Do("wait 0.5", "devcommands");
        }

        internal static string Capture(Action action)
        {
            TextWriter old = System.Console.Out;
            var text = new StringWriter();
            System.Console.SetOut(text);
            try { action(); } finally { System.Console.SetOut(old); }
            return text.ToString();
        }

        // Types each line into the console, a frame apart, and returns what the game printed.
        internal static string Do(params string[] lines)
        {
            Start();
            return Capture(() =>
            {
                foreach (string line in lines) { global::Console.instance.TryRunCommand(line); Engine.Tick(0.05f); }
            });
        }

        // A player with no stones, full health, no effects and empty hands, at the origin by day.
        internal static void Fresh()
        {
            Start();
            if (Me == null || Me.IsDead()) Do("wait 4");
            Do("key Escape", "ssov_reset", "walk 0 0");
            Me.GetSEMan().GetStatusEffects().Clear();
            Me.GetInventory().GetAllItems().Clear();
            Me.m_foods.Clear();
            Me.UpdateFood(0f, true);
            Me.SetHealth(Me.GetMaxHealth());
            Me.m_running = Me.m_crouching = false;
            Me.m_leftItem = null;
            Me.m_controlledShip = null;
            foreach (Character c in Character.s_characters.ToArray()) if (!(c is Player)) UnityEngine.Object.DestroyImmediate(c.gameObject);
            foreach (MonoBehaviour left in Engine.Behaviours.Where(b => b is TombStone || b is RuneAltarPiece)) UnityEngine.Object.DestroyImmediate(left.gameObject);
            foreach (PrivateArea ward in PrivateArea.m_allAreas.ToArray()) if (ward != null) UnityEngine.Object.DestroyImmediate(ward.gameObject);
            if (!global::Console.instance.IsCheatsEnabled()) Do("devcommands");
            NextDay();
            Engine.Tick(0.05f);
        }

        internal static void NextDay()
        {
            double day = EnvMan.instance.m_dayLengthSec;
            ZNet.instance.m_netTime = (Math.Floor(ZNet.instance.m_netTime / day) + 1) * day + 1;
        }

        // Stands at the closest copy of the stone, and chooses it.
        internal static string Choose(string id)
        {
            return Do("ssov_goto " + id, "use alt", "key Escape");
        }

        internal static float Number(string text, string pattern)
        {
            return float.Parse(Regex.Match(text, pattern).Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
