/*
 * Replaces the stock R&D tree's placement, line routing and tile styling with AXE's own. When the
 * tree spawns, it collects every node that has AXE metadata and the parent links between them. For
 * "bands" or "sugiyama" it runs that layout, fits it onto the stock coordinate frame and writes
 * each node's private pos by reflection. It then publishes the nodes and edges in static fields
 * and sets `ready`. Routes are built lazily the first time the patched GetVectorArray or the
 * startup coroutine needs them, and the prefix serves them in world space. The UpdateGraphics
 * postfix, Update, LateUpdate and OnGUI share the same static state for tile colour, hover
 * lineage, deselect-on-empty, cursor-centred zoom and the legend.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using KSP.UI;
using KSP.UI.Screens;
using Vectrosity;

namespace RPAxe.RnD
{
    // AXE tree rendering via the STOCK R&D pipeline.
    //
    // AXE computes the desired placement (layered layout) and leaves it in
    // PendingNodes/PendingEdges. This host overwrites each node's stock position with AXE's
    // placement and, when route override is on, answers RDNode.GetVectorArray with AXE's
    // precomputed route (lane / ortho / junction-bus) through a Harmony prefix.
    // A postfix on RDNode.UpdateGraphics re-applies AXE's tile colour, state ring and
    // edge colours every time stock refreshes a node.
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public class AxeTreeRenderHost : MonoBehaviour
    {
        /// <summary>
        /// Only LayoutBands receives this; the sugiyama branch gets SUG_SPACING_Y instead.
        /// </summary>
        private const float SPACING_F = 0.7f; // spacingModifier (stock default)
        // SUG band height (pos units) used by the sugiyama layout.
        private const float SUG_SPACING_Y = 122f;
        private const bool FLIP_Y = true; // tier 1 = top (AXE convention)
        /// <summary>
        /// Passed to LayoutBands as its node height. The box size used for routing and content
        /// fitting comes from Calibrate, not from this value.
        /// </summary>
        private const float NODE_H = 65f; // stock RDNode.height (reference)
        /// <summary>
        /// This is the fallback node box size and the base that Calibrate scales. AlignNode also
        /// uses it as the edge length of the tile square.
        /// </summary>
        private const float TILE_PX = 64f; // live tile RectTransform size
        private const bool DEBUG_DUMP = false; // gated: release builds must not flood log on every spawn
        /// <summary>
        /// PaintTile applies this uniform scale to the tech icon on X and Y.
        /// </summary>
        private const float ICON_SCALE = 0.78f;
        /// <summary>
        /// Texture repeat period handed to DashOrEdges. A line of width 2 gets a textureScale of 14
        /// / 2 = 7.
        /// </summary>
        private const float DASH_PERIOD = 14f;
        /// <summary>
        /// `installed` makes Awake patch only once per process. `ready` is set only after
        /// OnTreeSpawn has published the pending data. It gates the prefix, the postfix,
        /// EnsureRoutes and OnGUI, which all fall back to stock or do nothing while it is false.
        /// </summary>
        private static bool installed, ready;

        /// <summary>
        /// Set to true at the start of EnsureRoutes, before any work. An attempt that fails or
        /// returns early is therefore not retried until the next spawn resets it.
        /// </summary>
        private static bool routesBuilt;
        /// <summary>
        /// The next three fields are filled together by OnTreeSpawn and read by EnsureRoutes. The
        /// LNode objects are shared, so coordinates written by the fit are the ones routing sees.
        /// </summary>
        private static List<AxeTreeLayout.LNode> PendingNodes;
        private static List<AxeTreeLayout.LEdge> PendingEdges;
        private static Dictionary<string, AxeTreeLayout.LNode> PendingById;
        /// <summary>
        /// Calibrate resets these to TILE_PX and then rescales them. FitContentNow uses BoxW for
        /// the right edge of each node, and the routers use both for the box geometry.
        /// </summary>
        private static float BoxW = TILE_PX, BoxH = TILE_PX; // node box in pos units (calibrated live)
        /// <summary>
        /// In auto layout this is -ayMag; otherwise it is -1 or +1 from FlipY. EnsureRoutes uses
        /// only its sign, to orient the box top edge.
        /// </summary>
        private static float PendingAy = -1f; // Y scale of the placement; its sign gives the tier direction

        /// <summary>
        /// Holds the first RDNode seen per techID, including nodes without AXE metadata.
        /// DotBaseColor uses it to look up a source's research state.
        /// </summary>
        private static readonly Dictionary<string, RDNode> NodeById = new Dictionary<string, RDNode>();
        /// <summary>
        /// Keyed "fromId&gt;toId". Each value is the route polyline in RDNodeRoot-local pos units,
        /// which the prefix converts to world space.
        /// </summary>
        private static readonly Dictionary<string, List<Vector2>> Routes = new Dictionary<string, List<Vector2>>();
        /// <summary>
        /// Filled only by RouteJunctionBus. Entry i is drawn by DotPool[i], and both dot highlight
        /// methods walk the two lists in step.
        /// </summary>
        private static readonly List<AxeTreeLayout.JunctionDot> Dots = new List<AxeTreeLayout.JunctionDot>();
        /// <summary>
        /// Unlike the other collections, OnTreeSpawn does not clear this pool. Its GameObjects are
        /// hidden and reused by BuildJunctionDots.
        /// </summary>
        private static readonly List<GameObject> DotPool = new List<GameObject>();
        /// <summary>
        /// Both assets are created on first use and then kept for the rest of the process.
        /// </summary>
        private static Sprite DotSprite;
        private static Texture2D DashTex;

        // Solid backdrop colour painted over the R&D content area.
        internal static readonly Color RND_BG = new Color(0.078f, 0.086f, 0.11f, 1f);

        // Reflection field cache shared with the Harmony patches below.
        private static readonly FieldInfo PosField = AccessTools.Field(typeof(RDNode), "pos");
        /// <summary>
        /// Each lookup yields null if the field is absent, and every use below checks for null
        /// before reading.
        /// </summary>
        private static readonly FieldInfo WidthF = AccessTools.Field(typeof(RDNode), "width");
        private static readonly FieldInfo HeightF = AccessTools.Field(typeof(RDNode), "height");
        private static readonly FieldInfo TechIconF = AccessTools.Field(typeof(RDNodePrefab), "techIcon");
        private static readonly FieldInfo SelectionF = AccessTools.Field(typeof(RDNodePrefab), "selection");

        /// <summary>
        /// VectorLines that already carry the dash texture. DashOrEdges runs twice per spawn and
        /// skips members of this set; OnTreeSpawn clears it.
        /// </summary>
        private static readonly HashSet<VectorLine> Dashed = new HashSet<VectorLine>();

        private void Awake()
        {
            // The flag is static, so a later instance of this addon skips registering the spawn
            // callback and the Harmony patches again.
            if (installed)
            {
                return;
            }
            installed = true;
            try
            {
                // Every time the R&D tree is built, control passes to OnTreeSpawn, which is where
                // all per-tree state starts.
                RDTechTree.OnTechTreeSpawn.Add(OnTreeSpawn);

                var harmony = new Harmony("rpaxe.tree.render");
                // Looks up the overload that takes an RDNode.Parent. If it is missing, nodes are
                // still repositioned but stock routes are drawn.
                var mi = AccessTools.Method(typeof(RDNode), "GetVectorArray", new Type[] { typeof(RDNode.Parent) });
                if (mi == null)
                {
                    Debug.LogError("[AXE] render-port: RDNode.GetVectorArray(Parent) not found; lane routing disabled (reposition still active).");
                }
                else
                {
                    // A prefix can set __result and return false, which replaces the stock line
                    // geometry for that call.
                    harmony.Patch(mi,
                        prefix: new HarmonyMethod(typeof(AxeTreeRenderHost), nameof(GetVectorArray_Prefix)));
                }
                // Stock RDNode.UpdateGraphics() rebuilds colour + icon on every refresh; the postfix
                // re-applies AXE placement/colour after it.
                var ug = AccessTools.Method(typeof(RDNode), nameof(RDNode.UpdateGraphics));
                // If UpdateGraphics is not found, no postfix is installed. Tiles then keep stock
                // colours and nothing is logged for it.
                if (ug != null)
                {
                    harmony.Patch(ug, postfix: new HarmonyMethod(typeof(AxeTreeRenderHost), nameof(UpdateGraphics_Postfix)));
                }
                Debug.Log("[AXE] R&D render-port patches applied.");
            }
            catch (Exception ex)
            {
                // `installed` is already true at this point, so a failed patch is not attempted
                // again in this process.
                Debug.LogError("[AXE] render-port apply failed: " + ex);
            }

            // One-shot geometry dump a few seconds after spawn.
            if (DEBUG_DUMP)
            {
                StartCoroutine(DebugDump());
            }
        }

        private void OnTreeSpawn(RDTechTree tree)
        {
            // Clears everything from the previous tree first. `ready` stays false until the new
            // data is complete, so the patches fall back to stock in the meantime.
            ready = false;
            routesBuilt = false;
            PendingNodes = null;
            PendingEdges = null;
            PendingById = null;
            Routes.Clear();
            NodeById.Clear();
            Dashed.Clear();
            _over = null;
            // Unity's Vector3 comparison with NaN is never equal. The next Update therefore sees
            // the pointer as moved and re-runs the hit test.
            _lastMousePos = new Vector3(float.NaN, float.NaN, 0f);
            try
            {
                AxeTreeMeta.EnsureLoaded();
                string layout = AxeTreeMeta.Render.Layout;
                // Only these two values trigger AXE placement. Any other layout string keeps stock
                // positions and can still use AXE routes.
                bool autoLayout = layout == "bands" || layout == "sugiyama";
                // With neither feature on, `ready` stays false. The patches, legend and route
                // building then leave the tree entirely to stock.
                if (!autoLayout && !AxeTreeMeta.Render.RouteOverride)
                {
                    return; // stock layout + stock routes: AXE not in the loop
                }

                RDController ctrl = RDController.Instance;
                // No controller or no nodes yet: the method returns with `ready` false.
                if (ctrl == null || ctrl.nodes == null || ctrl.nodes.Count == 0)
                {
                    return;
                }

                List<AxeTreeLayout.LNode> nodes = new List<AxeTreeLayout.LNode>();
                Dictionary<string, AxeTreeLayout.LNode> byId = new Dictionary<string, AxeTreeLayout.LNode>();
                foreach (RDNode rd in ctrl.nodes)
                {
                    string id = rd?.tech?.techID;
                    if (string.IsNullOrEmpty(id))
                    {
                        continue;
                    }
                    // The first RDNode for a techID wins, and later duplicates are ignored here
                    // and in byId.
                    if (!NodeById.ContainsKey(id))
                    {
                        NodeById[id] = rd;
                    }
                    AxeTreeMeta.NodeMeta m;
                    // Only nodes with metadata take part in layout and routing. Nodes without it
                    // keep their stock position and stock lines.
                    if (!byId.ContainsKey(id) && AxeTreeMeta.Nodes.TryGetValue(id, out m))
                    {
                        AxeTreeLayout.LNode ln = new AxeTreeLayout.LNode { Id = id, Discipline = m.Discipline, Tier = m.Tier, Cost = m.Cost };
                        nodes.Add(ln);
                        byId[id] = ln;
                    }
                }
                if (nodes.Count == 0)
                {
                    Debug.LogWarning("[AXE] render-port: no RDNodes matched the metadata; skipping.");
                    return;
                }

                List<AxeTreeLayout.LEdge> edges = new List<AxeTreeLayout.LEdge>();
                HashSet<string> seen = new HashSet<string>();
                foreach (RDNode rd in ctrl.nodes)
                {
                    string targetId = rd?.tech?.techID;
                    // Edges are kept only when both ends have metadata, so the layout never
                    // references a node missing from byId.
                    if (string.IsNullOrEmpty(targetId) || !byId.ContainsKey(targetId) || rd.parents == null)
                    {
                        continue;
                    }
                    foreach (RDNode.Parent link in rd.parents)
                    {
                        string fromId = link?.parent?.node?.tech?.techID;
                        if (string.IsNullOrEmpty(fromId) || !byId.ContainsKey(fromId))
                        {
                            continue;
                        }
                        // HashSet.Add returns false for a repeat. A second parent link a->b
                        // therefore adds no second "a>b" edge.
                        if (seen.Add(fromId + ">" + targetId))
                        {
                            edges.Add(new AxeTreeLayout.LEdge { From = fromId, To = targetId });
                        }
                    }
                }

                int placed = 0;
                float ay;
                if (autoLayout)
                {
                    // Extent of stock's positions, used as the X fit target.
                    float minX = 1e+09f, maxX = -1e+09f, minY = 1e+09f, maxY = -1e+09f;
                    foreach (RDNode srd in ctrl.nodes)
                    {
                        if (srd == null || PosField == null)
                        {
                            continue;
                        }
                        Vector3 sp = (Vector3)PosField.GetValue(srd);
                        if (sp.x < minX) { minX = sp.x; }
                        if (sp.x > maxX) { maxX = sp.x; }
                        if (sp.y < minY) { minY = sp.y; }
                        if (sp.y > maxY) { maxY = sp.y; }
                    }
                    // Maps each discipline key to its Order, which the layouts receive as a rank.
                    Dictionary<string, int> rank = new Dictionary<string, int>();
                    foreach (KeyValuePair<string, AxeTreeMeta.DiscMeta> dm in AxeTreeMeta.Disciplines)
                    {
                        rank[dm.Key] = dm.Value.Order;
                    }
                    if (layout == "sugiyama")
                    {
                        // The last argument to both layouts is false.
                        AxeTreeLayout.LayoutSugiyama(nodes, edges, byId, rank, AxeTreeMeta.TierWidth,
                            SUG_SPACING_Y, AxeTreeMeta.MarginX, AxeTreeMeta.MarginY, false);
                    }
                    else
                    {
                        AxeTreeLayout.LayoutBands(nodes, edges, byId, rank, AxeTreeMeta.TierWidth,
                            AxeTreeMeta.MarginX, AxeTreeMeta.MarginY, NODE_H, SPACING_F, false);
                    }
                    // Linear fit of the layout's bounding box: X onto the stock extent, Y scaled up to
                    // the fixed envelope height and flipped so tier 1 sits at the top.
                    float mnX = 1e+09f, mxX = -1e+09f, mnY = 1e+09f, mxY = -1e+09f;
                    foreach (AxeTreeLayout.LNode p in nodes)
                    {
                        if (p.X < mnX) { mnX = p.X; }
                        if (p.X > mxX) { mxX = p.X; }
                        if (p.Y < mnY) { mnY = p.Y; }
                        if (p.Y > mxY) { mxY = p.Y; }
                    }
                    // Maps the layout's X span onto the stock X span; if all layout X values are
                    // equal, the scale is 1. Example: stock X 0..2000 and layout X 100..600 give
                    // ax = 4 and dx = -400, so 100 maps to 0 and 600 maps to 2000.
                    float ax = mxX > mnX ? (maxX - minX) / (mxX - mnX) : 1f;
                    float dx = minX - ax * mnX;
                    float fitY = 2175f;
                    float natH = Mathf.Max(1f, mxY - mnY);
                    // The layout is only stretched, never shrunk. natH 1000 gives ayMag 2.175,
                    // while natH 3000 gives ayMag 1 and keeps the natural height.
                    float ayMag = natH <= fitY ? fitY / natH : 1f;
                    ay = -ayMag;
                    // With ay = -ayMag, the largest layout Y lands at 80 and the smallest at 80 +
                    // ayMag·natH = topY. For natH 1000, mxY maps to 80 and mnY maps to 2255.
                    float dy = 80f + ayMag * mxY;
                    float topY = 80f + ayMag * natH;
                    Debug.Log(string.Format("[AXE] FIT naturalH={0:F0} ayMag={1:F3} env={2:F0} topY={3:F0}", natH, ayMag, fitY, topY));
                    foreach (AxeTreeLayout.LNode p in nodes)
                    {
                        p.X = ax * p.X + dx;
                        p.Y = ay * p.Y + dy;
                    }
                    // Waypoints get the same affine map, so any bend points the layout produced
                    // stay aligned with the moved nodes.
                    foreach (AxeTreeLayout.LEdge g in edges)
                    {
                        if (g.Waypoints != null)
                        {
                            for (int i = 0; i < g.Waypoints.Count; i++)
                            {
                                g.Waypoints[i] = new Vector2(
                                    ax * g.Waypoints[i].x + dx,
                                    ay * g.Waypoints[i].y + dy);
                            }
                        }
                    }

                    // ---- APPLY immediately: the stock layout has already run, so writing pos now is final.
                    Dictionary<string, Vector2> apply = new Dictionary<string, Vector2>(nodes.Count);
                    foreach (AxeTreeLayout.LNode p in nodes)
                    {
                        apply[p.Id] = new Vector2(p.X, p.Y);
                    }
                    // Every RDNode sharing a placed techID receives the same pos, and `placed`
                    // counts each of them.
                    foreach (RDNode rd in ctrl.nodes)
                    {
                        string rid = rd?.tech?.techID;
                        Vector2 xy;
                        if (rid != null && apply.TryGetValue(rid, out xy))
                        {
                            SetPos(rd, xy.x, xy.y);
                            placed++;
                        }
                    }
                    // Grow the content height so the fitted tree plus an 80 px margin fits.
                    RectTransform content = ctrl.gridArea != null && ctrl.gridArea.scrollRect != null
                        ? ctrl.gridArea.scrollRect.content : null;
                    // The content is only made taller, never shorter. It must reach topY plus
                    // another 80 so the highest node keeps a margin.
                    if (content != null)
                    {
                        float need = topY + 80f;
                        if (content.sizeDelta.y < need)
                        {
                            content.sizeDelta = new Vector2(content.sizeDelta.x, need);
                        }
                    }
                }
                else
                {
                    // stock positions with AXE classification preserved; ay follows FlipY for routing
                    foreach (RDNode rdn in ctrl.nodes)
                    {
                        string id = rdn?.tech?.techID;
                        AxeTreeLayout.LNode ln;
                        if (id != null && PosField != null && byId.TryGetValue(id, out ln))
                        {
                            Vector3 sp = (Vector3)PosField.GetValue(rdn);
                            ln.X = sp.x;
                            ln.Y = sp.y;
                        }
                    }
                    ay = AxeTreeMeta.Render.FlipY ? -1f : 1f;
                }

                // The data is published before `ready` is set. Any patch that sees `ready` true
                // finds complete lists.
                PendingNodes = nodes;
                PendingEdges = edges;
                PendingById = byId;
                PendingAy = ay;
                ready = true;
                Debug.Log(string.Format("[AXE] render-port: {0} unique nodes ({1}), {2} edges pending route ",
                    nodes.Count, autoLayout ? (placed + " placed") : "stock pos", edges.Count) +
                    string.Format("(layout={0} routing={1} fan={2})",
                    AxeTreeMeta.Render.Layout, AxeTreeMeta.Render.Routing, AxeTreeMeta.Render.Fan));

                // Defers route building, content fitting, dashing and centring until stock has
                // built the node graphics a few frames later.
                StartCoroutine(FitContentToNodes());
                // Painted now and again by each FitContentNow, in case the Image is reset in
                // between.
                OverrideBackground(ctrl);
                if (AxeRenderPerf.Enabled)
                {
                    StartCoroutine(AxeRenderPerf.HoverBench());
                }
            }
            catch (Exception ex)
            {
                Debug.LogError("[AXE] render-port OnTreeSpawn failed: " + ex);
                // Any failure leaves `ready` false, so every patch keeps stock behaviour for this
                // tree.
                ready = false;
            }
        }

        /// <summary>
        /// The prefix calls this with the first edge's parent node as probe, and the startup
        /// coroutine calls it with null. Whichever comes first does the work.
        /// </summary>
        private static void EnsureRoutes(RDNode probe)
        {
            if (routesBuilt || !ready || PendingEdges == null)
            {
                return;
            }
            routesBuilt = true;
            try
            {
                RDController ctrl = RDController.Instance;
                if (ctrl == null)
                {
                    return;
                }
                // Calibration runs even when routes stay stock, because FitContentNow relies on
                // BoxW.
                Calibrate(probe, ctrl);

                if (!AxeTreeMeta.Render.RouteOverride)
                {
                    // Route override off: the box is calibrated but no AXE routes are stored, so
                    // the prefix keeps returning true.
                    return; // stock-routed, axis-positioned: routeOverride=false keeps stock routes
                }

                List<AxeTreeLayout.LNode> nodes = PendingNodes;
                List<AxeTreeLayout.LEdge> edges = PendingEdges;
                Dictionary<string, AxeTreeLayout.LNode> byId = PendingById;
                // Slot assignment per fan setting runs before any router, which reads the slots
                // from the edges.
                AxeTreeLayout.ComputeSlots(edges, byId, AxeTreeMeta.Render.Fan);
                // node-box top edge in pos units, signed by the tier direction
                float yTop = BoxH * Mathf.Sign(PendingAy);
                bool xfan = AxeTreeMeta.Render.Xfan;
                float pitch = AxeTreeMeta.Render.XfanPitch;
                // Cleared on every build. Only junction routing leaves dots, and BuildJunctionDots
                // hides the pool otherwise.
                Dots.Clear(); // RouteJunctionBus populates junction-bus dot positions
                // Routing strings other than the three named ones fall through to lane routing.
                switch (AxeTreeMeta.Render.Routing)
                {
                    case "ortho-late":
                        AxeTreeLayout.RouteOrthoLate(edges, byId, BoxW, yTop, xfan, pitch);
                        break;
                    case "ortho-early":
                        AxeTreeLayout.RouteOrthoEarly(edges, byId, BoxW, yTop, xfan, pitch);
                        break;
                    case "junction":
                        AxeTreeLayout.RouteJunctionBus(edges, byId, BoxW, yTop, Dots);
                        break;
                    default: // lane
                        AxeTreeLayout.BuildLaneRoutes(nodes, edges, BoxW, yTop, AxeTreeMeta.Render.LanePitch);
                        break;
                }
                // The avoidance pass replaces each edge's geometry with a version that goes around
                // node boxes, before anything is stored.
                if (AxeTreeMeta.Render.Avoid)
                {
                    foreach (AxeTreeLayout.LEdge e in edges)
                    {
                        if (e.Geom != null)
                        {
                            e.Geom = AxeTreeLayout.AvoidNodes(e.Geom, nodes, BoxW, yTop);
                        }
                    }
                }
                // Edges left without geometry are not stored, so the prefix falls back to stock
                // for them.
                foreach (AxeTreeLayout.LEdge e in edges)
                {
                    if (e.Geom != null)
                    {
                        Routes[e.From + ">" + e.To] = e.Geom;
                    }
                }
                // Placed last, after Dots has been filled by the router.
                BuildJunctionDots(ctrl);
                Debug.Log(string.Format("[AXE] render-port: {0} edges routed, node box {1:F1}x{2:F1} pos-units",
                    Routes.Count, BoxW, BoxH));
            }
            catch (Exception ex)
            {
                Debug.LogError("[AXE] render-port EnsureRoutes failed: " + ex);
            }
        }

        /// <summary>Derive the visual node-box size (width, stock-height units) from a live RDNodePrefab vs its
        /// RDNode root, falling back to the top-level node set if the probe has no graphics yet.</summary>
        private static void Calibrate(RDNode probe, RDController ctrl)
        {
            // calibrate off a real node with graphics so BoxW/BoxH reflect the tile size
            BoxW = BoxH = TILE_PX;
            // Prefers the probe's graphics, then the first node in controller order that has
            // graphics.
            RDNodePrefab anyGraphics = probe != null ? probe.graphics : null;
            if (anyGraphics == null && ctrl.nodes != null)
            {
                foreach (RDNode rd in ctrl.nodes)
                {
                    if (rd != null && rd.graphics != null)
                    {
                        anyGraphics = rd.graphics;
                        break;
                    }
                }
            }
            Transform rdRoot = ctrl.RDNodeRoot;
            if (anyGraphics == null || rdRoot == null)
            {
                // BoxW and BoxH stay at TILE_PX here.
                Debug.LogWarning("[AXE] render-port: no live node graphics to calibrate against; using 1:1 node box.");
                return;
            }
            // The tile Image's transform is measured when available, since that is the visible
            // square; otherwise the graphics root is used.
            Transform sizeT = anyGraphics.button != null && anyGraphics.button.Image != null
                ? anyGraphics.button.Image.transform : anyGraphics.transform;
            float scaleC = sizeT.lossyScale.x;
            float scaleP = rdRoot.lossyScale.x;
            if (scaleC > 0.0001f && scaleP > 0.0001f)
            {
                // Converts the tile's world size into RDNodeRoot units. Tile lossyScale 0.5 with
                // root 0.625 gives 64 × 0.5 / 0.625 = 51.2. If either scale is near zero, the
                // TILE_PX default stays.
                BoxW = BoxH = TILE_PX * scaleC / scaleP; // pos-units per node box
            }
        }

        // ---- One-shot geometry dump ----

        private IEnumerator DebugDump()
        {
            // Gated: only runs when DEBUG_DUMP is true. Never reached in release.
            yield return new WaitForSecondsRealtime(1.5f);
            // Realtime wait, so the dump fires 1.5 s after spawn even when game time is paused.
            DumpNow();
        }

        private IEnumerator FitContentToNodes()
        {
            // Three frames pass so stock can build, parent and size the node graphics before
            // anything is measured.
            yield return null; // let stock build/parent the nodes first
            yield return null;
            yield return null;
            // If the prefix already built routes, `routesBuilt` makes this a no-op. Otherwise it
            // calibrates by scanning the nodes, since no probe is given.
            EnsureRoutes(null); // calibrate live geometry so the fit works in the final scene (size + position)
            FitContentNow();
            // Line objects exist by now. The second call only dashes lines not yet recorded in
            // Dashed.
            DashOrEdges(RDController.Instance);
            // Runs once, before the late re-fit, so it does not move the view later.
            CenterOnStart(RDController.Instance);
            // late re-fit once stock has settled
            yield return new WaitForSecondsRealtime(1.25f);
            // A second pass after 1.25 s of realtime picks up any growth in the stock layout in
            // the meantime.
            FitContentNow();
            DashOrEdges(RDController.Instance);
        }

        /// <summary>Startup-only: pan so the 'start' node (or the left-most node) sits a quarter of
        /// the way across the viewport, vertically centred. Only translates content.</summary>
        private static void CenterOnStart(RDController ctrl)
        {
            try
            {
                ScrollRect sr = ctrl != null && ctrl.gridArea != null ? ctrl.gridArea.scrollRect : null;
                RectTransform content = sr != null ? sr.content : null;
                // Falls back to the ScrollRect's own transform when no viewport is assigned.
                RectTransform viewport = sr != null ? (sr.viewport != null ? sr.viewport : sr.transform as RectTransform) : null;
                if (content == null || viewport == null || ctrl.nodes == null)
                {
                    return;
                }
                // A node whose techID is "start" is preferred. Otherwise the node with the
                // smallest local X is used, so an empty list returns without moving anything.
                RDNode start = null;
                foreach (RDNode rd in ctrl.nodes)
                {
                    if (rd != null && rd.tech != null && rd.tech.techID == "start")
                    {
                        start = rd;
                        break;
                    }
                }
                if (start == null)
                {
                    float minSx = 1e+09f;
                    foreach (RDNode rd in ctrl.nodes)
                    {
                        if (rd != null && rd.transform.localPosition.x < minSx)
                        {
                            minSx = rd.transform.localPosition.x;
                            start = rd;
                        }
                    }
                }
                if (start == null)
                {
                    return;
                }
                Rect vr = viewport.rect;
                // Viewport rect xMin -500 and width 1000 give a target x of -250, a quarter from
                // the left, at the vertical centre.
                Vector2 viewLocal = new Vector2(vr.xMin + vr.width * 0.25f, vr.center.y);
                Vector3 worldTarget = viewport.TransformPoint(viewLocal);
                // The content moves by the world offset between the target and the node's
                // transform position. The Z component is dropped so depth stays unchanged.
                Vector3 offset = worldTarget - start.transform.position;
                content.position += new Vector3(offset.x, offset.y, 0f);
                if (sr != null)
                {
                    // Zeroing velocity stops ScrollRect inertia from carrying the jump further.
                    sr.velocity = Vector2.zero; // don't let inertia drift it
                }
            }
            catch (Exception ex)
            {
                Debug.LogError("[AXE] center-on-start failed: " + ex);
            }
        }

        // Settle once after position/routing are final: grow (never shrink) the content
        // RectTransform by the overshoot of the nodes (plus a 400 px frame) outside its rect,
        // preserving the pivot.
        private static void FitContentNow()
        {
            try
            {
                RDController ctrl = RDController.Instance;
                if (ctrl == null || ctrl.nodes == null || ctrl.nodes.Count == 0)
                {
                    return;
                }
                OverrideBackground(ctrl);
                RectTransform content = ctrl.gridArea != null && ctrl.gridArea.scrollRect != null
                    ? ctrl.gridArea.scrollRect.content : null;
                if (content == null)
                {
                    return;
                }
                // X bounds include BoxW to the right of each node's top-left. Y uses only the
                // top-left point, so the 400 frame also covers the tile height below.
                float nMinX = 1e+09f, nMaxX = -1e+09f, nMinY = 1e+09f, nMaxY = -1e+09f;
                foreach (RDNode n in ctrl.nodes)
                {
                    if (n == null)
                    {
                        continue;
                    }
                    Vector3 p = n.transform.localPosition; // root-relative node top-left (tile pivot 0,0)
                    if (p.x < nMinX) { nMinX = p.x; }
                    if (p.x + BoxW > nMaxX) { nMaxX = p.x + BoxW; }
                    if (p.y < nMinY) { nMinY = p.y; }
                    if (p.y > nMaxY) { nMaxY = p.y; }
                }
                // No non-null node means the sentinels never moved, and nothing is resized.
                if (nMaxX < nMinX)
                {
                    return;
                }
                // Growth on each side is divided by the pivot share of that side.
                Rect vr = content.rect;
                Vector2 pv = content.pivot;
                // Each value is how far the nodes plus the 400 frame stick out past that side of
                // the content rect; 0 if they fit.
                float overTop = Mathf.Max(0f, nMaxY + 400f - vr.yMax);
                float overBot = Mathf.Max(0f, vr.yMin - (nMinY - 400f));
                float overRight = Mathf.Max(0f, nMaxX + 400f - vr.xMax);
                float overLeft = Mathf.Max(0f, vr.xMin - (nMinX - 400f));
                float needY = 0f, needX = 0f;
                // Raising sizeDelta by H grows the top by H·(1 - pivot.y) and the bottom by
                // H·pivot.y. Pivot.y 0.25 with overTop 300 needs H = 400, of which 300 goes on
                // top. A side whose pivot share is about 0 cannot grow and is skipped.
                if (overTop > 0f && pv.y < 0.999f) { needY = Mathf.Max(needY, overTop / (1f - pv.y)); }
                if (overBot > 0f && pv.y > 0.001f) { needY = Mathf.Max(needY, overBot / pv.y); }
                if (overRight > 0f && pv.x < 0.999f) { needX = Mathf.Max(needX, overRight / (1f - pv.x)); }
                if (overLeft > 0f && pv.x > 0.001f) { needX = Mathf.Max(needX, overLeft / pv.x); }
                // Growth of 1 unit or less on both axes is ignored.
                if (needX <= 1f && needY <= 1f)
                {
                    return; // stock extent already covers the nodes
                }
                // Adds growth to the current size, so repeated calls never shrink the content.
                content.sizeDelta = new Vector2(content.sizeDelta.x + needX, content.sizeDelta.y + needY);
                Debug.Log(string.Format("[AXE] content-fit: nodes x[{0:F0}..{1:F0}] y[{2:F0}..{3:F0}] grow=({4:F0},{5:F0}) -> sizeDelta={6} (pivot {7} unchanged)",
                    nMinX, nMaxX, nMinY, nMaxY, needX, needY, content.sizeDelta, pv));
            }
            catch (Exception ex)
            {
                Debug.LogError("[AXE] content-fit failed: " + ex);
            }
        }

        /// <summary>Paints the content-level Image of the R&D area with the solid RND_BG colour
        /// (sprite cleared, Simple type) when SolidBg is enabled.</summary>
        internal static void OverrideBackground(RDController ctrl)
        {
            // With SolidBg off, the stock backdrop is left alone.
            if (!AxeTreeMeta.Render.SolidBg)
            {
                return;
            }
            try
            {
                RectTransform content = ctrl != null && ctrl.gridArea != null && ctrl.gridArea.scrollRect != null
                    ? ctrl.gridArea.scrollRect.content : null;
                Image ci = content != null ? content.GetComponent<Image>() : null;
                if (ci == null)
                {
                    return; // no content-level Image
                }
                // Clearing both sprite slots and using Simple makes the Image a flat RND_BG fill.
                ci.sprite = null;
                ci.overrideSprite = null;
                ci.type = Image.Type.Simple;
                ci.color = RND_BG;
            }
            catch (Exception ex)
            {
                Debug.LogError("[AXE] backdrop override failed: " + ex);
            }
        }

        // ---- diagnostics ----

        private static void LogGeom(string tag, RectTransform rt)
        {
            if (rt == null)
            {
                Debug.Log("[AXE] GEOM " + tag + "=null");
                return;
            }
            // Logs the rect's centre in world space, next to its anchored position and size.
            Vector3 wc = rt.TransformPoint(rt.rect.center);
            Debug.Log(string.Format("[AXE] GEOM {0}: aPos={1} pivot={2} size={3} worldC=({4:F1},{5:F1}) parent={6}",
                tag, rt.anchoredPosition, rt.pivot, rt.sizeDelta, wc.x, wc.y, rt.parent != null ? rt.parent.name : "-"));
        }

        private static void LogComps(string tag, Transform t)
        {
            if (t == null)
            {
                Debug.Log("[AXE] COMP " + tag + "=null");
                return;
            }
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            foreach (Component c in t.GetComponents<Component>())
            {
                if (c != null)
                {
                    sb.Append(c.GetType().Name);
                }
                // A space is added for null components too, so a missing component shows up as a
                // double space in the log.
                sb.Append(' ');
            }
            RectTransform rt = t as RectTransform;
            string rect = rt != null ? string.Format(" | anchorMin={0} anchorMax={1} offMin={2} offMax={3}",
                rt.anchorMin, rt.anchorMax, rt.offsetMin, rt.offsetMax) : "";
            Debug.Log("[AXE] COMP " + tag + " '" + t.name + "': [ " + sb + "]" + rect);
        }

        private static void DumpNow()
        {
            try
            {
                RDController ctrl = RDController.Instance;
                if (ctrl == null || ctrl.nodes == null || ctrl.nodes.Count == 0)
                {
                    return;
                }

                float minX = 1e+09f, maxX = -1e+09f, minY = 1e+09f, maxY = -1e+09f;
                foreach (RDNode n in ctrl.nodes)
                {
                    Vector3 p = n.transform.localPosition;
                    if (p.x < minX) minX = p.x;
                    if (p.x > maxX) maxX = p.x;
                    if (p.y < minY) minY = p.y;
                    if (p.y > maxY) maxY = p.y;
                }
                Debug.Log(string.Format("[AXE] DUMP localPos bbox x[{0:F0}..{1:F0}] y[{2:F0}..{3:F0}] n={4}", minX, maxX, minY, maxY, ctrl.nodes.Count));

                RDGridArea grid = ctrl.gridArea;
                if (grid != null && grid.scrollRect != null)
                {
                    ScrollRect sr = grid.scrollRect;
                    if (sr.content != null)
                        Debug.Log(string.Format("[AXE] DUMP content rect={0} sizeDelta={1} anchoredPos={2} pivot={3} anchorMin={4} anchorMax={5}",
                            sr.content.rect, sr.content.sizeDelta, sr.content.anchoredPosition, sr.content.pivot, sr.content.anchorMin, sr.content.anchorMax));
                    if (sr.viewport != null)
                        Debug.Log(string.Format("[AXE] DUMP viewport rect={0}", sr.viewport.rect));
                }

                // The probe node is the first researchable node with metadata. Failing that, it is
                // the first metadata node other than nodes[0], and nodes[0] is used as the last
                // resort.
                RDNode show = null;
                foreach (RDNode c in ctrl.nodes)
                {
                    if (c != null && c.tech != null && AxeTreeMeta.Nodes.ContainsKey(c.tech.techID) && c.state == RDNode.State.RESEARCHABLE)
                    {
                        show = c;
                        break;
                    }
                }
                if (show == null)
                {
                    foreach (RDNode c in ctrl.nodes)
                    {
                        if (c != null && c != ctrl.nodes[0] && c.tech != null && AxeTreeMeta.Nodes.ContainsKey(c.tech.techID))
                        {
                            show = c;
                            break;
                        }
                    }
                }
                Debug.Log("[AXE] DUMP dumped node='" + (show != null ? show.tech.techID : "none") + "'");
                if (show == null)
                {
                    show = ctrl.nodes[0];
                }
                // -1 marks a field that reflection could not find.
                float w = WidthF != null ? (float)WidthF.GetValue(show) : -1f;
                float h = HeightF != null ? (float)HeightF.GetValue(show) : -1f;
                Vector3 graphicsPos = show.graphics != null ? show.graphics.transform.position : Vector3.zero;
                Debug.Log(string.Format("[AXE] DUMP node0 id={0} w={1:F1} h={2:F1} transform.pos={3} localPos={4} graphics.pos={5}",
                    show.tech?.techID, w, h, show.transform.position, show.transform.localPosition, graphicsPos));
                Debug.Log(string.Format("[AXE] DUMP node0 anchorR={0} anchorL={1}",
                    show.GetPosition(RDNode.Anchor.RIGHT, Vector3.zero), show.GetPosition(RDNode.Anchor.LEFT, Vector3.zero)));
                // Per-RDNode rect geometry.
                {
                    RectTransform rt = show.transform as RectTransform;
                    if (rt != null)
                    {
                        Debug.Log(string.Format("[AXE] ANCHDUMP node0 anchorMin={0} anchorMax={1} pivot={2} anchoredPos={3} sizeDelta={4}",
                            rt.anchorMin, rt.anchorMax, rt.pivot, rt.anchoredPosition, rt.sizeDelta));
                    }
                }
                RDNodePrefab gp = show.graphics;
                if (gp != null && gp.searchHighlight != null)
                {
                    RectTransform hlRt = gp.searchHighlight.rectTransform;
                    Debug.Log(string.Format("[AXE] HALODUMP searchHighlight anchorMin={0} anchorMax={1} pivot={2} anchoredPos={3} sizeDelta={4} parent={5}",
                        hlRt.anchorMin, hlRt.anchorMax, hlRt.pivot, hlRt.anchoredPosition, hlRt.sizeDelta, hlRt.parent != null ? hlRt.parent.name : "null"));
                }
                // Prefab-internal dump: every Graphic-valued RDNodePrefab field with its size and scale.
                if (gp != null)
                {
                    // Dumps every instance field of the prefab whose value is a UI Graphic, public
                    // or not.
                    FieldInfo[] fields = gp.GetType().GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    foreach (FieldInfo fi in fields)
                    {
                        object v = fi.GetValue(gp);
                        Graphic g = v as Graphic;
                        if (g != null)
                        {
                            Debug.Log(string.Format("[AXE] FIELDDUMP RDNodePrefab.{0} = {1} '{2}' size={3} scale={4}",
                                fi.Name, g.GetType().Name, g.name, g.rectTransform.sizeDelta, g.transform.localScale));
                        }
                    }
                }
                // Junction-dot geometry (if any).
                if (DotPool.Count > 0 && DotPool[0] != null)
                {
                    RectTransform dRt = DotPool[0].GetComponent<RectTransform>();
                    Debug.Log(string.Format("[AXE] DOTDUMP dot0 anchorMin={0} anchorMax={1} pivot={2} anchoredPos={3} localPos={4} active={5}",
                        dRt.anchorMin, dRt.anchorMax, dRt.pivot, dRt.anchoredPosition, dRt.localPosition, DotPool[0].activeSelf));
                }
                if (gp != null)
                {
                    LogGeom("tile", gp.button != null && gp.button.Image != null ? gp.button.Image.rectTransform : null);
                    LogGeom("ring", gp.searchHighlight != null ? gp.searchHighlight.rectTransform : null);
                    Graphic ic = TechIconF != null ? TechIconF.GetValue(gp) as Graphic : null;
                    LogGeom("icon", ic != null ? ic.rectTransform : null);
                    LogGeom("gfxRoot", gp.transform as RectTransform);
                    LogGeom("node", show.transform as RectTransform);
                    // Component chain of the tile, its parent, the state button and the graphics root.
                    Transform tileT = gp.button != null && gp.button.Image != null ? gp.button.Image.transform : null;
                    LogComps("tile", tileT);
                    LogComps("tile.parent", tileT != null ? tileT.parent : null);
                    LogComps("StateButton", gp.searchHighlight != null ? gp.searchHighlight.transform.parent : null);
                    LogComps("gfxRoot", gp.transform);
                    LogComps("gfxRoot.parent", gp.transform.parent);
                }
                // Selection-glow probe: select the node, then dump every Graphic under it.
                {
                    // The node centre is taken as the midpoint of its left and right anchor
                    // points.
                    Vector3 ctr = (show.GetPosition(RDNode.Anchor.LEFT, Vector3.zero) + show.GetPosition(RDNode.Anchor.RIGHT, Vector3.zero)) * 0.5f;
                    Debug.Log(string.Format("[AXE] SELGLOW node-centre=({0:F1},{1:F1})", ctr.x, ctr.y));
                    // Selects the probe node so selection-state graphics are active before the
                    // child Graphic dump below.
                    try { show.SelectNode(); } catch (Exception selectEx) { Debug.Log("[AXE] SELGLOW SelectNode threw: " + selectEx.Message); }
                    Graphic[] all = show.gameObject.GetComponentsInChildren<Graphic>(true);
                    foreach (Graphic g in all)
                    {
                        RectTransform gr = g.rectTransform;
                        Vector3 wc = gr.TransformPoint(gr.rect.center);
                        Debug.Log(string.Format("[AXE] SELGLOW '{0}' {1} en={2} act={3} col={4:F2} wc=({5:F1},{6:F1}) size={7}",
                            g.name, g.GetType().Name, g.enabled, g.gameObject.activeInHierarchy, g.color, wc.x, wc.y, gr.sizeDelta));
                    }
                    // Viewport-background probe.
                    Transform root = ctrl.RDNodeRoot;
                    if (root != null)
                    {
                        Debug.Log(string.Format("[AXE] DUMP RDNodeRoot pos={0} localScale={1} euler={2}",
                            root.position, root.localScale, root.eulerAngles));
                    }
                    RectTransform content = ctrl.gridArea != null && ctrl.gridArea.scrollRect != null ? ctrl.gridArea.scrollRect.content : null;
                    Transform t = content;
                    // Walks up from the content through at most six ancestors, logging any Image
                    // or RawImage on each.
                    for (int d = 0; d < 6 && t != null; d++, t = t.parent)
                    {
                        Image bgi = t.GetComponent<Image>();
                        RawImage bgr = t.GetComponent<RawImage>();
                        Debug.Log(string.Format("[AXE] BGDUMP anc[{0}] '{1}' img={2} raw={3} kids={4}",
                            d, t.name,
                            bgi != null ? bgi.color.ToString("F2") + (bgi.sprite != null ? "/spr:" + bgi.sprite.name : "") : "-",
                            bgr != null ? (bgr.texture != null ? bgr.texture.name : "yes") : "-",
                            t.childCount));
                    }
                    Transform host = content != null ? content.parent : null;
                    if (host != null)
                    {
                        for (int c = 0; c < host.childCount; c++)
                        {
                            Transform k = host.GetChild(c);
                            Debug.Log(string.Format("[AXE] BGDUMP host.kid[{0}] '{1}' img={2} raw={3} active={4}",
                                c, k.name, k.GetComponent<Image>() != null, k.GetComponent<RawImage>() != null, k.gameObject.activeSelf));
                        }
                    }
                    // Root-vs-content cross-check.
                    RectTransform contentPf = grid != null && grid.scrollRect != null ? grid.scrollRect.content : null;
                    if (root != null && contentPf != null)
                    {
                        // The object cast makes this a reference comparison of the two transforms.
                        Debug.Log(string.Format("[AXE] DUMP root==content? {0} rootLocalY={1:F0} rootParent={2} contentWorldY={3:F0} contentParent={4}",
                            (object)root == (object)contentPf, root.localPosition.y, root.parent != null ? root.parent.name : "null", contentPf.position.y, contentPf.parent != null ? contentPf.parent.name : "null"));
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogError("[AXE] DUMP failed: " + ex);
            }
        }

        // Replaces the stock line geometry with AXE's precomputed route for this parent->target
        // edge, transformed from RDNodeRoot-local pos units to world space. Falls back to stock
        // when routing is off or no route exists.
        private static bool GetVectorArray_Prefix(RDNode __instance, RDNode.Parent __0, ref List<Vector2> __result)
        {
            // Returning true lets stock compute the line. This happens whenever AXE routing is off
            // or not ready.
            if (!ready || !AxeTreeMeta.Render.RouteOverride)
            {
                return true;
            }
            try
            {
                if (!routesBuilt)
                {
                    // The first stock line request builds all routes, using the parent node as a
                    // calibration probe that probably already has graphics.
                    EnsureRoutes(__0?.parent?.node);
                }
                string fromId = __0?.parent?.node?.tech?.techID;
                string toId = __instance?.tech?.techID;
                if (fromId == null || toId == null)
                {
                    return true;
                }
                List<Vector2> route;
                // Routes that are missing, null or have fewer than two points fall back to stock.
                if (!Routes.TryGetValue(fromId + ">" + toId, out route) || route == null || route.Count < 2)
                {
                    return true;
                }
                Transform root = RDController.Instance != null ? RDController.Instance.RDNodeRoot : null;
                List<Vector2> pts = new List<Vector2>(route.Count);
                for (int i = 0; i < route.Count; i++)
                {
                    float x = route[i].x;
                    float y = route[i].y;
                    if (root != null)
                    {
                        // Routes are in RDNodeRoot-local pos units, the same space SetPos writes,
                        // so TransformPoint gives the world points stock draws with. Without a
                        // root, the raw values are used.
                        Vector3 w = root.TransformPoint(new Vector3(x, y, 0f));
                        pts.Add(new Vector2(w.x, w.y));
                    }
                    else
                    {
                        pts.Add(new Vector2(x, y));
                    }
                }
                __result = pts;
                // Returning false skips stock GetVectorArray and uses __result as its return
                // value.
                return false;
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
                // After logging, the stock line is used, so one bad route does not blank the edge.
                return true;
            }
        }

        private static void SetPos(RDNode rd, float x, float y)
        {
            if (rd == null || PosField == null)
            {
                return;
            }
            // Keeps the stored Z and replaces only X and Y.
            Vector3 old = (Vector3)PosField.GetValue(rd);
            PosField.SetValue(rd, new Vector3(x, y, old.z));
        }

        // Junction-bus dots: one small circle per junction, parented to the node root.
        private static void BuildJunctionDots(RDController ctrl)
        {
            // All pooled dots are hidden first, so dots from a previous tree or routing mode never
            // stay visible.
            foreach (GameObject pooled in DotPool)
            {
                if (pooled != null)
                {
                    pooled.SetActive(false);
                }
            }
            if (AxeTreeMeta.Render.Routing != "junction" || Dots.Count == 0)
            {
                return;
            }
            Transform root = ctrl != null ? ctrl.RDNodeRoot : null;
            if (root == null)
            {
                return;
            }
            if (DotSprite == null)
            {
                // A 20-texel circle is shown at 9×9 below, so its soft edge stays smooth.
                DotSprite = MakeCircleSprite(20);
            }
            RectTransform content = ctrl.gridArea != null && ctrl.gridArea.scrollRect != null
                ? ctrl.gridArea.scrollRect.content : root as RectTransform;
            // Anchors follow the content pivot, or (1,0) without content. The position itself
            // comes from localPosition in root-local pos units, the same space as the routes.
            Vector2 anchor = content != null ? content.pivot : new Vector2(1f, 0f);
            for (int i = 0; i < Dots.Count; i++)
            {
                // Pool slot i is reused when it still holds a live object. A destroyed entry reads
                // as null and is replaced in place.
                GameObject dot = i < DotPool.Count ? DotPool[i] : null;
                if (dot == null)
                {
                    dot = new GameObject("AxeJunctionDot", typeof(RectTransform), typeof(Image));
                    Image img = dot.GetComponent<Image>();
                    img.raycastTarget = false;
                    img.sprite = DotSprite;
                    if (i < DotPool.Count)
                    {
                        DotPool[i] = dot;
                    }
                    else
                    {
                        DotPool.Add(dot);
                    }
                }
                RectTransform rt = dot.GetComponent<RectTransform>();
                // worldPositionStays false keeps the local values that follow rather than
                // converting from world space.
                rt.SetParent(root, false);
                rt.anchorMin = anchor;
                rt.anchorMax = anchor;
                rt.pivot = new Vector2(0.5f, 0.5f);
                rt.sizeDelta = new Vector2(9f, 9f);
                rt.localPosition = new Vector3(Dots[i].Pos.x, Dots[i].Pos.y, 0f);
                // The colour is set on every rebuild because source research state may have
                // changed since the dot was last used.
                dot.GetComponent<Image>().color = DotBaseColor(i);
                dot.SetActive(true);
            }
        }

        // Dot colour: researched source = done colour, else the source's discipline colour, else grey.
        private static Color DotBaseColor(int i)
        {
            // An index outside Dots gets the neutral grey that is also the last fallback below.
            if (i < 0 || i >= Dots.Count)
            {
                return new Color(0.54f, 0.56f, 0.59f, 1f);
            }
            string fromId = Dots[i].From;
            RDNode src;
            // A researched source takes precedence over its discipline colour, the same rule
            // EdgeColor applies to lines.
            if (NodeById.TryGetValue(fromId, out src) && src != null && src.state == RDNode.State.RESEARCHED)
            {
                return DoneTile;
            }
            AxeTreeMeta.NodeMeta m;
            AxeTreeMeta.DiscMeta dm;
            if (AxeTreeMeta.Nodes.TryGetValue(fromId, out m) && AxeTreeMeta.Disciplines.TryGetValue(m.Discipline, out dm))
            {
                return dm.Color;
            }
            return new Color(0.54f, 0.56f, 0.59f, 1f);
        }

        private void Update()
        {
            RDController c = RDController.Instance;
            if (c == null)
            {
                return;
            }
            if (AxeRenderPerf.Enabled)
            {
                AxeRenderPerf.Frame();
            }

            // Position-driven hover: resolve the node under the pointer by raycast whenever the
            // pointer moves, a button is used or the wheel scrolls.
            Vector3 mp = Input.mousePosition;
            // Hit testing runs only when the pointer moved, a left button event happened or the
            // wheel scrolled. Zooming moves content under a still pointer. Otherwise the node
            // found last frame is reused.
            if (mp != _lastMousePos || Input.GetMouseButton(0) || Input.GetMouseButtonUp(0) || Input.GetMouseButtonDown(0) || Mathf.Abs(Input.mouseScrollDelta.y) > 0.001f)
            {
                _lastMousePos = mp;
                if (AxeRenderPerf.Enabled)
                {
                    long rts = AxeRenderPerf.Ts(); _over = NodeUnderPointer(); AxeRenderPerf.AddRay(AxeRenderPerf.Ms(rts));
                }
                else
                {
                    _over = NodeUnderPointer();
                }
            }
            RDNode target = _over;

            // state-ring refresh on node_selected change
            if (c.node_selected != _lastSelected)
            {
                RDNode prevSel = _lastSelected;
                _lastSelected = c.node_selected;
                try
                {
                    if (prevSel != null) { StateRing(prevSel); } // deselect path
                    if (c.node_selected != null) { StateRing(c.node_selected); } // select path
                }
                catch (Exception ex)
                {
                    Debug.LogException(ex);
                }
            }

            // Highlighting runs only when the hover target changes. Leaving a node falls back to
            // the selection's lineage, or clears when nothing is selected.
            if (AxeTreeMeta.Render.Hover && target != _lastHilite)
            {
                _lastHilite = target;
                try
                {
                    if (target != null)
                    {
                        AxeHighlighter.Apply(c, target);
                    }
                    else if (c.node_selected != null)
                    {
                        // no hover: fall back to the selected node's lineage
                        AxeHighlighter.Apply(c, c.node_selected);
                    }
                    else
                    {
                        AxeHighlighter.Clear(c);
                    }
                }
                catch (Exception ex)
                {
                    Debug.LogException(ex);
                }
            }

            // ---- click-empty-space deselect ----
            // Stock does not clear node_selected when the empty backdrop is clicked. Track
            // press-and-release without drag: if it lands on empty space while a node is selected,
            // clear it and hide the panel.
            if (Input.GetMouseButtonDown(0))
            {
                _downPos = Input.mousePosition;
                _dragged = false;
                return; // detect release/drag on subsequent frames
            }
            if (Input.GetMouseButton(0) && !_dragged)
            {
                // 25 is 5 squared, so moving more than 5 pixels while held counts as a drag, and
                // the click no longer deselects.
                if ((Input.mousePosition - _downPos).sqrMagnitude > 25f) // ~5 px drag threshold
                {
                    _dragged = true;
                    return;
                }
            }
            // Deselects only when the release follows a press without a drag, no node is under the
            // pointer and something is selected. The panel is hidden first, then the node's visual
            // selection, then the controller's reference.
            if (Input.GetMouseButtonUp(0) && !_dragged && target == null && c.node_selected != null)
            {
                try
                {
                    RDNode sel = c.node_selected;
                    c.ShowNothingPanel();   // hides the node actions panel
                    sel.UnselectNode();     // visual unselect
                    c.node_selected = null;
                }
                catch (Exception ex)
                {
                    Debug.LogException(ex);
                }
            }
        }

        // Zoom about the cursor: when the content scale changes, shift the content so the point
        // under the pointer stays put; a wheel step without a scale change restores the last
        // stable position.
        private void LateUpdate()
        {
            RDController ctrl = RDController.Instance;
            RectTransform content = ctrl != null && ctrl.gridArea != null && ctrl.gridArea.scrollRect != null
                ? ctrl.gridArea.scrollRect.content : null;
            // Without content, both references are dropped so a stale position is never restored
            // later.
            if (content == null)
            {
                _zoomHaveRef = false;
                _zoomHaveStable = false;
                return;
            }
            long lts = AxeRenderPerf.Enabled ? AxeRenderPerf.Ts() : 0L;
            try
            {
                Canvas canvas = content.GetComponentInParent<Canvas>();
                Camera cam = canvas != null ? canvas.worldCamera : null;
                Vector3 world;
                // `hit` is false when the pointer cannot be projected onto the content plane.
                // `world` is then not used for anchoring.
                bool hit = RectTransformUtility.ScreenPointToWorldPointInRectangle(content, Input.mousePosition, cam, out world);
                float scale = content.localScale.x;
                // A zoom is a scale change of more than 1e-5 since last frame, and only counts if
                // last frame had a valid pointer point.
                bool zoomed = _zoomHaveRef && Mathf.Abs(scale - _zoomLastScale) > 1e-05f;
                if (zoomed && hit)
                {
                    // Moves the content so the point that was under the cursor before the zoom is
                    // under it again. If the stored point now maps 20 units right of the cursor,
                    // the content moves 20 units left.
                    content.position += world - content.TransformPoint(_zoomLastLocal);
                }
                else if (!zoomed && _zoomHaveStable && Mathf.Abs(Input.mouseScrollDelta.y) > 0.001f)
                {
                    // A wheel step that changed no scale, such as at a zoom limit, puts the
                    // content back where it was last frame. This undoes the ScrollRect's own wheel
                    // scroll.
                    content.position = _zoomStablePos;
                }
                if (hit)
                {
                    // Stored in content-local space, so after the next scale change TransformPoint
                    // shows where that point has moved.
                    _zoomLastLocal = content.InverseTransformPoint(world);
                }
                _zoomLastScale = scale;
                _zoomHaveRef = hit;
                // Records the end-of-frame position every frame, ready for the wheel restore
                // above.
                _zoomStablePos = content.position;
                _zoomHaveStable = true;
                if (AxeRenderPerf.Enabled)
                {
                    AxeRenderPerf.AddLate(AxeRenderPerf.Ms(lts));
                }
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
                _zoomHaveRef = false;
                _zoomHaveStable = false;
            }
        }

        /// <summary>
        /// The last node found under the pointer, kept between hit tests.
        /// </summary>
        private RDNode _over = null;
        private Vector3 _downPos = Vector3.zero; // press position for click-empty-space deselect
        private bool _dragged;                   // press-and-release ending on empty space = deselect
        private RDNode _lastHilite;              // push-path highlight cache (null = none applied)
        private RDNode _lastSelected;            // node_selected-change detector
        private Vector3 _lastMousePos = new Vector3(float.NaN, float.NaN, 0f); // push-path hit-test cache-invalidate guard
        /// <summary>
        /// The content-local point that was under the cursor at the end of the last frame.
        /// </summary>
        private Vector3 _zoomLastLocal;
        private Vector3 _zoomStablePos;
        private bool _zoomHaveRef;
        private bool _zoomHaveStable;
        /// <summary>
        /// The content scale seen last frame. No zoom is detected until `_zoomHaveRef` has been set
        /// once.
        /// </summary>
        private float _zoomLastScale = -1f;

        // Junction dots: dots on an edge inside the lineage keep their colour, the rest are faded.
        internal static void HighlightDots(HashSet<string> lineageIds)
        {
            // Walks only indices present in both lists and skips hidden pooled dots.
            for (int i = 0; i < Dots.Count && i < DotPool.Count; i++)
            {
                GameObject dot = DotPool[i];
                if (dot == null || !dot.activeSelf)
                {
                    continue;
                }
                Image img = dot.GetComponent<Image>();
                if (img == null)
                {
                    continue;
                }
                // A dot counts as in the lineage only when both its source and target ids are in
                // the set. A null set fades every dot.
                bool active = lineageIds != null && lineageIds.Contains(Dots[i].From) && lineageIds.Contains(Dots[i].To);
                Color baseC = DotBaseColor(i);
                // Faded dots keep their RGB and drop to alpha 0.1.
                img.color = active ? baseC : new Color(baseC.r, baseC.g, baseC.b, 0.1f);
            }
        }

        internal static void RestoreDots()
        {
            // Resets every visible dot to its base colour, whatever the last highlight was.
            for (int i = 0; i < Dots.Count && i < DotPool.Count; i++)
            {
                GameObject dot = DotPool[i];
                if (dot == null || !dot.activeSelf)
                {
                    continue;
                }
                Image img = dot.GetComponent<Image>();
                if (img != null)
                {
                    img.color = DotBaseColor(i);
                }
            }
        }

        // ---- dash the OR-fan lines ----
        // Lines into nodes that need only one parent (AnyParentToUnlock) get a dashed texture.
        private static void DashOrEdges(RDController ctrl)
        {
            // Off by setting, or no controller or nodes: no line is dashed.
            if (!AxeTreeMeta.Render.OrDash || ctrl == null || ctrl.nodes == null)
            {
                return;
            }
            try
            {
                int dashed = 0;
                foreach (RDNode n in ctrl.nodes)
                {
                    // Only nodes that any single parent can unlock get dashed incoming lines.
                    if (n == null || !n.AnyParentToUnlock || n.parents == null)
                    {
                        continue;
                    }
                    foreach (RDNode.Parent p in n.parents)
                    {
                        VectorLine vl = p != null ? p.line : null;
                        // Dashed.Add returns false for a line already dashed, so the second call
                        // from the coroutine skips it.
                        if (vl == null || !Dashed.Add(vl))
                        {
                            continue;
                        }
                        if (DashTex == null)
                        {
                            DashTex = MakeDashTexture();
                        }
                        vl.texture = DashTex;
                        // textureScale grows as lines get thinner, keeping the dash period near
                        // DASH_PERIOD in length. Width 2 gives 7, and the 0.5 floor turns width 0
                        // into 28 rather than a division by zero.
                        vl.textureScale = DASH_PERIOD / Mathf.Max(0.5f, vl.lineWidth);
                        // Redraws so the new texture shows at once.
                        vl.Draw();
                        dashed++;
                    }
                }
                if (dashed > 0)
                {
                    Debug.Log(string.Format("[AXE] render-port: dashed {0} OR (anyToUnlock) edges.", dashed));
                }
            }
            catch (Exception ex)
            {
                Debug.LogError("[AXE] OR-dash failed: " + ex);
            }
        }

        private static Texture2D MakeDashTexture()
        {
            // 16 texels, the first 10 opaque; repeat-wrapped along the line.
            Texture2D t = new Texture2D(16, 1, TextureFormat.ARGB32, false);
            t.wrapMode = TextureWrapMode.Repeat;
            // Point filtering keeps dash ends hard instead of blending into the gaps.
            t.filterMode = FilterMode.Point;
            Color32[] px = new Color32[16];
            for (int i = 0; i < 16; i++)
            {
                px[i] = new Color32(255, 255, 255, (byte)(i < 10 ? 255 : 0));
            }
            t.SetPixels32(px);
            t.Apply();
            return t;
        }

        private static Sprite MakeCircleSprite(int size)
        {
            Texture2D tex = new Texture2D(size, size, TextureFormat.ARGB32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            float r = size / 2f;
            Color32[] px = new Color32[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = x + 0.5f - r, dy = y + 0.5f - r;
                    // Alpha is the radius minus the distance from the texel centre, clamped to
                    // 0..1. For size 20, r is 10: a texel 9.5 out gets alpha 0.5, inner texels 1
                    // and outer ones 0, giving a one-texel soft edge.
                    float a = Mathf.Clamp01(r - Mathf.Sqrt(dx * dx + dy * dy));
                    px[y * size + x] = new Color32(255, 255, 255, (byte)(a * 255));
                }
            }
            tex.SetPixels32(px);
            tex.Apply();
            // The pivot is at the centre and the sprite uses 100 pixels per unit.
            return Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f);
        }

        /// <summary>Runs after stock RDNode.UpdateGraphics(): re-applies the state ring, tile
        /// alignment, discipline tile colour and the colours of the node's incoming edges.</summary>
        private static void UpdateGraphics_Postfix(RDNode __instance)
        {
            // Before the tree data is ready, stock graphics are left as they are.
            if (!ready)
            {
                return;
            }
            try
            {
                string id = __instance?.tech?.techID;
                AxeTreeMeta.NodeMeta meta;
                if (id == null || !AxeTreeMeta.Nodes.TryGetValue(id, out meta))
                {
                    return;
                }
                // Ring and alignment run even when discipline colouring is off, because stock
                // redraws them on every refresh.
                StateRing(__instance);
                AlignNode(__instance);
                if (!AxeTreeMeta.Render.DiscColor)
                {
                    return;
                }
                AxeTreeMeta.DiscMeta dm;
                if (AxeTreeMeta.Disciplines.TryGetValue(meta.Discipline, out dm))
                {
                    // Researched nodes get DoneTile, hidden nodes the receded discipline colour,
                    // and all other states the full discipline colour.
                    PaintTile(__instance, __instance.state == RDNode.State.RESEARCHED
                        ? DoneTile : StateTint(dm.Color, __instance.state == RDNode.State.HIDDEN));
                }
                if (__instance.parents == null)
                {
                    return;
                }
                // Each incoming line takes its colour from its source node, not from this node.
                foreach (RDNode.Parent p in __instance.parents)
                {
                    RDNode src = p?.parent?.node;
                    string sid = src?.tech?.techID;
                    AxeTreeMeta.NodeMeta sm;
                    AxeTreeMeta.DiscMeta sd;
                    if (sid != null && AxeTreeMeta.Nodes.TryGetValue(sid, out sm)
                        && AxeTreeMeta.Disciplines.TryGetValue(sm.Discipline, out sd))
                    {
                        Color ec = EdgeColor(src, sd.Color);
                        if (p.line != null)
                        {
                            p.line.color = ec;
                        }
                        if (p.arrowHead != null)
                        {
                            p.arrowHead.color = ec;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
            }
        }

        /// <summary>AXE edge colour: done colour for a researched source, else the receded
        /// discipline colour.</summary>
        internal static Color EdgeColor(RDNode src, Color disc)
        {
            // Any unresearched source gives a receded line, whatever this node's own state is.
            return src != null && src.state == RDNode.State.RESEARCHED
                ? DoneTile
                : StateTint(disc, true);
        }

        private static readonly Color RingAvailable = new Color(0.32f, 0.78f, 0.97f, 1f);
        internal static readonly Color DoneTile = new Color(0.184f, 0.635f, 0.373f, 1f);

        // Receded discipline colour: hue-preserving desaturation at half alpha.
        private static Color StateTint(Color c, bool recede)
        {
            if (!recede)
            {
                return c;
            }
            // lerp 80% toward the luminance grey, alpha 0.5
            float l = 0.3f * c.r + 0.59f * c.g + 0.11f * c.b;
            return new Color(
                c.r + (l - c.r) * 0.8f,
                c.g + (l - c.g) * 0.8f,
                c.b + (l - c.b) * 0.8f,
                0.5f);
        }

        /// <summary>Paints the tile: clears the button Image's sprite, sets Simple type and the
        /// tile colour, passes tile alpha to the icon and scales the tech icon.</summary>
        internal static void PaintTile(RDNode rd, Color tile)
        {
            if (rd == null || rd.graphics == null)
            {
                return;
            }
            UIStateButton btn = rd.graphics.button;
            if (btn != null && btn.Image != null)
            {
                // Clearing both sprite slots and setting Simple turns the tile into a flat colour
                // fill.
                btn.Image.sprite = null;
                btn.Image.overrideSprite = null;
                btn.Image.type = Image.Type.Simple;
                btn.Image.color = tile;
            }
            // The icon stays white but takes the tile's alpha, so a receded tile also fades its
            // icon.
            rd.graphics.SetIconColor(new Color(1f, 1f, 1f, tile.a));
            if (TechIconF != null)
            {
                Graphic icon = TechIconF.GetValue(rd.graphics) as Graphic;
                if (icon != null)
                {
                    icon.transform.localScale = new Vector3(ICON_SCALE, ICON_SCALE, 1f);
                }
            }
        }

        /// <summary>Tint-only recolor path: sets the tile colour and icon alpha, leaving sprite
        /// and type as they are.</summary>
        internal static void TintTile(RDNode rd, Color tile)
        {
            if (rd == null || rd.graphics == null)
            {
                return;
            }
            UIStateButton btn = rd.graphics.button;
            if (btn != null && btn.Image != null)
            {
                // Unlike PaintTile, the sprite, type and icon scale are left untouched, which
                // suits RepaintResting.
                btn.Image.color = tile;
            }
            rd.graphics.SetIconColor(new Color(1f, 1f, 1f, tile.a));
        }

        /// <summary>Re-style one node after a selection refresh wiped AXE state (state ring,
        /// disc tile, discipline edges). Internal so AxeHighlighter can callback.</summary>
        internal static void RepaintResting(RDNode rd)
        {
            if (rd == null || rd.graphics == null)
            {
                return;
            }
            string id = rd.tech?.techID;
            AxeTreeMeta.NodeMeta meta;
            if (id == null || !AxeTreeMeta.Nodes.TryGetValue(id, out meta))
            {
                // Nodes without metadata go back to stock UpdateGraphics. Its postfix then returns
                // early for lack of metadata.
                rd.UpdateGraphics();
                return;
            }
            // Same colour rules as the postfix, but without AlignNode and using TintTile.
            StateRing(rd);
            AxeTreeMeta.DiscMeta dm;
            if (AxeTreeMeta.Render.DiscColor && AxeTreeMeta.Disciplines.TryGetValue(meta.Discipline, out dm))
            {
                TintTile(rd, rd.state == RDNode.State.RESEARCHED
                    ? DoneTile : StateTint(dm.Color, rd.state == RDNode.State.HIDDEN));
            }
            if (rd.parents == null)
            {
                return;
            }
            foreach (RDNode.Parent p in rd.parents)
            {
                RDNode src = p?.parent?.node;
                string sid = src?.tech?.techID;
                AxeTreeMeta.NodeMeta sm;
                AxeTreeMeta.DiscMeta sd;
                if (sid != null && AxeTreeMeta.Nodes.TryGetValue(sid, out sm)
                    && AxeTreeMeta.Disciplines.TryGetValue(sm.Discipline, out sd))
                {
                    Color ec = EdgeColor(src, sd.Color);
                    if (p.line != null)
                    {
                        p.line.color = ec;
                    }
                    if (p.arrowHead != null)
                    {
                        p.arrowHead.color = ec;
                    }
                }
            }
        }

        // Snaps the tile to a TILE_PX square at the node's top-left and re-centres ring,
        // selection graphic and icon.
        private static void AlignNode(RDNode rd)
        {
            RDNodePrefab gp = rd != null ? rd.graphics : null;
            if (gp == null)
            {
                return;
            }
            if (gp.button != null && gp.button.Image != null)
            {
                RectTransform tileRt = gp.button.Image.rectTransform;
                // Offsets are relative to the tile's anchors. X runs 0..TILE_PX and Y runs
                // -TILE_PX..0, a TILE_PX square extending right and down from the anchor point.
                tileRt.offsetMin = new Vector2(0f, -TILE_PX);
                tileRt.offsetMax = new Vector2(TILE_PX, 0f);
            }
            if (gp.searchHighlight != null)
            {
                // Ring, selection graphic and icon all go to anchoredPosition zero so they sit on
                // their anchors with the tile.
                gp.searchHighlight.rectTransform.anchoredPosition = Vector2.zero;
            }
            if (SelectionF != null)
            {
                Graphic sel = SelectionF.GetValue(gp) as Graphic;
                if (sel != null)
                {
                    sel.rectTransform.anchoredPosition = Vector2.zero;
                }
            }
            if (TechIconF != null)
            {
                Graphic icon = TechIconF.GetValue(gp) as Graphic;
                if (icon != null)
                {
                    icon.rectTransform.anchoredPosition = Vector2.zero;
                }
            }
        }

        // State ring: shown in RingAvailable colour on researchable nodes that are not selected.
        internal static void StateRing(RDNode rd)
        {
            RDNodePrefab gp = rd != null ? rd.graphics : null;
            if (gp == null || gp.searchHighlight == null)
            {
                return;
            }
            // The ring must not catch pointer raycasts. NodeUnderPointer and clicks should resolve
            // through the tile, not the ring.
            gp.searchHighlight.raycastTarget = false;
            RDController ctrl = RDController.Instance;
            // The ring shows only on researchable nodes that are not selected; with no controller
            // it counts as unselected. Every other case hides it.
            if (rd.state == RDNode.State.RESEARCHABLE && (ctrl == null || ctrl.node_selected != rd))
            {
                gp.searchHighlight.color = RingAvailable;
                gp.searchHighlight.enabled = true;
                return;
            }
            gp.searchHighlight.enabled = false;
        }

        /// <summary>Resolve the node under the pointer by raycasting then walking up its transform chain for RDNode.</summary>
        private static readonly List<UnityEngine.EventSystems.RaycastResult> _rayHits = new List<UnityEngine.EventSystems.RaycastResult>();
        private static RDNode NodeUnderPointer()
        {
            if (UnityEngine.EventSystems.EventSystem.current == null)
            {
                return null;
            }
            UnityEngine.EventSystems.PointerEventData pd = new UnityEngine.EventSystems.PointerEventData(UnityEngine.EventSystems.EventSystem.current)
            {
                position = Input.mousePosition
            };
            _rayHits.Clear();
            // The event system orders hits front to back. The first hit inside an RDNode hierarchy
            // decides the result.
            UnityEngine.EventSystems.EventSystem.current.RaycastAll(pd, _rayHits);
            for (int i = 0; i < _rayHits.Count; i++)
            {
                GameObject go = _rayHits[i].gameObject;
                if (go == null)
                {
                    continue;
                }
                // GetComponentInParent checks the hit object itself first, then its ancestors.
                RDNode rd = go.GetComponentInParent<RDNode>();
                if (rd != null)
                {
                    return rd;
                }
            }
            return null;
        }

        // ---- discipline legend (plain OnGUI) ----
        private static GUIStyle _legendTitle, _legendRow;
        private static List<KeyValuePair<string, AxeTreeMeta.DiscMeta>> _legendList;
        private static void DrawLegend()
        {
            // The styles copy GUI.skin.label, which is only available inside OnGUI, so they are
            // made on the first draw.
            if (_legendRow == null)
            {
                _legendRow = new GUIStyle(GUI.skin.label) { fontSize = 15, alignment = TextAnchor.MiddleLeft };
                _legendTitle = new GUIStyle(GUI.skin.label) { fontSize = 18, fontStyle = FontStyle.Bold };
            }
            if (_legendList == null)
            {
                // Built and sorted by Order once, then cached for the rest of the process. It is
                // not rebuilt on a new spawn.
                _legendList = new List<KeyValuePair<string, AxeTreeMeta.DiscMeta>>(AxeTreeMeta.Disciplines);
                _legendList.Sort(delegate(KeyValuePair<string, AxeTreeMeta.DiscMeta> a, KeyValuePair<string, AxeTreeMeta.DiscMeta> b) { return a.Value.Order.CompareTo(b.Value.Order); });
            }
            int n = _legendList.Count;
            float rowH = 24f, pad = 20f, titleH = 30f;
            // Five disciplines give a height of 30 + 5 × 24 + 20 = 170.
            float h = titleH + n*rowH + pad;
            Rect box = new Rect(10f, 48f, 280f, h);
            // Tinting the white texture gives a black backdrop at alpha 0.78. The colour is then
            // reset to white so the title is not tinted.
            UnityEngine.GUI.color = new Color(0f, 0f, 0f, 0.78f);
            UnityEngine.GUI.DrawTexture(box, UnityEngine.Texture2D.whiteTexture);
            UnityEngine.GUI.color = UnityEngine.Color.white;
            UnityEngine.GUI.Label(new Rect(box.x+10f, box.y+6f, 280f, 24f), "Disciplines", _legendTitle);
            float y = box.y + 34f;
            foreach (KeyValuePair<string, AxeTreeMeta.DiscMeta> kv in _legendList)
            {
                UnityEngine.GUI.color = kv.Value.Color;
                UnityEngine.GUI.DrawTexture(new Rect(box.x + 10f, y + 3f, 18f, 18f), UnityEngine.Texture2D.whiteTexture);
                UnityEngine.GUI.color = UnityEngine.Color.white;
                // Label x is box.x + 37: a 10 px margin, the 18 px swatch and a 9 px gap.
                UnityEngine.GUI.Label(new Rect(box.x + 10f + 18f + 9f, y, 238f, rowH), kv.Value.Title, _legendRow);
                y += rowH;
            }
        }

        private void OnGUI()
        {
            // The legend shows only after a tree has been prepared and while the controller
            // exists.
            if (!ready || RDController.Instance == null)
            {
                return;
            }
            if (AxeTreeMeta.Render.Legend && AxeTreeMeta.Disciplines.Count > 0)
            {
                if (AxeRenderPerf.Enabled)
                {
                    long gts = AxeRenderPerf.Ts();
                    DrawLegend();
                    AxeRenderPerf.AddGui(AxeRenderPerf.Ms(gts));
                }
                else
                {
                    DrawLegend();
                }
            }
        }
    }
}
