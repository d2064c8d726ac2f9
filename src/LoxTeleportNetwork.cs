/*
 * Lets a player summon their own enchanted, tamed Lox through a request and a reply over routed
 * RPCs. The client sends its player id, destination and yaw to the server; a host that is also the
 * server starts the work directly. The server checks the sender's identity and scans all Lox ZDOs
 * over several frames. It needs exactly one untethered match with a teleport trinket crafted by
 * that player, then moves its ZDO and live object and sends back a result. On success the client
 * plays smoke at the old spot, waits for the Lox to appear locally, places it again and plays
 * smoke at the destination. Both RPCs are registered in a Game.Start postfix, which must run
 * before any request.
 */
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace LoxSaddleBags;

public static class LoxTeleportNetwork
{
    /// <summary>
    /// Registration and invocation use these same strings, so sender and receiver must agree on
    /// them.
    /// </summary>
    private const string RequestRpc = "LoxSaddleBags_RequestLoxSummon";
    private const string ResultRpc = "LoxSaddleBags_LoxSummonResult";
    private const string LoxPrefab = "Lox";
    private const string TeleportTrinketPrefab = "LoxTrinketTeleportItem";
    /// <summary>
    /// Number of trinket slots checked per Lox, read from ZDO keys "LoxTrinketSlot0" to
    /// "LoxTrinketSlot2" and matching "LoxTrinketCrafterID" keys.
    /// </summary>
    private const int SlotCount = 3;

    /// <summary>
    /// Sent as an int and cast back on receipt, so both sides depend on this member order (Success
    /// = 0 to Error = 4).
    /// </summary>
    private enum SummonResult
    {
        Success,
        NoLox,
        MultipleLoxes,
        Tethered,
        Error
    }

    [HarmonyPatch(typeof(Game), "Start")]
    private static class RegisterRpcPatch
    {
        private static void Postfix()
        {
            if (ZRoutedRpc.instance == null) return;

            ZRoutedRpc.instance.Register<ZPackage>(RequestRpc, RPC_RequestSummon);
            ZRoutedRpc.instance.Register<ZPackage>(ResultRpc, RPC_SummonResult);
        }
    }

    /// <summary>
    /// Example: a player at (10, y, 20) facing +z gives x 10, z 24. The y value is then replaced by
    /// the solid ground height plus 0.5, when ZoneSystem exists.
    /// </summary>
    public static void RequestSummon(Player player)
    {
        if (player == null || ZRoutedRpc.instance == null)
        {
            return;
        }

        Vector3 destination = player.transform.position + player.transform.forward * 4f;
        if (ZoneSystem.instance != null)
        {
            destination.y = ZoneSystem.instance.GetSolidHeight(destination) + 0.5f;
        }

        RequestSummon(player, destination);
    }

    /// <summary>
    /// Packs id, destination and yaw in the order RPC_RequestSummon reads them.
    /// </summary>
    public static void RequestSummon(Player player, Vector3 destination)
    {
        if (player == null || ZRoutedRpc.instance == null)
        {
            return;
        }

        long playerId = player.GetPlayerID();
        float yaw = player.transform.eulerAngles.y;

        ZPackage package = new ZPackage();
        package.Write(playerId);
        package.Write(destination);
        package.Write(yaw);

        // On the server itself no RPC is sent. ZNet.GetUID() becomes the sender, so the result
        // reply is routed back to this same peer.
        if (ZNet.instance != null && ZNet.instance.IsServer())
        {
            ZNet.instance.StartCoroutine(ProcessSummonRequest(ZNet.GetUID(), playerId, destination, yaw));
        }
        else if (ZNet.instance == null)
        {
            Debug.LogWarning("Lox Saddle Bags: ZNet is not available.");
        }
        else
        {
            ZNetPeer serverPeer = ZNet.instance.GetServerPeer();
            if (serverPeer == null)
            {
                Debug.LogWarning("Lox Saddle Bags: Server peer was not found.");
                return;
            }

            ZRoutedRpc.instance.InvokeRoutedRPC(serverPeer.m_uid, RequestRpc, package);
        }
    }

