/*
 * A single-method sink for the diagnostic text that Client and Server emit.
 */
namespace CommunicationPlatform
{
    public interface LocalLogger
    {
        void Log(string str);
    }
}
