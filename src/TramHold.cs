/*
 * Keeps the contents of airship holds and depot stores. Each one is read and written through its
 * loaded Container when the object is in the scene, and otherwise through the serialized inventory
 * under the ZDO key "items". Live finds the loaded container, Read rebuilds an inventory from the
 * blob, and Commit writes changes back by whichever route was read, so each method that changes
 * items ends with Commit on the same pair. Trip costs are paid from the hold first and the pockets
 * second. Migrate moves depot cores into a ship once, and UnloadCargo empties a hold into a depot
 * store while keeping the fuel aboard.
 */
using HarmonyLib;
using UnityEngine;

namespace DvergrSkyTram;

public static class TramHold
{
    /// <summary>
    /// Flag on the ship ZDO that Migrate sets before its transfer runs, so later calls return at
    /// once whether or not anything moved.
    /// </summary>
    public const string KeyMoved = "tram_fuel_moved";

    /// <summary>
    /// Container.Save, looked up by reflection on first use in Commit and cached here; if the
    /// lookup fails it stays null and Commit skips the save.
    /// </summary>
    private static System.Reflection.MethodInfo s_save;

    /// <summary>
    /// Returns null for a null ship or one without a Container component.
    /// </summary>
    internal static Container Of( TramShip ship )
    {
        return ( ship != null ) ? ship.GetComponent<Container>() : null;
    }

    /// <summary>
    /// Saves a loaded hold through its container; does nothing when the ship's container is not
    /// loaded.
    /// </summary>
    internal static void Flush( ZDO ship )
    {
        Container box = Live( ship );
        if ( box == null ) return;
        Commit( ship, box, box.GetInventory() );
    }

    internal static void Open( Player player, TramShip ship )
    {
        if ( player == null ) return;

        Container box = Of( ship );
        if ( box == null )
        {
            player.Message( MessageHud.MessageType.Center, "This airship has no hold." );
            return;
        }

        box.Interact( player, false, false );
    }

    /// <summary>
    /// Counts for display use only the loaded container, so an unloaded ship shows a hold of 0. The
    /// label stays "Surtling core" when the item can't be resolved; otherwise it is the localized
    /// item name.
    /// </summary>
    internal static void Count( TramShip ship, Player player, out int hold, out int pockets,
        out string label )
    {
        hold = 0; pockets = 0; label = "Surtling core";

        ItemDrop drop = TramYard.Resolve( "SurtlingCore" );
        if ( drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null ) return;

        label = Display( drop );
        string name = drop.m_itemData.m_shared.m_name;

        if ( player != null && player.GetInventory() != null )
            pockets = player.GetInventory().CountItems( name );

        Container box = Of( ship );
        Inventory inv = box != null ? box.GetInventory() : null;
        if ( inv != null ) hold = inv.CountItems( name );
    }

    /// <summary>
    /// Server-side move of the Surtling cores in the ship's home depot, the ZDOID under
    /// "tram_home", into the ship's hold. A ship without a home is left unflagged, so the check
    /// runs again on later calls.
    /// </summary>
    internal static void Migrate( ZDO ship )
    {
        if ( !Server() || ship == null ) return;
        if ( ship.GetInt( KeyMoved ) != 0 ) return;

        ZDOID home = ship.GetZDOID( "tram_home" );
        if ( home.IsNone() ) return;
        ship.Set( KeyMoved, 1 );

        ZDOMan man = ZDOMan.instance;
        int moved = TransferCores( (!home.IsNone() && man != null) ? man.GetZDO( home ) : null, ship );
        if ( moved > 0 )
            DvergrSkyTramPlugin.Log.LogInfo( "Sky-Tram: moved " + moved +
                " Surtling core(s) from the depot store into the airship hold." );
    }

    internal static string Take( ZDO ship, Player player, int cores )
    {
        return TakePrefab( ship, player, "SurtlingCore", cores );
    }

    /// <summary>
    /// Pays count of a prefab and returns null on success, or a message saying why it can't be
    /// paid. A player with the no-cost cheat pays nothing. The hold is drained first and the
    /// pockets cover the rest: count 5 with 3 in the hold and 4 in the pockets removes 3 from the
    /// hold, commits it, then removes 2 from the pockets.
    /// </summary>
    internal static string TakePrefab( ZDO ship, Player player, string prefab, int count )
    {
        if ( count <= 0 ) return null;
        if ( player != null && player.NoCostCheat() ) return null;

        // Runs before counting, so any cores still in the depot are moved aboard and counted as
        // part of the hold.
        Migrate( ship );

        int inHold, inPockets;
        string label;
        if ( !CountOf( ship, player, prefab, out inHold, out inPockets, out label ) )
            return prefab + " is not an item in this game.";

        if ( inHold + inPockets < count )
            return "Need " + count + " " + label + " for that trip. The hold has " + inHold +
                   " and your pockets have " + inPockets + ".";

        // Resolve gives a usable item here because CountOf has just returned true for the same
        // prefab.
        string name = TramYard.Resolve( prefab ).m_itemData.m_shared.m_name;
        Container box = Live( ship );
        // Same source that CountOf counted from: the live inventory, or one rebuilt from the ZDO
        // that Commit writes back.
        Inventory hold = box != null ? box.GetInventory() : Read( ship );
        Inventory pockets = player != null ? player.GetInventory() : null;

        int fromHold = Mathf.Min( count, inHold );
        if ( fromHold > 0 && hold != null )
        {
            hold.RemoveItem( name, fromHold );
            count -= fromHold;
            Commit( ship, box, hold );
        }

        if ( count > 0 && pockets != null )
            pockets.RemoveItem( name, count );

        return null;
    }

