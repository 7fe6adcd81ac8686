namespace Spelfiches.Interfaces
{
	/// <summary>
	/// A view model that a ViewPage builds and binds to.
	/// </summary>
	public interface IViewModel
	{
	}
}
