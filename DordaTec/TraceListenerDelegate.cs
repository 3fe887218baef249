/*
 * Sink for log text, which implementers receive through writeLog.
 */
namespace DordaTec
{
    public interface TraceListenerDelegate
    {
        void writeLog(string str);
    }
}
