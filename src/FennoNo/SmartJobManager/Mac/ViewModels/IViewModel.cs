/*
 * Contract that lets a view model react when its view closes.
 */
namespace FennoNo.SmartJobManager.Mac.ViewModels
{
	public interface IViewModel
	{
		void OnViewClose();
	}
}
