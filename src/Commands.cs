/*
 * Registers five console commands when the game's terminal initialises, and carries the
 * server-only ones over a routed RPC. Info, goto and placestones run directly when this process is
 * the server. On a client, Ask packs the command, its argument, the player's position and this
 * character's found stones into a request to the server peer. OnRequest checks that the sender is
 * an admin, computes the result with InfoLines, GotoTarget or ExistingWorlds.RunNow, and replies
 * through Answer. OnAnswer prints the reply and teleports for goto; the static pending field links
 * each answer to the last request. RegisterRpcs has to run before either side can handle these
 * calls.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace StandingStonesOfValheim
{
  // Command line access for building and testing worlds:
  //
  //   ssov_goto [stone]  teleport to a standing stone (with a name: the closest of that kind,
  //                      else the closest one this character has not found)
  //   ssov_info          list the world's standing stones, how many and how far away
  //   ssov_placestones   as on a world's first start with the mod, also in already explored land
  //   ssov_reset         this character forgets every standing stone
  //   ssov_findall       this character has found every standing stone
  //
  // The answer to goto, info and placestones needs to be run on the server, so console commands
  // are sent there by a routed RPC (the answer comes back the same way).

  [HarmonyPatch(typeof(Terminal), nameof(Terminal.InitTerminal))]
  static class Commands
  {
    static void Postfix()
    {
      // Prints this character's chosen, found and bound stones locally, then the per-kind list,
      // which on a client has to come from the server.
      new Terminal.ConsoleCommand("ssov_info", "- StandingStonesOfValheim: how many of each standing stone this " +
                                               "world has, and which ones you have found",
        delegate(Terminal.ConsoleEventArgs args)
        {
          Player player = Player.m_localPlayer;
          if (player != null)
          {
            Stone active = StoneData.Active(player);
            args.Context.AddString("Chosen: " + (active != null ? active.Id : "none")
              + ". Found: " + Join(StoneData.Found(player))
              + ". Bound to the altar: " + Join(StoneData.Bound(player)) + ".");
          }

          // With no local player, distances are measured from the world origin.
          Vector3 from = player != null ? player.transform.position : Vector3.zero;
          if (IsServer())
          {
            foreach (string line in InfoLines(from))
            {
              args.Context.AddString(line);
            }
          }
          else
          {
            Ask(args.Context, "info", "", from);
          }
        });

      new Terminal.ConsoleCommand("ssov_goto", "[stone] - StandingStonesOfValheim: teleport to the closest " +
                                               "standing stone of that god, or without a name to the " +
                                               "closest one you haven't found",
        delegate(Terminal.ConsoleEventArgs args)
        {
          Player player = Player.m_localPlayer;
          if (player == null)
          {
            return;
          }

          // The first argument is the stone's name; an empty name means the closest stone not yet
          // found.
          string name = args.Length > 1 ? args[1] : "";
          // A client sends the request without checking devcommands here; on the server, OnRequest
          // checks for an admin instead.
          if (!IsServer())
          {
            Ask(args.Context, "goto", name, player.transform.position);
            return;
          }

          if (!NeedsCheats(args.Context))
          {
            return;
          }

          string line;
          // This character's found list decides which stones are skipped when no name was given.
          bool ok = GotoTarget(name, StoneData.Found(player), player.transform.position, out Vector3 target, out line);
          args.Context.AddString(line);
          if (ok)
          {
            TeleportNear(player, target);
          }
        },
        false, false, false, false, false, false,
        () => Stone.Placed().Select(stone => stone.Id).ToList());

      new Terminal.ConsoleCommand("ssov_placestones", "- StandingStonesOfValheim: add the stones this world is " +
                                                      "missing now (as on a world's first start with the mod, " +
                                                      "also in explored land); single player, the host or a " +
                                                      "server admin",
        delegate(Terminal.ConsoleEventArgs args)
        {
          if (!IsServer())
          {
            // Placestones needs no position, so zero is sent.
            Ask(args.Context, "placestones", "", Vector3.zero);
            return;
          }

          if (!NeedsCheats(args.Context))
          {
            return;
          }

          args.Context.AddString("Looking for missing stones; the result follows here and in the log.");
          // The console is captured so that every text RunNow reports through the callback is
          // printed here.
          Terminal context = args.Context;
          ExistingWorlds.RunNow(text => context.AddString(text));
        });

      new Terminal.ConsoleCommand("ssov_reset", "- StandingStonesOfValheim: this character forgets every " +
                                                "standing stone (for testing)",
        delegate(Terminal.ConsoleEventArgs args)
        {
          if (Player.m_localPlayer == null)
          {
            return;
          }

          StoneData.Reset(Player.m_localPlayer);
          // Effects are applied again right after the reset, so the character's effects follow the
          // cleared data.
          StoneEffects.Apply(Player.m_localPlayer);
          args.Context.AddString("Forgot every standing stone.");
        },
        isCheat: true);

      new Terminal.ConsoleCommand("ssov_findall", "- StandingStonesOfValheim: this character has found every " +
                                                  "standing stone (for testing)",
        delegate(Terminal.ConsoleEventArgs args)
        {
          if (Player.m_localPlayer == null)
          {
            return;
          }

          // Every stone in Stone.All is added, whether or not the world has one placed.
          foreach (Stone stone in Stone.All)
          {
            StoneData.AddFound(Player.m_localPlayer, stone.Id);
          }
          args.Context.AddString("Found every standing stone.");
        },
        isCheat: true);
    }

    static string Join(List<string> ids)
    {
      // For example, ["a", "b"] gives "a, b", and an empty list gives "none".
      return ids.Count == 0 ? "none" : string.Join(", ", ids.ToArray());
    }

    static bool IsServer()
    {
      // ZoneSystem is checked too, because InfoLines and GotoTarget read its location list; on a
      // client or before a world loads this is false.
      return ZoneSystem.instance != null && ZNet.instance != null && ZNet.instance.IsServer();
    }

    // Telling which stone stands where, and changing the world, needs devcommands.
    static bool NeedsCheats(Terminal context)
    {
      if (context.IsCheatsEnabled())
      {
        return true;
      }

      context.AddString("This command needs devcommands.");
      return false;
    }

    // One line per kind that is in the world, closest one first; needs the server's location list.
    static List<string> InfoLines(Vector3 from)
    {
      // Kinds with no instance in the world get no line.
      var lines = new List<string>();
      List<ZoneSystem.LocationInstance> all = Instances(null);
      if (all.Count == 0)
      {
        lines.Add("This world has no standing stones yet. With PlaceInExistingWorlds on they are added " +
                  "a little after the world loads; ssov_placestones (devcommands) adds them now.");
        return lines;
      }

      foreach (Stone stone in Stone.All)
      {
        List<ZoneSystem.LocationInstance> instances = Instances(stone);
        if (instances.Count == 0)
        {
          continue;
        }

        // Sorting puts the closest instance at index 0; only its distance is printed. For example,
        // instances 120 m and 40.4 m away give "2 in the world, closest 40 m away".
        instances.Sort((a, b) => Distance(a, from).CompareTo(Distance(b, from)));
        lines.Add(stone.Id + ": " + instances.Count + " in the world, closest "
          + Distance(instances[0], from).ToString("0", CultureInfo.InvariantCulture) + " m away");
      }

      lines.Add("Teleport to one: ssov_goto [stone] (needs devcommands)");
      return lines;
    }

    // The target for a goto: with a name the closest of that kind, without one the closest stone
    // this character has not found. The message says which.
    static bool GotoTarget(string name, List<string> found, Vector3 from, out Vector3 target, out string line)
    {
      target = Vector3.zero;
      Stone only = null;
      if (!string.IsNullOrEmpty(name))
      {
        // Matching ignores case, and if several ids matched, the last one in Stone.All would win.
        foreach (Stone stone in Stone.All)
        {
          if (string.Equals(stone.Id, name, System.StringComparison.OrdinalIgnoreCase))
          {
            only = stone;
          }
        }

        if (only == null)
        {
          line = "Unknown stone " + name + ".";
          return false;
        }
      }

      bool any = false;
      ZoneSystem.LocationInstance best = default(ZoneSystem.LocationInstance);
      // With only null, Instances returns every stone. ByLocation is not null here, because
      // Instances kept only locations that map to a stone.
      foreach (ZoneSystem.LocationInstance instance in Instances(only))
      {
        Stone stone = Stone.ByLocation(instance.m_location.m_prefabName);
        if (only == null && found.Contains(stone.Id))
        {
          continue;
        }

        // On the first instance, any is false, so the default best is never compared.
        if (!any || Distance(instance, from) < Distance(best, from))
        {
          best = instance;
        }
        any = true;
      }

      if (!any)
      {
        line = only == null ? "You have found every stone this world has."
          : "This world has no " + only.Id + " stone.";
        return false;
      }

      target = best.m_position;
      // The message names the location's prefab, not the stone id.
      line = "Teleporting " + Distance(best, from).ToString("0", CultureInfo.InvariantCulture)
        + " m to " + best.m_location.m_prefabName + ".";
      return true;
    }

    static void TeleportNear(Player player, Vector3 p)
    {
      // The player lands 6 m off the stone on x and z and 1 m above its position, beside it rather
      // than on its exact point.
      player.TeleportTo(new Vector3(p.x + 6f, p.y + 1f, p.z + 6f), player.transform.rotation, true);
    }

    // The routed RPC pair.
    const string RequestRpc = "SSoV_Command";
    const string AnswerRpc = "SSoV_CommandAnswer";

    /// <summary>
    /// The server peer id is read by reflection; if the method is not found, this is null, and Ask
    /// and OnAnswer do nothing but refuse or drop.
    /// </summary>
    static readonly MethodInfo serverPeerId = AccessTools.Method(typeof(ZRoutedRpc), "GetServerPeerID");

    /// <summary>
    /// The command this client last asked the server for; null means no answer is expected.
    /// </summary>
    static string pending;

    internal static void RegisterRpcs()
    {
      ZRoutedRpc.instance.Register<ZPackage>(RequestRpc, OnRequest);
      ZRoutedRpc.instance.Register<ZPackage>(AnswerRpc, OnAnswer);
    }

    static long ServerPeer()
    {
      return (long)serverPeerId.Invoke(ZRoutedRpc.instance, null);
    }

    static void Ask(Terminal context, string command, string arg, Vector3 from)
    {
      if (ZNet.instance == null || ZRoutedRpc.instance == null || serverPeerId == null)
      {
        context.AddString("Where the stones are is only known on the server.");
        return;
      }

      // Set before sending, so that the answer is accepted when it arrives.
      pending = command;
      var package = new ZPackage();
      package.Write(command);
      package.Write(arg);
      package.Write(from);
      Player player = Player.m_localPlayer;
      package.Write(player != null ? string.Join(",", StoneData.Found(player).ToArray()) : "");
      ZRoutedRpc.instance.InvokeRoutedRPC(ServerPeer(), RequestRpc, package);
      context.AddString("Asking the server...");
    }

    // Running on the game host or a dedicated server; only for its admins.
    static void OnRequest(long sender, ZPackage request)
    {
      // The reads must follow Ask's write order: command, argument, position, found list.
      if (!IsServer())
      {
        return;
      }
      string command = request.ReadString();
      string arg = request.ReadString();
      Vector3 from = request.ReadVector3();
      var found = new List<string>(request.ReadString().Split(','));

      // A sender who is not an admin gets only a refusal, with the teleport flag false.
      if (!IsAdmin(sender))
      {
        Answer(sender, "Only a server admin can ask the server where the stones are.", false, Vector3.zero);
        return;
      }

      Plugin.Log.LogInfo("Console command ssov_" + command + " from admin " + sender);
      // A command name not listed here gets no answer.
      switch (command)
      {
        case "info":
          Answer(sender, string.Join("\n", InfoLines(from).ToArray()), false, Vector3.zero);
          break;

        case "goto":
          Vector3 target;
          string message;
          bool ok = GotoTarget(arg, found, from, out target, out message);
          Answer(sender, message, ok, target);
          break;

        case "placestones":
          Answer(sender, "Looking for missing stones; the result follows here and in the server's log.", false, Vector3.zero);
          // Each text RunNow reports goes back as its own answer, which is why OnAnswer keeps
          // placestones pending.
          ExistingWorlds.RunNow(text => Answer(sender, text, false, Vector3.zero));
          break;
      }
    }

    static bool IsAdmin(long sender)
    {
      ZNetPeer peer = ZNet.instance.GetPeer(sender);
      // Admin status is looked up by the host name of the peer's socket; a missing peer, RPC or
      // socket counts as not admin.
      return peer != null && peer.m_rpc != null && peer.m_rpc.GetSocket() != null
        && ZNet.instance.IsAdmin(peer.m_rpc.GetSocket().GetHostName());
    }

    static void Answer(long to, string text, bool teleport, Vector3 target)
    {
      if (ZRoutedRpc.instance == null)
      {
        return;
      }
      // The fields are written in the order OnAnswer reads them: text, teleport flag, target. Only
      // a successful goto sets the flag.
      var answer = new ZPackage();
      answer.Write(text);
      answer.Write(teleport);
      answer.Write(target);
      ZRoutedRpc.instance.InvokeRoutedRPC(to, AnswerRpc, answer);
    }

    // On the client.
    static void OnAnswer(long sender, ZPackage answer)
    {
      // Answers are dropped unless a request is pending and the sender is the server peer.
      if (pending == null || serverPeerId == null || ZRoutedRpc.instance == null || sender != ServerPeer())
      {
        return;
      }
      string text = answer.ReadString();
      bool teleport = answer.ReadBool();
      Vector3 target = answer.ReadVector3();

      if (Console.instance != null)
      {
        // Info's lines were joined with "\n" on the server and are split back here, one console
        // line each.
        foreach (string line in text.Split('\n'))
        {
          Console.instance.AddString(line);
        }
      }
      // The teleport flag is acted on only when the last request was goto.
      if (teleport && pending == "goto" && Player.m_localPlayer != null)
      {
        TeleportNear(Player.m_localPlayer, target);
      }
      // Placestones stays pending, so its later answers are still shown; any other command is
      // cleared after its first answer.
      if (pending != "placestones")
      {
        pending = null;
      }
    }

    // Which of the loaded locations are standing stones, and which kind (all of them when no kind
    // is given); needs the server's location list.
    internal static List<ZoneSystem.LocationInstance> Instances(Stone only = null)
    {
      var list = new List<ZoneSystem.LocationInstance>();
      foreach (ZoneSystem.LocationInstance instance in ZoneSystem.instance.GetLocationList())
      {
        // Locations without a definition are skipped; ByLocation returning null means the location
        // is not a standing stone.
        if (instance.m_location == null)
        {
          continue;
        }
        Stone stone = Stone.ByLocation(instance.m_location.m_prefabName);
        if (stone != null && (only == null || only == stone))
        {
          list.Add(instance);
        }
      }
      return list;
    }

    internal static float Distance(ZoneSystem.LocationInstance instance, Vector3 from)
    {
      Vector3 p = instance.m_position;
      // Only horizontal distance counts: a stone at (3, 100, 4) is 5 m from the origin, whatever
      // its height.
      return new Vector2(p.x - from.x, p.z - from.z).magnitude;
    }
  }
}
