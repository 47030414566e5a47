/*
 * Collects frame times and caller-reported costs for raycast, late-update and legend GUI work, and
 * logs one summary each time about two seconds of unscaled time have accumulated. Callers time a
 * section with Ts() and Ms(), pass the result to AddRay, AddLate or AddGui, and call Frame() once
 * per frame. Frame calls Flush when the window fills, and Flush logs and then resets all the
 * shared static counters. HoverBench is a separate coroutine that times AxeHighlighter.Apply and
 * Clear over a strided sample of tree nodes and logs one line.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using KSP.UI.Screens;
using UnityEngine;
using Debug = UnityEngine.Debug;
using Math = System.Math;

namespace RPAxe.RnD
{
    /// <summary>
    /// R&amp;D render-path profiler. Frame-time distribution plus per-window
    /// averages for node mouse routing (raycast / late update) and the route
    /// legend GUI. Window totals are written to the log; grep the Player log
    /// for [AXE][PERF]. Samples are timed with Stopwatch timestamps.
    /// </summary>
    internal static class AxeRenderPerf
    {
        // Set by the `-axe-perf` launch flag.
        internal static readonly bool Enabled = HasArg("-axe-perf");

        /// <summary>
        /// Measured in seconds of unscaled time. A window closes on the first frame whose
        /// accumulated delta reaches it, so windows run slightly past two seconds.
        /// </summary>
        private const float WINDOW = 2f;
        private static float _elapsed;
        private static int _frames;
        private static double _frameMaxMs;
        /// <summary>
        /// Holds one entry per frame of the current window, and Flush sorts it in place for
        /// percentiles. The starting capacity covers 128 fps over a full window before the list
        /// grows.
        /// </summary>
        private static readonly List<double> _frameMs = new List<double>(256);
        private static double _rayMs, _lateMs, _guiMs;
        private static int _rayN, _lateN, _guiN;

        internal static long Ts() => Stopwatch.GetTimestamp();
        /// <summary>
        /// Converts a tick difference to milliseconds: 20,000 ticks at a Frequency of 10,000,000
        /// gives 2.0 ms.
        /// </summary>
        internal static double Ms(long start) =>
            (Stopwatch.GetTimestamp() - start) * 1000.0 / Stopwatch.Frequency;

        /// <summary>
        /// Each category keeps only a running sum and a count, and these are averaged only when the
        /// window is logged.
        /// </summary>
        internal static void AddRay(double ms) { _rayMs += ms; _rayN++; }
        internal static void AddLate(double ms) { _lateMs += ms; _lateN++; }
        internal static void AddGui(double ms) { _guiMs += ms; _guiN++; }

        internal static void Frame()
        {
            // unscaledDeltaTime is unaffected by Time.timeScale, so the frame cost is real wall
            // time.
            double ms = Time.unscaledDeltaTime * 1000.0;
            _frames++;
            _elapsed += Time.unscaledDeltaTime;
            if (ms > _frameMaxMs) _frameMaxMs = ms;
            _frameMs.Add(ms);
            // Flush resets _elapsed to zero, so any time past WINDOW is not carried into the next
            // window.
            if (_elapsed >= WINDOW) Flush();
        }

        private static void Flush()
        {
            if (_frameMs.Count == 0) { Reset(); return; }
            double sum = 0;
            foreach (double f in _frameMs) sum += f;
            double avg = sum / _frameMs.Count;
            _frameMs.Sort();
            // For an even count this picks the upper middle sample: with 10 samples, index 5 is
            // the sixth smallest.
            double p50 = _frameMs[_frameMs.Count / 2];
            // With 120 frames, 120 × 0.95 = 114, giving index 114. The clamp keeps tiny windows in
            // range: a single frame gives 0.95, truncated to 0.
            double p95 = _frameMs[Mathf.Clamp((int)(_frameMs.Count * 0.95f),
                0, _frameMs.Count - 1)];
            int nodes = RDController.Instance != null
                && RDController.Instance.nodes != null
                    ? RDController.Instance.nodes.Count : 0;
            // FPS is derived from the mean frame time, and Math.Max stops a zero average from
            // dividing by zero.
            Debug.Log($"[AXE][PERF] {_frames}f/{_elapsed:F1}s | "
                + $"frame avg={avg:F2} p50={p50:F2} p95={p95:F2} "
                + $"max={_frameMaxMs:F2}ms (~{1000.0 / Math.Max(0.01, avg):F0}fps) "
                + $"| raycast {Per(_rayMs, _rayN)} | lateUpdate {Per(_lateMs, _lateN)} "
                + $"| legendGUI {Per(_guiMs, _guiN)} "
                + $"| routing={AxeTreeMeta.Render.Routing} hover={AxeTreeMeta.Render.Hover} nodes={nodes}");
            Reset();
        }

        private static void Reset()
        {
            _elapsed = 0f;
            _frames = 0;
            _frameMaxMs = 0;
            _frameMs.Clear();
            _rayMs = _lateMs = _guiMs = 0;
            _rayN = _lateN = _guiN = 0;
        }

        /// <summary>
        /// A category with no samples in the window prints a dash instead of dividing by zero.
        /// </summary>
        private static string Per(double ms, int n) =>
            n <= 0 ? "—" : $"avg={ms / n:F3}ms n={n} ({ms:F1}ms/win)";

        private static bool HasArg(string flag)
        {
            // Any exception from reading the arguments is swallowed and the flag reads false, so
            // the static field initialiser cannot throw.
            try
            {
                foreach (string a in Environment.GetCommandLineArgs())
                    if (string.Equals(a, flag, StringComparison.OrdinalIgnoreCase))
                        return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Sweep the selection highlight across a sample of in-memory nodes
        /// (about 30) — the worst case for AxeHighlighter.Apply/Clear
        /// (all-node tint loop + lineage walk). Waits 4 s before sampling.
        /// </summary>
        internal static IEnumerator HoverBench()
        {
            // The realtime wait ignores timeScale, giving the scene time to build its nodes.
            yield return new WaitForSecondsRealtime(4f);
            var ctrl = RDController.Instance;
            if (ctrl == null || ctrl.nodes == null || ctrl.nodes.Count == 0)
            {
                Debug.Log("[AXE][PERF] hover-sweep skipped (no nodes).");
                yield break;
            }
            var nodes = ctrl.nodes;
            int total = nodes.Count;
            // Integer division sets the sample size. With 100 nodes the stride is 3, so indices 0
            // to 99 step by 3 and 34 nodes are timed. Below 60 nodes the stride is 1 and every
            // node is timed.
            int stride = Math.Max(1, total / 30);
            double applyAvg = 0, applyMax = 0, clearAvg = 0, clearMax = 0;
            int n = 0, m = 0;
            try
            {
                for (int i = 0; i < total; i += stride)
                {
                    var node = nodes[i];
                    // Skipped entries are not counted in n or m.
                    if (node == null || node.tech == null) continue;
                    long ts = Ts();
                    AxeHighlighter.Apply(ctrl, node);
                    double ms = Ms(ts);
                    applyAvg += ms; if (ms > applyMax) applyMax = ms; n++;
                    ts = Ts();
                    // Clear runs right after each Apply, so every Apply starts from resting paint.
                    // It also resets the highlighter's active flag, so the next Clear is not a
                    // no-op.
                    AxeHighlighter.Clear(ctrl);
                    double msc = Ms(ts);
                    clearAvg += msc; if (msc > clearMax) clearMax = msc; m++;
                }
            }
            catch (Exception ex)
            {
                // An exception ends the sweep early, but the partial totals are still logged
                // below.
                Debug.LogError($"[AXE][PERF] hover-sweep threw: {ex}");
            }
            // The running sums are divided only here, and Math.Max(1, …) keeps an empty sweep from
            // dividing by zero.
            Debug.Log($"[AXE][PERF] hover-sweep: "
                + $"Apply avg={applyAvg / Math.Max(1, n):F3} max={applyMax:F3}ms (n={n}) | "
                + $"Clear avg={clearAvg / Math.Max(1, m):F3} max={clearMax:F3}ms (n={m}) | "
                + $"nodes={total} edges~{EdgeCount(ctrl)}");
        }

        /// <summary>
        /// Sums the lengths of the parent arrays, null entries included, which is why the log marks
        /// the count as approximate.
        /// </summary>
        private static int EdgeCount(RDController ctrl)
        {
            int e = 0;
            if (ctrl != null && ctrl.nodes != null)
                foreach (var node in ctrl.nodes)
                    if (node != null && node.parents != null)
                        e += node.parents.Length;
            return e;
        }
    }
}
