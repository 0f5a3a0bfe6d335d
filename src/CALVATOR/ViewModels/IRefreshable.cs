/*
 * Paired contracts for refreshing content, one synchronous and one asynchronous.
 */
namespace CALVATOR.ViewModels
{
    public interface IRefreshable
    {
        void Refresh();
    }

    public interface IRefreshableAsync
    {
        Task RefreshAsync();
    }
}
