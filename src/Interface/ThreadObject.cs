namespace SybeVan.ImageManager.Interface
{
    /// <summary>
    /// The thread that a Log is bound to; the log hands it to Log.ExceptionHandler.
    /// </summary>
    public class ThreadObject
    {
    }
}
