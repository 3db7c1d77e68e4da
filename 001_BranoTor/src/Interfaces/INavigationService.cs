/*
 * A navigation service interface with no members, and a class implementing it.
 */
namespace BranoTor.Interfaces
{
	public interface INavigationService
	{
	}

	public class NavigationService : INavigationService
	{
	}
}
