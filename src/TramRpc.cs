/*
 * Carries cable, wire, airship, lift and upgrade requests from any machine to the server over the
 * game's routed RPC transport, and carries the server's answers back. Each client-side Request
 * method makes sure the handlers are registered, clears its result field and sends the call. The
 * RPC_ handlers act only on the server: they check the request, pass it on to the yard, flight,
 * lift or upgrade code and keep the answer text in the same field. AnswerTo then sends that text
 * to a remote asker, where RPC_Answer copies it into the field and shows it on the panel. An
 * accepted cable is written end by end through CommitEdge, which writes on the server or forwards
 * a LinkApply to the machine that owns the pole.
 */
using UnityEngine;

namespace DvergrSkyTram
{
    // Routed calls for cables, wires, airships and lifts.
    public static class TramRpc
    {
        /// <summary>
        /// Routed method names, registered under the same strings on every machine; RPC_Answer also
        /// matches Build, Dispatch, Call, Upgrade, Store and Place against its method argument to
        /// choose which result field to fill.
        /// </summary>
        private const string Link = "DFG_Tram_Link";
        private const string LinkApply = "DFG_Tram_LinkApply";
        private const string Unlink = "DFG_Tram_Unlink";
        private const string Wire = "DFG_Tram_Wire";
        private const string Unwire = "DFG_Tram_Unwire";
        private const string Build = "DFG_Tram_Build";
        private const string Name = "DFG_Tram_Name";
        private const string Dispatch = "DFG_Tram_Dispatch";
        private const string Call = "DFG_Tram_Call";
        private const string Upgrade = "DFG_Tram_Upgrade";
        private const string Store = "DFG_Tram_Store";
        private const string Place = "DFG_Tram_Place";
        private const string Lift = "DFG_Tram_Lift";
        private const string Answer = "DFG_Tram_Answer";
        /// <summary>
        /// Set only after every handler is registered, so a call made before the routed transport
        /// exists returns quietly and a later call tries again.
        /// </summary>
        private static bool s_registered;

        // The last answer the server gave back, sent on to a remote asker. Each request clears its
        // own variable before it is sent.
        internal static string LastBuildResult;
        internal static string LastDispatchResult;
        internal static string LastCallResult;
        internal static string LastUpgradeResult;
        internal static string LastStoreResult;
        internal static string LastPlaceResult;

        // Register once after the world starts.
        internal static void Initialize()
        {
            // Every Request method calls this first, so after the first successful registration
            // the guard makes later calls return at once.
            if (s_registered)
            {
                return;
            }
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            // Nothing is marked as registered here, so the next call retries once the transport
            // exists.
            if (rpc == null)
            {
                return;
            }
            rpc.Register<ZDOID, ZDOID>(Link, RPC_Link);
            rpc.Register<ZDOID, ZDOID, Vector3>(LinkApply, RPC_LinkApply);
            rpc.Register<ZDOID, ZDOID>(Unlink, RPC_Unlink);
            rpc.Register<ZDOID, ZDOID>(Wire, RPC_Wire);
            rpc.Register<ZDOID, ZDOID>(Unwire, RPC_Unwire);
            rpc.Register<ZDOID, int>(Build, RPC_Build);
            rpc.Register<ZDOID, string>(Name, RPC_Name);
            rpc.Register<ZDOID, ZDOID>(Dispatch, RPC_Dispatch);
            rpc.Register<ZDOID>(Call, RPC_Call);
            rpc.Register<ZDOID, int>(Upgrade, RPC_Upgrade);
            rpc.Register<ZDOID>(Store, RPC_Store);
            rpc.Register<ZDOID, ZDOID>(Place, RPC_Place);
            rpc.Register<ZDOID, int>(Lift, RPC_Lift);
            rpc.Register<string, string>(Answer, RPC_Answer);
            // TramRoutes is initialized in the same pass, so it shares this once-only guard.
            TramRoutes.Initialize();
            s_registered = true;
            DvergrSkyTramPlugin.Debug("cable RPCs registered on the routed transport.");
        }

        /// <summary>
        /// Clearing the flag lets the next Initialize register the handlers again on whichever
        /// transport exists then.
        /// </summary>
        internal static void Shutdown()
        {
            s_registered = false;
        }

