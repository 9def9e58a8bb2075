/*
 * Runs a shared charge grid on the server once a second. Tick rebuilds a working Bus record for
 * every depot, pylon, relay, quay, base-power and registered foreign node from its ZDO. It then
 * fills those records in a fixed order: capacitor banks, then the other plants, then foreign
 * generators, then a clamp to capacity. After that it charges docked ships, serves draws
 * registered through Listen, and shares charge along cables. Write stores the results back on each
 * node's ZDO. Measure, Hover and Flow only read what the last pass wrote, and Pay spends a ship's
 * cell charge as fares.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using UnityEngine;

namespace DvergrSkyTram
{
    /// <summary>Sky-Tram. Power. Each node holds a little charge of its own. Generators cabled to a
    /// node fill it: fuelled boilers, furnaces and coal or tar generators, wind, water and
    /// geothermal plants. Capacitor banks raise what the node can hold. Other mods' nodes can add
    /// charge of their own. Docked ships charge their cells from the node, registered draws take
    /// what they ask for, and charge flows from the fuller node to the emptier one along each
    /// cable, up to a set rate per second.
    ///
    /// Worked out on the server once a second. A node records its charge, capacity, what it made
    /// and what it used per minute, and a line per source for the gauge. A plant records what it
    /// is producing right now.</summary>
    public static class TramPower
    {
        // Node
        public const string KeyStored = "tram_pwr";
        /// <summary>
        /// Capacity saved by the last pass, including capacitor banks. Readers treat zero or absent
        /// as the inherent node capacity.
        /// </summary>
        public const string KeyCap = "tram_pcap";
        /// <summary>
        /// Generation and use are saved in units per minute: Write multiplies the per-second totals
        /// by 60.
        /// </summary>
        public const string KeyGen = "tram_gen";
        public const string KeyUse = "tram_use";
        /// <summary>
        /// Newline-separated rows of the form "label|text", trimmed and cut to 480 characters
        /// before saving.
        /// </summary>
        public const string KeyFlow = "tram_flow";

        // Plant
        public const string KeyCell = "tram_cell";
        /// <summary>
        /// ZDOID of the node the plant feeds. ApplyPlant looks it up only among this pass's nodes,
        /// so a plant pointing at a node that was not pulled, or that is a ghost, produces nothing.
        /// </summary>
        public const string KeyBus = "tram_bus";
        /// <summary>Sky-Tram: fuel already taken in but not yet turned into output. Fuel is only
        /// taken as the plant actually produces, so a plant with no room on its node burns nothing.</summary>
        public const string KeyDebt = "tram_debt";
        /// <summary>What the machine is producing right now, in units per minute.</summary>
        public const string KeyOut = "tram_out";

        /// <summary>1 when the plant is cabled. Until then it is not on any node and produces nothing.</summary>
        public const string KeyWire = "tram_wire";

        /// <summary>
        /// Called once per node per pass with that node's ZDO. Returns the units it wants this
        /// second; zero or less asks for nothing.
        /// </summary>
        public delegate float Draw(ZDO node);

        /// <summary>
        /// Working copy of one node for a single pass. Only Stored is read back from the ZDO, while
        /// Cap restarts at the inherent capacity each pass. Gen and Use add up units for this one
        /// second.
        /// </summary>
        private sealed class Bus
        {
            public ZDO Zdo;
            public ZDOID Id;
            public float Stored;
            public float Cap;
            public float Gen;
            public float Use;
            public readonly StringBuilder Lines = new StringBuilder(128);
        }

        /// <summary>
        /// A registered draw. When Label is empty, the gauge shows Id instead.
        /// </summary>
        private struct Sink
        {
            public string Id;
            public string Label;
            public Draw Take;
        }

        /// <summary>
        /// Hash is the stable hash of Prefab and is compared with a ZDO's prefab hash.
        /// </summary>
        private struct ExtraMachine
        {
            public string Prefab;
            public string Label;
            public int Hash;
        }

        /// <summary>
        /// GeneratePerSecond is already clamped to zero or more. UnloadedLift is stored here and
        /// also passed on to TramGraph.
        /// </summary>
        private struct ExtraNode
        {
            public string Prefab;
            public string Label;
            public int Hash;
            public bool Depot;
            public float GeneratePerSecond;
            public float UnloadedLift;
        }

        /// <summary>
        /// s_sinks, s_extra and s_nodes are registries that live across passes. s_found, s_buses
        /// and s_plants are scratch lists that are cleared and refilled on every Tick.
        /// </summary>
        private static readonly List<Sink> s_sinks = new List<Sink>(4);
        private static readonly List<ExtraMachine> s_extra = new List<ExtraMachine>(8);
        private static readonly List<ExtraNode> s_nodes = new List<ExtraNode>(4);
        private static readonly List<ZDO> s_found = new List<ZDO>(32);
        private static readonly List<Bus> s_buses = new List<Bus>(32);
        private static readonly List<ZDO> s_plants = new List<ZDO>(32);

        /// <summary>
        /// Time of the last pass. It starts far in the past so the first Tick after load runs
        /// straight away.
        /// </summary>
        private static float s_at = -999f;

        /// <summary>Another mod draws power from each node once a second. The delegate returns how
        /// much it wants from that node. Registering the same id again replaces the earlier one.</summary>
        public static void Listen(string id, string label, Draw take)
        {
            if (string.IsNullOrEmpty(id) || take == null) { return; }
            for (int i = 0; i < s_sinks.Count; i++)
            {
                // Matching is by id alone, so a second registration takes over both the label and
                // the delegate.
                if (s_sinks[i].Id != id) { continue; }
                s_sinks[i] = new Sink { Id = id, Label = label, Take = take };
                return;
            }
            s_sinks.Add(new Sink { Id = id, Label = label, Take = take });
        }

        /// <summary>Let another mod's machine be cabled to a node. Registering twice does nothing.</summary>
        public static void RegisterMachine(string prefab, string label)
        {
            if (string.IsNullOrEmpty(prefab)) { return; }
            int hash = prefab.GetStableHashCode();
            // Duplicates are found by prefab hash, so the first label registered for a prefab is
            // the one kept.
            for (int i = 0; i < s_extra.Count; i++) { if (s_extra[i].Hash == hash) { return; } }
            s_extra.Add(new ExtraMachine { Prefab = prefab, Label = string.IsNullOrEmpty(label) ? prefab : label, Hash = hash });
            if (DvergrSkyTramPlugin.Log != null) { DvergrSkyTramPlugin.Log.LogInfo("Sky-Tram: machine '" + label + "' (" + prefab + ") can take a wire."); }
        }

        /// <summary>Make another mod's piece a node of the cable grid: it holds charge, shares it
        /// along its cables, adds its own generation per second and, when it is a depot, can berth
        /// ships. Registering again replaces the earlier entry.</summary>
        public static void RegisterNode(string prefab, bool depot, string label, float generatePerSecond, float unloadedLift)
        {
            if (string.IsNullOrEmpty(prefab)) { return; }
            int hash = prefab.GetStableHashCode();
            string name = string.IsNullOrEmpty(label) ? prefab : label;
            // A negative generation becomes zero, and ApplyForeignGenerators then skips the node.
            var entry = new ExtraNode { Prefab = prefab, Label = name, Hash = hash, Depot = depot, GeneratePerSecond = Mathf.Max(0, generatePerSecond), UnloadedLift = unloadedLift };
            bool found = false;
            for (int i = 0; i < s_nodes.Count; i++)
            {
                if (s_nodes[i].Hash != hash) { continue; }
                s_nodes[i] = entry; found = true; break;
            }
            if (!found) { s_nodes.Add(entry); }
            // The graph registration runs on every call, including repeats, so TramGraph sees the
            // latest depot, lift and label values.
            TramGraph.RegisterForeign(prefab, depot, unloadedLift, name);
            if (DvergrSkyTramPlugin.Log != null) { DvergrSkyTramPlugin.Log.LogInfo("Sky-Tram: node '" + name + "' (" + prefab + ") is on the cable grid."); }
        }

        /// <summary>Server. Once a second. Generate, charge ships, serve draws, then share along the cables.</summary>
        internal static void Tick()
        {
            ZNet net = ZNet.instance;
            // With no network object yet the pass still runs; only a connected client returns
            // here.
            if (net != null && !net.IsServer()) { return; }
            // Throttle: with passes at 10.0 s, a call at 10.6 s returns early and one at 11.0 s
            // runs.
            if (Time.time - s_at < 1f) { return; }
            s_at = Time.time;

            ZDOMan manager = ZDOMan.instance;
            if (manager == null) { return; }

            s_buses.Clear();
            PullNodes(manager);
            for (int i = 0; i < s_found.Count; i++)
            {
                ZDO zdo = s_found[i];
                if (zdo == null || Ghost(zdo)) { continue; }
                // Stored comes from the saved value and is floored at zero. Capacity is not read
                // back, so a removed bank stops counting on the next pass.
                s_buses.Add(new Bus { Zdo = zdo, Id = zdo.m_uid, Stored = Mathf.Max(0, zdo.GetFloat(KeyStored, 0)), Cap = Inherent() });
            }

            s_plants.Clear();
            PullPlants(manager);
            // Refreshed before plants are applied, because geothermal plants ask TramVent.Block
            // whether they can run.
            TramVent.Refresh();
            // Sky-Tram: capacitor banks first, so the capacity is raised before generation is capped.
            for (int i = 0; i < s_plants.Count; i++) { ApplyPlant(s_plants[i], true); }
            // Second pass: every plant that is not a capacitor bank, generating into whatever room
            // the banks left.
            for (int i = 0; i < s_plants.Count; i++) { ApplyPlant(s_plants[i], false); }
            ApplyForeignGenerators();
            // A store saved under a larger capacity, for example before a bank was unwired, is
            // trimmed to this pass's capacity.
            for (int i = 0; i < s_buses.Count; i++)
            {
                Bus bus = s_buses[i];
                if (bus.Stored > bus.Cap) { bus.Stored = bus.Cap; }
            }

            // Order matters: ships are charged before registered draws, and both come before
            // sharing. A node short of charge therefore starves draws before it gives anything to
            // cabled neighbours.
            ChargeShips();
            RunSinks();
            Equalize();
            Write();
        }

        /// <summary>
        /// Gauge snapshot. Gen and Use are in units per minute, as saved.
        /// </summary>
        internal struct Meter { public float Stored; public float Cap; public float Gen; public float Use; }

        /// <summary>What one node holds, and what it makes and uses in units per minute. For the gauge.</summary>
        internal static Meter Measure(ZDO zdo)
        {
            var m = new Meter();
            // A missing ZDO reads as an empty store of the inherent size.
            if (zdo == null) { m.Cap = Inherent(); return m; }
            m.Stored = Mathf.Max(0, zdo.GetFloat(KeyStored, 0));
            m.Cap = zdo.GetFloat(KeyCap, 0);
            // A node no pass has written yet shows the inherent capacity instead of zero.
            if (m.Cap <= 0) { m.Cap = Inherent(); }
            m.Gen = Mathf.Max(0, zdo.GetFloat(KeyGen, 0));
            m.Use = Mathf.Max(0, zdo.GetFloat(KeyUse, 0));
            return m;
        }

        internal static string Hover(ZDO zdo)
        {
            if (zdo == null) { return "Power 0/0"; }
            var m = Measure(zdo);
            // Example: stored 12.4, capacity 40, gen 1, use 0 gives "Power 12/40    +1.0/min
            // -0.0/min".
            return "Power " + m.Stored.ToString("0") + "/" + m.Cap.ToString("0") + "    +" + m.Gen.ToString("0.0") + "/min    -" + m.Use.ToString("0.0") + "/min";
        }

        /// <summary>The source breakdown the node reports on its last pass.</summary>
        internal static string Flow(ZDO zdo)
        {
            if (zdo == null) { return string.Empty; }
            return zdo.GetString(KeyFlow, string.Empty);
        }

        /// <summary>The charge the ship's cell holds against one ship's cell capacity.</summary>
        internal static string CellLine(ZDO ship)
        {
            // Unlike CellOf, this shows the raw saved value without clamping it at zero.
            float cell = ship != null ? ship.GetFloat(KeyCell, 0) : 0;
            return "Cell " + cell.ToString("0") + "/" + ShipCap().ToString("0");
        }

        internal static float CellOf(ZDO ship)
        {
            if (ship == null) { return 0; }
            return Mathf.Max(0, ship.GetFloat(KeyCell, 0));
        }

        /// <summary>Units of cell per kilometre. Zero makes the legs free, so nothing moves the cell.</summary>
        internal static float PerKm()
        {
            // Defaults to 1 unit per kilometre when the config entry does not exist; negative
            // settings become zero.
            return DvergrSkyTramPlugin.ChargePerKm == null ? 1f : Mathf.Max(0, DvergrSkyTramPlugin.ChargePerKm.Value);
        }

        internal static float ShipCap()
        {
            // Defaults to 30, and a setting below 1 is raised to 1.
            return DvergrSkyTramPlugin.ShipCell == null ? 30f : Mathf.Max(1, DvergrSkyTramPlugin.ShipCell.Value);
        }

        /// <summary>What a run of this length costs in cell charge.</summary>
        internal static float Need(float metres)
        {
            if (metres <= 0) { return 0; }
            // Example: 2500 m at 1 unit per km costs 2.5 units.
            return (metres / 1000f) * PerKm();
        }

        /// <summary>Take the fare, charge first. Cores only when the cell will not cover it.
        /// Returns null when paid, otherwise the reason it could not be.</summary>
        internal static string Pay(ZDO ship, Player player, float metres, int cores, out string paid)
        {
            paid = null;
            // The no-cost cheat pays nothing and still reports success.
            if (player != null && player.NoCostCheat()) { paid = "nothing"; return null; }
            float need = Need(metres);
            float held = CellOf(ship);
            // The 0.05 slack accepts a nearly full cell. Holding 2.46 against a need of 2.5
            // passes, and the cell is floored at 0 rather than going to -0.04.
            if (ship != null && held + 0.05f >= need)
            {
                ship.Set(KeyCell, Mathf.Max(0, held - need));
                paid = need.ToString("0.0") + " charge";
                return null;
            }
            // Cores are also the only option when there is no ship ZDO. The cell is left untouched
            // when paying with cores.
            string fail = TramHold.Take(ship, player, cores);
            if (fail != null) { return fail; }
            paid = cores == 1 ? "1 core" : cores.ToString() + " cores";
            return null;
        }

        /// <summary>A capacitor bank only adds capacity to its node. Other plants generate into
        /// their node up to the room it has, fuelled ones paying for what they make.</summary>
        private static void ApplyPlant(ZDO plant, bool cellsOnly)
        {
            if (plant == null || Ghost(plant)) { return; }
            int kind = KindOf(plant);
            if (kind < 0) { return; }
            // cellsOnly picks the pass: true handles only capacitor banks, false handles every
            // other kind.
            if (cellsOnly != (kind == TramPlant.Cell)) { return; }
            // Unwired plants have their output reset to zero every pass so the hover never shows a
            // stale rate.
            if (plant.GetInt(KeyWire, 0) != 1) { plant.Set(KeyOut, 0f); return; }
            Bus bus = Find(plant.GetZDOID(KeyBus));
            if (bus == null) { plant.Set(KeyOut, 0f); return; }

            if (kind == TramPlant.Cell)
            {
                // Each bank adds the configured amount (default 50): a 40-unit node with two banks
                // holds 140.
                bus.Cap += CellAdd();
                bus.Lines.Append("Capacitor bank|holds ").Append(CellAdd().ToString("0")).Append('\n');
                plant.Set(KeyOut, 0f);
                return;
            }

            float rate = Rate(kind);
            float scale = 1f;
            string why = null;
            if (kind == TramPlant.Turbine)
            {
                scale = DepthScale(plant);
                // DepthScale returns zero when the turbine sits shallower than the minimum depth.
                if (scale <= 0) { why = "out of water"; }
            }
            else if (kind == TramPlant.Geothermal)
            {
                // A non-null result is the reason shown on the gauge and stops output.
                why = TramVent.Block(plant);
            }
            float room = bus.Cap - bus.Stored;
            // A node with no room left reports "banked", and its plants neither produce nor burn
            // fuel.
            if (why == null && room <= 0.001f) { why = "banked"; }
            if (why != null)
            {
                bus.Lines.Append(Label(kind)).Append('|').Append(why).Append('\n');
                plant.Set(KeyOut, 0f);
                return;
            }

            // Rate is per minute, so it is divided by 60 per pass. Example: a turbine at 2/min and
            // half scale yields 2/60×0.5 ≈ 0.0167 units.
            float want = (rate / 60f) * scale;
            // Capping at room keeps plant output from pushing the store past capacity.
            if (want > room) { want = room; }
            // Fuel is charged only for the capped amount, so a nearly full node consumes fuel more
            // slowly.
            if (Fueled(kind) && !PayFuel(plant, kind, want))
            {
                bus.Lines.Append(Label(kind)).Append("|needs fuel").Append('\n');
                plant.Set(KeyOut, 0f);
                return;
            }

            bus.Stored += want;
            bus.Gen += want;
            // KeyOut is saved per minute, matching the gauge units.
            plant.Set(KeyOut, want * 60f);
            bus.Lines.Append(Label(kind)).Append("|+").Append((want * 60f).ToString("0.0")).Append("/min").Append('\n');
        }

        /// <summary>One fuel item is worth a bundle of units, paid out as output is made. Nothing
        /// new is taken while fuel already bought still covers the demand.</summary>
        private static bool PayFuel(ZDO plant, int kind, float add)
        {
            // A request of zero or less is reported as a failure, which shows up as "needs fuel".
            if (add <= 0) { return false; }
            float bundle = Bundle(kind);
            float debt = plant.GetFloat(KeyDebt, 0f);
            // Example: a hearth at 1/min needs 1/60 per second. With no debt it spends one fuel
            // unit worth 1, so the debt becomes 1 - 0.0167 ≈ 0.983 and covers the next 59 passes.
            if (debt < add)
            {
                if (!Spend(plant, kind)) { return false; }
                debt += bundle;
            }
            // The leftover from a bundle carries over in the plant ZDO between passes.
            plant.Set(KeyDebt, debt - add);
            return true;
        }

        private static float Bundle(int kind)
        {
            // At default rates, a furnace at 4/min with bundle 4 uses one core a minute. A coal
            // generator at 10/min with bundle 2 uses one coal every 12 seconds, and a tar
            // generator at 16/min with bundle 8 uses one tar every 30 seconds.
            if (kind == TramPlant.Furnace) { return 4f; }
            if (kind == TramPlant.Coal) { return Mathf.Max(0.1f, Cfg(DvergrSkyTramPlugin.CoalPerItem, 2f)); }
            if (kind == TramPlant.Tar) { return Mathf.Max(0.1f, Cfg(DvergrSkyTramPlugin.TarPerItem, 8f)); }
            return 1f;
        }

        private static bool Spend(ZDO plant, int kind)
        {
            if (kind == TramPlant.Furnace) { return TramHold.Consume(plant, "SurtlingCore", 1) == 1; }
            if (kind == TramPlant.Coal) { return TramHold.Consume(plant, "Coal", 1) == 1; }
            if (kind == TramPlant.Tar) { return TramHold.Consume(plant, "Tar", 1) == 1; }
            // Hearth boilers, and any other fuelled kind, try one coal first and otherwise need
            // all five wood to count as paid.
            return TramHold.Consume(plant, "Coal", 1) == 1 || TramHold.Consume(plant, "Wood", 5) == 5;
        }

        /// <summary>Ships docked and at rest at a node charge their cells from its stored power, up
        /// to the set rate per second and the ship's cell capacity. Hop nodes charge nothing.</summary>
        private static void ChargeShips()
        {
            // Both are read once per pass. The rate applies to each berth separately, so a
            // four-berth quay can hand out up to four times the rate.
            float rate = ShipChargePerSec();
            float cap = ShipCap();
            for (int i = 0; i < s_buses.Count; i++)
            {
                Bus bus = s_buses[i];
                int n = TramNode.BerthCountOf(bus.Zdo);
                // Nodes without berths and hop nodes are skipped entirely.
                if (n <= 0 || TramPiece.IsHopHash(bus.Zdo.GetPrefab())) { continue; }
                for (int berth = 0; berth < n; berth++)
                {
                    ZDO ship = TramNode.Occupant(bus.Zdo, berth);
                    if (ship == null) { continue; }
                    // A ship with no saved state counts as docked.
                    if (ship.GetInt("tram_state", TramShip.Docked) != TramShip.Docked) { continue; }
                    float cell = ship.GetFloat(KeyCell, 0f);
                    float room = cap - cell;
                    if (room <= 0.001f || bus.Stored <= 0.001f) { continue; }
                    // Example: rate 2, cell 29.5 of 30 and 10 stored: take = min(2, 0.5, 10) =
                    // 0.5.
                    float take = Mathf.Min(new float[] { rate, room, bus.Stored });
                    bus.Stored -= take;
                    bus.Use += take;
                    ship.Set(KeyCell, cell + take);
                    bus.Lines.Append("Airship cell|-").Append((take * 60f).ToString("0.0")).Append("/min").Append('\n');
                }
            }
        }

        /// <summary>Each registered draw takes what it asks for from every node's store, as far as
        /// the store reaches. A shortfall is reported as starved.</summary>
        private static void RunSinks()
        {
            // With nothing registered, no delegates run and no draw rows are added.
            if (s_sinks.Count == 0) { return; }
            for (int i = 0; i < s_buses.Count; i++)
            {
                Bus bus = s_buses[i];
                for (int s = 0; s < s_sinks.Count; s++)
                {
                    float req;
                    // A throwing delegate is logged and skipped for this node only; the remaining
                    // draws still run.
                    try { req = s_sinks[s].Take(bus.Zdo); } catch (System.Exception e) { DvergrSkyTramPlugin.Log.LogWarning("Sky-Tram: power draw '" + s_sinks[s].Id + "' failed: " + e.Message); continue; }
                    if (req <= 0) { continue; }
                    // Draws are served in registration order, so later ones are the first to
                    // starve. Example: 3 stored and a request of 5 gives 3 units and the row is
                    // marked starved.
                    float got = Mathf.Min(req, bus.Stored);
                    bus.Stored -= got;
                    bus.Use += got;
                    string label = string.IsNullOrEmpty(s_sinks[s].Label) ? s_sinks[s].Id : s_sinks[s].Label;
                    bus.Lines.Append(label).Append("|-").Append((got * 60f).ToString("0.0")).Append("/min");
                    if (got + 0.001f < req) { bus.Lines.Append(" starved"); }
                    bus.Lines.Append('\n');
                }
            }
        }

        private static void Equalize()
        {
            // Step is the most any one cable moves per pass, in units.
            float step = LinePerSec();
            for (int i = 0; i < s_buses.Count; i++)
            {
                Bus bus = s_buses[i];
                // The saved edge count is clamped to 0–64 before the edge keys are read.
                int n = Mathf.Clamp(bus.Zdo.GetInt("tram_edges", 0), 0, 64);
                for (int e = 0; e < n; e++)
                {
                    ZDOID other = bus.Zdo.GetZDOID(TramNode.KeyEdge(e));
                    // A cable is handled only from the end whose id sorts first, so a link listed
                    // on both nodes moves charge once per pass.
                    if (other.IsNone() || !Before(bus.Id, other)) { continue; }
                    Bus peer = Find(other);
                    if (peer == null || bus.Cap <= 0 || peer.Cap <= 0) { continue; }
                    // Charge is compared by fill fraction, not by amount. A small full node feeds
                    // a large half-empty one even when it holds fewer units.
                    float a = bus.Stored / bus.Cap;
                    float b = peer.Stored / peer.Cap;
                    // Nodes within 0.2% of each other are treated as level, which stops charge
                    // from rocking back and forth.
                    if (Mathf.Abs(a - b) < 0.002f) { continue; }
                    Bus hi = a > b ? bus : peer;
                    Bus lo = a > b ? peer : bus;
                    // Example: 30/40 (0.75) against 10/90 (0.11) with step 1 moves min(1, 30, 80)
                    // = 1 unit toward the 90-unit node.
                    float move = Mathf.Min(new float[] { step, hi.Stored, lo.Cap - lo.Stored });
                    if (move <= 0.001f) { continue; }
                    hi.Stored -= move;
                    lo.Stored += move;
                    // Both ends get a gauge row, labelled with the other node's name.
                    hi.Lines.Append("To ").Append(NameOf(lo.Zdo)).Append("|-").Append((move * 60f).ToString("0.0")).Append("/min").Append('\n');
                    lo.Lines.Append("From ").Append(NameOf(hi.Zdo)).Append("|+").Append((move * 60f).ToString("0.0")).Append("/min").Append('\n');
                }
            }
        }

        private static void Write()
        {
            for (int i = 0; i < s_buses.Count; i++)
            {
                Bus bus = s_buses[i];
                // Buses are written back in the same order they were built, and every field is
                // overwritten.
                bus.Zdo.Set(KeyStored, bus.Stored);
                bus.Zdo.Set(KeyCap, bus.Cap);
                bus.Zdo.Set(KeyGen, bus.Gen * 60f);
                bus.Zdo.Set(KeyUse, bus.Use * 60f);
                string flow = bus.Lines.ToString().TrimEnd();
                // Cut at 480 characters, even if that falls inside a row.
                if (flow.Length > 480) { flow = flow.Substring(0, 480); }
                bus.Zdo.Set(KeyFlow, flow);
            }
        }

        /// <summary>
        /// Gathers every built-in plant plus each machine registered through RegisterMachine. The
        /// list is cleared first and stays empty when there is no ZDO manager.
        /// </summary>
        internal static void CopyPlants(List<ZDO> into)
        {
            if (into == null) { return; }
            into.Clear();
            ZDOMan manager = ZDOMan.instance;
            if (manager == null) { return; }
            Pull(manager, "ELVOTIA_SkyTramHearth", into);
            Pull(manager, "ELVOTIA_SkyTramFurnace", into);
            Pull(manager, "ELVOTIA_SkyTramSpindle", into);
            Pull(manager, "ELVOTIA_SkyTramDynamo", into);
            Pull(manager, "ELVOTIA_SkyTramTurbine", into);
            Pull(manager, "ELVOTIA_SkyTramCell", into);
            Pull(manager, "ELVOTIA_SkyTramCoal", into);
            Pull(manager, "ELVOTIA_SkyTramTar", into);
            Pull(manager, "ELVOTIA_SkyTramVent", into);
            for (int i = 0; i < s_extra.Count; i++) { Pull(manager, s_extra[i].Prefab, into); }
        }

        internal static bool IsMachine(ZDO zdo)
        {
            // A ZDO counts as a machine when it is a built-in plant kind or a registered extra
            // prefab.
            return zdo != null && (KindOf(zdo) >= 0 || ExtraLabel(zdo.GetPrefab()) != null);
        }

        internal static string MachineName(ZDO zdo)
        {
            if (zdo == null) { return "Machine"; }
            // Registered labels win over the built-in names.
            string label = ExtraLabel(zdo.GetPrefab());
            if (label != null) { return label; }
            int kind = KindOf(zdo);
            return kind >= 0 ? Label(kind) : "Machine";
        }

        private static string ExtraLabel(int hash)
        {
            for (int i = 0; i < s_extra.Count; i++) { if (s_extra[i].Hash == hash) { return s_extra[i].Label; } }
            return null;
        }

        /// <summary>True when the plant is cabled to that exact node.</summary>
        internal static bool IsWiredTo(ZDO plant, ZDOID node)
        {
            // A plant only counts as wired to this node when its wire flag is 1 and its saved node
            // id matches.
            if (plant == null || node.IsNone()) { return false; }
            if (plant.GetInt(KeyWire, 0) != 1) { return false; }
            return plant.GetZDOID(KeyBus) == node;
        }

        private static bool Before(ZDOID a, ZDOID b)
        {
            // Orders ids by UserID and then by ID, giving both ends of a cable the same answer.
            if (a.UserID != b.UserID) { return a.UserID < b.UserID; }
            return a.ID < b.ID;
        }

        private static Bus Find(ZDOID id)
        {
            if (id.IsNone()) { return null; }
            // Linear scan over this pass's nodes; returns null for nodes not pulled this pass or
            // skipped as ghosts.
            for (int i = 0; i < s_buses.Count; i++) { if (s_buses[i].Id == id) { return s_buses[i]; } }
            return null;
        }

        private static int KindOf(ZDO plant)
        {
            int prefab = plant.GetPrefab();
            // Compares the ZDO's prefab hash with each plant prefab; anything else returns -1.
            if (prefab == "ELVOTIA_SkyTramHearth".GetStableHashCode()) { return TramPlant.Hearth; }
            if (prefab == "ELVOTIA_SkyTramFurnace".GetStableHashCode()) { return TramPlant.Furnace; }
            if (prefab == "ELVOTIA_SkyTramSpindle".GetStableHashCode()) { return TramPlant.Spindle; }
            if (prefab == "ELVOTIA_SkyTramDynamo".GetStableHashCode()) { return TramPlant.Dynamo; }
            if (prefab == "ELVOTIA_SkyTramTurbine".GetStableHashCode()) { return TramPlant.Turbine; }
            if (prefab == "ELVOTIA_SkyTramCell".GetStableHashCode()) { return TramPlant.Cell; }
            if (prefab == "ELVOTIA_SkyTramCoal".GetStableHashCode()) { return TramPlant.Coal; }
            if (prefab == "ELVOTIA_SkyTramTar".GetStableHashCode()) { return TramPlant.Tar; }
            if (prefab == "ELVOTIA_SkyTramVent".GetStableHashCode()) { return TramPlant.Geothermal; }
            return -1;
        }

        /// <summary>
        /// Only these four kinds go through PayFuel; wind, eitr, water, geothermal and banks run
        /// free.
        /// </summary>
        private static bool Fueled(int kind) { return kind == TramPlant.Hearth || kind == TramPlant.Furnace || kind == TramPlant.Coal || kind == TramPlant.Tar; }

        private static string Label(int kind)
        {
            if (kind == TramPlant.Hearth) { return "Hearth boiler"; }
            if (kind == TramPlant.Furnace) { return "Core furnace"; }
            if (kind == TramPlant.Spindle) { return "Wind spindle"; }
            if (kind == TramPlant.Dynamo) { return "Eitr dynamo"; }
            if (kind == TramPlant.Turbine) { return "Water turbine"; }
            if (kind == TramPlant.Coal) { return "Coal generator"; }
            if (kind == TramPlant.Tar) { return "Tar generator"; }
            if (kind == TramPlant.Geothermal) { return "Geothermal"; }
            // Every other kind, including capacitor banks, falls through to this label.
            return "Capacitor bank";
        }

        private static float Rate(int kind)
        {
            if (kind == TramPlant.Hearth) { return Cfg(DvergrSkyTramPlugin.HearthPerMin, 1f); }
            if (kind == TramPlant.Furnace) { return Cfg(DvergrSkyTramPlugin.FurnacePerMin, 4f); }
            if (kind == TramPlant.Spindle) { return Cfg(DvergrSkyTramPlugin.WindPerMin, 1f); }
            if (kind == TramPlant.Dynamo) { return Cfg(DvergrSkyTramPlugin.DynamoPerMin, 3f); }
            if (kind == TramPlant.Turbine) { return Cfg(DvergrSkyTramPlugin.TurbinePerMin, 2f); }
            if (kind == TramPlant.Coal) { return Cfg(DvergrSkyTramPlugin.CoalPerMin, 10f); }
            if (kind == TramPlant.Tar) { return Cfg(DvergrSkyTramPlugin.TarPerMin, 16f); }
            if (kind == TramPlant.Geothermal) { return Cfg(DvergrSkyTramPlugin.GeothermalPerMin, 12f); }
            // Capacitor banks have no rate; they only add capacity.
            return 0f;
        }

        private static float DepthScale(ZDO plant)
        {
            // Water level starts at 30, or the zone's water level when one exists, and is replaced
            // by a liquid reading at the plant when one is found.
            float sea = 30f;
            if (ZoneSystem.instance != null) { sea = ZoneSystem.instance.m_waterLevel; }
            try
            {
                float level = Floating.GetLiquidLevel(plant.GetPosition(), 1f, LiquidType.All);
                // A reading at or below -1000 is ignored and the earlier water level stands; a
                // failing call is ignored as well.
                if (level > -1000f) { sea = level; }
            }
            catch { }
            float depth = sea - plant.GetPosition().y;
            float min = Cfg(DvergrSkyTramPlugin.TurbineMinDepth, 1f);
            float full = Cfg(DvergrSkyTramPlugin.TurbineFullDepth, 3f);
            // Full depth is kept at least 0.1 deeper than the minimum so the division below never
            // uses zero or a negative span.
            if (full < min + 0.1f) { full = min + 0.1f; }
            if (depth < min) { return 0f; }
            if (depth >= full) { return 1f; }
            // Linear ramp: minimum 1, full 3 and depth 2 gives a scale of 0.5.
            return (depth - min) / (full - min);
        }

        internal static bool IsGhost(ZDO zdo)
        {
            return Ghost(zdo);
        }

        private static bool Ghost(ZDO zdo)
        {
            ZNetScene scene = ZNetScene.instance;
            // Without a scene, or when the object is not loaded, the ZDO counts as real.
            if (scene == null || zdo == null) { return false; }
            GameObject go = scene.FindInstance(zdo.m_uid);
            if (go == null) { return false; }
            int ghost = LayerMask.NameToLayer("ghost");
            return ghost >= 0 && go.layer == ghost;
        }

        private static void PullNodes(ZDOMan manager)
        {
            s_found.Clear();
            // Built-in node prefabs first, then every prefab registered through RegisterNode.
            Pull(manager, "DFG_SkyTramDepot", s_found);
            Pull(manager, "DFG_SkyTramDock4", s_found);
            Pull(manager, "DFG_SkyTramPower", s_found);
            Pull(manager, "DFG_SkyTramPylon", s_found);
            Pull(manager, "DFG_SkyTramRelay", s_found);
            for (int i = 0; i < s_nodes.Count; i++) { Pull(manager, s_nodes[i].Prefab, s_found); }
        }

        /// <summary>Sky-Tram: nodes registered by other mods add their own charge per second, up to
        /// the room their store has.</summary>
        private static void ApplyForeignGenerators()
        {
            for (int i = 0; i < s_buses.Count; i++)
            {
                Bus bus = s_buses[i];
                if (bus.Zdo == null) { continue; }
                int prefab = bus.Zdo.GetPrefab();
                float amount = 0f;
                string label = null;
                for (int n = 0; n < s_nodes.Count; n++)
                {
                    // The first registered entry matching the prefab hash is used.
                    if (s_nodes[n].Hash != prefab) { continue; }
                    amount = s_nodes[n].GeneratePerSecond;
                    label = s_nodes[n].Label;
                    break;
                }
                // Nodes with no generation or no label add neither charge nor gauge rows.
                if (amount <= 0 || string.IsNullOrEmpty(label)) { continue; }
                float room = bus.Cap - bus.Stored;
                if (room <= 0.001f)
                {
                    bus.Lines.Append(label).Append("|banked\n");
                    continue;
                }
                // Foreign generation is given per second and is added as is, with no division by
                // 60, but never beyond the store's room.
                float want = Mathf.Min(amount, room);
                bus.Stored += want;
                bus.Gen += want;
                bus.Lines.Append(label).Append("|+").Append((want * 60f).ToString("0.0")).Append("/min\n");
            }
        }

        private static void PullPlants(ZDOMan manager)
        {
            Pull(manager, "ELVOTIA_SkyTramHearth", s_plants);
            Pull(manager, "ELVOTIA_SkyTramFurnace", s_plants);
            Pull(manager, "ELVOTIA_SkyTramSpindle", s_plants);
            Pull(manager, "ELVOTIA_SkyTramDynamo", s_plants);
            Pull(manager, "ELVOTIA_SkyTramTurbine", s_plants);
            Pull(manager, "ELVOTIA_SkyTramCell", s_plants);
            Pull(manager, "ELVOTIA_SkyTramCoal", s_plants);
            Pull(manager, "ELVOTIA_SkyTramTar", s_plants);
            Pull(manager, "ELVOTIA_SkyTramVent", s_plants);
        }

        private static void Pull(ZDOMan manager, string prefab, List<ZDO> into)
        {
            if (manager == null || string.IsNullOrEmpty(prefab)) { return; }
            // Paging cursor for the iterative call; it starts at 0 for each prefab.
            int next = 0;
            // Reads page after page; the call returns true once every matching ZDO has been added.
            while (!manager.GetAllZDOsWithPrefabIterative(prefab, into, ref next)) { }
        }

        private static string NameOf(ZDO zdo)
        {
            if (zdo == null) { return "node"; }
            // A saved name overrides the type names below.
            string name = zdo.GetString("tram_name", string.Empty);
            if (!string.IsNullOrEmpty(name)) { return name; }
            int prefab = zdo.GetPrefab();
            if (prefab == "DFG_SkyTramPylon".GetStableHashCode()) { return "pylon"; }
            if (prefab == "DFG_SkyTramRelay".GetStableHashCode()) { return "relay"; }
            if (prefab == "DFG_SkyTramDock4".GetStableHashCode()) { return "quay"; }
            if (prefab == "DFG_SkyTramPower".GetStableHashCode()) { return "base power"; }
            // Every other prefab, including foreign nodes, is called "depot".
            return "depot";
        }

        private static float Inherent()
        {
            // Default 40 units when the config entry does not exist.
            return Cfg(DvergrSkyTramPlugin.NodeCapacity, 40f);
        }

        private static float CellAdd()
        {
            return Cfg(DvergrSkyTramPlugin.CellCapacity, 50f);
        }

        private static float LinePerSec()
        {
            return Cfg(DvergrSkyTramPlugin.LinePerSec, 1f);
        }

        private static float ShipChargePerSec()
        {
            return Cfg(DvergrSkyTramPlugin.ShipChargePerSec, 2f);
        }

        private static float Cfg(ConfigEntry<float> entry, float fallback)
        {
            if (entry == null) { return fallback; }
            // Negative settings become zero, and an entry that throws on read falls back to the
            // default.
            try { return Mathf.Max(0, entry.Value); }
            catch { return fallback; }
        }
    }
}
