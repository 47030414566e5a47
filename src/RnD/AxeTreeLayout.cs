/*
 * Computes screen positions and line shapes for a tree of nodes and edges, working only on plain
 * layout objects. One of two placement routines sets each node's X and Y and each edge's
 * Waypoints. LayoutBands stacks one band per discipline, while LayoutSugiyama chains long edges
 * through dummy nodes, reorders layers by median sweeps and relaxes the y values. ComputeSlots
 * then reads those positions to set port fractions and fan offsets, so it must run after
 * placement. A router then fills each edge's Geom as an elbow, a junction bus or packed lanes, and
 * BuildLaneRoutes also needs the Waypoints. AvoidNodes and RoundPolyline post-process finished
 * polylines.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RPAxe.RnD {
    /// <summary>
    /// All members are static and keep no state between calls; every result is written into the
    /// LNode and LEdge objects passed in, or into the list handed to RouteJunctionBus.
    /// </summary>
    internal static class AxeTreeLayout {
        // ---------- layout-only model (positions + routed geometry; no UIGadget refs) ----------
        internal class LNode {
            /// <summary>
            /// Tier is the column index. X and Y are a node corner: routers put the entry port at X
            /// and the exit port at X + nodeW, each at Y plus a fraction of nodeH.
            /// </summary>
            public string Id; public string Discipline; public int Tier; public int Cost;
            public float X, Y;
        }
        /// <summary>
        /// One dependency line. Placement fills Waypoints, ComputeSlots fills TF, TT, XF and XFo,
        /// and a router fills Geom.
        /// </summary>
        internal class LEdge {
            public string From, To;
            /// <summary>
            /// TF is the exit port on the source and TT the entry port on the target; 0.5 is
            /// mid-height.
            /// </summary>
            public float TF = 0.5f, TT = 0.5f;          // normalized anchor fraction per port, 0..1
            /// <summary>
            /// Left null when either endpoint id is missing from the node map, and routers then
            /// leave Geom null.
            /// </summary>
            public List<Vector2> Waypoints;             // layout polyline through every spanned tier
            /// <summary>
            /// Centred indices, so three ports on one node get -1, 0 and 1, which Elbow multiplies
            /// by its pitch.
            /// </summary>
            public float XF, XFo;                        // fan offset index for incoming / outgoing ports
            public List<Vector2> Geom;                   // routed polyline
        }

        /// <summary>
        /// Vertical shift per extra slot when overlapping horizontal runs share a row in
        /// BuildLaneRoutes.
        /// </summary>
        const float HGAP = 6f;
        /// <summary>
        /// Fanned ports spread between 18% and 82% of the node height, keeping them off the
        /// corners.
        /// </summary>
        const float FAN_LO = 0.18f, FAN_HI = 0.82f;
        const float CORNER_R = 15f;
        /// <summary>
        /// Each subdivision pass doubles the points, so three passes turn a corner into 8 points.
        /// </summary>
        const int CORNER_SEGS = 3;
        /// <summary>
        /// Distance from a parent's exit edge to its shared bus line.
        /// </summary>
        const float BUS_STUB = 28f;

        // ---------- BANDS: one horizontal band per discipline ----------
        internal static void LayoutBands(List<LNode> nodes, List<LEdge> edges,
                Dictionary<string, LNode> byId, Dictionary<string, int> discOrder,
                float tierWidth, float marginX, float marginY, float nodeH,
                float spacingF, bool diffspread) {
            // Costs are divided by this; MedianCost returns 1 when no positive cost exists, so the
            // divisor is never zero.
            float med = MedianCost(nodes);
            var discOrderCalc = new List<string>();
            foreach (LNode n in nodes) if (!discOrderCalc.Contains(n.Discipline)) discOrderCalc.Add(n.Discipline);
            // Disciplines are ordered by their registered index; unlisted ones count as 99.
            discOrderCalc.Sort((a, b) => Ord(discOrder, a).CompareTo(Ord(discOrder, b)));
            var grp = new Dictionary<string, List<LNode>>();
            foreach (LNode n in nodes) Bucket(grp, n.Discipline).Add(n);
            // With nodeH 40 and spacingF 1, stacked nodes sit 80 apart and an empty band is 136
            // tall.
            float BRANCH_PITCH = nodeH + 40f * spacingF;  // per-tier stacked-node step
            float MIN_H = nodeH + 96f * spacingF;          // empty-band floor
            var discY = new Dictionary<string, float>(); float y = 0f;
            foreach (string disc in discOrderCalc) {
                List<LNode> found;
                List<LNode> arr = grp.TryGetValue(disc, out found) ? found : new List<LNode>();
                var mult = new Dictionary<int, int>();
                // mult counts the nodes of this discipline in each tier, so the band height fits
                // its tallest column stack.
                foreach (LNode n in arr) { int v; mult.TryGetValue(n.Tier, out v); mult[n.Tier] = v + 1; }
                int maxMul = 1; foreach (var kv in mult) if (kv.Value > maxMul) maxMul = kv.Value;
                // Example: three nodes in one tier with pitch 80 and spacingF 1 give 3*80 + 40 =
                // 280, which beats the 136 floor.
                float h = Mathf.Max(MIN_H, maxMul * BRANCH_PITCH + 40f * spacingF);
                // differential spread widens a band whose techs are costlier
                if (diffspread && arr.Count > 0) {
                    float s = 0; foreach (LNode n in arr) s += n.Cost;
                    float avg = s / arr.Count;
                    // The factor runs from 0.7 (average cost 0) to 2.5 (average at least twice the
                    // median); an average equal to the median scales the height by 1.6.
                    h *= 0.7f + 0.9f * Mathf.Min(2f, avg / med);
                }
                // discY holds the band centre, and y accumulates band heights so bands never
                // overlap.
                discY[disc] = y + h / 2f; y += h;
            }
            var bandGrp = new Dictionary<string, List<LNode>>();
            // Groups by discipline and tier together through a combined string key.
            foreach (LNode n in nodes) Bucket(bandGrp, n.Discipline + "|" + n.Tier).Add(n);
            foreach (var kv in bandGrp) {
                List<LNode> arr = kv.Value;
                // Sort: cost asc, id asc
                arr.Sort((a, b) => { int c = a.Cost.CompareTo(b.Cost); return c == 0 ? string.CompareOrdinal(a.Id, b.Id) : c; });
                for (int i = 0; i < arr.Count; i++) {
                    LNode n = arr[i];
                    n.X = marginX + n.Tier * tierWidth;
                    // Centred on the band: three nodes get offsets of -1, 0 and +1 pitch, with the
                    // cheapest at the smallest Y.
                    n.Y = marginY + discY[n.Discipline] + (i - (arr.Count - 1) / 2f) * BRANCH_PITCH;
                }
            }
            // waypoints: one per spanned tier column, y interpolated between the endpoints
            foreach (LEdge e in edges) {
                LNode fn, tn;
                if (!byId.TryGetValue(e.From, out fn) || !byId.TryGetValue(e.To, out tn)) { e.Waypoints = null; continue; }
                int tf = fn.Tier, tt = tn.Tier;
                var pts = new List<Vector2>();
                // Edges to the same or an earlier tier get just their two endpoints.
                if (tt <= tf) { pts.Add(new Vector2(fn.X, fn.Y)); pts.Add(new Vector2(tn.X, tn.Y)); } // same or earlier column
                else {
                    for (int t = tf; t <= tt; t++) {
                        float w = (float)(t - tf) / (tt - tf);
                        // Linear interpolation between endpoints: tiers 1 to 4 with Y 0 and 300
                        // give 100 at tier 2 and 200 at tier 3.
                        float yy = t == tf ? fn.Y : t == tt ? tn.Y : fn.Y + (tn.Y - fn.Y) * w;
                        pts.Add(new Vector2(marginX + t * tierWidth, yy));
                    }
                }
                e.Waypoints = pts;
            }
        }

        // ---------- SUGIYAMA layered layout ----------
        // Layer = tier; virtual DUMMY nodes chain each edge across every layer it spans,
        // so every edge then connects ADJACENT layers. 4-phase: (1) layering,
        // (2) crossing-min, (3) coordinates, (4) materialise.
        internal static void LayoutSugiyama(List<LNode> nodes, List<LEdge> edges,
                Dictionary<string, LNode> byId, Dictionary<string, int> discOrder,
                float colw, float spacingY, float marginX, float marginY, bool diffspread) {
            float med = MedianCost(nodes);
            // Width weight per node from 0.6 to 3.4 by relative cost. It is 1 when spreading is
            // off or the id is not a real node.
            float lw(string v) { LNode n; return diffspread && byId.TryGetValue(v, out n) ? 0.6f + 1.4f * Mathf.Min(2f, n.Cost / med) : 1f; }
            var preds = new Dictionary<string, List<string>>();
            // Predecessor lists are built only from edges whose two endpoints both exist.
            foreach (var e in edges) if (byId.ContainsKey(e.From) && byId.ContainsKey(e.To)) Bucket(preds, e.To).Add(e.From);

            // --- Phase 1: LAYERING ---
            var vtier = new Dictionary<string, int>();      // id -> layer (dummies too)
            // Initial sort key per id; dummies copy their source's value, and unlisted disciplines
            // get 99.
            var seed = new Dictionary<string, int>();       // id -> register order of its DISCIPLINE
            var layers = new Dictionary<int, List<string>>();   // layer -> ordered ids (dummies too)
            var prev = new Dictionary<string, List<string>>();  // id -> adjacent-layer predecessors
            var nxt = new Dictionary<string, List<string>>();   // id -> adjacent-layer successors
            var chain = new List<SChain>();
            // Records one adjacent-layer link in both directions, so sweeps can look up or down.
            void link(string a, string b) { Bucket(nxt, a).Add(b); Bucket(prev, b).Add(a); }
            foreach (LNode n in nodes) {
                vtier[n.Id] = n.Tier;
                int dord; seed[n.Id] = discOrder.TryGetValue(n.Discipline, out dord) ? dord : 99;
                Bucket(layers, n.Tier).Add(n.Id);
            }
            int dseq = 0;
            foreach (LNode n in nodes) {
                string id = n.Id; int t = n.Tier;
                List<string> ps;
                if (!preds.TryGetValue(id, out ps)) continue;
                foreach (string p in ps) {
                    LNode pn; if (!byId.TryGetValue(p, out pn)) continue;
                    int pt = pn.Tier;
                    // Links to the same or an earlier layer stay single links. crossings ignores
                    // them because their target is not in the next layer.
                    if (pt >= t) {
                        // predecessor not in an earlier layer: direct link, no dummies
                        link(p, id);
                        chain.Add(new SChain { Pid = p, Cid = id, Nodes = new List<string> { p, id } });
                    } else {
                        var rev = new List<string> { p };
                        for (int i = pt + 1; i < t; i++) {                      // one virtual dummy node per spanned layer
                            // For a parent in layer 1 and a child in layer 4, dummies go to layers
                            // 2 and 3. The prefix is what IsDummy later uses to tell them apart.
                            string dummy = $"__d{dseq++}"; vtier[dummy] = i; seed[dummy] = seed[p];
                            Bucket(layers, i).Add(dummy); rev.Add(dummy);
                        }
                        rev.Add(id);
                        // Links the chain hop by hop, so every link joins adjacent layers.
                        for (int i = 0; i < rev.Count - 1; i++) link(rev[i], rev[i + 1]);
                        chain.Add(new SChain { Pid = p, Cid = id, Nodes = rev });
                    }
                }
            }

            // --- Phase 2: CROSSING MINIMISATION ---
            // Alternating median sweeps, a fixed number of passes; the ordering with the
            // fewest crossings found is kept, not the last one.
            const int PASSES = 8;
            var order = new List<int>(layers.Keys); order.Sort();
            var rank = new Dictionary<string, int>();
            // Sorts one layer and rewrites rank to the new positions; median and crossings read
            // only rank.
            void snap(int t, Comparison<string> cmp) { layers[t].Sort(cmp); for (int i = 0; i < layers[t].Count; i++) rank[layers[t][i]] = i; }
            // Starting order: discipline index, then ordinal id.
            int key(string a, string b) { int c = seed[a] - seed[b]; return c == 0 ? string.CompareOrdinal(a, b) : c; }
            foreach (int t in order) snap(t, key);
            // Median of neighbour ranks; an even count averages the middle two, so ranks 1, 4, 6,
            // 9 give 5.
            Func<List<string>, double> median = ids => {
                if (ids == null || ids.Count == 0) return -1;
                var rs = new List<int>(ids.Count); foreach (string x in ids) rs.Add(rank[x]); rs.Sort();
                int m = rs.Count >> 1;
                return rs.Count % 2 == 1 ? rs[m] : (rs[m - 1] + rs[m]) / 2.0;
            };
            // Counts crossings between adjacent layers as inversions. After sorting links by
            // source rank, each later link with a smaller target rank crosses an earlier one.
            Func<int> crossings = () => {
                int c = 0;
                for (int i = 0; i < order.Count - 1; i++) {
                    int t = order[i];
                    var pairs = new List<int[]>();
                    foreach (string id in layers[t]) {
                        List<string> succ;
                        if (!nxt.TryGetValue(id, out succ)) continue;
                        foreach (string s in succ) if (vtier[s] == t + 1) pairs.Add(new[] { rank[id], rank[s] });
                    }
                    pairs.Sort((a, b) => a[0] != b[0] ? a[0] - b[0] : a[1] - b[1]);
                    for (int a = 0; a < pairs.Count; a++) for (int b = a + 1; b < pairs.Count; b++)
                        if (pairs[a][1] > pairs[b][1]) c++;
                }
                return c;
            };
            var upward = new List<int>(order); upward.Reverse();
            int bestCross = int.MaxValue; Dictionary<int, List<string>> best = null;
            for (int p = 0; p < PASSES; p++) {
                // Even passes go downwards and key on predecessors; odd passes go upwards and key
                // on successors.
                bool down = p % 2 == 0;
                Dictionary<string, List<string>> adj = down ? prev : nxt;
                foreach (int t in down ? order : upward) {
                    var keep = new Dictionary<string, int>(rank);
                    snap(t, (a, b) => {
                        // A node with no neighbour on that side keys on its own current position.
                        // Ties also fall back to that position, so the order stays deterministic.
                        double ma = adj.TryGetValue(a, out var ids) && ids.Count > 0 ? median(ids) : keep[a];
                        double mb = adj.TryGetValue(b, out var ids2) && ids2.Count > 0 ? median(ids2) : keep[b];
                        int c = ma < mb ? -1 : ma > mb ? 1 : 0;
                        return c != 0 ? c : keep[a] - keep[b];
                    });
                }
                int cross = crossings();
                // The first pass is always stored. The strict comparison keeps the earliest of
                // equally good orderings.
                if (best == null || cross < bestCross) {
                    bestCross = cross; best = new Dictionary<int, List<string>>();
                    foreach (int t in order) best[t] = new List<string>(layers[t]);
                }
            }
            // Restores the best ordering and rebuilds rank, which the coordinate phase starts
            // from.
            foreach (int t in order) { layers[t] = best[t]; for (int i = 0; i < layers[t].Count; i++) rank[layers[t][i]] = i; }

            // --- Phase 3: COORDINATES ---
            // Each node is pulled towards the mean of its neighbours, then each layer is made
            // monotone with weighted gaps: real pairs use their widths, dummies a fraction.
            Func<string, string, double> wgt = (an, bn) => (IsDummy(an) && IsDummy(bn)) ? 0.12
                : (IsDummy(an) || IsDummy(bn)) ? 0.45 : 1.0 * (lw(an) + lw(bn)) / 2.0;
            // Pool-adjacent-violators: runs that are not strictly increasing merge into their
            // weighted mean, and the list keeps its length. Example: 0, 2, 1 becomes 0, 1.5, 1.5.
            Func<List<double>, List<double>> poolViolators = arr => {
                var outp = new List<double>(); var wt = new List<int>();
                foreach (double v in arr) { outp.Add(v); wt.Add(1);
                    while (outp.Count > 1 && outp[outp.Count - 2] >= outp[outp.Count - 1]) {
                        double bv = outp[outp.Count - 1]; int bw = wt[wt.Count - 1]; outp.RemoveAt(outp.Count - 1); wt.RemoveAt(wt.Count - 1);
                        double av = outp[outp.Count - 1]; int aw = wt[wt.Count - 1]; outp.RemoveAt(outp.Count - 1); wt.RemoveAt(wt.Count - 1);
                        outp.Add((av * aw + bv * bw) / (aw + bw)); wt.Add(aw + bw); } }
                var res = new List<double>();
                for (int i = 0; i < outp.Count; i++) for (int k = 0; k < wt[i]; k++) res.Add(outp[i]);
                return res;
            };
            var y = new Dictionary<string, double>();
            // Coordinates start at the ordering ranks.
            foreach (int t in order) foreach (string id in layers[t]) y[id] = rank[id];
            for (int sweep = 0; sweep < 30; sweep++) {
                var target = new Dictionary<string, double>();
                foreach (int t in order) foreach (string id in layers[t]) {
                    double s = 0; int c = 0;
                    List<string> ps; if (prev.TryGetValue(id, out ps)) foreach (string x in ps) { s += y[x]; c++; }
                    List<string> ss; if (nxt.TryGetValue(id, out ss)) foreach (string x in ss) { s += y[x]; c++; }
                    // The target is the mean y of all neighbours on both sides; an isolated node
                    // keeps its y.
                    target[id] = c > 0 ? s / c : y[id];
                }
                foreach (int t in order) {
                    List<string> row = layers[t];
                    if (row.Count == 0) continue;
                    var gaps = new double[row.Count]; double acc = 0;
                    // gaps[i] is the minimum distance from the row's first node, built from wgt.
                    // Dummy pairs need 0.12, a dummy next to a real node 0.45, and real pairs
                    // their mean width.
                    for (int i = 1; i < row.Count; i++) { acc += wgt(row[i - 1], row[i]); gaps[i] = acc; }
                    var ls = new List<double>(row.Count);
                    for (int i = 0; i < row.Count; i++) ls.Add(target[row[i]] - gaps[i]);
                    List<double> dd = poolViolators(ls);
                    // Subtracting the gaps, merging to non-decreasing and adding them back keeps
                    // the order with at least the required spacing. Example: two real nodes of
                    // weight 1 both targeting 5 give ls 5, 4, which merge to 4.5, so they land at
                    // 4.5 and 5.5.
                    for (int i = 0; i < row.Count; i++) y[row[i]] = dd[i] + gaps[i];
                }
            }
            double minY = double.PositiveInfinity;
            foreach (var kv in y) if (kv.Value < minY) minY = kv.Value;
            // Shifts so the smallest y maps to 0, then scales to pixels.
            Func<string, float> yp = v => (float)((y[v] - minY) * spacingY);
            // --- Phase 4: MATERIALISE (strip dummies, keep their columns as waypoints) ---
            foreach (LNode nn in nodes) { nn.X = marginX + nn.Tier * colw; nn.Y = marginY + yp(nn.Id); }
            var byKey = new Dictionary<string, LEdge>();
            // Edges are keyed by source and target ids, so a chain finds its edge by the same key.
            foreach (LEdge e in edges) byKey[e.From + ">" + e.To] = e;
            foreach (SChain sc in chain) { LEdge e; if (byKey.TryGetValue(sc.Pid + ">" + sc.Cid, out e)) {
                var wp = new List<Vector2>(sc.Nodes.Count);
                // One waypoint per chain member, dummies included, each at its layer column and
                // relaxed y.
                foreach (string id in sc.Nodes) wp.Add(new Vector2(marginX + vtier[id] * colw, marginY + yp(id)));
                e.Waypoints = wp;
            } }
            // Edges without a matching chain get null if an endpoint is missing, otherwise a
            // straight two-point line.
            foreach (LEdge e in edges) if (e.Waypoints == null) {
                e.Waypoints = !byId.ContainsKey(e.From) || !byId.ContainsKey(e.To) ? null
                    : new List<Vector2> { new Vector2(byId[e.From].X, byId[e.From].Y), new Vector2(byId[e.To].X, byId[e.To].Y) };
            }
        }

        /// <summary>
        /// Dummy test by id prefix; any id starting this way is treated as a dummy.
        /// </summary>
        internal static bool IsDummy(string v) { return v.StartsWith("__d", StringComparison.Ordinal); }

        /// <summary>
        /// Pid and Cid are the real endpoints; Nodes is the full path from parent to child through
        /// any dummies.
        /// </summary>
        private class SChain { public string Pid, Cid; public List<string> Nodes; }

        // ---------- PORT ASSIGNMENT (full fan: ports sorted by the peer's y) ----------
        internal static void ComputeSlots(List<LEdge> edges, Dictionary<string, LNode> byId, bool fan) {
            // Groups usable edges by source node for exit ports and by target node for entry
            // ports.
            var outP = new Dictionary<string, List<LEdge>>(); var inP = new Dictionary<string, List<LEdge>>();
            foreach (LEdge e in edges) {
                if (!byId.ContainsKey(e.From) || !byId.ContainsKey(e.To)) continue;
                Bucket(outP, e.From).Add(e); Bucket(inP, e.To).Add(e);
            }
            // Ports are sorted by the peer's Y, so a line leaving near one edge of a node heads
            // towards peers on that side and lines do not cross at the node.
            foreach (var kv in outP) Spread(kv.Value, e => byId[e.To].Y, (e, t) => e.TF = t, fan);
            foreach (var kv in inP) Spread(kv.Value, e => byId[e.From].Y, (e, t) => e.TT = t, fan);
            // fan offsets centred on the sorted port order, deterministic
            foreach (var kv in inP) { var list = kv.Value; int n = list.Count;
                // Uses the list order that Spread just sorted, so this must run after it. Four
                // ports give -1.5, -0.5, 0.5 and 1.5.
                for (int i = 0; i < n; i++) list[i].XF = n <= 1 ? 0 : i - (n - 1) / 2f; }
            foreach (var kv in outP) { var list = kv.Value; int n = list.Count;
                for (int i = 0; i < n; i++) list[i].XFo = n <= 1 ? 0 : i - (n - 1) / 2f; }
        }

        static void Spread(List<LEdge> list, Func<LEdge, float> cyOf, Action<LEdge, float> setT, bool fan) {
            // Sorting here reorders the caller's list in place, which the offset loops then rely
            // on.
            list.Sort((a, b) => cyOf(a).CompareTo(cyOf(b)));
            int m = list.Count;
            // Three ports with fan on get 0.18, 0.5 and 0.82; a single port, or fan off, gets 0.5.
            for (int i = 0; i < m; i++)
                setT(list[i], (!fan || m <= 1) ? 0.5f : FAN_LO + (FAN_HI - FAN_LO) * (i / (float)(m - 1)));
        }

        // ---------- ROUTING: ELBOW + rounding ----------
        // Polyline exit -> vertical leg at vx -> entry; vx sits near the source (early)
        // or near the target (late), optionally fanned by the port offsets.
        static List<Vector2> Elbow(LNode fn, LNode tn, LEdge e, float nodeW, float nodeH, bool early, bool xfan, float pitch) {
            // a is the exit port on the source's far edge; b is the entry port on the target's
            // near edge.
            Vector2 a = new Vector2(fn.X + nodeW, fn.Y + e.TF * nodeH);
            Vector2 b = new Vector2(tn.X, tn.Y + e.TT * nodeH);
            // Ports within half a pixel vertically need no bend.
            if (Mathf.Abs(a.y - b.y) < 0.5f) return new List<Vector2> { a, b };
            // The offset is 30% of the horizontal distance clamped to 18..60. A distance of 100
            // gives 30 and 400 gives 60, and a backward edge gets 18.
            float gap = Mathf.Max(18f, Mathf.Min(60f, (b.x - a.x) * 0.3f));
            float vx = early ? a.x + gap : b.x - gap;
            // The fan shift is clamped between the ends. Early legs stay 12 past a and 10 before
            // b, and late legs the other way round. When the span is too short, the bound at the
            // far end wins.
            if (xfan) vx = early ? Mathf.Min(b.x - 10f, Mathf.Max(a.x + 12f, vx + e.XFo * pitch))
                                 : Mathf.Max(a.x + 10f, Mathf.Min(b.x - 12f, vx - e.XF * pitch));
            var c = new Vector2(vx, a.y);
            var d = new Vector2(vx, b.y);
            var pts = new List<Vector2> { a };
            // Both bends use the full CORNER_R; unlike RoundPolyline, the radius is not reduced
            // for a short vertical leg.
            pts.AddRange(Chamfer(a, c, d, CORNER_R, CORNER_SEGS));
            pts.AddRange(Chamfer(c, d, b, CORNER_R, CORNER_SEGS));
            pts.Add(b);
            return pts;
        }

        /// <summary>
        /// Bends sit near each target, and edges with a missing endpoint get null.
        /// </summary>
        internal static void RouteOrthoLate(List<LEdge> edges, Dictionary<string, LNode> byId,
                float nodeW, float nodeH, bool xfan, float xfanPitch) {
            foreach (LEdge e in edges)
                e.Geom = byId.TryGetValue(e.From, out var fn) && byId.TryGetValue(e.To, out var tn)
                    ? Elbow(fn, tn, e, nodeW, nodeH, early: false, xfan, xfanPitch) : null;
        }

        /// <summary>
        /// Same as the late variant, but the vertical leg sits near the source.
        /// </summary>
        internal static void RouteOrthoEarly(List<LEdge> edges, Dictionary<string, LNode> byId,
                float nodeW, float nodeH, bool xfan, float xfanPitch) {
            foreach (LEdge e in edges)
                e.Geom = byId.TryGetValue(e.From, out var fn) && byId.TryGetValue(e.To, out var tn)
                    ? Elbow(fn, tn, e, nodeW, nodeH, early: true, xfan, xfanPitch) : null;
        }

        // ---------- JUNCTION-BUS ----------
        // One bus x per parent with two or more children at `parent.X + nodeW + BUS_STUB`;
        // each child joins with a horizontal run, a vertical on the bus and a horizontal
        // into its entry port, marked by a junction dot. A parent with a single child keeps
        // a plain elbow.
        internal struct JunctionDot { public Vector2 Pos; public string From; public string To; }

        internal static void RouteJunctionBus(List<LEdge> edges, Dictionary<string, LNode> byId,
                float nodeW, float nodeH, List<JunctionDot> dotsOut) {
            // The caller owns this list; it is cleared so only this run's dots remain.
            dotsOut.Clear();
            var outByParent = new Dictionary<string, List<LEdge>>();
            foreach (LEdge e in edges) if (byId.ContainsKey(e.From) && byId.ContainsKey(e.To)) Bucket(outByParent, e.From).Add(e);
            var parentBusX = new Dictionary<string, float>();
            // Only parents with two or more routable children get a bus.
            foreach (var kv in outByParent) if (kv.Value.Count >= 2) parentBusX[kv.Key] = byId[kv.Key].X + nodeW + BUS_STUB;
            foreach (LEdge e in edges) {
                LNode fn, tn;
                if (!byId.TryGetValue(e.From, out fn) || !byId.TryGetValue(e.To, out tn)) { e.Geom = null; continue; }
                float bx;
                if (!parentBusX.TryGetValue(e.From, out bx)) {                    // single child: plain elbow
                    e.Geom = Elbow(fn, tn, e, nodeW, nodeH, false, false, 0f); continue;
                }
                // The trunk leaves at mid-height rather than at TF, so all of a parent's children
                // share one horizontal start.
                var H = new Vector2(fn.X + nodeW, fn.Y + 0.5f * nodeH);
                var T = new Vector2(tn.X, tn.Y + e.TT * nodeH);
                // A child on the same row that is not left of the bus gets a straight line.
                if (Mathf.Abs(H.y - T.y) < 0.5f && T.x >= bx - 2f) { e.Geom = new List<Vector2> { H, T }; continue; }
                // One dot per bus child, where its branch leaves the bus.
                dotsOut.Add(new JunctionDot { Pos = new Vector2(bx, T.y), From = e.From, To = e.To });
                // The four points form trunk, bus drop and entry run; RoundPolyline shrinks corner
                // radii for short legs.
                e.Geom = RoundPolyline(new List<Vector2> { H, new Vector2(bx, H.y), new Vector2(bx, T.y), T },
                                       CORNER_R, CORNER_SEGS);
            }
        }


        // ---------- ORTHOGONAL ROUTER: vertical lanes ----------
        // Vertical segments live in inter-tier gaps; per gap, interval PACKING assigns each
        // segment a lane so that overlapping verticals never share one.
        private struct Seg { public float Lo, Hi; public string Key; }
        /// <summary>
        /// Ts holds each waypoint's column index and Ys its port-row y.
        /// </summary>
        private class Chain { public LEdge E; public int[] Ts; public float[] Ys; }
        /// <summary>
        /// Pts is the route list itself, so edits through I, the index of the run's first point,
        /// change the edge's Geom directly.
        /// </summary>
        private struct HRun { public float Lo, Hi; public List<Vector2> Pts; public int I; }

        internal static void BuildLaneRoutes(List<LNode> nodes, List<LEdge> edges,
                float nodeW, float nodeH, float lanePitch) {
            var xs = new SortedSet<float>();
            foreach (LNode n in nodes) xs.Add(n.X);
            var cols = new List<float>(xs);
            // The column pitch comes from the two smallest distinct node X values, or 430 when
            // there is only one column. tierOf rounds an x to the nearest column.
            float X0 = cols.Count > 0 ? cols[0] : 0f, TW = cols.Count > 1 ? cols[1] - cols[0] : 430f;
            Func<float, int> tierOf = x => Mathf.RoundToInt((x - X0) / TW);
            Func<int, float> tierX = t => X0 + t * TW;
            // 1+2: routed polylines + gap×lane sweep-line PACKING
            var gapLanes = new Dictionary<int, List<Seg>>();
            var chains = new List<Chain>();
            foreach (LEdge e in edges) {
                if (e.Waypoints == null || e.Waypoints.Count < 2) { e.Geom = null; continue; }
                List<Vector2> wp = e.Waypoints;
                int m = wp.Count;
                var ts = new int[m]; var ys = new float[m];
                for (int i = 0; i < m; i++) {
                    ts[i] = tierOf(wp[i].x);
                    // The first waypoint uses the exit port, the last uses the entry port, and
                    // interior ones use mid-height; adding nf * nodeH turns the corner y into the
                    // port row.
                    float nf = i == 0 ? e.TF : (i == m - 1 ? e.TT : 0.5f);
                    ys[i] = wp[i].y + nf * nodeH;   // exit/entry line = the port row
                }
                chains.Add(new Chain { E = e, Ts = ts, Ys = ys });
                // Each hop becomes one vertical segment in the gap after its starting column. The
                // hop index in the key keeps the segments of one edge apart.
                for (int i = 0; i < m - 1; i++) Bucket(gapLanes, ts[i]).Add(new Seg { Lo = Mathf.Min(ys[i], ys[i + 1]), Hi = Mathf.Max(ys[i], ys[i + 1]), Key = e.From + ">" + e.To + "#" + i });
            }
            var lane = new Dictionary<string, int>(); var lanesN = new Dictionary<int, int>();
            foreach (var kv in gapLanes) {
                var segs = kv.Value;
                // Greedy first-fit interval packing in start order. Segments 0-10, 5-15 and 10-20
                // use lane 0, lane 1, then lane 0 again. The 1e-6 tolerance lets touching segments
                // share a lane.
                segs.Sort((a, b) => a.Lo.CompareTo(b.Lo));            // Sort: Lo asc (sweep order)
                var frontier = new List<float>();                     // per-lane frontier Hi
                foreach (var s in segs) {
                    int pick = -1;
                    for (int l = 0; l < frontier.Count; l++) if (frontier[l] <= s.Lo + 1.0e-6f) { pick = l; break; }  // Reuse: first existing lane whose frontier <= Lo (else new lane)
                    if (pick < 0) { pick = frontier.Count; frontier.Add(s.Hi); }
                    else frontier[pick] = s.Hi;
                    lane[s.Key] = pick;
                }
                // The lane count per gap drives both the ordering and the pitch below.
                lanesN[kv.Key] = frontier.Count;
            }
            // 3: per-gap lane position, ordered by the mean vertical centre of each lane's segments
            var gapPos = new Dictionary<int, int[]>();                // gap -> lane -> position (0..n-1)
            foreach (var kv in gapLanes) {
                int g = kv.Key, n = lanesN[g];
                var sum = new float[n]; var cnt = new int[n];
                // Sums segment midpoints per lane to find each lane's mean vertical centre.
                foreach (var s in kv.Value) { int l = lane[s.Key]; sum[l] += (s.Lo + s.Hi) / 2f; cnt[l]++; }
                var order = new List<int>();
                for (int l = 0; l < n; l++) order.Add(l);
                order.Sort((a, b) =>
                    (sum[a] / Mathf.Max(1, cnt[a])).CompareTo(sum[b] / Mathf.Max(1, cnt[b])));   // Sort: mean vertical centre y asc
                var pos = new int[n];
                // Inverts the sorted order into lane to position, so lanes serving smaller y
                // values sit further left.
                for (int p = 0; p < n; p++) pos[order[p]] = p;
                gapPos[g] = pos;
            }
            // 4: materialise: lanes are spread across the free width of the gap they serve,
            //    at most lanePitch apart.
            float lx(int t, int l) {
                int wN = lanesN[t];
                float avail = TW - nodeW;   // lanes span only this gap's own width
                // The pitch shrinks when many lanes share a gap. With TW 430, nodeW 200 and
                // lanePitch 20, avail is 230, three lanes use min(20, 61.3) = 20 and sit at centre
                // -20, 0 and +20.
                float pitch = Mathf.Min(lanePitch, avail * 0.8f / Mathf.Max(1, wN));
                return tierX(t) + nodeW + avail / 2f + (l - (wN - 1) / 2f) * pitch;
            }
            var routes = new List<List<Vector2>>();
            foreach (Chain ch in chains) {
                int[] ts = ch.Ts; float[] ys = ch.Ys; LEdge e = ch.E;
                // The route starts at the exit edge of the first column and does not read the
                // source node itself.
                var pts = new List<Vector2> { new Vector2(tierX(ts[0]) + nodeW, ys[0]) };
                for (int i = 0; i < ts.Length - 1; i++) {
                    int gp = ts[i];
                    // Each hop runs horizontally along its row to its lane, then vertically to the
                    // next row.
                    float x = lx(gp, gapPos[gp][lane[e.From + ">" + e.To + "#" + i]]);
                    pts.Add(new Vector2(x, ys[i]));
                    pts.Add(new Vector2(x, ys[i + 1]));
                }
                // Ends on the near edge of the last column at the entry port row.
                pts.Add(new Vector2(tierX(ts[ts.Length - 1]), ys[ys.Length - 1]));
                routes.Add(pts);
                e.Geom = pts;
            }
            // 5: HORIZONTAL-RUN SEPARATION: interior horizontal runs on the same row that
            //    overlap are packed into slots, and each slot after the first is shifted down by HGAP.
            var band = new Dictionary<int, List<HRun>>();
            foreach (List<Vector2> pts in routes) {
                // Only interior runs are collected; the first and last segments, which touch
                // ports, keep their rows.
                for (int k = 1; k < pts.Count - 2; k++)
                    if (Mathf.Abs(pts[k].y - pts[k + 1].y) < 0.5f && Mathf.Abs(pts[k].x - pts[k + 1].x) > 0.5f)
                        Bucket(band, Mathf.RoundToInt(pts[k].y)).Add(new HRun { Lo = Mathf.Min(pts[k].x, pts[k + 1].x), Hi = Mathf.Max(pts[k].x, pts[k + 1].x), Pts = pts, I = k });
            }
            foreach (var row in band) {
                var elems = row.Value;
                elems.Sort((p, q) => p.Lo.CompareTo(q.Lo));
                var fr = new List<float>();
                foreach (HRun r in elems) {
                    int d = -1;
                    for (int c = 0; c < fr.Count; c++) if (fr[c] <= r.Lo + 1.0e-6f) { d = c; break; }
                    if (d < 0) { d = fr.Count; fr.Add(r.Hi); } else fr[d] = r.Hi;
                    // Slot 0 stays on the row; slot d moves down by d * HGAP. Both ends move, so
                    // the run stays horizontal and the adjoining verticals just stretch.
                    if (d > 0) {
                        float o = d * HGAP;
                        r.Pts[r.I] = new Vector2(r.Pts[r.I].x, r.Pts[r.I].y + o);
                        r.Pts[r.I + 1] = new Vector2(r.Pts[r.I + 1].x, r.Pts[r.I + 1].y + o);
                    }
                }
            }
            // 6: ROUND the final corners (after the offsets).
            foreach (Chain ch in chains)
                if (ch.E.Geom != null) ch.E.Geom = RoundPolyline(ch.E.Geom, CORNER_R, CORNER_SEGS);
        }

        // ---------- chamfer / round corners ----------
        // recursive corner subdivision: each pass replaces every point by two points
        // moved towards its neighbours by a shrinking distance.
        internal static List<Vector2> Chamfer(Vector2 inP, Vector2 cor, Vector2 outP, float r, int segs) {
            var pts = new List<Vector2> { cor };
            for (int i = 0; i < segs; i++) {
                var next = new List<Vector2>(pts.Count * 2);
                // The step shrinks by 2.5 each pass; for r 15 it is 6, then 2.4, then 0.96.
                float d = r / Mathf.Pow(2.5f, (i + 1));
                for (int j = 0; j < pts.Count; j++) {
                    Vector2 c = pts[j];
                    Vector2 prev = j > 0 ? pts[j - 1] : inP;
                    Vector2 nextPt = j < pts.Count - 1 ? pts[j + 1] : outP;
                    // The corner point itself is replaced, so the output holds only the 2^segs cut
                    // points. For a zero-length leg, normalized is zero and the point stays put.
                    next.Add(c + (prev - c).normalized * d);
                    next.Add(c + (nextPt - c).normalized * d);
                }
                pts = next;
            }
            return pts;
        }

        internal static List<Vector2> RoundPolyline(List<Vector2> pts, float r, int segs) {
            // Lines with fewer than three points have no corner and are returned as the same list.
            if (pts.Count < 3) return pts;
            var outP = new List<Vector2> { pts[0] };
            for (int k = 1; k < pts.Count - 1; k++) {
                Vector2 p = pts[k - 1], corner = pts[k], nx = pts[k + 1];
                // The radius is capped at 45% of the shorter adjacent leg so neighbouring corners
                // cannot overlap; legs 20 and 100 with r 15 give 9.
                float lim = Mathf.Min(r, 0.45f * Mathf.Min((p - corner).magnitude, (nx - corner).magnitude));
                // Corners too small to round stay sharp.
                if (lim < 0.5f) { outP.Add(corner); continue; }
                // Neighbours come from the unrounded input, so each corner is cut against the
                // original legs.
                outP.AddRange(Chamfer(p, corner, nx, lim, segs));
            }
            outP.Add(pts[pts.Count - 1]);
            return outP;
        }

        // ---------- ORTHOGONAL NODE-OBSTACLE avoidance (post-pass) ----------
        // A long horizontal run may pass through nodes at its y-level. Each such node is
        // bypassed with a detour 8px above or below it (whichever is nearer), leaving and
        // rejoining the original row 8px before and after the node.
        internal static List<Vector2> AvoidNodes(List<Vector2> pts, List<LNode> nodes, float nodeW, float nodeH) {
            // Short lines are returned unchanged and without rounding.
            if (pts == null || pts.Count < 3) return pts;
            var res = new List<Vector2> { pts[0] };
            for (int k = 1; k < pts.Count; k++) {
                // a is the last emitted point, so each run is tested from where the previous step
                // ended.
                Vector2 a = res[res.Count - 1], b = pts[k];
                // Only horizontal runs longer than 80% of a node width are checked.
                var horiz = Mathf.Abs(a.y - b.y) < 0.5f && Mathf.Abs(b.x - a.x) > nodeW * 0.8f;
                if (! horiz) { res.Add(b); continue; }
                float y = a.y;
                float dir = Mathf.Sign(b.x - a.x);
                float lo = Mathf.Min(a.x, b.x), hi = Mathf.Max(a.x, b.x);
                var hits = new List<LNode>();   // nodes at this level strictly inside the run span
                foreach (LNode nd in nodes) {
                    float nLo = Mathf.Min(nd.Y, nd.Y + nodeH), nHi = Mathf.Max(nd.Y, nd.Y + nodeH);
                    // A node is hit when the row lies more than 2 inside its vertical extent and
                    // the node overlaps the run's x span by more than 2.
                    if (y > nLo + 2f && y < nHi - 2f && nd.X + nodeW > lo + 2f && nd.X < hi - 2f) hits.Add(nd);
                }
                // Hits are handled in travel order so the detours chain forward along the run.
                hits.Sort((p, q) => dir > 0 ? p.X.CompareTo(q.X) : q.X.CompareTo(p.X));
                foreach (LNode bnd in hits) {   // Order: sweep direction — go around each hit node, not through it
                    float blo = Mathf.Min(bnd.Y, bnd.Y + nodeH), bhi = Mathf.Max(bnd.Y, bnd.Y + nodeH);
                    float above = blo - 8f, below = bhi + 8f;   // corridor 8px above / below the node edge
                    // Goes round the nearer side; on a tie it uses the side at blo - 8.
                    float detourY = Mathf.Abs(y - above) <= Mathf.Abs(y - below) ? above : below;
                    // In the direction of travel, the detour starts 8 before the node's near side
                    // and ends 8 past its far side.
                    float entry = dir > 0 ? bnd.X - 8f : bnd.X + nodeW + 8f;
                    float exit = dir > 0 ? bnd.X + nodeW + 8f : bnd.X - 8f;
                    res.Add(new Vector2(entry, y));
                    res.Add(new Vector2(entry, detourY));
                    res.Add(new Vector2(exit, detourY));
                    res.Add(new Vector2(exit, y));
                }
                res.Add(b);
            }
            // The whole result is rounded, including any corners the input already had.
            return RoundPolyline(res, CORNER_R, CORNER_SEGS);
        }

        // ---------- helpers ----------
        static float MedianCost(List<LNode> nodes) {
            var costs = new List<int>();
            // Non-positive costs are left out of the median.
            foreach (LNode n in nodes) if (n.Cost > 0) costs.Add(n.Cost);
            costs.Sort();
            // Picks the upper middle for an even count, so 10, 20, 30, 40 gives 30; with no
            // positive cost it returns 1.
            return costs.Count > 0 ? costs[costs.Count / 2] : 1f;
        }

        static int Ord(Dictionary<string, int> m, string k) {
            int v;
            // Unknown keys get 99, the same default seed uses.
            return m.TryGetValue(k, out v) ? v : 99;
        }

        static List<T> Bucket<K, T>(Dictionary<K, List<T>> d, K key) {
            List<T> list;
            // Creates and stores an empty list on first use, so callers can add to it directly.
            if (!d.TryGetValue(key, out list)) { list = new List<T>(); d[key] = list; }
            return list;
        }
    }
}
