// Stand-in for the ROUtils library: resource amounts printed in their units (electric charge in
// joules with an SI prefix, 1 unit = 1 kJ; any other resource in litres, 1 unit = 1 L). Called
// members only.
namespace ROUtils
{
    public static class ResourceUnits
    {
        public static string PrintAmount(double amount, int resourceID, int sigFigs, string format, bool longPrefix, bool isRate) =>
            resourceID == PartResourceLibrary.ElectricityHashcode
                ? KSPUtil.PrintSI(amount * 1000.0, "J", sigFigs, longPrefix) + (isRate ? "/s" : "")
                : amount.ToString(format, System.Globalization.CultureInfo.InvariantCulture) + " L" + (isRate ? "/s" : "");
    }
}
