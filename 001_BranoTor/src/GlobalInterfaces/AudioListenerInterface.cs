/*
 * A two-method contract for starting and stopping audio listening.
 */
namespace BranoTor
{
    public interface AudioListenerInterface
    {
        void startListening();

        void stopListening();
    }
} 
