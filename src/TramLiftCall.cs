using UnityEngine;

namespace DvergrSkyTram
{
    // The elevator's call button, on a landing or inside the car.
    public class TramLiftCall : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Only 0, 1 and negative values are read; a landing value above 1 is passed through
        /// unchanged as the requested floor when the car is away.
        /// </summary>
        public int Floor; // 0 = bottom landing, 1 = top landing, negative = inside the car

        public string GetHoverName() => "Elevator";

        public string GetHoverText()
        {
            // Inside the car the hover text never depends on where the car is, so the height is
            // only read for landings.
            bool home = Floor >= 0 && CarIsHere();
            string verb = Floor < 0
                ? "Ride the elevator"
                : home
                ? Floor == 0 ? "Send the elevator up" : "Send the elevator down"
                : Floor == 0 ? "Call the elevator down" : "Call the elevator up";
            return "[<color=yellow><b>$KEY_Use</b></color>] " + verb;
        }

        public float GetHoverOffset() => 1.2f;

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Held use and non-player users are refused so that one press sends exactly one lift
            // request.
            if (hold || !(user is Player)) return false;
            ZNetView view = GetComponentInParent<ZNetView>();
            ZDO zdo = null;
            try { if (view != null) zdo = view.GetZDO(); } catch { zdo = null; }
            if (zdo == null) return false;
            // Inside the car the button rides to the other end; at a landing it
            // sends a waiting car away, otherwise it summons the car.
            int floor = Floor < 0 ? (Height() < 0.5f ? 1 : 0)
                                  : (CarIsHere() ? (Floor == 0 ? 1 : 0) : Floor);
            TramRpc.RequestLift(zdo.m_uid, floor);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

        /// <summary>
        /// Car position as a 0..1 fraction stored on the shared object; 0 when the object is not
        /// networked yet, which reads as the car being at the bottom.
        /// </summary>
        private float Height()
        {
            ZNetView view = GetComponentInParent<ZNetView>();
            ZDO zdo = null;
            try { if (view != null) zdo = view.GetZDO(); } catch { zdo = null; }
            return zdo == null ? 0f : zdo.GetFloat("tram_lift", 0f);
        }

        private bool CarIsHere()
        {
            float lift = Height();
            // The 0.08 and 0.92 margins let the car count as arrived slightly before it reaches
            // either end; between them it is at neither landing.
            return Floor == 0 ? lift < 0.08f : lift > 0.92f;
        }
    }
}
