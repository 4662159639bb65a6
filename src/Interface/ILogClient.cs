namespace SybeVan.ImageManager.Interface
{
    /// <summary>
    /// Something that writes to a log at a logging level; the LogUt extensions write through it.
    /// </summary>
    public interface ILogClient
    {
        ILog Log { get; }
        LoggingLevel LoggingLevel { get; }
    }
}
