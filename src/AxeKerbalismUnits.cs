/*
 * Turns a rate as Kerbalism prints it ("0.250/s", "1.5/m", "3/h", "2/d") into an SI value in the
 * given unit, for example EC per second into watts: 0.250/s with scale 1000 becomes "250 W". Text
 * that is not such a rate is left as it is.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace RPAxe
{
    internal static class AxeKerbalismUnits
    {
        private static readonly Regex Rate = new Regex(@"^\s*(-?\d+(?:\.\d+)?)\s*[^\d\s/]*\s*/\s*([smhd])\s*$");

        internal static void HumanRateToSI(ref string value, string unit, double scale, int sigFigs)
        {
            Match m = Rate.Match(value ?? "");
            if (!m.Success) return;
            double perSecond = double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture)
                / (m.Groups[2].Value == "s" ? 1.0 : m.Groups[2].Value == "m" ? 60.0 : m.Groups[2].Value == "h" ? 3600.0 : 86400.0);
            value = KSPUtil.PrintSI(perSecond * scale, unit, sigFigs);
        }
    }
}
