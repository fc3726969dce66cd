/*
 * Free-text field that adds an input type to the base field.
 */
namespace FennoNo.SmartJobManager.Library.ApiModels
{
	public class TextField : Field
	{
		public InputTypes InputType { get; set; }
	}
}