    /// <summary>
    /// Server side only. The fields are read in the order they were written: long, Vector3, float.
    /// </summary>
    private static void RPC_RequestSummon(long sender, ZPackage package)
    {
        if (package == null || ZNet.instance == null || !ZNet.instance.IsServer())
        {
            return;
        }

        long playerId = package.ReadLong();
        Vector3 destination = package.ReadVector3();
        float yaw = package.ReadSingle();
        // The claimed player id must equal the id found from the sending peer's own character. If
        // it does not, the request ends in Error and no Lox is searched for.
        if (!TryGetSenderPlayerId(sender, out long senderPlayerId) || senderPlayerId != playerId)
        {
            SendResult(sender, SummonResult.Error);
            return;
        }

        ZNet.instance.StartCoroutine(ProcessSummonRequest(sender, senderPlayerId, destination, yaw));
    }

    /// <summary>
    /// Goes from peer to character ZDO to its stored player id. A missing peer or ZDO, or an id of
    /// 0, counts as failure.
    /// </summary>
    private static bool TryGetSenderPlayerId(long sender, out long playerId)
    {
        playerId = 0L;
        if (ZNet.instance == null || ZDOMan.instance == null) return false;

        ZNetPeer peer = ZNet.instance.GetPeer(sender);
        if (peer == null) return false;

        ZDO characterZdo = ZDOMan.instance.GetZDO(peer.m_characterID);
        if (characterZdo == null) return false;

        playerId = characterZdo.GetLong(ZDOVars.s_playerID, 0L);
        return playerId != 0L;
    }

