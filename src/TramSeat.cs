/*
 * Lets players sit on airship seat markers and keeps seated riders fixed to a moving ship, while
 * holding back the local player's movement and combat input when seated or when the cable panel is
 * open. TramSeat picks free seats and attaches players with the chair animation, and Glue snaps
 * every rider of a ship to their attach point each time it is called. LocalSeated links the two
 * classes: the Harmony prefixes on ZInput button reads and on Character.CustomFixedUpdate check
 * it, together with TramNodePanel.IsOpen, to decide whether to block.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace DvergrSkyTram
{
    // A seat on an airship that a player can sit in.
    public class TramSeat : MonoBehaviour
    {
        public Vector3 DetachOffset = new Vector3(0f, 0.5f, 0f); // local space, where the sitter stands when they press space
        public const string Animation = "attach_chair";

        /// <summary>
        /// Occupancy is worked out from positions and not stored: any player within 0.25 m of the
        /// marker counts as sitting there.
        /// </summary>
        public bool Taken()
        {
            // A player standing right on this marker means the seat is taken.
            return Player.GetClosestPlayer(transform.position, 0.25f) != null;
        }

        // Attaches `player` to this seat, riding with the ship it belongs to.
        public void Sit(Player player)
        {
            if (player == null)
            {
                return;
            }
            // A seat with no TramShip above it still works; the player is then attached with null
            // in place of the ship's GameObject.
            TramShip ship = GetComponentInParent<TramShip>();
            GameObject attached = ship != null ? ship.gameObject : null;
            player.AttachStart(transform, attached, false, false, false, Animation, DetachOffset, null);
            player.Message(MessageHud.MessageType.Center, "Space to stand up.");
        }

        // A vacant seat riding the ship, nearest to `from`.
        internal static TramSeat NearestFree(TramShip ship, Vector3 from)
        {
            if (ship == null)
            {
                return null;
            }
            // Inactive seats are included in the search, and only seats that are Taken are
            // skipped.
            TramSeat[] all = ship.GetComponentsInChildren<TramSeat>(true);
            TramSeat pick = null;
            float best = float.MaxValue;
            for (int i = 0; i < all.Length; i++)
            {
                TramSeat seat = all[i];
                if (seat == null || seat.Taken())
                {
                    continue;
                }
                // Squared distance is enough for comparing and avoids a square root. On a tie the
                // earlier seat stays, because only a strictly smaller value replaces the pick.
                float d = (seat.transform.position - from).sqrMagnitude;
                if (d < best)
                {
                    pick = seat;
                    best = d;
                }
            }
            return pick;
        }

        // Whether `player` is riding `ship` through one of its markers.
        internal static bool OnThisShip(Player player, TramShip ship)
        {
            if (player == null || ship == null || !player.IsAttached())
            {
                return false;
            }
            Transform point = player.GetAttachPoint();
            // The attach point must sit under this ship in the hierarchy, so a rider on another
            // ship or on any other attach point does not count.
            return point != null && point.GetComponentInParent<TramShip>() == ship;
        }

        // Sets every player riding `ship` to their attach point, so nobody trails behind the moving ship.
        internal static void Glue(TramShip ship)
        {
            if (ship == null)
            {
                return;
            }
            List<Player> all = Player.GetAllPlayers();
            if (all == null)
            {
                return;
            }
            for (int i = 0; i < all.Count; i++)
            {
                Player player = all[i];
                if (!OnThisShip(player, ship))
                {
                    continue;
                }
                Transform point = player.GetAttachPoint();
                // Only the moment of the call is corrected, so riders keep up only as often as
                // Glue runs.
                player.transform.SetPositionAndRotation(point.position, point.rotation);
            }
        }

        // True while the local player is sitting at any of this mod's markers.
        internal static bool LocalSeated()
        {
            Player local = Player.m_localPlayer;
            if (local == null || !local.IsAttached())
            {
                return false;
            }
            Transform point = local.GetAttachPoint();
            // Only markers that carry TramSeat count, so sitting on any other attach point does
            // not block input.
            return point != null && point.GetComponent<TramSeat>() != null;
        }
    }

    // Holds the movement and combat buttons of the local player while seated or while the cable panel is open.
    public static class TramSeatInput
    {
        /// <summary>
        /// Compared without case, so "forward" and "Forward" are blocked alike. Jump is not in the
        /// set, so a seated player can still press space to stand up; the panel check adds Jump
        /// separately.
        /// </summary>
        private static readonly HashSet<string> Blocked = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
        {
            "Forward", "Back", "Backward", "Left", "Right", "Sneak", "Run",
            "Sprint", "Dodge", "Attack", "AttackHold", "SecondaryAttack",
            "SecondaryAttackHold", "Block", "BlockHold"
        };

        // Harmony merges class-level attributes into one target, so the three buttons are named
        // by TargetMethods instead.
        [HarmonyPatch]
        private static class BlockWalk
        {
            private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
            {
                yield return AccessTools.Method(typeof(ZInput), nameof(ZInput.GetButton));
                yield return AccessTools.Method(typeof(ZInput), nameof(ZInput.GetButtonDown));
                yield return AccessTools.Method(typeof(ZInput), nameof(ZInput.GetButtonUp));
            }

            /// <summary>
            /// Returning false skips ZInput's own method and hands back __result, which is set to
            /// false so the button reads as released.
            /// </summary>
            private static bool Prefix(string name, ref bool __result)
            {
                // While the cable panel is open, movement, combat and jump read as released.
                if (TramNodePanel.IsOpen && (Blocked.Contains(name) || string.Equals(name, "Jump", System.StringComparison.OrdinalIgnoreCase)))
                {
                    __result = false;
                    return false;
                }
                // When neither the panel nor a seat applies, the original button read runs
                // unchanged.
                if (!TramSeat.LocalSeated() || !Blocked.Contains(name))
                {
                    return true;
                }
                __result = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(Character), "CustomFixedUpdate")]
        private static class HoldStill
        {
            /// <summary>
            /// Runs before each fixed update of every character, but it changes only the local
            /// player; other characters pass straight through.
            /// </summary>
            private static void Prefix(Character __instance)
            {
                // While the panel is open the local player stands still.
                if (TramNodePanel.IsOpen && __instance == Player.m_localPlayer)
                {
                    __instance.SetMoveDir(Vector3.zero);
                    __instance.StopMovement();
                    return;
                }
                if (!TramSeat.LocalSeated() || __instance != Player.m_localPlayer)
                {
                    return;
                }
                // A seated local player does not drift.
                __instance.SetMoveDir(Vector3.zero);
                __instance.StopMovement();
            }
        }
    }
}
