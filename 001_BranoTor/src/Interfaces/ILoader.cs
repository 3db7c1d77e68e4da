using System.Threading.Tasks;

namespace BranoTor
{
	// Loads one piece of local data into the Globals instance (see StartUpLoader.cs).
	public interface ILoader
	{
		Task Load(Globals gInstance);
	}
}
