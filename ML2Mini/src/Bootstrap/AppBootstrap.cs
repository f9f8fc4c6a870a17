namespace Bootstrap
{
    internal static class AppBootstrap
    {
        /// <summary>
        /// The program keeps no driver state of its own, so there is nothing to set up again.
        /// </summary>
        internal static void Initialize()
        {
        }
    }
}