    /// <summary>
    /// Like Count, but for any prefab, and it falls back to the ZDO blob when the container isn't
    /// loaded. Returns false, with zero counts and the prefab name as label, when the prefab
    /// doesn't resolve to an item.
    /// </summary>
    internal static bool CountOf( ZDO ship, Player player, string prefab,
        out int hold, out int pockets, out string label )
    {
        hold = 0; pockets = 0; label = prefab;

        ItemDrop drop = TramYard.Resolve( prefab );
        if ( drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null ) return false;

        label = Display( drop );
        string name = drop.m_itemData.m_shared.m_name;

        Container box = Live( ship );
        Inventory stored = box != null ? box.GetInventory() : Read( ship );
        if ( stored != null ) hold = stored.CountItems( name );

        if ( player != null && player.GetInventory() != null )
            pockets = player.GetInventory().CountItems( name );

        return true;
    }

    /// <summary>
    /// Moves Surtling cores from depot to ship in stacks no larger than the item's max stack,
    /// stopping at the first stack the hold refuses. Each stack is added before it is removed from
    /// the depot, so a full hold leaves the cores where they were. With 120 cores and a max stack
    /// of 50 it adds 50, 50 and 20.
    /// </summary>
    private static int TransferCores( ZDO depot, ZDO ship )
    {
        ItemDrop drop = TramYard.Resolve( "SurtlingCore" );
        if ( drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null ) return 0;

        string name = drop.m_itemData.m_shared.m_name;
        int maxStack = drop.m_itemData.m_shared.m_maxStackSize;
        // A max stack of 0 would make every chunk 0, and the loop below would never end.
        if ( maxStack < 1 ) maxStack = 1;

        Container depotBox = ( depot != null ) ? Live( depot ) : null;
        Container shipBox = Live( ship );

        // A null depot gives a null dock, so the method returns 0.
        Inventory dock = ( depotBox != null ) ? depotBox.GetInventory() : (depot != null ? Read( depot ) : null);
        Inventory air = ( shipBox != null ) ? shipBox.GetInventory() : Read( ship );
        if ( dock == null || air == null ) return 0;

        int moved = 0;
        int left = dock.CountItems( name );
        while ( left > 0 )
        {
            int chunk = Mathf.Min( left, maxStack );
            ItemDrop.ItemData stack = drop.m_itemData.Clone();
            stack.m_stack = chunk;
            if ( !air.AddItem( stack ) ) break;
            dock.RemoveItem( name, chunk );
            left -= chunk;
            moved += chunk;
        }
        // Nothing changed, so neither side is committed.
        if ( moved <= 0 ) return 0;

        if ( depot != null ) Commit( depot, depotBox, dock );
        Commit( ship, shipBox, air );
        return moved;
    }

    /// <summary>
    /// Server-side; moves every hold item except the fuel into the depot store and returns a
    /// message for the player. It returns null when a side is missing or there was nothing to
    /// consider. moved counts units across stacks, while stayed counts item entries that couldn't
    /// go.
    /// </summary>
    internal static string UnloadCargo( ZDO ship, ZDO depot )
    {
        if ( !Server() || ship == null || depot == null ) return null;

        string fuel = FuelName();
        Container shipBox = Live( ship );
        Container depotBox = Live( depot );
        Inventory air = ( shipBox != null ) ? shipBox.GetInventory() : Read( ship );
        Inventory dock = ( depotBox != null ) ? depotBox.GetInventory() : Read( depot );
        if ( air == null || dock == null ) return null;

        TramUpgrades.GrowDepot( depot, depotBox, dock );

        // Works on a copy of the item list because RemoveItem changes the hold's own list during
        // the loop.
        var items = new System.Collections.Generic.List<ItemDrop.ItemData>( air.GetAllItems() );
        int moved = 0;
        int stayed = 0;

        for ( int i = 0; i < items.Count; i++ )
        {
            ItemDrop.ItemData item = items[i];
            if ( item == null || item.m_shared == null ) continue;

            // The power source is never cargo.
            if ( fuel != null && item.m_shared.m_name == fuel ) continue;

            if ( !item.CanRemoveFromStack() ) { stayed++; continue; }

            int amount = Mathf.Max( 1, item.m_stack );
            ItemDrop.ItemData copy = item.Clone();
            // The item is added to the dock first; if the dock refuses, it never left the hold.
            if ( !dock.AddItem( copy ) ) { stayed++; continue; }

            // If the hold won't release the original, the copy is taken back out of the dock so
            // the item is not doubled.
            if ( !air.RemoveItem( item ) )
            {
                dock.RemoveItem( copy );
                stayed++;
                continue;
            }

            moved += amount;
        }

        if ( moved <= 0 && stayed <= 0 ) return null;

        if ( moved > 0 )
        {
            Commit( ship, shipBox, air );
            Commit( depot, depotBox, dock );
        }

        DvergrSkyTramPlugin.Log.LogInfo( "Sky-Tram: unloaded " + moved + " item(s) into the dock store. " +
            stayed + " stayed in the hold." );

        if ( moved <= 0 ) return "The dock store is full, so the cargo stayed in the hold.";
        if ( stayed > 0 ) return "The dock store took " + moved + " items. " + stayed + " stayed in the hold.";
        return ( moved == 1 ) ? "1 item is in the dock store." : moved + " items are in the dock store.";
    }

