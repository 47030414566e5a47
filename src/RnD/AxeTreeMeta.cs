/*
 * Reads the research tree's layout constants, per-node data and discipline colours from the first
 * RPAXE_TREEMETA config node, and display settings from the last RPAXE_RENDER node, into static
 * fields that other code reads. EnsureLoaded is the entry point: it runs LoadMeta and then
 * LoadSettings a single time. The small Parse helpers turn config strings into numbers, flags and
 * colours, and each keeps a default when a value is missing or unparsable. Every field starts with
 * a compiled-in value, so anything the config omits keeps its initializer. TryDisciplineColor
 * joins Nodes to Disciplines through a node's discipline key.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace RPAxe.RnD
{
    /// <summary>
    /// Layout constants + per-node metadata + UI settings, all data-driven through GameDatabase.
    ///
    ///   1. RPAXE_TREEMETA -- layout constants, nodes and disciplines.
    ///   2. RPAXE_RENDER   -- render settings.
    ///   3. compiled-in fallbacks below -- used when (1) is missing.
    ///
    /// Settings are read once, on the first EnsureLoaded call.
    /// </summary>
    internal static class AxeTreeMeta
    {
        internal static bool Loaded { get; private set; }

        // ---- fallback layout constants (used when RPAXE_TREEMETA config is absent) ----
        internal static float MarginX = -2568f;
        internal static float MarginY = 711f;
        internal static float TierWidth = 430f;
        internal static float NodeSize = 58f;

        // ---- per-node metadata, keyed by techID ----
        internal static readonly Dictionary<string, NodeMeta> Nodes = new Dictionary<string, NodeMeta>();
        /// <summary>
        /// Keyed by the discipline key that NodeMeta.Discipline refers to; a repeated key in the
        /// config overwrites the earlier entry, and an empty key is skipped.
        /// </summary>
        internal static readonly Dictionary<string, DiscMeta> Disciplines = new Dictionary<string, DiscMeta>();

        // ---- UI settings (RPAXE_RENDER) ----
        internal struct Settings
        {
            public string Layout;       // "stock" | "bands"
            public bool LaneRouting;    // fallback for Routing when the cfg gives no routing value
            public string Routing;      // stock | lanes | ortho-late | ortho-early | junction
            public bool FlipY;
            public bool Xfan;
            public float XfanPitch;
            public bool Fan;
            public float LanePitch;
            public bool DiscColor;
            public bool Legend;
            public bool Hover;
            public bool SolidBg;
            public bool Avoid;
            public bool OrDash;
            /// <summary>
            /// True only for the four named routing strings; "stock" or any other value, including
            /// a misspelt one, gives false.
            /// </summary>
            public bool RouteOverride { get { return Routing == "lanes" || Routing == "ortho-late" || Routing == "ortho-early" || Routing == "junction"; } }
        }
        /// <summary>
        /// These defaults stand when no RPAXE_RENDER node exists; Layout stays "stock" here,
        /// whereas a present node with no layout value gives "bands".
        /// </summary>
        internal static Settings Render = new Settings
        {
            Layout = "stock",
            LaneRouting = true,
            Routing = "lanes",
            FlipY = true,
            Xfan = true,
            XfanPitch = 10f,
            Fan = true,
            LanePitch = 13f,
            DiscColor = true,
            Legend = true,
            Hover = true,
            SolidBg = true,
            Avoid = true,
            OrDash = true,
        };

        internal struct DiscMeta
        {
            /// <summary>
            /// Defaults to 99 when the cfg gives no parseable order.
            /// </summary>
            public int Order;
            public Color Color;
            public string Icon;
            public string Title;
        }

        internal struct ExperimentMeta
        {
            public string Name;   // situation key
            public int Sci;       // science value, 0 when unknown
            public string Group;  // "" when absent
        }

        internal struct NodeMeta
        {
            public string Discipline;
            public int Tier;
            public int Cost;
            /// <summary>
            /// The experiments this node names, or null when the cfg lists none.
            /// </summary>
            public ExperimentMeta[] Experiments;
        }

        /// <summary>
        /// Loaded is set before any parsing, so later calls return at once and the config is read
        /// only on the first call; Nodes and Disciplines are filled once and never cleared.
        /// </summary>
        internal static void EnsureLoaded()
        {
            if (Loaded)
                return;
            Loaded = true;

            LoadMeta();
            LoadSettings();

            Debug.Log(string.Format("[AXE] tree meta: {0} nodes / {1} disciplines; ", Nodes.Count, Disciplines.Count) +
                string.Format("render layout={0} routing={1} fan={2}", Render.Layout, Render.Routing, Render.Fan));
        }

        internal static bool TryDisciplineColor(string techID, out Color color)
        {
            // The result is Color.white with false when techID is null or empty, when the node is
            // unknown, or when its discipline key has no Disciplines entry.
            color = Color.white;
            NodeMeta m;
            DiscMeta d;
            if (!string.IsNullOrEmpty(techID) &&
                Nodes.TryGetValue(techID, out m) &&
                Disciplines.TryGetValue(m.Discipline, out d))
            {
                color = d.Color;
                return true;
            }
            return false;
        }

        // ---- config loading ----

        private static void LoadMeta()
        {
            ConfigNode[] found = GameDatabase.Instance.GetConfigNodes("RPAXE_TREEMETA");
            if (found == null || found.Length == 0)
            {
                Debug.LogWarning("[AXE][TreeMeta] no RPAXE_TREEMETA found -- falling back to compiled-in layout constants, which drift from build_tree.py's the moment either changes.");
                return;
            }

            // Only the first RPAXE_TREEMETA node is used, while LoadSettings takes the last
            // RPAXE_RENDER node.
            ConfigNode root = found[0];
            ParseFloat(root, "marginX", ref MarginX);
            ParseFloat(root, "marginY", ref MarginY);
            ParseFloat(root, "tierWidth", ref TierWidth);
            ParseFloat(root, "nodeSize", ref NodeSize);

            foreach (ConfigNode child in root.GetNodes("Node"))
            {
                string id = child.GetValue("id");
                if (string.IsNullOrEmpty(id))
                    continue;
                // A repeated id overwrites the earlier node; a missing tier or cost becomes 0, and
                // a missing discipline becomes "", which never matches because empty discipline
                // keys are skipped below.
                Nodes[id] = new NodeMeta
                {
                    Discipline = child.GetValue("discipline") ?? "",
                    Tier = ParseInt(child.GetValue("tier"), 0),
                    Cost = ParseInt(child.GetValue("cost"), 0),
                    Experiments = ParseExperiments(child.GetValues("experiment")),
                };
            }
            foreach (ConfigNode child in root.GetNodes("Discipline"))
            {
                string key = child.GetValue("key");
                if (string.IsNullOrEmpty(key))
                    continue;
                // Title falls back to the key itself, and an absent or malformed color becomes
                // white through ParseHex.
                Disciplines[key] = new DiscMeta
                {
                    Order = ParseInt(child.GetValue("order"), 99),
                    Color = ParseHex(child.GetValue("color")),
                    Icon = child.GetValue("icon") ?? "",
                    Title = child.GetValue("title") ?? key,
                };
            }
        }

        private static void LoadSettings()
        {
            ConfigNode[] found = GameDatabase.Instance.GetConfigNodes("RPAXE_RENDER");
            if (found == null || found.Length == 0)
            {
                Debug.LogWarning("[AXE][TreeMeta] no RPAXE_RENDER found -- keeping the stock R&D renderer.");
                return;
            }

            // Last one wins -- full replacement, not field-by-field merge:
            // any value the chosen node omits takes its default.
            ConfigNode n = found[found.Length - 1];

            string layout = n.GetValue("layout");
            // An absent layout gives "bands", not the "stock" initializer, so any RPAXE_RENDER
            // node switches layout unless it says otherwise; values are trimmed and lowercased,
            // e.g. " Stock " becomes "stock".
            Render.Layout = string.IsNullOrEmpty(layout) ? "bands" : layout.Trim().ToLowerInvariant();
            Render.LaneRouting = ParseBool(n.GetValue("laneRouting"), true);
            string routing = n.GetValue("routing");
            // An explicit routing value wins; otherwise laneRouting decides, e.g. laneRouting =
            // False with no routing gives "stock", and leaving both out gives "lanes".
            Render.Routing = !string.IsNullOrEmpty(routing)
                ? routing.Trim().ToLowerInvariant()
                : (Render.LaneRouting ? "lanes" : "stock");
            Render.FlipY = ParseBool(n.GetValue("flipY"), true);
            Render.Xfan = ParseBool(n.GetValue("xfan"), true);
            float xfanPitch;
            // A negative or unparsable pitch keeps the current value, which is the initializer's
            // 10 because settings are read once.
            if (float.TryParse(n.GetValue("xfanPitch"), NumberStyles.Float, CultureInfo.InvariantCulture, out xfanPitch) && xfanPitch >= 0f)
                Render.XfanPitch = xfanPitch;
            Render.Fan = ParseBool(n.GetValue("fan"), true);
            float pitch;
            // Same rule as xfanPitch: e.g. lanePitch = -4 or lanePitch = abc leaves 13.
            if (float.TryParse(n.GetValue("lanePitch"), NumberStyles.Float, CultureInfo.InvariantCulture, out pitch) && pitch >= 0f)
                Render.LanePitch = pitch;
            Render.DiscColor = ParseBool(n.GetValue("discColor"), true);
            Render.Legend = ParseBool(n.GetValue("legend"), true);
            Render.Hover = ParseBool(n.GetValue("hover"), true);
            Render.SolidBg = ParseBool(n.GetValue("solidBg"), true);
            Render.Avoid = ParseBool(n.GetValue("avoid"), true);
            Render.OrDash = ParseBool(n.GetValue("orDash"), true);
        }

        /// <summary>
        /// Parse this node's possibly-repeated experiment= values.
        /// Each value is "<situation>", "<situation>|<scienceValue>" or
        /// "<situation>|<scienceValue>|<group>".
        /// Returns null for no/empty experiment list.
        /// </summary>
        private static ExperimentMeta[] ParseExperiments(string[] raw)
        {
            if (raw == null || raw.Length == 0)
                return null;

            List<ExperimentMeta> parsed = new List<ExperimentMeta>(raw.Length);
            foreach (string value in raw)
            {
                if (string.IsNullOrEmpty(value))
                    continue;
                // E.g. "orbit|12|heat" gives Name orbit, Sci 12, Group heat; "orbit|x" gives Sci 0
                // because ParseInt falls back; fields after the third are ignored.
                string[] split = value.Split('|');
                string name = split[0].Trim();
                // Values that are empty or whose name trims to nothing are dropped.
                if (name.Length == 0)
                    continue;
                parsed.Add(new ExperimentMeta
                {
                    Name = name,
                    Sci = split.Length > 1 ? ParseInt(split[1].Trim(), 0) : 0,
                    Group = split.Length > 2 ? split[2].Trim() : "",
                });
            }
            // If nothing survives, null is returned instead of an empty array, matching the "no
            // experiments" meaning of NodeMeta.Experiments.
            return parsed.Count > 0 ? parsed.ToArray() : null;
        }

        private static void ParseFloat(ConfigNode n, string key, ref float dst)
        {
            float v;
            // A missing key makes GetValue's result unparsable, so dst is left untouched.
            if (float.TryParse(n.GetValue(key), NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                dst = v;
        }

        private static int ParseInt(string s, int dflt)
        {
            int v;
            // The Integer style rejects decimals, so "12.5" yields dflt.
            return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out v) ? v : dflt;
        }

        private static bool ParseBool(string s, bool dflt)
        {
            bool v;
            // bool.TryParse accepts only true or false in any letter case, so "1" or "yes" yield
            // dflt.
            return bool.TryParse(s, out v) ? v : dflt;
        }

        private static Color ParseHex(string s)
        {
            if (!string.IsNullOrEmpty(s) && s[0] == '#')
                s = s.Substring(1);

            int r, g, b;
            // At least six hex digits are needed after an optional leading #; characters past the
            // sixth are ignored and alpha is always 1, e.g. "#FF8000" gives r 255/255 = 1, g
            // 128/255 ≈ 0.502, b 0.
            if (!string.IsNullOrEmpty(s) && s.Length >= 6 &&
                int.TryParse(s.Substring(0, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out r) &&
                int.TryParse(s.Substring(2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out g) &&
                int.TryParse(s.Substring(4, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out b))
                return new Color(r / 255f, g / 255f, b / 255f, 1f);

            return Color.white;
        }
    }
}
