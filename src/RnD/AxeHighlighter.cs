/*
 * Two Harmony postfixes hook RDController: showing a node's panel calls Apply with that node, and
 * showing the empty panel calls Clear. Apply collects the selected node's lineage, meaning its
 * ancestors through parent links and its descendants through children lists. It tints each tile
 * that has graphics through AxeTreeRenderHost, lineage tiles by done state or discipline and the
 * rest ghosted, then recolours parent edges and highlights only the lineage's mini-dots. A static
 * active flag ties the two together: Apply sets it, and Clear does nothing unless it is set, then
 * returns every node to resting paint and restores the dots. Apply does not call Clear first; each
 * call repaints tiles over the previous selection.
 */
using System.Collections.Generic;
using HarmonyLib;
using KSP.UI.Screens;
using UnityEngine;
using UnityEngine.UI;

namespace RPAxe.RnD
{
    // Highlights the selected node's neighbourhood (ancestors + descendants)
    // over AXE's trees: unrelated tiles are ghosted, lineage tiles are tinted
    // by status or discipline, and edges outside the lineage are dimmed.

    [HarmonyPatch(typeof(RDController), nameof(RDController.ShowNodePanel))]
    static class Patch_RDController_ShowNodePanel
    {
        /// <summary>
        /// A postfix runs after the game's own ShowNodePanel has finished.
        /// </summary>
        static void Postfix(RDController __instance, RDNode node)
        {
            AxeHighlighter.Apply(__instance, node);
        }
    }

    [HarmonyPatch(typeof(RDController), nameof(RDController.ShowNothingPanel))]
    static class Patch_RDController_ShowNothingPanel
    {
        static void Postfix(RDController __instance)
        {
            AxeHighlighter.Clear(__instance);
        }
    }

    static class AxeHighlighter
    {
        // Very faint ghost for the unrelated bulk, so the saturated colours
        // left on screen belong to the focused lineage.
        private const float GHOST_A = 0.12f;
        // A finished part keeps the done colour — just fainter.
        private const float GHOST_DONE_A = 0.45f;

        // Ghost a tile: a finished tile keeps a faint done colour, a tile with
        // a discipline keeps a faint discipline tint, anything else gets a
        // faint neutral grey.
        private static Color GhostTile(RDNode n)
        {
            // A researched tile is checked first, so a finished tile keeps the done colour even when it
            // also has a discipline.
            if (n != null && n.state == RDNode.State.RESEARCHED)
                return new Color(AxeTreeRenderHost.DoneTile.r, AxeTreeRenderHost.DoneTile.g,
                                 AxeTreeRenderHost.DoneTile.b, GHOST_DONE_A);
            if (AxeTreeMeta.TryDisciplineColor(n?.tech?.techID, out var c))
                return new Color(c.r, c.g, c.b, GHOST_A);
            return new Color(0.4f, 0.42f, 0.45f, GHOST_A);
        }

        /// <summary>
        /// An alpha of 28 out of 255 is roughly 11% opacity.
        /// </summary>
        private static readonly Color32 DimLine = new Color32(0x60, 0x65, 0x6E, 28);
        /// <summary>
        /// Apply sets this flag and Clear reads and resets it.
        /// </summary>
        private static bool active;