    /// <summary>
    /// Internal name of the Surtling core, or null when it can't be resolved, in which case no item
    /// is treated as fuel.
    /// </summary>
    private static string FuelName()
    {
        ItemDrop drop = TramYard.Resolve( "SurtlingCore" );
        if ( drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null ) return null;
        return drop.m_itemData.m_shared.m_name;
    }

    /// <summary>
    /// All or nothing: removes count of the prefab and returns count. It returns 0 and removes
    /// nothing when there are fewer than count, the prefab doesn't resolve, or no inventory is
    /// found.
    /// </summary>
    internal static int Consume( ZDO zdo, string prefab, int count )
    {
        if ( zdo == null || count <= 0 || string.IsNullOrEmpty( prefab ) ) return 0;

        ItemDrop drop = TramYard.Resolve( prefab );
        if ( drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null ) return 0;

        string name = drop.m_itemData.m_shared.m_name;

        Container box = FindContainer( zdo );
        Inventory inv = ( box != null ) ? box.GetInventory() : Read( zdo );
        if ( inv == null || inv.CountItems( name ) < count ) return 0;

        inv.RemoveItem( name, count );
        Commit( zdo, box, inv );
        return count;
    }

    /// <summary>
    /// Tries the tram lookups first, then any scene instance of the ZDO, so containers on objects
    /// that are neither ships nor nodes are found too.
    /// </summary>
    private static Container FindContainer( ZDO zdo )
    {
        Container live = Live( zdo );
        if ( live != null ) return live;

        ZNetScene scene = ZNetScene.instance;
        if ( scene == null || zdo == null ) return null;

        GameObject instance = scene.FindInstance( zdo.m_uid );
        return ( instance != null ) ? instance.GetComponent<Container>() : null;
    }

    /// <summary>
    /// Looks the ZDO up as a loaded TramShip first, then as a TramNode; null means it is loaded as
    /// neither and callers use Read instead.
    /// </summary>
    private static Container Live( ZDO zdo )
    {
        if ( zdo == null ) return null;
        TramShip ship = TramShip.Find( zdo.m_uid );
        if ( ship != null ) return Of( ship );
        TramNode node = TramNode.Find( zdo.m_uid );
        return ( node != null ) ? node.GetComponent<Container>() : null;
    }

    /// <summary>
    /// Builds a fresh 8 by 6 inventory; a null ZDO or a missing or empty blob gives an empty
    /// inventory rather than null.
    /// </summary>
    private static Inventory Read( ZDO zdo )
    {
        Inventory inv = new Inventory( "hold", null, 8, 6 );
        if ( zdo == null ) return inv;

        byte[] blob = zdo.GetByteArray( "items" );
        if ( blob == null || blob.Length == 0 ) return inv;

        inv.Load( new ZPackage( blob ) );
        return inv;
    }

    /// <summary>
    /// With a live container the change is already in its inventory, so inv is unused; this peer
    /// takes ownership of the ZDO and the container saves itself. Without one, the inventory is
    /// serialized into "items" on the ZDO directly.
    /// </summary>
    private static void Commit( ZDO zdo, Container live, Inventory inv )
    {
        if ( live != null )
        {
            ZNetView view = live.GetComponent<ZNetView>();
            if ( view != null && view.IsValid() && !view.IsOwner() ) view.ClaimOwnership();
            if ( s_save == null ) s_save = AccessTools.Method( typeof( Container ), "Save" );
            if ( s_save != null ) s_save.Invoke( live, null );
            return;
        }

        if ( zdo == null || inv == null ) return;
        ZPackage pkg = new ZPackage();
        inv.Save( pkg );
        zdo.Set( "items", pkg.GetArray() );
    }

    private static string Display( ItemDrop drop )
    {
        string name = drop.m_itemData.m_shared.m_name;
        return ( Localization.instance != null ) ? Localization.instance.Localize( name ) : name;
    }

    /// <summary>
    /// True on the server, and also when no network object exists.
    /// </summary>
    private static bool Server()
    {
        ZNet net = ZNet.instance;
        return net == null || net.IsServer();
    }
}
