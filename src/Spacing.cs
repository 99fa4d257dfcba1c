using System;
using HarmonyLib;
using Melvorio.Shared;
using UnityEngine;

namespace Wanted
{
    /// <summary>
    /// Declined where a board would stand too close to another board, so the ghost goes red
    /// and the wood won't place. A clearance around each board.
    /// </summary>
    internal static class Spacing
    {
        private static readonly AccessTools.FieldRef<Player, GameObject>
            Ghost = AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");
        private static readonly AccessTools.FieldRef<Player, Player.PlacementStatus>
            Status = AccessTools.FieldRefAccess<Player, Player.PlacementStatus>("m_placementStatus");
        private static readonly System.Reflection.MethodInfo? SetGhostValid =
            AccessTools.Method(typeof(Player), "SetPlacementGhostValid");

        /// <summary>
        /// Is another board close enough for one at this place to be in its way? Measured
        /// centre to centre; the distance to the nearest is returned, so the message can
        /// say by how much.
        /// </summary>
        public static float? TooClose(Vector3 at)
        {
            var min = Plugin.BoardSpacing.Value;

            // Zero or a negative spacing turns the rule off, so every place is allowed.
            if (min <= 0f)
                return null;

            // With no boards loaded the nearest stays at MaxValue, which is never under the
            // minimum, so null comes back.
            var nearest = float.MaxValue;

            foreach (NoticeBoard? board in NoticeBoard.Loaded)
                if (board != null)
                    nearest = Mathf.Min(nearest, Vector3.Distance(board.transform.position, at));

            // With a spacing of 20 and the nearest board 12.4 away, 12.4 comes back; a board
            // exactly 20 away passes.
            return nearest < min ? nearest : null;
        }

        /// <summary>
        /// This module's own board, told apart by its prefab name.
        /// </summary>
        private static bool IsBoard(GameObject? go)
        {
            return go != null && Utils.GetPrefabName(go) == Board.PrefabName;
        }

        [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
        private static class Player_UpdatePlacementGhost
        {
            private static void Postfix(Player __instance)
            {
                try
                {
                    GameObject? ghost = Ghost(__instance);

                    // Only a ghost the game already judged valid is checked, so its own, more
                    // specific reason for refusing is left in place.
                    if (!IsBoard(ghost) || Status(__instance) != Player.PlacementStatus.Valid)
                        return;

                    if (TooClose(ghost.transform.position) is null)
                        return;

                    // MoreSpace is the status that makes the placement refuse; setting it here is
                    // what keeps the wood from placing.
                    Status(__instance) = Player.PlacementStatus.MoreSpace;
                    // The status alone doesn't recolour the ghost, so the valid flag is cleared by
                    // hand to turn it red.
                    SetGhostValid?.Invoke(__instance, new object[] { false });
                }
                catch (Exception e)
                {
                    // A failure only logs, so the ghost keeps whatever status the game gave it.
                    Plugin.Log.LogWarning($"Board spacing (ghost): {e.Message}");
                }
            }
        }

        // TryPlacePiece consults the latched status rather than the ghost it's handed, so it
        // needs its own check.
        [HarmonyPatch(typeof(Player), "TryPlacePiece")]
        private static class Player_TryPlacePiece
        {
            private static bool Prefix(Player __instance, Piece piece, ref bool __result)
            {
                try
                {
                    if (piece == null || !IsBoard(piece.gameObject))
                        return true;

                    GameObject? ghost = Ghost(__instance);
                    // Without a ghost there is nowhere to measure from, and the placement goes
                    // ahead.
                    float? gap = ghost != null ? TooClose(ghost.transform.position) : null;

                    if (gap is null)
                        return true;

                    // The gap rounds up and the limit to the nearest whole, so 12.4 against 20
                    // reads as 13 and 20.
                    __instance.Message(MessageHud.MessageType.Center,
                                       Translations.T("wanted_too_close",
                                                      Mathf.CeilToInt((float)gap),
                                                      Mathf.RoundToInt(Plugin.BoardSpacing.Value)));
                    // Returning false skips the game's method, so the result has to be set here
                    // for the caller to see a failed placement.
                    __result = false;

                    return false;
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning($"Board spacing: {e.Message}");

                    // On an error the game's own placement runs, so a fault never blocks building.
                    return true;
                }
            }
        }
    }
}
