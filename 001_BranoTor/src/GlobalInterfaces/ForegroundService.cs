/*
 * A contract to start a foreground service with a message and stop it.
 */
namespace BranoTor
{
    public interface ForegroundServiceInterface
    {
        void startService(string msg);
        void stopService();
    }
}
