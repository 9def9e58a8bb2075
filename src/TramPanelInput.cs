using HarmonyLib;
using UnityEngine;

namespace DvergrSkyTram;

/// <summary>
/// Keeps the cursor usable while the tram's control panel is open, and keeps the player
/// from acting on input meant for the panel.
///
///  1. CURSOR. After `GameCamera.UpdateMouseCapture` has decided the lock state for the
///     frame, the Postfix frees and shows the cursor while the panel is open.
///
///  2. INPUT. While the panel is open, `Player.TakeInput` and `PlayerController.TakeInput`
///     report false, and `PlayerController.InInventoryEtc` reports true.
///
/// All of these act only while `TramNodePanel.IsOpen`. The class-level attribute is what makes
/// Harmony's PatchAll look at the patch methods inside.
/// </summary>
[HarmonyPatch]
internal static class TramPanelInput
{
    /// <summary>
    /// Postfix, so the game's own answer stands whenever the panel is closed and is overridden only
    /// while it is open.
    /// </summary>
    [HarmonyPatch(typeof(PlayerController), "InInventoryEtc")]
    [HarmonyPostfix]
    public static void InInventoryEtc(ref bool __result)
    {
        if (TramNodePanel.IsOpen)
        {
            __result = true;
        }
    }

    /// <summary>
    /// Prefix returning false skips the original method entirely, so none of its side effects run
    /// while the panel is open.
    /// </summary>
    [HarmonyPatch(typeof(Player), "TakeInput")]
    [HarmonyPrefix]
    public static bool PlayerTakeInput(ref bool __result)
    {
        if (!TramNodePanel.IsOpen)
        {
            return true;
        }

        __result = false;
        return false;
    }

    /// <summary>
    /// The parameter list picks the overload taking a bool; Harmony needs it to choose one method
    /// by name.
    /// </summary>
    [HarmonyPatch(typeof(PlayerController), "TakeInput",
        new[] { typeof(bool) })]
    [HarmonyPostfix]
    public static void ControllerTakeInput(ref bool __result)
    {
        if (TramNodePanel.IsOpen)
        {
            __result = false;
        }
    }

    /// <summary>
    /// Runs after the game sets the lock state for the frame, so the free cursor is not relocked
    /// until the panel closes.
    /// </summary>
    [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
    [HarmonyPostfix]
    public static void KeepCursorFree()
    {
        if (!TramNodePanel.IsOpen)
        {
            return;
        }

        ZCursor.LockState = CursorLockMode.None;
        ZCursor.Show();
    }
}