        // ---- client side ---------------------------------------------------

        // The ends this client owns save a cable within span and sight right now; the server then
        // checks it and commits it.
        public static void RequestLink(ZDOID from, ZDOID to)
        {
            // On the server the request below is handled here at once and commits both ends
            // itself; saving first would keep a cable it refuses.
            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                Send(Link, from, to);
                return;
            }
            // Saving first puts the cable on this client's own poles without waiting for the
            // server's answer; the server still checks and commits both ends.
            bool saved = RememberLocally(from, to);
            TramNode a = TramNode.Find(from);
            TramNode b = TramNode.Find(to);
            // When a pole is not loaded here, the raw ZDOID stands in for its name in the log
            // line.
            string pair = (a != null ? a.DisplayName : from.ToString()) + " to " + (b != null ? b.DisplayName : to.ToString());
            if (saved)
            {
                DvergrSkyTramPlugin.Log.LogInfo("Sky-Tram: cable saved on this machine, " + pair + ".");
            }
            else
            {
                DvergrSkyTramPlugin.Log.LogWarning("Sky-Tram: could not save the cable locally, " + pair + ".");
            }
            // Sent whether or not the local save worked, because the server makes the decision and
            // forwards the write to whoever owns each pole.
            Send(Link, from, to);
        }

        /// <summary>
        /// Returns true if at least one end was written here. An end owned by another machine is
        /// left for the server's LinkApply to reach.
        /// </summary>
        private static bool RememberLocally(ZDOID from, ZDOID to)
        {
            TramNode a = TramNode.Find(from);
            TramNode b = TramNode.Find(to);
            if (a == null || b == null)
            {
                return false;
            }
            // A cable the server refuses as too long or blocked is not saved here either, as
            // nothing takes it back after the refusal.
            if ((b.Anchor - a.Anchor).magnitude > MaxSpan()
                || (RequireLineOfSight() && !TramNode.HasClearPath(a.Anchor, b.Anchor, a.transform, b.transform)))
            {
                return false;
            }
            // Both results are stored before they are combined, so the second end is always
            // attempted; writing the two calls straight into a short-circuit || would skip the
            // second whenever the first succeeded.
            bool first = WriteOwned(a, to, b.Anchor);
            bool second = WriteOwned(b, from, a.Anchor);
            return first || second;
        }

        /// <summary>
        /// Returns true when the edge is on the node afterwards. An edge that is already there
        /// counts as success, while an invalid node, a blank other id or a pole this client cannot
        /// own gives false.
        /// </summary>
        private static bool WriteOwned(TramNode node, ZDOID other, Vector3 anchor)
        {
            if (node == null || !node.IsValid || other.IsNone())
            {
                return false;
            }
            ZNetView nv = node.NV;
            if (nv == null || !nv.IsValid())
            {
                return false;
            }
            if (!nv.IsOwner())
            {
                // Ownership is checked again after the claim, and the edge is written only if this
                // client holds the pole at that point.
                nv.ClaimOwnership();
            }
            if (!nv.IsOwner())
            {
                // Someone else holds this pole right now. The RPC to them carries the change.
                return false;
            }
            // Checking HasEdgeTo first means a pole that already has this edge is not given a
            // second copy.
            return node.HasEdgeTo(other) || node.TryAddEdge(other, anchor);
        }

        /// <summary>
        /// Unlink, wire and unwire are sent as they are, with no local save and no result field;
        /// the server does all the checking.
        /// </summary>
        public static void RequestUnlink(ZDOID from, ZDOID to)
        {
            Send(Unlink, from, to);
        }

        public static void RequestWire(ZDOID node, ZDOID plant)
        {
            Send(Wire, node, plant);
        }

        public static void RequestUnwire(ZDOID node, ZDOID plant)
        {
            Send(Unwire, node, plant);
        }

