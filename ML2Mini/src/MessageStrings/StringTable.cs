// Stands in for the program's hidden text table: the texts themselves are not in the source, so
// every id reads as "#" followed by the id.
namespace MessageStrings
{
    public static class StringTable
    {
        public static string GetString(int id)
        {
            return "#" + id;
        }
    }
}
