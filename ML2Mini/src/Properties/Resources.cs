// Stands in for the program's hidden protocol resources: their data is not in the source, so every
// member reads as "#" followed by its own name.
namespace ML2Mini.Properties
{
    internal static class Resources
    {
        internal static string ProtocolStr => "#ProtocolStr";
        internal static string ML2ProtocolData => "#ML2ProtocolData";
        internal static string BwwaF6gU8() => "#BwwaF6gU8";
        internal static string z8565Q6De() => "#z8565Q6De";
        internal static string klMBh7Vkd() => "#klMBh7Vkd";
        internal static string sZa5tR2pu() => "#sZa5tR2pu";
        internal static string hHhkM0QpO() => "#hHhkM0QpO";
        internal static string mpIRpTbUK() => "#mpIRpTbUK";
        internal static string lkwGBAi4o() => "#lkwGBAi4o";
    }
}
