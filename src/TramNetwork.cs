/*
 * Draws link cables as pooled LineRenderers and lists what a tower can link to. Tick, throttled to
 * once every 0.2 s, calls Render. Render walks each live TramNode's edges and then every wired
 * machine, drops repeated pairs through s_drawn and the order-independent PairKey, draws spans
 * with at least one end in range, and disables the unused pool slots. FindCandidates and
 * FindMachines scan towers and machines within the configured span, mark whether each path is
 * clear, and sort clear ones first, then by distance. Shutdown destroys the pooled lines and their
 * holder object.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DvergrSkyTram
{
    // Cable links between towers and machines: finding what can be linked,
    // and drawing the wires.
    public static class TramNetwork
    {
        public struct Candidate
        {
            /// <summary>
            /// Tower candidates set Node; machine candidates set Plant and Label instead.
            /// </summary>
            public TramNode Node;    // another skytram tower
            public ZDOID Plant;     // or a machine
            public string Label;
            public float Distance;
            public bool Clear; // true when nothing solid is in the way

            public bool Machine => !Plant.IsNone();

            /// <summary>
            /// Prefers the tower's name, then the label, then the literal "Machine".
            /// </summary>
            public string Name => Node != null ? Node.DisplayName : (!string.IsNullOrEmpty(Label) ? Label : "Machine");
        }

        /// <summary>
        /// Twelve points per cable, giving 11 segments.
        /// </summary>
        private const int VerticesPerCable = 12;

        /// <summary>
        /// Slot order matters: each Render pass fills slots 0 to used-1 in turn.
        /// </summary>
        private static readonly List<LineRenderer> s_pool = new List<LineRenderer>();
        /// <summary>
        /// Holds the pair keys drawn in the current pass, so a tower-to-tower cable listed by both
        /// ends is drawn once.
        /// </summary>
        private static readonly HashSet<ulong> s_drawn = new HashSet<ulong>();
        private static readonly List<Vector3> s_points = new List<Vector3>(VerticesPerCable);
        /// <summary>
        /// SetPositions takes an array, so the points are copied into this fixed 12-slot buffer.
        /// </summary>
        private static Vector3[] s_buffer = new Vector3[VerticesPerCable];
        private static float s_timer;
        /// <summary>
        /// Refilled by CopyPlants, both for drawing and for FindMachines.
        /// </summary>
        private static readonly List<ZDO> s_machines = new List<ZDO>(32);

        internal static void Tick()
        {
            // Initialize is called on every Tick, before the throttle check.
            TramRpc.Initialize();
            s_timer -= Time.deltaTime;
            if (s_timer > 0f) return;
            // Cables are rebuilt at most five times a second; between passes the lines keep their
            // last shape.
            s_timer = 0.2f;

            Render();
        }

        internal static void Shutdown()
        {
            for (int i = 0; i < s_pool.Count; i++)
                if (s_pool[i] != null) UnityEngine.Object.Destroy(s_pool[i].gameObject);
            s_pool.Clear();
            s_drawn.Clear();
            if (s_root != null) UnityEngine.Object.Destroy(s_root.gameObject);
            s_root = null;
        }

        // ---- drawing ----

        private static Material s_material;
        private static Transform s_root;

        private static void Render()
        {
            Camera cam = Camera.main;
            if (cam == null) return;
            // The draw range is at least 20 m, and 220 m when the setting is absent.
            float range = DvergrSkyTramPlugin.CableDrawRange != null ? Mathf.Max(20f, DvergrSkyTramPlugin.CableDrawRange.Value) : 220f;
            float rangeSqr = range * range;

            s_drawn.Clear();
            int used = 0;

            for (int i = 0; i < TramNode.All.Count; i++)
            {
                TramNode node = TramNode.All[i];
                if (node == null || !node.IsLive) continue;
                int edges = node.EdgeCount;
                for (int e = 0; e < edges; e++)
                {
                    ZDOID otherId = node.EdgeTarget(e);
                    if (otherId.IsNone()) continue;
                    // Because the key ignores order, the edge B→A is skipped after A→B has been
                    // drawn.
                    if (!s_drawn.Add(PairKey(node.Id, otherId))) continue;

                    Vector3 from = node.Anchor;
                    // The stored edge position is the fallback end point; if the target tower is
                    // found, its Anchor is used instead.
                    Vector3 to = node.EdgePosition(e);
                    TramNode other = TramNode.Find(otherId);
                    if (other != null) to = other.Anchor;

                    // A span is drawn when either end is in range. A span whose two ends are both
                    // out of range is skipped, even if its middle passes near the camera.
                    if (!WithinRange(from, cam.transform.position, rangeSqr) && !WithinRange(to, cam.transform.position, rangeSqr))
                        continue;
                    used = Draw(from, to, used);
                }
            }

            DrawMachineWires(cam.transform.position, rangeSqr, ref used);

            // Surplus slots are disabled rather than destroyed, so later passes can reuse them.
            for (int i = used; i < s_pool.Count; i++)
                if (s_pool[i] != null) s_pool[i].enabled = false;
        }

        private static bool WithinRange(Vector3 point, Vector3 viewer, float rangeSqr)
            => (point - viewer).sqrMagnitude <= rangeSqr;

        private static int Draw(Vector3 from, Vector3 to, int index)
        {
            LineRenderer line = Rent(index);
            if (line == null) return index;
            index++;

            float distance = (to - from).magnitude;
            // Sag defaults to 0.06, and negative settings become 0.
            float sag = DvergrSkyTramPlugin.CableSag != null ? Mathf.Max(0f, DvergrSkyTramPlugin.CableSag.Value) : 0.06f;
            s_points.Clear();
            for (int v = 0; v < VerticesPerCable; v++)
            {
                // t runs from 0 to 1 in 11 equal steps; v = 11 gives exactly 1, the far end.
                // SagOffset supplies each point's vertical offset from the straight line.
                float t = v / (float)(VerticesPerCable - 1);
                Vector3 p = from + (to - from) * t;
                p.y += TramRouter.SagOffset(t, sag, distance);
                s_points.Add(p);
            }
            for (int j = 0; j < s_points.Count; j++)
                s_buffer[j] = s_points[j];

            line.positionCount = s_points.Count;
            line.SetPositions(s_buffer);
            line.enabled = true;
            return index;
        }

        private static LineRenderer Rent(int index)
        {
            // A slot whose line was destroyed, or a slot not yet filled, gets a new line created
            // in its place.
            if (index < s_pool.Count)
            {
                LineRenderer existing = s_pool[index];
                if (existing != null) return existing;
            }
            if (s_root == null)
            {
                GameObject holder = new GameObject("SkyTram_Cables");
                // The holder sits at the scene root; the lines use world space, so its transform
                // does not affect them.
                holder.transform.SetParent(null, false);
                s_root = holder.transform;
            }

            GameObject go = new GameObject("cable");
            go.transform.SetParent(s_root, false);
            LineRenderer line = go.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            line.alignment = LineAlignment.View;
            line.textureMode = LineTextureMode.Stretch;
            line.numCapVertices = 2;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            // Width is fixed when a line is created, so a later CableWidth change only affects
            // lines created afterwards.
            float width = DvergrSkyTramPlugin.CableWidth != null ? Mathf.Clamp(DvergrSkyTramPlugin.CableWidth.Value, 0.01f, 1f) : 0.09f;
            line.startWidth = width;
            line.endWidth = width;
            line.startColor = new Color(0.24f, 0.20f, 0.16f, 1f);
            line.endColor = new Color(0.16f, 0.13f, 0.11f, 1f);
            // May be null when no shader is found.
            line.material = CableMaterial();
            // Starts hidden; Draw enables the line once its points are set.
            line.enabled = false;

            while (s_pool.Count <= index) s_pool.Add(null);
            s_pool[index] = line;
            return line;
        }

        // A plain shader for the cables, the first usable one of a short list.
        private static Shader FindCableShader()
        {
            string[] names = { "Legacy Shaders/Diffuse", "Standard", "Sprites/Default", "UI/Default", "Custom/Piece", "Diffuse" };
            for (int i = 0; i < names.Length; i++)
            {
                Shader s = Shader.Find(names[i]);
                // A shader is rejected if its name contains InternalError or starts with Hidden/.
                if (s != null && s.name.IndexOf("InternalError", StringComparison.OrdinalIgnoreCase) < 0 && !s.name.StartsWith("Hidden/", StringComparison.OrdinalIgnoreCase))
                    return s;
            }
            try
            {
                // Fallback: scans all loaded shaders for the same names, without the plain
                // "Diffuse" one. Any exception is treated as nothing found.
                Shader[] all = Resources.FindObjectsOfTypeAll<Shader>();
                for (int i = 0; i < all.Length; i++)
                {
                    Shader s = all[i];
                    if (s == null) continue;
                    if (s.name.IndexOf("InternalError", StringComparison.OrdinalIgnoreCase) >= 0 || s.name.StartsWith("Hidden/", StringComparison.OrdinalIgnoreCase)) continue;
                    if (s.name == "Legacy Shaders/Diffuse" || s.name == "Standard" || s.name == "Sprites/Default"
                        || s.name == "UI/Default" || s.name == "Custom/Piece") return s;
                }
            }
            catch
            {
            }
            return null;
        }

        private static Material CableMaterial()
        {
            // Cached after the first success; while no shader is found, every call searches again.
            if (s_material != null) return s_material;

            Shader shader = FindCableShader();
            if (shader == null) return null;

            // The material is hidden from the hierarchy and is left untouched by Shutdown, so
            // lines created later reuse it.
            s_material = new Material(shader)
            {
                hideFlags = HideFlags.HideAndDontSave
            };
            s_material.name = "SkyTramCableMaterial";
            Color color = new Color(0.24f, 0.20f, 0.16f, 1f);
            // _Color is set only if the shader has it; the lines' own start and end colours are
            // set in Rent.
            if (s_material.HasProperty("_Color")) s_material.SetColor("_Color", color);
            return s_material;
        }

        private static ulong PairKey(ZDOID a, ZDOID b)
        {
            // Taking the min and max of each part makes the key the same for (a, b) and (b, a).
            // For example, a = (UserID 5, ID 2) and b = (3, 7) give ux = 3, uy = 5, ix = 2, iy = 7
            // either way round.
            long ua = a.UserID, ub = b.UserID;
            ulong ux = (ulong)System.Math.Min(ua, ub), uy = (ulong)System.Math.Max(ua, ub);
            uint ia = a.ID, ib = b.ID;
            uint ix = ia < ib ? ia : ib, iy = ia < ib ? ib : ia;
            return ux ^ (uy * 11400714819323198485ul) ^ ((ulong)ix << 32) ^ iy;
        }

        // ---- machines ----

        // Every other live tower within span that is not linked yet, clear
        // paths first, then the nearest.
        public static List<Candidate> FindCandidates(TramNode from)
        {
            List<Candidate> found = new List<Candidate>();
            if (from == null || !from.IsLive) return found;

            // The span is clamped to 20–300 m, and is 120 m when the setting is absent.
            float maxTower = DvergrSkyTramPlugin.MaxCableSpanDistance != null
                ? Mathf.Clamp(DvergrSkyTramPlugin.MaxCableSpanDistance.Value, 20f, 300f) : 120f;
            Vector3 origin = from.Anchor;

            for (int i = 0; i < TramNode.All.Count; i++)
            {
                TramNode other = TramNode.All[i];
                // Skips the tower itself, towers that are not live, and towers this one already
                // links to.
                if (other == null || !other.IsLive || other == from || from.HasEdgeTo(other.Id)) continue;
                float distance = (other.Anchor - origin).magnitude;
                if (distance > maxTower) continue;
                // With line of sight turned off, every candidate counts as clear.
                bool clear = !RequireLineOfSight() || TramNode.HasClearPath(origin, other.Anchor, from.transform, other.transform);
                found.Add(new Candidate { Node = other, Distance = distance, Clear = clear });
            }

            // Clear before blocked, then nearest first. For example, clear 80 m, blocked 10 m and
            // clear 30 m sort as clear 30, clear 80, blocked 10.
            found.Sort((a, b) =>
                a.Clear == b.Clear ? a.Distance.CompareTo(b.Distance) : a.Clear ? -1 : 1);
            return found;
        }

        /// <summary>
        /// The same list instance is returned by every FindMachines call, so each call overwrites
        /// the previous results.
        /// </summary>
        private static readonly List<Candidate> s_machineChoices = new List<Candidate>(16);

        // Machines within span of this tower, clear paths first; `wiredHere`
        // receives those already wired to it, whatever their distance.
        public static List<Candidate> FindMachines(TramNode from, List<Candidate> wiredHere)
        {
            s_machineChoices.Clear();
            if (wiredHere != null) wiredHere.Clear();
            if (from == null || !from.IsLive) return s_machineChoices;

            float range = DvergrSkyTramPlugin.MaxCableSpanDistance != null
                ? Mathf.Clamp(DvergrSkyTramPlugin.MaxCableSpanDistance.Value, 20f, 300f) : 120f;
            Vector3 origin = from.Anchor;

            TramPower.CopyPlants(s_machines);
            ZNetScene scene = ZNetScene.instance;
            for (int i = 0; i < s_machines.Count; i++)
            {
                ZDO machine = s_machines[i];
                // Machines that IsGhost flags are skipped entirely, even if they are wired here.
                if (machine == null || TramPower.IsGhost(machine)) continue;

                Vector3 target = TramPlant.WirePoint(machine);
                float distance = (target - origin).magnitude;
                string name = TramPower.MachineName(machine);

                // Machines already wired to this tower go only into wiredHere, whatever their
                // distance and marked clear, and are never returned as choices.
                if (TramPower.IsWiredTo(machine, from.Id))
                {
                    if (wiredHere != null)
                        wiredHere.Add(new Candidate { Plant = machine.m_uid, Label = name, Distance = distance, Clear = true });
                    continue;
                }

                if (distance > range) continue;

                Transform other = null;
                if (scene != null)
                {
                    // The machine's transform is available only when its instance exists in the
                    // scene; otherwise null is passed to HasClearPath.
                    GameObject go = scene.FindInstance(machine.m_uid);
                    if (go != null) other = go.transform;
                }
                bool clear = !RequireLineOfSight() || TramNode.HasClearPath(origin, target, from.transform, other);
                s_machineChoices.Add(new Candidate { Plant = machine.m_uid, Label = name, Distance = distance, Clear = clear });
            }

            s_machineChoices.Sort((a, b) =>
                a.Clear == b.Clear ? a.Distance.CompareTo(b.Distance) : a.Clear ? -1 : 1);
            return s_machineChoices;
        }

        private static void DrawMachineWires(Vector3 viewer, float rangeSqr, ref int used)
        {
            TramPower.CopyPlants(s_machines);
            for (int i = 0; i < s_machines.Count; i++)
            {
                ZDO machine = s_machines[i];
                if (machine == null) continue;
                // A machine wire is drawn only when tram_wire is 1 and tram_bus names a tower. The
                // shared s_drawn check also skips a machine-to-bus pair whose key was already used
                // this pass.
                if (machine.GetInt("tram_wire", 0) != 1) continue;
                ZDOID busId = machine.GetZDOID("tram_bus");
                if (busId.IsNone()) continue;
                if (!s_drawn.Add(PairKey(busId, machine.m_uid))) continue;

                TramNode bus = TramNode.Find(busId);
                // The bus tower must be found and live; otherwise no wire is drawn.
                if (bus == null || !bus.IsLive) continue;

                Vector3 from = bus.Anchor;
                Vector3 to = TramPlant.WirePoint(machine);
                if (!WithinRange(from, viewer, rangeSqr) && !WithinRange(to, viewer, rangeSqr))
                    continue;
                used = Draw(from, to, used);
            }
        }

        private static bool RequireLineOfSight()
        {
            // When the setting is missing, line of sight is required.
            return DvergrSkyTramPlugin.RequireLineOfSight == null || DvergrSkyTramPlugin.RequireLineOfSight.Value;
        }
    }
}
