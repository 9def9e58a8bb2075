using System;
using UnityEngine;

namespace DvergrSkyTram
{
    public static class TramHeavy
    {
        /// <summary>ZDO key of a rig's tier: 0 the Airship, 1 Sylvan Skiff, 2 Bog Hauler, 3 Frost Gondola, 4 Sky-Dreadnought.</summary>
        public const string KeyTier = "tram_rig";
        /// <summary>1 on a rig that is turning back.</summary>
        public const string KeyRetreat = "tram_retreat";
        /// <summary>Body-hauling roster: "user:id:lx:ly:lz:qx:qy:qz:qw" entries joined by ';'.</summary>
        public const string KeyFollow = "tram_follow";
        /// <summary>Marks a built piece that rides with the rig.</summary>
        public const string KeyDeck = "tram_deck";
        /// <summary>World time at which the next storm scar may come, so a rig is not chipped every frame.</summary>
        public const string KeyScar = "tram_scar";
        /// <summary>Most pieces that travel with one rig.</summary>
        public const int MaxFollow = 24;
        private const float DeckRadius = 8f;
        private const float BaseDeckRadius = 12f;   // the base prefab's larger deck
        private const float ScarSeconds = 12f;
        private const float ScarFraction = 0.04f;

        private struct Tier
        {
            public string Name;            // display name: "Sylvan Skiff", "Bog Hauler", ...
            public string Places;          // short home-place phrase for the use line
            public float Lift;             // metres above the water while cruising
            public float Pace;             // multiplier on the rig's cruise speed
            public float ChargeScale;      // multiplier on the metres-per-charge-item constant
            public float MetresPerItem;    // metres one fuel token pays for, off the safe line
            public string FuelA;           // accepted fuel prefabs, FuelA tried first in the hold
            public string FuelB;
            public string FuelWords;       // display: "wood", "coal or guck"
            public string BuildKey;        // global key gating the build, "" = always
            public string BuildBoss;       // boss behind that key, for lock prose
            public string Surcharge;        // prefab name of a second fuel drawn from the same hold
            public int SurchargeCount;      // items of it a ride costs, 0 = none
        }

        private struct Gate
        {
            public Heightmap.Biome Bit;
            public int MinTier;
            public string Key;             // "" = not behind a boss
            public string Place;           // prose name: "Black Forest"
            public string Boss;            // for prose: "Eikthyr"
        }

        private static readonly Tier[] s_tiers = new[]
        {
            new Tier
            {
                Name = "Sylvan Skiff", Places = "Meadows, Black Forest",
                Lift = 6f, Pace = 0.62f, ChargeScale = 1.75f, MetresPerItem = 600f,
                FuelA = "Wood", FuelWords = "wood",
                Surcharge = "Wood", SurchargeCount = 40,
            },
            new Tier
            {
                Name = "Bog Hauler", Places = "through the Swamp and Ocean",
                Lift = 10f, Pace = 0.50f, ChargeScale = 2.50f, MetresPerItem = 500f,
                FuelA = "Coal", FuelB = "Guck", FuelWords = "coal or guck",
                BuildKey = "defeated_gdking", BuildBoss = "the Elder",
                Surcharge = "Coal", SurchargeCount = 20,
            },
            new Tier
            {
                Name = "Frost Gondola", Places = "through the Mountains and Plains",
                Lift = 14f, Pace = 0.42f, ChargeScale = 3.25f, MetresPerItem = 800f,
                FuelA = "FreezeGland", FuelB = "Coal", FuelWords = "freeze glands or coal",
                BuildKey = "defeated_bonemass", BuildBoss = "Bonemass",
                Surcharge = "FreezeGland", SurchargeCount = 8,
            },
            new Tier
            {
                Name = "Sky-Dreadnought", Places = "through the Mistlands and beyond",
                Lift = 18f, Pace = 0.34f, ChargeScale = 4.5f, MetresPerItem = 1200f,
                FuelA = "Eitr", FuelB = "Flametal", FuelWords = "eitr or flametal",
                BuildKey = "defeated_goblinking", BuildBoss = "Yagluth",
                Surcharge = "Eitr", SurchargeCount = 4,
            },
        };

