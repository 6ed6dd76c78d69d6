using System.Collections;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace StandingStonesOfValheim
{
    // Stranger's Gift points the way to the nearest stone the player has not found yet. Only the
    // server knows where the stones are, so the client sends the touched stone, its position and
    // the stones it has found; the server answers with a heading (one of eight) and a rough
    // distance (near, far or very far), or with "none left".
    internal static class Hints
    {
        private const string RequestRpc = "SSoV_HintRequest";
        private const string AnswerRpc = "SSoV_HintAnswer";
        /// <summary>
        /// Starts far in the past so the first request is never held back by the three-second
        /// limit.
        /// </summary>
        private static float lastAsked = -100f;
        private const float NearDistance = 700f;
        private const float FarDistance = 2000f;
        private static readonly string[] Directions = { "n", "ne", "e", "se", "s", "sw", "w", "nw" };

        // The server's peer id, read through reflection.
        private static readonly MethodInfo serverPeerId =
            AccessTools.Method(typeof(ZRoutedRpc), "GetServerPeerID");

        internal static void RegisterRpcs()
        {
            ZRoutedRpc.instance.Register<ZPackage>(RequestRpc, OnRequest);
            ZRoutedRpc.instance.Register<ZPackage>(AnswerRpc, OnAnswer);
        }

        internal static void Ask(Stone touched, Vector3 at)
        {
            var player = Player.m_localPlayer;
            if (player == null || ZRoutedRpc.instance == null ||
                Time.time - lastAsked < 3f) return;
            lastAsked = Time.time;

            var req = new ZPackage();
            req.Write(touched.Id);
            req.Write(at);
            // The found ids are sent as one comma-joined string and split again on the server.
            req.Write(string.Join(",", StoneData.Found(player).ToArray()));
            ZRoutedRpc.instance.InvokeRoutedRPC(
                (long)serverPeerId.Invoke(ZRoutedRpc.instance, null), RequestRpc, req);
        }

        private static void OnRequest(long sender, ZPackage request)
        {
            // Only the server knows stone positions; any other peer that gets the request ignores
            // it.
            if (ZNet.instance == null || !ZNet.instance.IsServer() ||
                ZoneSystem.instance == null) return;

            // The fields are read in the same order Ask writes them: stone id, position, found
            // ids.
            var touched = Stone.Find(request.ReadString());
            var at = request.ReadVector3();
            var known = new System.Collections.Generic.List<string>(
                request.ReadString().Split(','));

            bool any = false, onSameLand = false;
            float best = float.MaxValue, bestOnLand = float.MaxValue;
            var where = Vector3.zero;
            var whereOnLand = Vector3.zero;
            foreach (var inst in Commands.Instances())
            {
                var stone = Stone.ByLocation(inst.m_location.m_prefabName);
                if (stone == null || known.Contains(stone.Id)) continue;

                var dist = Commands.Distance(inst, at);
                // best and any cover every unfound stone; the same-land pick below may replace
                // them.
                if (dist < best) { best = dist; where = inst.m_position; any = true; }
                if (touched != null && stone.Land == touched.Land && dist < bestOnLand)
                {
                    bestOnLand = dist;
                    whereOnLand = inst.m_position;
                    onSameLand = true;
                }
            }

            // A stone on the same land as the touched one is preferred.
            if (onSameLand) { where = whereOnLand; best = bestOnLand; }

            var answer = new ZPackage();
            if (!any)
            {
                // A heading of -1 means none left. The second int is still written so the answer
                // always holds two ints.
                answer.Write(-1);
                answer.Write(0);
            }
            else
            {
                // Atan2(dx, dz) measures clockwise from +z, so +z is "n" and +x is "e". A stone
                // 100 m east and 100 m north gives 45°, index 1, "ne".
                var bearing = Mathf.Atan2(where.x - at.x, where.z - at.z) * Mathf.Rad2Deg;
                // C#'s % can be negative; adding 8 keeps the index in 0..7. For example, -135°
                // rounds to -3, which becomes 5, "sw". Both 180° and -180° give 4, "s".
                answer.Write(((Mathf.RoundToInt(bearing / 45f) % 8) + 8) % 8);
                // 0 is under 700 m, 1 is under 2000 m, and 2 is anything farther; the number picks
                // the ssov_far_ text key.
                answer.Write(best < NearDistance ? 0 : best < FarDistance ? 1 : 2);
            }
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, AnswerRpc, answer);
            Plugin.Debug("Hint for " + sender + ": " +
                (any ? "stone " + best.ToString("F0") + " m away" : "none left"));
        }

        private static void OnAnswer(long sender, ZPackage answer)
        {
            var dir = answer.ReadInt();
            var far = answer.ReadInt();

            var text = dir < 0
                ? Texts.Get("ssov_hint_none")
                : Texts.Get("ssov_hint", Texts.Get("ssov_dir_" + Directions[dir]),
                    Texts.Get("ssov_far_" + far));
            // A static class cannot run coroutines, so the plugin's MonoBehaviour runs it.
            Plugin.Instance.StartCoroutine(ShowWhenRead(text));
        }

        // The hint waits until the text viewer is closed (at most two minutes), then a short
        // moment more, and is shown in the centre of the screen.
        private static IEnumerator ShowWhenRead(string text)
        {
            // The two-minute cap keeps the hint from waiting forever on a viewer that never
            // closes.
            var until = Time.time + 120f;
            while (TextViewer.instance != null && TextViewer.instance.IsVisible() &&
                   Time.time < until) yield return null;
            yield return new WaitForSeconds(0.4f);
            if (Player.m_localPlayer != null)
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, text);
        }
    }
}