    private static IEnumerator ProcessSummonRequest(long sender, long playerId, Vector3 destination, float yaw)
    {
        if (ZDOMan.instance == null)
        {
            SendResult(sender, SummonResult.Error);
            yield break;
        }

        List<ZDO> tamedLox = new List<ZDO>();
        List<ZDO> zdosWithPrefab = new List<ZDO>();
        int areaIndex = 0;
        bool done = false;

        // GetAllZDOsWithPrefabIterative returns true once all areas are covered, and areaIndex
        // carries the position between calls. Yielding between batches spreads the scan over
        // frames.
        while (!done)
        {
            zdosWithPrefab.Clear();
            done = ZDOMan.instance.GetAllZDOsWithPrefabIterative(LoxPrefab, zdosWithPrefab, ref areaIndex);
            foreach (ZDO zdo in zdosWithPrefab)
            {
                // A ZDO is kept only if it is tamed, has the enchanted-saddle flag, and has a
                // teleport trinket crafted by this player.
                if (zdo == null || !zdo.GetBool(ZDOVars.s_tamed, false) || !zdo.GetBool("EnchantedLoxSaddleBags", false) || !HasMatchingTeleportTrinket(zdo, playerId))
                {
                    continue;
                }

                tamedLox.Add(zdo);
            }

            if (!done)
            {
                yield return null;
            }
        }

        // Exactly one match is required. Zero or several each send their own result, so the player
        // knows which case applied.
        if (tamedLox.Count == 0)
        {
            SendResult(sender, SummonResult.NoLox);
            yield break;
        }

        if (tamedLox.Count > 1)
        {
            SendResult(sender, SummonResult.MultipleLoxes);
            yield break;
        }

        ZDO lox = tamedLox[0];
        // Saved before the move so the client can play smoke where the Lox left.
        Vector3 originalPosition = lox.GetPosition();
        // A tethered Lox is refused after it has been picked, so it still counts toward the
        // single-match check.
        if (lox.GetBool("LoxTethered", false))
        {
            SendResult(sender, SummonResult.Tethered);
            yield break;
        }
        Quaternion targetRotation = Quaternion.Euler(0f, yaw, 0f);

        // The sender gets ownership, follow data and flute-follow flags are cleared, and the new
        // pose is written. ForceSendZDO then pushes the ZDO to that peer at once.
        lox.SetOwner(sender);
        lox.Set(ZDOVars.s_follow, "");
        lox.Set("LoxSaddleBags_FluteFollowing", false);
        lox.SetPosition(destination);
        lox.SetRotation(targetRotation);
        ZDOMan.instance.ForceSendZDO(sender, lox.m_uid);

        GameObject loxObject = null;

        if (ZNetScene.instance != null)
        {
            loxObject = ZNetScene.instance.FindInstance(lox.m_uid);
        }

        // If no live object exists here, ZNetScene's "CreateObject(ZDO)" is found by reflection
        // and called, so the Lox can be placed physically.
        if (loxObject == null && ZNetScene.instance != null)
        {
            var createObject = AccessTools.Method(typeof(ZNetScene), "CreateObject", new[] { typeof(ZDO) });
            if (createObject != null)
            {
                loxObject = createObject.Invoke(ZNetScene.instance, new object[] { lox }) as GameObject;
            }
        }

        if (loxObject == null)
        {
            Debug.LogWarning("Lox Saddle Bags: Could not create summoned Lox instance.");
            SendResult(sender, SummonResult.Error);
            yield break;
        }

        ZNetView netView = loxObject.GetComponent<ZNetView>();
        // Only a valid view that this peer does not already own is claimed.
        if (netView != null && netView.IsValid() && !netView.IsOwner())
        {
            netView.ClaimOwnership();
        }

        // Clearing the follow target and patrol point stops the AI from walking back toward its
        // old target.
        MonsterAI monsterAi = loxObject.GetComponent<MonsterAI>();
        if (monsterAi != null)
        {
            monsterAi.SetFollowTarget(null);
            monsterAi.ResetPatrolPoint();
        }

        // Velocities are zeroed and the body is placed directly, so no leftover motion carries it
        // away from the destination.
        Rigidbody loxRigidbody = loxObject.GetComponent<Rigidbody>();
        if (loxRigidbody != null)
        {
            loxRigidbody.linearVelocity = Vector3.zero;
            loxRigidbody.angularVelocity = Vector3.zero;
            loxRigidbody.position = destination;
            loxRigidbody.rotation = targetRotation;
            loxRigidbody.WakeUp();
        }

        // Transform, rigidbody and ZDO are all set to the same pose, so none of them pulls the Lox
        // back.
        loxObject.transform.SetPositionAndRotation(destination, targetRotation);
        lox.SetPosition(destination);
        lox.SetRotation(targetRotation);

        // Give terrain/physics one fixed-update window to settle, then send the visual result.
        yield return new WaitForFixedUpdate();

        // The pose is written again after the fixed step in case physics moved the body. A second
        // ForceSendZDO then sends that final state.
        if (loxRigidbody != null)
        {
            loxRigidbody.linearVelocity = Vector3.zero;
            loxRigidbody.angularVelocity = Vector3.zero;
            loxRigidbody.position = destination;
            loxRigidbody.rotation = targetRotation;
        }

        loxObject.transform.SetPositionAndRotation(destination, targetRotation);
        lox.SetPosition(destination);
        lox.SetRotation(targetRotation);
        ZDOMan.instance.ForceSendZDO(sender, lox.m_uid);

        // The patrol point is reset and set again only now, after the second placement, while the
        // Lox is at the destination.
        if (monsterAi != null)
        {
            monsterAi.SetFollowTarget(null);
            monsterAi.ResetPatrolPoint();
            monsterAi.SetPatrolPoint();
        }

        // Only success carries real positions. Failure replies send zero vectors.
        SendResult(sender, SummonResult.Success, originalPosition, destination);
    }