        public static void RequestBuild(ZDOID depot, int hull)
        {
            // Cleared before anything else, so the panel cannot show an earlier build's answer for
            // this request.
            LastBuildResult = null;
            Initialize();
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null)
            {
                // With no transport the failure text becomes the answer, so the panel still has a
                // line to show.
                LastBuildResult = "No routed transport is available, so the airship was not built.";
                return;
            }
            rpc.InvokeRoutedRPC(Build, depot, hull);
        }

        // Writes the yard's name onto the pole so every client sees it. Empty means unnamed.
        public static void RequestName(ZDOID id, string name)
        {
            // There is no result field for naming; the name appears through the pole's ZDO once
            // the server writes it.
            Initialize();
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null)
            {
                return;
            }
            // Null is sent as an empty string, which the server stores as an unnamed yard.
            rpc.InvokeRoutedRPC(Name, id, name ?? string.Empty);
        }

        // Sends the ship toward the chosen destination. The answer comes back in LastDispatchResult.
        public static void RequestDispatch(ZDOID depot, ZDOID dest)
        {
            LastDispatchResult = null;
            Initialize();
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null)
            {
                LastDispatchResult = "No routed transport is available, so the airship stayed docked.";
                DvergrSkyTramPlugin.Log.LogWarning("Sky-Tram: " + LastDispatchResult);
                return;
            }
            rpc.InvokeRoutedRPC(Dispatch, depot, dest);
        }

        // Brings the ship at `depot` back down to the landing pad.
        public static void RequestCall(ZDOID depot)
        {
            LastCallResult = null;
            Initialize();
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null)
            {
                LastCallResult = "No routed transport is available, so the airship stayed where it is.";
                DvergrSkyTramPlugin.Log.LogWarning("Sky-Tram: " + LastCallResult);
                return;
            }
            rpc.InvokeRoutedRPC(Call, depot);
        }

        // Sends an airship back into storage.
        public static void RequestStore(ZDOID ship)
        {
            LastStoreResult = null;
            Initialize();
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null)
            {
                LastStoreResult = "No routed transport is available, so the airship stayed on the pad.";
                return;
            }
            rpc.InvokeRoutedRPC(Store, ship);
        }
        // Places a stored airship at the depot. Reads back in LastPlaceResult.
        public static void RequestPlace(ZDOID depot, ZDOID ship)
        {
            LastPlaceResult = null;
            Initialize();
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null)
            {
                LastPlaceResult = "No routed transport is available, so the airship stayed in storage.";
                return;
            }
            rpc.InvokeRoutedRPC(Place, depot, ship);
        }

        /// <summary>
        /// Lift requests keep no result and get no answer back.
        /// </summary>
        public static void RequestLift(ZDOID station, int floor)
        {
            Initialize();
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null)
            {
                return;
            }
            rpc.InvokeRoutedRPC(Lift, station, floor);
        }

        // Buys a tier of one speed upgrade for the ship behind `ship`.
        public static void RequestUpgrade(ZDOID ship, int track)
        {
            LastUpgradeResult = null;
            Initialize();
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null)
            {
                LastUpgradeResult = "No routed transport is available, so the upgrade was not bought.";
                DvergrSkyTramPlugin.Log.LogWarning("Sky-Tram: " + LastUpgradeResult);
                return;
            }
            rpc.InvokeRoutedRPC(Upgrade, ship, track);
        }

        private static void Send(string method, ZDOID depot)
        {
            Initialize();
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null)
            {
                LastBuildResult = "No routed transport is available, so the airship was not built.";
                DvergrSkyTramPlugin.Log.LogWarning("Sky-Tram: " + LastBuildResult);
                return;
            }
            rpc.InvokeRoutedRPC(method, depot);
        }

        /// <summary>
        /// Carries link, unlink, wire and unwire. A missing transport is only logged, since these
        /// requests have no result field.
        /// </summary>
        private static void Send(string method, ZDOID a, ZDOID b)
        {
            Initialize();
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null)
            {
                DvergrSkyTramPlugin.Log.LogWarning("Sky-Tram: no routed transport is available, so the request was dropped.");
                return;
            }
            rpc.InvokeRoutedRPC(method, a, b);
        }

        // ---- server side ---------------------------------------------------

        private static void RPC_Build(long sender, ZDOID depotId, int hull)
        {
            // Each handler starts with this check, so a client that receives the call does nothing
            // with it.
            if (!OnServer())
            {
                return;
            }
            // This is null when the depot is not live on this server, and it is passed on to
            // BuildOnServer as it is.
            TramNode depot = Resolve(depotId);
            // The explanation stays behind so the panel can show it above its buttons instead of burying it in the chat log.
            LastBuildResult = TramYard.BuildOnServer(sender, depot, hull);
            // For the host's own request AnswerTo sends nothing, because the field set just above
            // is already the answer.
            AnswerTo(sender, Build, LastBuildResult);
        }

        // Writes the yard's name onto the pole. Strips the angle brackets the label markup uses so a name cannot carry tags.
        private static void RPC_Name(long sender, ZDOID id, string name)
        {
            // A blank id, or a ZDO the server does not know, ends the request without a reply.
            if (!OnServer() || id.IsNone())
            {
                return;
            }
            ZDOMan zm = ZDOMan.instance;
            ZDO zdo = zm != null ? zm.GetZDO(id) : null;
            if (zdo == null)
            {
                return;
            }
            if (name == null)
            {
                name = string.Empty;
            }
            // Example: " <b>Oak Yard</b> " becomes "bOak Yard/b" once the brackets are removed and
            // the spaces trimmed.
            name = name.Replace("<", string.Empty).Replace(">", string.Empty).Trim();
            // The cut happens after stripping, so the stored name is never longer than 24
            // characters.
            if (name.Length > 24)
            {
                name = name.Substring(0, 24);
            }
            // An empty name is written as well, which clears any earlier name.
            zdo.Set("tram_name", name);
        }

        private static void RPC_Dispatch(long sender, ZDOID depotId, ZDOID destId)
        {
            if (!OnServer())
            {
                return;
            }
            TramNode depot = Resolve(depotId);
            // Only the depot has to be live here; the destination goes on as a bare id.
            LastDispatchResult = TramFlight.DispatchOnServer(sender, depot, destId);
            AnswerTo(sender, Dispatch, LastDispatchResult);
        }

        private static void RPC_Call(long sender, ZDOID depotId)
        {
            if (!OnServer())
            {
                return;
            }
            TramNode depot = Resolve(depotId);
            LastCallResult = TramFlight.CallOnServer(sender, depot);
            AnswerTo(sender, Call, LastCallResult);
        }

        private static void RPC_Store(long sender, ZDOID shipId)
        {
            if (!OnServer())
            {
                return;
            }
            // Storing works from the ship's ZDOID alone and does not check for a live node.
            LastStoreResult = TramYard.StoreOnServer(shipId);
            AnswerTo(sender, Store, LastStoreResult);
        }
        private static void RPC_Place(long sender, ZDOID depotId, ZDOID shipId)
        {
            if (!OnServer())
            {
                return;
            }
            // The depot is resolved to a live node, while the ship goes on as a bare id.
            LastPlaceResult = TramYard.PlaceOnServer(Resolve(depotId), shipId);
            AnswerTo(sender, Place, LastPlaceResult);
        }

        private static void RPC_Lift(long sender, ZDOID stationId, int floor)
        {
            if (!OnServer())
            {
                return;
            }
            // No answer is sent back for lift commands.
            TramLift.Command(sender, stationId, floor);
        }

        private static void RPC_Upgrade(long sender, ZDOID shipId, int track)
        {
            if (!OnServer())
            {
                return;
            }
            ZDOMan zm = ZDOMan.instance;
            ZDO ship = zm != null ? zm.GetZDO(shipId) : null;
            // The ship is looked up as a raw ZDO and is null when the server does not know it; Buy
            // receives it as it is.
            LastUpgradeResult = TramUpgrades.Buy(sender, ship, track);
            AnswerTo(sender, Upgrade, LastUpgradeResult);
        }

        // The answer to a remote asker goes back to its machine, where its panel reads it; the
        // host's own requests read theirs here.
        private static void AnswerTo(long sender, string method, string answer)
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            // Skipping the host avoids a second RPC_Answer that would only write the same text
            // again.
            if (rpc == null || sender == ZNet.GetUID())
            {
                return;
            }
            // Null is sent as an empty string, so the asker's field is never null once an answer
            // has arrived.
            rpc.InvokeRoutedRPC(sender, Answer, method, answer ?? string.Empty);
        }

        private static void RPC_Answer(long sender, string method, string answer)
        {
            // Only answers from the server are accepted, so another client cannot overwrite these
            // fields or the panel note.
            if (!SentByServer(sender))
            {
                return;
            }
            switch (method)
            {
                case Build: LastBuildResult = answer; break;
                case Dispatch: LastDispatchResult = answer; break;
                case Call: LastCallResult = answer; break;
                case Upgrade: LastUpgradeResult = answer; break;
                case Store: LastStoreResult = answer; break;
                case Place: LastPlaceResult = answer; break;
                // An unknown method name leaves every field as it is and shows no note.
                default: return;
            }
            // The panel showed its own line while the request was on its way; the answer replaces it.
            TramNodePanel.ShowNote(answer);
        }

        private static void RPC_Link(long sender, ZDOID a, ZDOID b)
        {
            if (!OnServer())
            {
                return;
            }
            // Blank ids are refused, and so is a cable from a pole to itself.
            if (a.IsNone() || b.IsNone() || a == b)
            {
                return;
            }
            TramNode first = Resolve(a);
            // The asker is messaged directly here because Reply stays silent when it has no
            // resolved pole.
            if (first == null)
            {
                DvergrSkyTramPlugin.Log.LogWarning("Sky-Tram: cable refused, the new end is not on the server yet.");
                Player asker = TramFlight.PlayerOf(sender);
                if (asker != null)
                {
                    asker.Message(MessageHud.MessageType.Center, "That pole is not on the server yet. Stay next to it and try again.");
                }
                return;
            }
            TramNode second = Resolve(b);
            if (second == null)
            {
                DvergrSkyTramPlugin.Log.LogInfo("Sky-Tram: cable refused, the far end is not loaded.");
                Reply(sender, first, "The far end is not loaded on this server yet. Stand closer to it and try again.");
                return;
            }
            // Example: with the limit at 120 m, poles 130 m apart are refused with "That is 130 m
            // away; the limit is 120 m."
            float limit = MaxSpan();
            float distance = (second.Anchor - first.Anchor).magnitude;
            if (distance > limit)
            {
                DvergrSkyTramPlugin.Log.LogInfo("Sky-Tram: cable refused, " + Mathf.RoundToInt(distance) + " m exceeds " + Mathf.RoundToInt(limit) + " m.");
                Reply(sender, first, "That is " + Mathf.RoundToInt(distance) + " m away; the limit is " + Mathf.RoundToInt(limit) + " m.");
                return;
            }
            if (RequireLineOfSight() && !TramNode.HasClearPath(first.Anchor, second.Anchor, first.transform, second.transform))
            {
                DvergrSkyTramPlugin.Log.LogInfo("Sky-Tram: cable refused, the line is blocked.");
                Reply(sender, first, "The line is blocked. A cable cannot pass through rock or a building.");
                return;
            }
            // A cable counts as existing only when both ends hold it. A half-written cable falls
            // through, and CommitEdge skips the end that has it and fills in the other.
            if (first.HasEdgeTo(b) && second.HasEdgeTo(a))
            {
                Reply(sender, first, "There is already a cable there.");
                return;
            }
            // Each pole is asked about the other end's id, so both poles need a free slot before
            // either one is written.
            if (!first.HasRoomForCable(b) || !second.HasRoomForCable(a))
            {
                DvergrSkyTramPlugin.Log.LogInfo("Sky-Tram: cable refused, a pole has no free cable slot.");
                Reply(sender, first, "That pole already holds all the cables it can take.");
                return;
            }

            // Each end gets the other pole's anchor as its endpoint, the same pairing
            // RememberLocally uses.
            CommitEdge(sender, first, b, second.Anchor);
            CommitEdge(sender, second, a, first.Anchor);
            DvergrSkyTramPlugin.Log.LogInfo("Sky-Tram: cable accepted, " + first.DisplayName + " to " + second.DisplayName + " (" + Mathf.RoundToInt(distance) + " m).");
        }

        /// <summary>
        /// Runs on the machine that owns a pole when the server forwards one end of an accepted
        /// cable. It adds the edge only when the message comes from the server and this machine
        /// owns the pole's ZDO or is the host.
        /// </summary>
        private static void RPC_LinkApply(long sender, ZDOID nodeId, ZDOID other, Vector3 anchor)
        {
            if (!SentByServer(sender))
            {
                // Only the server's word counts; a call straight from another client is ignored.
                DvergrSkyTramPlugin.Log.LogWarning("Sky-Tram: ignored a cable save that did not come from the server.");
                return;
            }
            TramNode node = Resolve(nodeId);
            if (node == null)
            {
                return;
            }
            // Write only when this client owns the node ZDO or is the host.
            ZDO zdo = node.Zdo;
            bool listenHost = ZNet.instance != null && ZNet.instance.IsServer();
            if (zdo != null && !zdo.IsOwner() && !listenHost)
            {
                return;
            }
            // A false return from TryAddEdge is not logged.
            if (!node.TryAddEdge(other, anchor))
            {
                return;
            }
            DvergrSkyTramPlugin.Log.LogInfo("Sky-Tram: cable saved on " + node.DisplayName + ".");
        }

        /// <summary>
        /// Writes one end of a cable. The server writes it itself when it owns the pole or nobody
        /// does, then forwards it to the owner or the asker so that machine saves it too.
        /// </summary>
        private static void CommitEdge(long asker, TramNode node, ZDOID other, Vector3 anchor)
        {
            // An end that already holds the edge is skipped completely, including the forward.
            if (node == null || node.HasEdgeTo(other))
            {
                return;
            }
            ZDO zdo = node.Zdo;
            ZNet net = ZNet.instance;
            long uid = net != null ? ZNet.GetUID() : 0L;
            long owner = zdo != null ? zdo.GetOwner() : 0L;
            // Owner 0 means no machine owns the ZDO, and the server handles that case as its own.
            bool serverOwns = owner == 0L || owner == uid;
            if (serverOwns)
            {
                node.TryAddEdge(other, anchor);
            }
            // Tell the pole's actual owner, or else the player who asked.
            long holder = owner != 0L && owner != uid ? owner : asker;
            if (holder == 0L || holder == uid)
            {
                return;
            }
            if (net == null || net.GetPeer(holder) == null)
            {
                // No peer for that owner: write it here so the cable is not lost.
                if (!serverOwns)
                {
                    node.TryAddEdge(other, anchor);
                }
                return;
            }
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null)
            {
                return;
            }
            rpc.InvokeRoutedRPC(holder, LinkApply, node.Id, other, anchor);
        }

        /// <summary>
        /// On the host, the trusted sender is the host's own UID; on a client, it is the server
        /// peer's UID. With no network nothing is trusted.
        /// </summary>
        private static bool SentByServer(long sender)
        {
            ZNet net = ZNet.instance;
            if (net == null)
            {
                return false;
            }
            if (net.IsServer())
            {
                return sender == ZNet.GetUID();
            }
            ZNetPeer server = net.GetServerPeer();
            return server != null && sender == server.m_uid;
        }

        private static void RPC_Unlink(long sender, ZDOID a, ZDOID b)
        {
            if (!OnServer())
            {
                return;
            }
            if (a.IsNone() || b.IsNone())
            {
                return;
            }
            TramNode first = Resolve(a);
            if (first == null)
            {
                return;
            }
            // If the first pole had no such edge, the second pole is left alone and nothing is
            // logged.
            if (!first.RemoveEdge(b))
            {
                return;
            }
            // The far end may not be live; then only the first pole loses its edge.
            TramNode second = Resolve(b);
            if (second != null)
            {
                second.RemoveEdge(a);
            }
            DvergrSkyTramPlugin.Log.LogInfo("Sky-Tram: cable cut between " + first.DisplayName + " and " + (second != null ? second.DisplayName : b.ToString()) + ".");
        }

        private static void RPC_Wire(long sender, ZDOID nodeId, ZDOID plantId)
        {
            if (!OnServer())
            {
                return;
            }
            if (nodeId.IsNone() || plantId.IsNone())
            {
                return;
            }
            TramNode node = Resolve(nodeId);
            if (node == null)
            {
                return;
            }
            ZDOMan zm = ZDOMan.instance;
            ZDO plant = zm != null ? zm.GetZDO(plantId) : null;
            // A plant that IsGhost reports true for is refused like an unknown or non-machine ZDO.
            if (plant == null || !TramPower.IsMachine(plant) || TramPower.IsGhost(plant))
            {
                Reply(sender, node, "That machine is not loaded. Stand closer and try again.");
                return;
            }
            float limit = MaxSpan();
            // Distance is measured from the pole's anchor to the machine's wire point, not to the
            // machine's origin.
            Vector3 point = TramPlant.WirePoint(plant);
            float distance = (point - node.Anchor).magnitude;
            if (distance > limit)
            {
                Reply(sender, node, "That is " + Mathf.RoundToInt(distance) + " m away; the limit is " + Mathf.RoundToInt(limit) + " m.");
                return;
            }
            // target stays null when the machine has no instance in the scene, and HasClearPath
            // then gets null for that end.
            Transform target = null;
            ZNetScene scene = ZNetScene.instance;
            if (scene != null)
            {
                GameObject go = scene.FindInstance(plantId);
                if (go != null)
                {
                    target = go.transform;
                }
            }
            if (RequireLineOfSight() && !TramNode.HasClearPath(node.Anchor, point, node.transform, target))
            {
                Reply(sender, node, "The wire is blocked. It cannot pass through rock or a building.");
                return;
            }
            // The link is stored on the plant's ZDO only: tram_bus names the pole and tram_wire
            // marks it as wired. The pole itself is not changed.
            plant.Set("tram_bus", node.Id);
            plant.Set("tram_wire", 1);
            DvergrSkyTramPlugin.Log.LogInfo("Sky-Tram: wire connected, " + node.DisplayName + " to " + TramPower.MachineName(plant) + " (" + Mathf.RoundToInt(distance) + " m).");
        }

        private static void RPC_Unwire(long sender, ZDOID nodeId, ZDOID plantId)
        {
            if (!OnServer())
            {
                return;
            }
            if (nodeId.IsNone() || plantId.IsNone())
            {
                return;
            }
            ZDOMan zm = ZDOMan.instance;
            ZDO plant = zm != null ? zm.GetZDO(plantId) : null;
            // Only a plant wired to this pole is cut, so a request that names another pole changes
            // nothing.
            if (plant == null || !TramPower.IsWiredTo(plant, nodeId))
            {
                return;
            }
            // Both keys are reset, undoing exactly what RPC_Wire set.
            plant.Set("tram_wire", 0);
            plant.Set("tram_bus", ZDOID.None);
            TramNode node = Resolve(nodeId);
            DvergrSkyTramPlugin.Log.LogInfo("Sky-Tram: wire cut, " + (node != null ? node.DisplayName : nodeId.ToString()) + " from " + TramPower.MachineName(plant) + ".");
        }

        // A node is trusted only when this server has it live.
        private static TramNode Resolve(ZDOID id)
        {
            // Any node that is not found or not live here gives null.
            TramNode live = TramNode.Find(id);
            if (live != null && live.IsLive)
            {
                return live;
            }
            ZDOMan zm = ZDOMan.instance;
            if (zm == null)
            {
                return null;
            }
            zm.GetZDO(id);
            return null;
        }

        /// <summary>
        /// This is also true when there is no ZNet at all, so the handlers run even without a
        /// network.
        /// </summary>
        private static bool OnServer()
        {
            ZNet net = ZNet.instance;
            return net == null || net.IsServer();
        }

        /// <summary>
        /// Falls back to 120 m when the config entry is missing. A configured value is clamped, so
        /// 500 becomes 300 and 5 becomes 20.
        /// </summary>
        private static float MaxSpan()
        {
            return DvergrSkyTramPlugin.MaxCableSpanDistance == null
                ? 120f
                : Mathf.Clamp(DvergrSkyTramPlugin.MaxCableSpanDistance.Value, 20f, 300f);
        }

        /// <summary>
        /// Line of sight is required unless the config entry exists and is turned off.
        /// </summary>
        private static bool RequireLineOfSight()
        {
            return DvergrSkyTramPlugin.RequireLineOfSight == null || DvergrSkyTramPlugin.RequireLineOfSight.Value;
        }

        // Shows one line to the player who asked.
        private static void Reply(long sender, TramNode from, string message)
        {
            // Nothing to say it with when the pole is gone.
            if (from == null)
            {
                return;
            }
            // When no player is found for the sender, the message is dropped.
            Player asker = TramFlight.PlayerOf(sender);
            if (asker != null)
            {
                asker.Message(MessageHud.MessageType.Center, message);
            }
        }
    }
}