        /// <summary>The place rows, in world order.</summary>
        private static readonly Gate[] s_gates = new[]
        {
            new Gate { Bit = Heightmap.Biome.Meadows, MinTier = 1, Place = "Meadows" },
            new Gate { Bit = Heightmap.Biome.BlackForest, MinTier = 1, Key = "defeated_eikthyr", Place = "Black Forest", Boss = "Eikthyr" },
            new Gate { Bit = Heightmap.Biome.Swamp, MinTier = 2, Key = "defeated_gdking", Place = "Swamp", Boss = "the Elder" },
            new Gate { Bit = Heightmap.Biome.Ocean, MinTier = 2, Key = "defeated_gdking", Place = "Ocean", Boss = "the Elder" },
            new Gate { Bit = Heightmap.Biome.Mountain, MinTier = 3, Key = "defeated_bonemass", Place = "Mountains", Boss = "Bonemass" },
            new Gate { Bit = Heightmap.Biome.Plains, MinTier = 3, Key = "defeated_dragon", Place = "Plains", Boss = "Moder" },
            new Gate { Bit = Heightmap.Biome.Mistlands, MinTier = 4, Key = "defeated_goblinking", Place = "Mistlands", Boss = "Yagluth" },
            new Gate { Bit = Heightmap.Biome.AshLands, MinTier = 4, Key = "defeated_queen", Place = "Ashlands", Boss = "the Queen" },
            new Gate { Bit = Heightmap.Biome.DeepNorth, MinTier = 4, Key = "defeated_queen", Place = "Deep North", Boss = "the Queen" },
        };

        /// <summary>The rig's tier, or 0 for the Airship (or a ZDO not yet stamped).</summary>
        internal static int TierOf(ZDO ship)
        {
            if (ship == null) return 0;
            int t = ship.GetInt(KeyTier, 0);
            // Stored tiers 1 to 4 index s_tiers at t - 1. Zero, negative or too-large values all
            // read as the Airship, so an unstamped or foreign ZDO is never treated as a heavy rig.
            return t >= 1 && t <= s_tiers.Length ? t : 0;
        }

        /// <summary>Display name at a tier, "Airship" at 0.</summary>
        public static string NameOf(int tier)
        {
            return tier >= 1 && tier <= s_tiers.Length ? s_tiers[tier - 1].Name : "Airship";
        }

        /// <summary>The hull code: tier plus one, with the Skiff at 2.</summary>
        internal static int HullCode(int tier)
        {
            return tier + 1;
        }

        internal static float LiftOf(ZDO ship)
        {
            int t = TierOf(ship);
            return t >= 1 ? s_tiers[t - 1].Lift : 0f;
        }

        internal static float PaceOf(ZDO ship)
        {
            int t = TierOf(ship);
            return t >= 1 ? s_tiers[t - 1].Pace : 1f;
        }

        internal static string Detail(int tier)
        {
            if (tier < 1 || tier > s_tiers.Length) return string.Empty;
            Tier def = s_tiers[tier - 1];
            return def.Lift.ToString("0") + " m up, slower, burns " + def.FuelWords + ". Extra " + def.SurchargeCount + " " + def.Surcharge + ".";
        }

        internal static string Badge(int tier)
        {
            if (tier < 1 || tier > s_tiers.Length) return string.Empty;
            Tier def = s_tiers[tier - 1];
            // An empty BuildKey means the tier is always open.
            if (string.IsNullOrEmpty(def.BuildKey) || HasKey(def.BuildKey)) return "[CLEARED] " + def.Places;
            return "[LOCKED: Defeat " + def.BuildBoss + "]";
        }

        internal static bool BuildOpen(int tier)
        {
            if (tier < 1 || tier > s_tiers.Length) return false;
            string key = s_tiers[tier - 1].BuildKey;
            return string.IsNullOrEmpty(key) || HasKey(key);
        }

        internal static string BuildLock(int tier)
        {
            if (BuildOpen(tier)) return null;
            return Badge(tier) + ". The " + NameOf(tier) + " stays in the yard.";
        }

