/*
 * The RPAxe.Core namespace that RnD/AxeHighlighter.cs and RnD/AxeRenderPerf.cs import. Neither
 * uses a member of it yet; C# only knows a namespace that holds a type, so this one holds an
 * empty marker.
 */
namespace RPAxe.Core
{
    internal static class AxeCore { }
}
