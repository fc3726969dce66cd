/*
 * Contract for broadcasting one message of any generic type.
 */
namespace VELRENIA.Common.InterprocessMessages
{
    public interface IBroadcaster
    {
        void Broadcast<T>(T message);
    }
}
