/*
 * Adds a prefix to the mod's static, parameterless server time request, after checking that its IL
 * loads the "CLLC GetServerTime" string. The prefix always lets the request through on a server,
 * when there is no ZNet, or when the interval is zero or less. On a client it passes one request
 * and then blocks further ones until IntervalSeconds of unscaled time have passed or the server
 * peer changes.
 */
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace ValPerfPatcher;

/// <summary>
/// On a client, Creature Level &amp; Loot Control's server time request is sent at most
/// once per interval to the same server peer.
/// </summary>
internal static class CreatureLevelServerTimeFix
{
    public static float IntervalSeconds = 10f;

    /// <summary>
    /// Peer and deadline of the last request let through, shared by every call.
    /// </summary>
    private static ZNetPeer _lastPeer;
    private static float _next;

    public static string Apply(Harmony harmony)
    {
        System.Type utils = Plugin.ModType("org.bepinex.plugins.creaturelevelcontrol", "CreatureLevelControl.Utils", true);
        MethodInfo request = utils == null ? null
            : AccessTools.DeclaredMethod(utils, "RequestServerTime", System.Type.EmptyTypes);
        if (request == null || !request.IsStatic || request.ReturnType != typeof(void)
            || !PatchProcessor.GetOriginalInstructions(request)
                .Any(c => c.opcode == OpCodes.Ldstr && (c.operand as string) == "CLLC GetServerTime"))
            return "Creature Level & Loot Control's server time request has changed since this fix was written";
        harmony.Patch(request, prefix: new HarmonyMethod(typeof(CreatureLevelServerTimeFix),
            nameof(Prefix)));
        return null;
    }

    private static bool Prefix()
    {
        ZNet net = ZNet.instance;
        if (IntervalSeconds <= 0f || net == null || net.IsServer()) return true;
        ZNetPeer peer = net.GetServerPeer();
        // Unscaled time keeps the interval in real seconds whatever the game's time scale is.
        float time = Time.unscaledTime;
        // Example with 10 s: a request at 3.0 passes and sets _next to 13.0; one at 8.0 to the
        // same peer is blocked; one at 8.0 to a different peer passes.
        if (peer == _lastPeer && time < _next) return false;
        _lastPeer = peer;
        _next = time + IntervalSeconds;
        return true;
    }
}
