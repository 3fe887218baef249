// Stands in for Prism (not served here): the logger that the app registers and that navigation
// writes its failures to. Written from the app's callers.
namespace Prism.Logging
{
    /// <summary>
    /// Kind of a logged message.
    /// </summary>
    public enum Category
    {
        /// <summary>A failure that was caught.</summary>
        Exception
    }

    /// <summary>
    /// Weight of a logged message.
    /// </summary>
    public enum Priority
    {
        /// <summary>Needs attention.</summary>
        High
    }

    /// <summary>
    /// The logger that the app registers in its container.
    /// </summary>
    public interface ILoggerFacade
    {
        /// <summary>
        /// Writes one message.
        /// </summary>
        void Log(string message, Category category, Priority priority);
    }
}