    /// <summary>
    /// Returns true when any slot holds the teleport trinket and that slot's crafter id equals
    /// playerId. Example: slot 1 holds the trinket with crafter 42 and playerId is 42, so the
    /// result is true. A slot with the trinket but another crafter is passed over.
    /// </summary>
    private static bool HasMatchingTeleportTrinket(ZDO zdo, long playerId)
    {
        if (zdo == null) return false;
        for (int i = 0; i < SlotCount; i++)
        {
            string prefab = zdo.GetString("LoxTrinketSlot" + i, "");
            if (prefab != TeleportTrinketPrefab)
            {
                continue;
            }

            long crafterId = zdo.GetLong("LoxTrinketCrafterID" + i, 0L);
            if (crafterId == playerId)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Sends zero vectors so the reply always has all three fields RPC_SummonResult reads.
    /// </summary>
    private static void SendResult(long targetPeer, SummonResult result)
    {
        SendResult(targetPeer, result, Vector3.zero, Vector3.zero);
    }

    private static void SendResult(long targetPeer, SummonResult result, Vector3 originalPosition, Vector3 destination)
    {
        if (ZRoutedRpc.instance == null) return;

        ZPackage package = new ZPackage();
        package.Write((int)result);
        package.Write(originalPosition);
        package.Write(destination);
        ZRoutedRpc.instance.InvokeRoutedRPC(targetPeer, ResultRpc, package);
    }

    /// <summary>
    /// Client-side placement after a successful reply. The Lox is chosen by the same enchanted flag
    /// and trinket-crafter test the server used.
    /// </summary>
    private static IEnumerator FinalizeClientTeleport(Player player, Vector3 destination)
    {
        if (player == null) yield break;

        long playerId = player.GetPlayerID();
        Character lox = null;

        // Give the summoned Lox a few seconds to sync to this client.
        float timeout = 3f;
        // Counting down with unscaledDeltaTime keeps the wait near three real seconds whatever the
        // time scale.
        while (timeout > 0f)
        {
            // The first matching character found wins, and the list is checked again each frame
            // until one appears.
            foreach (Character character in Character.GetAllCharacters())
            {
                if (character == null || !character.name.StartsWith(LoxPrefab)) continue;

                Tameable tameable = character.GetComponent<Tameable>();
                if (tameable == null || !tameable.IsTamed()) continue;

                ZNetView netView = character.GetComponent<ZNetView>();
                if (netView == null || !netView.IsValid()) continue;

                ZDO zdo = netView.GetZDO();
                if (!zdo.GetBool("EnchantedLoxSaddleBags", false)) continue;
                if (!HasMatchingTeleportTrinket(zdo, playerId)) continue;

                lox = character;
                break;
            }

            if (lox != null)
            {
                break;
            }
            timeout -= Time.unscaledDeltaTime;
            yield return null;
        }

        if (lox == null)
        {
            Debug.LogWarning("Lox Saddle Bags: Summoned Lox did not appear on client.");
            yield break;
        }

        // Claim ownership before moving the object so this client simulates it
        // instead of it snapping back to the old position.
        ZNetView loxView = lox.GetComponent<ZNetView>();
        if (loxView != null && loxView.IsValid() && !loxView.IsOwner())
        {
            loxView.ClaimOwnership();
        }

        // Uses the player's current yaw, not the yaw sent in the request.
        Quaternion targetRotation = Quaternion.Euler(0f, player.transform.eulerAngles.y, 0f);

        MonsterAI monsterAi = lox.GetComponent<MonsterAI>();
        if (monsterAi != null)
        {
            monsterAi.SetFollowTarget(null);
            monsterAi.ResetPatrolPoint();
        }

        Rigidbody loxRigidbody = lox.GetComponent<Rigidbody>();
        if (loxRigidbody != null)
        {
            loxRigidbody.linearVelocity = Vector3.zero;
            loxRigidbody.angularVelocity = Vector3.zero;
            loxRigidbody.position = destination;
            loxRigidbody.rotation = targetRotation;
            loxRigidbody.WakeUp();
        }

        lox.transform.SetPositionAndRotation(destination, targetRotation);

        // The ZDO is written only through a valid view, and follow data is cleared again on this
        // client's copy.
        if (loxView != null && loxView.IsValid())
        {
            ZDO loxZdo = loxView.GetZDO();
            loxZdo.SetPosition(destination);
            loxZdo.SetRotation(targetRotation);
            loxZdo.Set(ZDOVars.s_follow, "");
            loxZdo.Set("LoxSaddleBags_FluteFollowing", false);
        }

        // Let physics settle before resetting the patrol point.
        yield return new WaitForFixedUpdate();

        if (loxRigidbody != null)
        {
            loxRigidbody.linearVelocity = Vector3.zero;
            loxRigidbody.angularVelocity = Vector3.zero;
            loxRigidbody.position = destination;
            loxRigidbody.rotation = targetRotation;
        }

        lox.transform.SetPositionAndRotation(destination, targetRotation);

        if (monsterAi != null)
        {
            monsterAi.ResetPatrolPoint();
            monsterAi.SetPatrolPoint();
        }

        // The smoke at the old spot was already played in RPC_SummonResult. This plays it at the
        // destination after settling.
        PlayTeleportSmoke(destination);
    }

    /// <summary>
    /// Reads int, Vector3 and Vector3 in the order SendResult writes them.
    /// </summary>
    private static void RPC_SummonResult(long sender, ZPackage package)
    {
        if (package == null) return;

        Player player = Player.m_localPlayer;
        if (player == null) return;

        // Any int outside the named members falls to the default branch and is only logged.
        SummonResult result = (SummonResult)package.ReadInt();
        Vector3 originalPosition = package.ReadVector3();
        Vector3 destination = package.ReadVector3();
        switch (result)
        {
            case SummonResult.Success:
                PlayTeleportSmoke(originalPosition);
                // The coroutine runs on the player component, so it stops if that player object is
                // destroyed.
                player.StartCoroutine(FinalizeClientTeleport(player, destination));
                string successMessage = LocalizationManager.Instance.TryTranslate("$loxsaddle_msg_teleport_success");
                player.Message(MessageHud.MessageType.Center, successMessage);
                break;
            case SummonResult.NoLox:
                string noLoxMessage = LocalizationManager.Instance.TryTranslate("$loxsaddle_msg_teleport_no_lox");
                player.Message(MessageHud.MessageType.Center, noLoxMessage);
                break;
            case SummonResult.MultipleLoxes:
                string multipleLoxMessage = LocalizationManager.Instance.TryTranslate("$loxsaddle_msg_teleport_multiple_lox");
                player.Message(MessageHud.MessageType.Center, multipleLoxMessage);
                break;
            case SummonResult.Tethered:
                string tetheredMessage = LocalizationManager.Instance.TryTranslate("$loxsaddle_msg_teleport_tethered");
                player.Message(MessageHud.MessageType.Center, tetheredMessage);
                break;
            default:
                Debug.LogWarning("Lox Saddle Bags: Lox summon request failed.");
                break;
        }
    }

    /// <summary>
    /// Uses the Lox prefab's death effects. The first one whose prefab has a Ragdoll with a
    /// non-empty remove effect is played at position. If none is found, a warning is logged.
    /// </summary>
    private static void PlayTeleportSmoke(Vector3 position)
    {
        if (ZNetScene.instance == null) return;

        GameObject loxPrefab = ZNetScene.instance.GetPrefab(LoxPrefab);
        if (loxPrefab == null) return;

        Character character = loxPrefab.GetComponent<Character>();
        if (character == null || character.m_deathEffects == null || character.m_deathEffects.m_effectPrefabs == null)
        {
            return;
        }

        foreach (EffectList.EffectData data in character.m_deathEffects.m_effectPrefabs)
        {
            if (data == null || data.m_prefab == null)
            {
                continue;
            }

            Ragdoll ragdoll = data.m_prefab.GetComponent<Ragdoll>();
            if (ragdoll == null)
            {
                continue;
            }

            EffectList removeEffect = ragdoll.m_removeEffect;
            if (removeEffect == null || !removeEffect.HasEffects())
            {
                continue;
            }

            removeEffect.Create(position, Quaternion.identity, null, 1f);
            return;
        }

        Debug.LogWarning("Lox Saddle Bags: Lox teleport smoke effect was not found.");
    }
}