        /// <summary>Brief surcharge status for one hull: null when satisfied.</summary>
        internal static string SurchargeShort(TramNode depot, Player player, int tier)
        {
            if (tier < 1 || tier > s_tiers.Length) return null;
            if (player != null && player.NoCostCheat()) return null;
            Tier def = s_tiers[tier - 1];
            if (def.SurchargeCount <= 0 || string.IsNullOrEmpty(def.Surcharge)) return null;
            // An unknown surcharge prefab only logs a warning and waives the extra cost; it does
            // not block the ride.
            if (TramYard.Resolve(def.Surcharge) == null)
            {
                DvergrSkyTramPlugin.Log.LogWarning("Sky-Tram: " + def.Surcharge + " is not an item, so the " + def.Name + " has no extra cost.");
                return null;
            }
            int pockets; int chest; string label;
            TramYard.CountPrefab(depot, player, def.Surcharge, out pockets, out chest, out label);
            // Pockets and chest are counted together against the surcharge, so either one alone
            // may hold the items.
            if (pockets + chest >= def.SurchargeCount) return null;
            return "The " + def.Name + " also needs " + def.SurchargeCount + " " + label + ". You have " + pockets + " in pockets and " + chest + " in the chest.";
        }

        internal static void TakeSurcharge(TramNode depot, Player player, int tier)
        {
            if (tier < 1 || tier > s_tiers.Length) return;
            // The no-cost cheat waives the surcharge, as SurchargeShort lets it through.
            if (player != null && player.NoCostCheat()) return;
            Tier def = s_tiers[tier - 1];
            // An unknown prefab is skipped here too, matching SurchargeShort, so a player is never
            // charged for an item that cannot be counted.
            if (TramYard.Resolve(def.Surcharge) == null) return;
            TramYard.TakePrefab(depot, player, def.Surcharge, def.SurchargeCount);
        }

        /// <summary>Samples the line every 40 m or so and checks each point's biome against the
        /// gates. A rig may cross a place when it reaches the rank and any boss key behind it has
        /// fallen.</summary>
        internal static string Clearance(ZDO ship, System.Collections.Generic.IList<Vector3> points)
        {
            int tier = TierOf(ship);
            // The plain Airship has no route gating.
            if (tier < 1) return null;
            if (points == null || points.Count < 2) return null;
            WorldGenerator world = WorldGenerator.instance;
            // When the world generator is missing, a route check keeps the rig docked. BlockReason
            // lets the point through in the same case.
            if (world == null) return "The world map is not ready, so the rig stays docked.";
            // s_samples is one shared static buffer that is cleared on each call, so Clearance
            // must not be re-entered while it is sampling.
            s_samples.Clear();
            for (int i = 0; i < points.Count - 1; i++)
            {
                Vector3 a = points[i]; Vector3 b = points[i + 1];
                float length = Vector3.Distance(a, b);
                // Each leg gets ceil(length / 40) steps, at least 1, and both ends are sampled. A
                // 100 m leg gives 3 steps and points at 0, 33.3, 66.7 and 100 m. Inner joints are
                // sampled twice, once by each leg.
                int steps = Mathf.Max(1, Mathf.CeilToInt(length / 40f));
                for (int s = 0; s <= steps; s++) s_samples.Add(Vector3.Lerp(a, b, (float)s / steps));
            }
            for (int i = 0; i < s_samples.Count; i++)
            {
                string why = Deny(tier, world.GetBiome(s_samples[i]));
                if (why != null) return NameOf(tier) + ": " + why + " The rig stays docked.";
            }
            return null;
        }

        internal static bool Allows(ZDO ship, Vector3 at)
        {
            return BlockReason(ship, at) == null;
        }

        internal static string BlockReason(ZDO ship, Vector3 at)
        {
            int tier = TierOf(ship);
            if (tier < 1) return null;
            WorldGenerator world = WorldGenerator.instance;
            // With no world generator a single point is never blocked, so per-frame callers do not
            // stall a rig.
            if (world == null) return null;
            string why = Deny(tier, world.GetBiome(at));
            return why == null ? null : NameOf(tier) + ": " + why;
        }

        internal static string Deny(int tier, Heightmap.Biome biome)
        {
            if (tier < 1) return null;
            bool known = false;
            for (int i = 0; i < s_gates.Length; i++)
            {
                Gate gate = s_gates[i];
                // The biome is a bit mask, so one sample can match several gate rows. Every
                // matching row is checked, and the first row that fails decides the message.
                if ((biome & gate.Bit) == 0) continue;
                known = true;
                if (tier < gate.MinTier) return "the line crosses the " + gate.Place + ", and this hull cannot.";
                if (!string.IsNullOrEmpty(gate.Key) && !HasKey(gate.Key)) return "the line crosses the " + gate.Place + ". Defeat " + gate.Boss + " first.";
            }
            // A point that matches no row is denied unless the biome is 0. A zero biome passes
            // with no check.
            if (!known && biome != 0) return "the line crosses a biome this hull does not know.";
            return null;
        }

