using System.Collections.Generic;
using System.Text;

namespace DvergrSkyTram;

/// <summary>
/// The Sky-Tram board on the Main Hall monitor: one line for each airship in the world, loaded or
/// not, read from the ZDO directory each time the hall asks for a fresh board.
/// </summary>
public static class TramBoard
{
    private static readonly List<ZDO> s_ships = new List<ZDO>(16);

    /// <summary>Bound to the hall by the plugin's Awake; the hall calls it on the main thread.</summary>
    public static string Draw()
    {
        TramFlight.GatherShips(s_ships);
        StringBuilder text = new StringBuilder();
        text.Append("Sky-Tram: ").Append(s_ships.Count).Append(s_ships.Count == 1 ? " airship" : " airships");
        for (int i = 0; i < s_ships.Count; i++)
        {
            ZDO ship = s_ships[i];
            string doing = TramHeavy.Doing(ship);
            // A docked hull names its depot when that depot is loaded here.
            TramNode home = ship.GetInt(TramShip.KeyState, TramShip.Docked) == TramShip.Docked
                ? TramNode.Find(ship.GetZDOID(TramShip.KeyHome))
                : null;
            if (home != null)
            {
                doing += " at " + home.DisplayName;
            }
            text.Append('\n').Append(TramShip.NameOf(ship)).Append("   ").Append(doing)
                .Append("   ").Append(TramPower.CellLine(ship));
        }
        return text.ToString();
    }
}
