/*
 * Exposes one read-only flag showing whether an account limit is reached.
 */
namespace FennoNo.SmartJobManager.Library.ViewModels
{

    public interface IAccountModel
    {
        bool IsLimitReached { get; }
    }
}