        public static void Apply(RDController ctrl, RDNode sel)
        {
            // An early return leaves active unchanged.
            if (ctrl == null || sel == null || ctrl.nodes == null) return;
            var nodes = ctrl.nodes;
            // The lineage is built once per Apply. Membership checks are hash lookups, so the loop
            // below is linear in nodes plus links.
            var lineage = Lineage(sel);

            for (int i = 0; i < nodes.Count; i++)
            {
                var n = nodes[i];
                if (n == null) continue;
                bool bg = lineage.Contains(n);

                // Only tile tinting needs graphics; the edge pass below still runs for nodes
                // without graphics.
                if (n.graphics != null)
                {
                    if (!bg)
                    {
                        // UNRELATED: ghost it so only the focused branch's
                        // colours stay on screen.
                        AxeTreeRenderHost.TintTile(n, GhostTile(n));
                    }
                    else if (n.state == RDNode.State.RESEARCHED)
                    {
                        // Finished part in the lineage shows the solid done colour.
                        AxeTreeRenderHost.TintTile(n, AxeTreeRenderHost.DoneTile);
                    }
                    else if (AxeTreeMeta.TryDisciplineColor(n.tech?.techID, out var disc))
                    {
                        // LIT & UNRESEARCHED: full-strength discipline hue.
                        AxeTreeRenderHost.TintTile(n, disc);
                    }
                    else
                    {
                        // LIT but no discipline hue: restore the plain fill.
                        AxeTreeRenderHost.TintTile(n, Color.white);
                    }
                    // Turn off the search highlight on unrelated tiles.
                    if (!bg && n.graphics.searchHighlight != null)
                        n.graphics.searchHighlight.enabled = false;
                }

                if (n.parents == null) continue;
                for (int p = 0; p < n.parents.Length; p++)
                {
                    var parent = n.parents[p];
                    if (parent == null) continue;
                    // parent.parent.node is the node at the parent end of this link; Lineage walks
                    // ancestors through the same expression.
                    RDNode it = parent.parent != null ? parent.parent.node : null;
                    // An edge counts as related only when both ends are in the lineage. For
                    // example, a descendant's link to a second parent outside the lineage is
                    // dimmed.
                    bool related = bg && it != null && lineage.Contains(it);

                    // Related edge: tint line and arrowhead with the done colour if the
                    // other end is finished, otherwise with its discipline hue, or the
                    // plain white when it has none.
                    if (related)
                    {
                        AxeTreeMeta.TryDisciplineColor(it.tech?.techID, out var edgeDisc);
                        // The colour comes from the parent end of the link, not from the node
                        // being iterated.
                        Color edgeTint = it.state == RDNode.State.RESEARCHED
                            ? AxeTreeRenderHost.DoneTile
                            : edgeDisc;
                        if (parent.line != null)
                            parent.line.color = edgeTint;
                        if (parent.arrowHead != null)
                            parent.arrowHead.color = edgeTint;
                        // The continue stops the related edge from falling into the dimming
                        // branch.
                        continue;
                    }

                    // Dim every edge outside the lineage.
                    if (parent.line != null)
                        parent.line.color = DimLine;
                    if (parent.arrowHead != null)
                        parent.arrowHead.color = DimLine;
                }
            }

            // Only the lineage's own mini-dots stay highlighted.
            var lineageIds = new HashSet<string>();
            // The lineage always contains sel, so the selected node's dot stays lit if it has a
            // tech ID.
            foreach (var ln in lineage)
            {
                var id = ln?.tech?.techID;
                if (!string.IsNullOrEmpty(id)) lineageIds.Add(id);
            }
            AxeTreeRenderHost.HighlightDots(lineageIds);

            active = true;
        }

        // Up = parent chain (the path down to the root), down = child
        // closure (the focused node's subtree), following the raw
        // n.children lists.
        private static HashSet<RDNode> Lineage(RDNode sel)
        {
            // The set is seeded with sel. Because set.Add returns false for nodes already seen,
            // shared ancestors are walked once and the loop ends even on cycles.
            var set = new HashSet<RDNode> { sel };
            var stack = new Stack<RDNode>();
            stack.Push(sel);
            while (stack.Count > 0)
            {
                var n = stack.Pop();
                if (n.parents == null) continue;
                for (int i = 0; i < n.parents.Length; i++)
                {
                    RDNode p = n.parents[i] != null && n.parents[i].parent != null
                        ? n.parents[i].parent.node : null;
                    if (p != null && set.Add(p))
                        stack.Push(p);
                }
            }

            // The downward pass reuses the same set, so nodes already added as ancestors are not
            // pushed again. Ancestors are never walked downward, so siblings and cousins stay
            // outside the lineage.
            stack.Push(sel);
            while (stack.Count > 0)
            {
                var n = stack.Pop();
                if (n.children == null) continue;
                for (int i = 0; i < n.children.Count; i++)
                {
                    RDNode c = n.children[i];
                    if (c != null && set.Add(c))
                        stack.Push(c);
                }
            }
            return set;
        }

        public static void Clear(RDController ctrl)
        {
            // Calling Clear without an earlier Apply does nothing. The flag is reset before
            // repainting.
            if (!active || ctrl == null || ctrl.nodes == null) return;
            active = false;

            var nodes = ctrl.nodes;
            // Route through the single resting-paint choke point.
            for (int i = 0; i < nodes.Count; i++)
                if (nodes[i] != null)
                    AxeTreeRenderHost.RepaintResting(nodes[i]);
            AxeTreeRenderHost.RestoreDots();
        }
    }
}
