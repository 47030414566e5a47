/*
 * Runs through every body in FlightGlobals.Bodies, sets aside bodies whose biome map is missing or
 * has no attributes, and samples ScienceUtil.GetExperimentBiome at each grid cell centre of the
 * rest. For each body it tallies the sampled names, compares them with the map's attribute names,
 * logs one ok/FAIL line, and yields a frame before the next body. At the end it logs the launch
 * site's biome, the unmapped bodies and one PASS/FAIL verdict, which is the AND of all per-body
 * results. Run is a coroutine, so it does nothing until something such as StartCoroutine
 * enumerates it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RPAxe.AutoTest
{
    /// <summary>
    /// Samples the biome at every point of a one-degree grid on each body that has a biome map, and checks
    /// the sampled names against the map's own attribute list.
    /// </summary>
    internal static class AxeBiomeSelfTest
    {
        internal const string Tag = "[AXE][AutoTest][BIOME] ";
        internal const string CmdFlag = "-axe-autotest-biomes";

        // One sample per degree, at the centre of each cell: 180 x 360 samples per body.
        const double StepDeg = 1.0;

        internal static IEnumerator Run()
        {
            // ok starts true and can only be lowered by ok &= bodyOk, so a run in which no body has a
            // map reports PASS.
            bool ok = true;
            var unmapped = new List<string>();
            int mapped = 0;
            foreach (CelestialBody b in FlightGlobals.Bodies)
            {
                var map = b.BiomeMap;
                // The ?. and ?? treat a null attribute array like an empty one, so either case
                // puts the body in unmapped.
                if (map == null || (map.Attributes?.Length ?? 0) == 0)
                {
                    unmapped.Add(b.bodyName);
                    continue;
                }
                mapped++;

                var hits = new Dictionary<string, int>();
                string threw = null;
                // An exception stops the rest of this body's grid but keeps the tallies so far;
                // the body then fails through threw.
                try
                {
                    // The half-step start keeps samples off the exact poles and the ±180 seam: lat
                    // runs -89.5 to 89.5 and lon -179.5 to 179.5.
                    for (double lat = -90 + StepDeg / 2; lat < 90; lat += StepDeg)
                        for (double lon = -180 + StepDeg / 2; lon < 180; lon += StepDeg)
                        {
                            string name = ScienceUtil.GetExperimentBiome(b, lat, lon);
                            // Null or empty results are counted under a placeholder key instead of
                            // being dropped, so they land in unknown and fail the body unless the
                            // map defines that name.
                            if (string.IsNullOrEmpty(name)) name = "<empty>";
                            int n;
                            hits.TryGetValue(name, out n);
                            hits[name] = n + 1;
                        }
                }
                catch (Exception e) { threw = e.GetType().Name + ": " + e.Message; }

                var names = map.Attributes.Select(a => a.name).ToList();

                // Biomes defined on the map but never sampled, and sampled names the map does not define.
                var withoutField = names.Where(n => !hits.ContainsKey(n)).ToList();
                var unknown = hits.Keys.Where(n => !names.Contains(n)).ToList();

                // A body passes when sampling did not throw, a multi-biome map yields at least two biomes,
                // and every sampled name is defined on the map.
                bool bodyOk = threw == null
                        && (names.Count <= 1 || hits.Count >= 2)
                        && unknown.Count == 0;
                ok &= bodyOk;

                // The first figure counts distinct defined names that were hit. For example, 9
                // distinct sampled names, one of them unknown, on an 11-biome map gives 8/11.
                Debug.Log(Tag + (bodyOk ? "ok   " : "FAIL ") + b.bodyName + ": " + (hits.Count - unknown.Count) + "/"
                          + names.Count + " biomes on the grid"
                          + (withoutField.Count > 0 ? "; not on the grid: " + string.Join(", ", withoutField.ToArray()) : "")
                          + (unknown.Count > 0 ? "; NOT DEFINED: " + string.Join(", ", unknown.ToArray()) : "")
                          + (threw != null ? "; threw " + threw : ""));
                // Yielding once per body spreads the sampling over frames instead of doing every
                // body in one frame.
                yield return null;
            }

            // The launch site's biome is reported for information only; it does not affect the result.
            var sc = SpaceCenter.Instance;
            if (sc != null && sc.cb != null)
                Debug.Log(Tag + "launch site on " + sc.cb.bodyName + " at " + sc.Latitude.ToString("0.00") + ", "
                          + sc.Longitude.ToString("0.00") + ": biome '"
                          + ScienceUtil.GetExperimentBiome(sc.cb, sc.Latitude, sc.Longitude) + "'");

            Debug.Log(Tag + "bodies without a biome map: " + (unmapped.Count > 0 ? string.Join(", ", unmapped.ToArray()) : "none"));
            // mapped counts bodies that were sampled, whether or not they passed.
            Debug.Log(Tag + "RESULT " + (ok ? "PASS" : "FAIL") + " (" + mapped + " of " + FlightGlobals.Bodies.Count + " bodies mapped)");
        }
    }
}
