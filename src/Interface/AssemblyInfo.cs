namespace SybeVan.ImageManager.Interface
{
    public static class AssemblyInfo
    {
        /// <summary>
        /// Written into the "Version" line at the top of each log.
        /// </summary>
        public const string AssemblyVersion = "1.0.0.0";
    }
}