        /// <summary>Pays for the ride: charge when the cell holds enough, otherwise whole fuel
        /// items from the hold. <paramref name="paid"/> names the currency for the success line:
        /// "0.8 charge" or "2 wood".</summary>
        internal static string Pay(ZDO ship, Player player, float metres, out string paid)
        {
            paid = null;
            int tier = TierOf(ship);
            if (tier < 1) return "That hull is not a heavy rig.";
            // The no-cost cheat skips both charge and fuel, and paid reads "nothing".
            if (player != null && player.NoCostCheat()) { paid = "nothing"; return null; }
            Tier def = s_tiers[tier - 1];
            // Charge cost grows with the tier. The Skiff pays 1.75 times the base need and the
            // Dreadnought 4.5 times.
            float need = TramPower.Need(metres) * def.ChargeScale;
            float have = TramPower.CellOf(ship);
            // A 0.05 tolerance lets a cell that is a hair short still pay. The remainder is
            // clamped so the cell never goes negative.
            if (ship != null && have + 0.05f >= need)
            {
                ship.Set("tram_cell", Mathf.Max(0f, have - need));
                paid = need.ToString("0.0") + " charge";
                return null;
            }
            // Fuel falls back to whole items only when charge is short. For the Skiff at 600 m per
            // item, 1300 m costs 3 items and 1200 m costs exactly 2.
            int items = ItemsFor(metres, def.MetresPerItem);
            // A null result means the take succeeded. FuelA is tried first and must cover the
            // whole count by itself.
            if (TramHold.TakePrefab(ship, player, def.FuelA, items) == null) { paid = items + " " + def.FuelWords; return null; }
            // FuelB is tried only after FuelA fails, again for the full count. The two fuels are
            // never mixed within one fare.
            if (!string.IsNullOrEmpty(def.FuelB) && TramHold.TakePrefab(ship, player, def.FuelB, items) == null) { paid = items + " " + def.FuelWords; return null; }
            return "The " + def.Name + " needs " + need.ToString("0.0") + " charge (it has " + have.ToString("0.0") + ") or " + items + " " + def.FuelWords + " in the hold.";
        }

