namespace SybeVan.ImageManager.Interface
{
    /// <summary>
    /// A log that lines are written to; Log in SybeVan.ImageManager.Common is the file log.
    /// </summary>
    public interface ILog
    {
        void Write(string str, bool includeTime = true);
        void Write(bool includeTime, string fmt, params object[] fmtargs);
    }
}
