using System.Threading.Tasks;

namespace Spelfiches.Interfaces
{
	/// <summary>
	/// Plays one of the bundled sounds (Helpers.Sounds names them).
	/// </summary>
	public interface ISoundService
	{
		Task PlayAsync(string filename);
	}
}