        /// <summary>Roster of every loose built piece inside the deck radius at dispatch. Pieces
        /// already bound to a rig are left out so two rigs docked side by side cannot claim the
        /// same stones. Count is capped at MaxFollow.</summary>
        internal static void ClaimDeck(ZDO ship)
        {
            if (ship == null || TierOf(ship) < 1) return;
            TramShip body = TramShip.Find(ship.m_uid);
            if (body == null) return;
            float radius = ship.GetPrefab() == "ELVOTIA_SkyTramBase".GetStableHashCode() ? BaseDeckRadius : DeckRadius;
            // The pieces this rig carried last time are its own to claim again; those of another
            // rig stay marked.
            string[] last = ship.GetString(KeyFollow, string.Empty).Split(';');
            for (int i = 0; i < last.Length; i++)
            {
                long user; long id; float lx; float ly; float lz; float qx; float qy; float qz; float qw;
                if (!ParseFollow(last[i], out user, out id, out lx, out ly, out lz, out qx, out qy, out qz, out qw)) continue;
                ZDO piece = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(new ZDOID(user, (uint)id)) : null;
                if (piece != null) piece.Set(KeyDeck, 0);
            }
            // Gather by collider around the live body.
            Collider[] hits = Physics.OverlapSphere(body.transform.position, radius, ~0, QueryTriggerInteraction.Ignore);
            System.Collections.Generic.List<ZNetView> found = new System.Collections.Generic.List<ZNetView>(hits != null ? hits.Length : 0);
            if (hits != null)
            {
                for (int i = 0; i < hits.Length; i++)
                {
                    if (hits[i] == null) continue;
                    ZNetView view = hits[i].GetComponentInParent<ZNetView>();
                    if (view == null || !view.IsValid()) continue;
                    // One piece can own several colliders, so each ZNetView is added only once.
                    if (found.Contains(view)) continue;
                    if (OnDeck(body, view)) found.Add(view);
                }
            }
            // Nearest first so a cap still carries the stones that matter.
            found.Sort(delegate(ZNetView a, ZNetView b)
            {
                float da = (a.transform.position - body.transform.position).sqrMagnitude;
                float db = (b.transform.position - body.transform.position).sqrMagnitude;
                return da.CompareTo(db);
            });
            System.Text.StringBuilder text = new System.Text.StringBuilder();
            int taken = 0;
            // The cap is applied after the nearest-first sort, so the pieces left out are the
            // farthest ones. Rows skipped for a missing ZDO do not count toward MaxFollow.
            for (int i = 0; i < found.Count && taken < MaxFollow; i++)
            {
                ZNetView view = found[i];
                ZDO zdo = view.GetZDO();
                if (zdo == null) continue;
                // Offset and rotation are saved in the body's local space, so Carry can rebuild
                // them from any later pose.
                Vector3 local = body.transform.InverseTransformPoint(view.transform.position);
                Quaternion q = Quaternion.Inverse(body.transform.rotation) * view.transform.rotation;
                if (text.Length > 0) text.Append(';');
                // Invariant culture keeps ids and floats parseable on any locale. Field order must
                // match ParseFollow: user, id, lx, ly, lz, qx, qy, qz, qw.
                text.Append(zdo.m_uid.UserID.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(':');
                text.Append(zdo.m_uid.ID.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(':');
                Append(text, local.x).Append(':'); Append(text, local.y).Append(':'); Append(text, local.z).Append(':');
                Append(text, q.x).Append(':'); Append(text, q.y).Append(':'); Append(text, q.z).Append(':'); Append(text, q.w);
                // Mark as a deck piece so WearNTear.UpdateSupport ignores it.
                zdo.Set(KeyDeck, 1);
                taken++;
            }
            // The roster is rewritten every time, so a rig with nothing nearby ends up with an
            // empty string.
            ship.Set(KeyFollow, text.ToString());
            if (taken > 0) DvergrSkyTramPlugin.Log.LogInfo("Sky-Tram: " + taken + " deck piece(s) will ride with the rig.");
        }

        /// <summary>Reposition every bound piece at its saved offset from the body's current pose.</summary>
        internal static void Carry(ZDO ship)
        {
            if (ship == null || TierOf(ship) < 1) return;
            string text = ship.GetString(KeyFollow, string.Empty);
            if (string.IsNullOrEmpty(text)) return;
            Vector3 bodyPos = ship.GetPosition();
            Quaternion bodyRot = ship.GetRotation();
            TramShip body = TramShip.Find(ship.m_uid);
            // The live transform is preferred. The ZDO pose is used only when the body is not
            // loaded locally.
            if (body != null) { bodyPos = body.transform.position; bodyRot = body.transform.rotation; }
            ZDOMan man = ZDOMan.instance;
            ZNetScene scene = ZNetScene.instance;
            string[] rows = text.Split(';');
            for (int i = 0; i < rows.Length; i++)
            {
                long user; long id; float lx; float ly; float lz; float qx; float qy; float qz; float qw;
                // Malformed rows are skipped one at a time; a single bad row does not drop the
                // whole roster.
                if (!ParseFollow(rows[i], out user, out id, out lx, out ly, out lz, out qx, out qy, out qz, out qw)) continue;
                if (man == null) continue;
                // Ids are stored as long and cast back to uint to build the ZDOID.
                ZDO zdo = man.GetZDO(new ZDOID(user, (uint)id));
                if (zdo == null) continue;
                Vector3 pos = bodyPos + bodyRot * new Vector3(lx, ly, lz);
                Quaternion rot = bodyRot * new Quaternion(qx, qy, qz, qw);
                // The ZDO is moved even when no local instance exists, so unloaded pieces still
                // follow the rig.
                zdo.SetPosition(pos);
                zdo.SetRotation(rot);
                if (scene == null) continue;
                GameObject local = scene.FindInstance(zdo.m_uid);
                if (local == null) continue;
                // The loaded instance is moved as well so it matches its ZDO this frame.
                local.transform.SetPositionAndRotation(pos, rot);
                // Move the rigidbody as well so physics does not pull the piece back.
                Rigidbody rb = local.GetComponent<Rigidbody>();
                if (rb != null) { rb.position = pos; rb.rotation = rot; }
            }
        }

        internal static void Release(ZDO ship)
        {
            if (ship == null) return;
            // The roster and its marks stay: Carry runs only in flight, a docked rig's deck stays
            // out of the support update and out of another rig's reach, and the next ClaimDeck
            // takes the same pieces again.
            ship.Set(KeyRetreat, 0);
        }

        /// <summary>Adds a flat roof collider to a heavy rig's body, once.</summary>
        internal static void EnsureRoof(TramShip ship)
        {
            if (ship == null || TierOf(ship.Zdo) < 1) return;
            // The child's name is the marker that makes this idempotent, so it must stay in step
            // with the name given at creation.
            if (ship.transform.Find("SkyTramRoof") != null) return;
            bool scaled = ship.Zdo != null && ship.Zdo.GetPrefab() == "ELVOTIA_SkyTramBase".GetStableHashCode();
            GameObject go = new GameObject("SkyTramRoof");
            go.transform.SetParent(ship.transform, false);
            go.transform.localRotation = Quaternion.identity;
            BoxCollider box = go.AddComponent<BoxCollider>();
            // A roof size of 1 or less counts as not configured, and the fixed plate is used
            // instead.
            if (scaled && TramPiece.BaseRoofSize.sqrMagnitude > 1f)
            {
                go.transform.localPosition = TramPiece.BaseRoofLocal;
                box.size = TramPiece.BaseRoofSize;
            }
            else
            {
                // Other bodies: a fixed plate over the main deck.
                go.transform.localPosition = new Vector3(0f, 3.4f, 0f);
                box.size = new Vector3(7f, 0.35f, 12f);
            }
        }

        /// <summary>Chips the body's wear, at most once every 12 s per rig.</summary>
        internal static void Scar(ZDO ship, TramShip body)
        {
            if (ship == null) return;
            // A negative Health setting turns scarring off.
            if (DvergrSkyTramPlugin.Health == null || DvergrSkyTramPlugin.Health.Value < 0f) return;
            // World time, which goes on across reloads and is the same on every peer; the stamp
            // stays on the ZDO, so a session clock would restart below it.
            float now = ZNet.instance != null ? (float)ZNet.instance.GetTimeSeconds() : Time.time;
            // The next allowed time is kept on the ZDO, so the 12 s limit is per rig. It is
            // stamped before the body check, so a missing body still uses up the window.
            if (now < ship.GetFloat(KeyScar, 0f)) return;
            ship.Set(KeyScar, now + ScarSeconds);
            if (body == null) return;
            WearNTear wear = body.GetComponent<WearNTear>();
            if (wear == null) return;
            HitData hit = new HitData();
            // The damage is 4% of current health with a floor of 1, so 500 health takes 20. Each
            // scar is smaller than the one before.
            hit.m_damage.m_blunt = Mathf.Max(1f, wear.m_health * ScarFraction);
            hit.m_point = body.transform.position;
            hit.m_hitType = HitData.HitType.Structural;
            wear.Damage(hit);
        }

        /// <summary>The mast readout line, including the rig's name.</summary>
        internal static string Status(ZDO ship)
        {
            int tier = TierOf(ship);
            if (tier < 1 || ship == null) return null;
            Tier def = s_tiers[tier - 1];
            return def.Name + "   " + Doing(ship) + "   " + TramPower.CellLine(ship);
        }

        /// <summary>What a ship is doing: docked, in storage, or flying to where with its time
        /// left. The hall board reads it for every hull.</summary>
        internal static string Doing(ZDO ship)
        {
            int state = ship.GetInt("tram_state", 0);
            string doing;
            if (state == TramShip.EnRoute)
            {
                float left = Remain(ship);
                float pace = TramFlight.Cruise(ship);
                // Minutes round up with a floor of 1, so 300 m at 5 m/s shows "about 1 min". A
                // pace of 0.1 or less shows no estimate.
                int min = pace > 0.1f ? Mathf.Max(1, Mathf.CeilToInt(left / pace / 60f)) : 0;
                doing = "flying to " + ship.GetString("tram_dst_name", "the next dock");
                // A retreating rig shows "turning back" instead of its destination and time.
                if (ship.GetInt(KeyRetreat, 0) == 1) doing = "turning back";
                else if (min > 0) doing += ", about " + min + " min";
            }
            else if (state == TramShip.Stored) doing = "in storage";
            else doing = "docked";
            return doing;
        }

        /// <summary>"[CLEARED] Meadows [LOCKED: Defeat Moder] Plains ...": the gates in world order.</summary>
        internal static string Badges()
        {
            System.Text.StringBuilder text = new System.Text.StringBuilder();
            for (int i = 0; i < s_gates.Length; i++)
            {
                Gate gate = s_gates[i];
                bool open = string.IsNullOrEmpty(gate.Key) || HasKey(gate.Key);
                if (text.Length > 0) text.Append(' ');
                if (open) text.Append("[CLEARED] ").Append(gate.Place);
                else text.Append("[LOCKED: Defeat ").Append(gate.Boss).Append("] ").Append(gate.Place);
            }
            return text.ToString();
        }

        /// <summary>Refresh the rig JSON, one ZDO-set scan a second at most. Safe to call every
        /// frame.</summary>
        internal static void RefreshCache()
        {
            // Unscaled time keeps the refresh going while the game is paused. The starting value
            // of -999 forces a scan on the first call.
            if (Time.unscaledTime - s_jsonAt < 1f) return;
            s_jsonAt = Time.unscaledTime;
            ZDOMan man = ZDOMan.instance;
            System.Text.StringBuilder text = new System.Text.StringBuilder();
            text.Append("{\"rigs\":[");
            int count = 0;
            if (man != null)
            {
                // Pull clears the list and Append then adds to it, so this order collects both
                // prefabs. Swapping the calls would drop the first prefab.
                Pull(man, "ELVOTIA_SkyTramBig");
                Append(man, "ELVOTIA_SkyTramBase");
                for (int i = 0; i < s_ships.Count; i++)
                {
                    ZDO zdo = s_ships[i];
                    if (zdo == null) continue;
                    int tier = TierOf(zdo);
                    // Airship-tier ZDOs are left out of the feed.
                    if (tier < 1) continue;
                    if (count > 0) text.Append(',');
                    string name = zdo.GetString("tram_name", string.Empty);
                    if (string.IsNullOrEmpty(name)) name = NameOf(tier);
                    text.Append("{\"name\":\"").Append(Esc(name)).Append('"');
                    text.Append(",\"tier\":\"").Append(Esc(NameOf(tier))).Append('"');
                    text.Append(",\"status\":\"").Append(Esc(Status(zdo))).Append('"');
                    text.Append(",\"badges\":\"").Append(Esc(Badges())).Append("\"}");
                    count++;
                }
            }
            text.Append("]}");
            // Writer and reader share one lock, so Json always returns a whole string.
            lock (s_jsonGate) s_json = text.ToString();
        }

        internal static string Json()
        {
            lock (s_jsonGate) return s_json;
        }

        private static readonly object s_jsonGate = new object();
        private static string s_json = "{\"rigs\":[]}";
        private static float s_jsonAt = -999f;
        private static readonly System.Collections.Generic.List<ZDO> s_ships = new System.Collections.Generic.List<ZDO>(8);

        /// <summary>Whole items for a distance, off the scaled metres-per-item constant. Always at
        /// least one for a positive ride so a short jump is still paid for.</summary>
        private static int ItemsFor(float metres, float perItem)
        {
            if (metres <= 0f || perItem <= 0f) return 0;
            // The small epsilon keeps an exact multiple from rounding up through float noise.
            // Without it, 1200 / 600 could come out at 3 items.
            int count = Mathf.CeilToInt(metres / perItem - 0.0001f);
            // Any positive distance costs at least one item. Zero or negative distance, or a zero
            // rate, costs nothing.
            return count < 1 ? 1 : count;
        }

        private static bool HasKey(string key)
        {
            ZoneSystem zones = ZoneSystem.instance;
            return zones != null && zones.GetGlobalKey(key);
        }

        /// <summary>Loose built piece passing the tram-deck filter: a wearable piece or bed within
        /// 2 m below and 6 m above the keel, not a body part, not a node or plant, not already
        /// bound.</summary>
        private static bool OnDeck(TramShip ship, ZNetView view)
        {
            if (view.GetComponent<TramShip>() != null) return false;
            if (view.GetComponent<TramNode>() != null) return false;
            if (view.GetComponent<TramPlant>() != null) return false;
            // A piece must be wearable or a bed. Rig bodies, nodes and plants are always excluded.
            if (view.GetComponent<WearNTear>() == null && view.GetComponent<Bed>() == null) return false;
            ZDO zdo = view.GetZDO();
            if (zdo == null || zdo.GetInt(KeyDeck, 0) == 1) return false;
            float dy = view.transform.position.y - ship.transform.position.y;
            // Only pieces from 2 m below to 6 m above the body's origin ride along.
            if (dy < -2f || dy > 6f) return false;
            return true;
        }

        private static System.Text.StringBuilder Append(System.Text.StringBuilder text, float value)
        {
            return text.Append(value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
        }

        private static bool ParseFollow(string row, out long user, out long id, out float lx, out float ly, out float lz, out float qx, out float qy, out float qz, out float qw)
        {
            user = id = 0L;
            // The defaults are the identity rotation and zero offset, so a failed parse leaves
            // harmless values.
            lx = ly = lz = qx = qy = qz = 0f; qw = 1f;
            if (string.IsNullOrEmpty(row)) return false;
            string[] parts = row.Split(':');
            // Fewer than nine fields rejects the row. Any extra fields are ignored.
            if (parts.Length < 9) return false;
            if (!long.TryParse(parts[0], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out user)) return false;
            if (!long.TryParse(parts[1], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out id)) return false;
            if (!float.TryParse(parts[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out lx)) return false;
            if (!float.TryParse(parts[3], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out ly)) return false;
            if (!float.TryParse(parts[4], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out lz)) return false;
            if (!float.TryParse(parts[5], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out qx)) return false;
            if (!float.TryParse(parts[6], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out qy)) return false;
            if (!float.TryParse(parts[7], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out qz)) return false;
            if (!float.TryParse(parts[8], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out qw)) return false;
            return true;
        }

        /// <summary>Metres left on the stored path: its full length less the distance already
        /// travelled, never below zero.</summary>
        private static float Remain(ZDO ship)
        {
            string path = ship.GetString("tram_path", string.Empty);
            if (string.IsNullOrEmpty(path)) return 0f;
            float total = 0f;
            float travelled = ship.GetFloat("tram_travel", 0f);
            string[] rows = path.Split(';');
            Vector3 last = Vector3.zero;
            bool have = false;
            for (int i = 0; i < rows.Length; i++)
            {
                string[] parts = rows[i].Split(',');
                // Path rows need at least four fields; fields 1 to 3 are the coordinates.
                if (parts.Length < 4) continue;
                float x; float y; float z;
                if (!float.TryParse(parts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out x)) continue;
                if (!float.TryParse(parts[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out y)) continue;
                if (!float.TryParse(parts[3], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out z)) continue;
                Vector3 point = new Vector3(x, y, z);
                if (have) total += Vector3.Distance(last, point);
                last = point;
                have = true;
            }
            // Progress beyond the summed path length reads as 0 m left.
            return Mathf.Max(0f, total - travelled);
        }

        /// <summary>Clears the list and collects every ZDO of one prefab.</summary>
        private static void Pull(ZDOMan manager, string prefab)
        {
            s_ships.Clear();
            Append(manager, prefab);
        }

        private static void Append(ZDOMan manager, string prefab)
        {
            if (manager == null || string.IsNullOrEmpty(prefab)) return;
            int index = 0;
            // The iterative scan returns true when it is done; it runs until then, as ships
            // outside the sectors come only with the last call.
            while (!manager.GetAllZDOsWithPrefabIterative(prefab, s_ships, ref index)) { }
        }

        private static string Esc(string value)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            // Backslashes are escaped first so the escapes added for quotes are not doubled.
            // Newlines become spaces.
            return value.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", " ").Replace("\r", " ");
        }

        private static readonly System.Collections.Generic.List<Vector3> s_samples = new System.Collections.Generic.List<Vector3>(64);
    }

    /// <summary>A bound deck piece skips the support update.</summary>
    [HarmonyLib.HarmonyPatch(typeof(WearNTear), "UpdateSupport")]
    public static class TramDeckSupportPatch
    {
        private static bool Prefix(WearNTear __instance)
        {
            if (__instance == null) return true;
            ZNetView view = __instance.GetComponent<ZNetView>();
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            // Returning false skips the game's own UpdateSupport for deck-flagged pieces, so a
            // carried piece is not judged unsupported. Every other piece runs it as usual.
            return zdo == null || zdo.GetInt(TramHeavy.KeyDeck, 0) != 1;
        }
    }
}
