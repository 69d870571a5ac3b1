/*
 * Names standard user folders as enum values, numbered from zero in declared order.
 */
namespace TalvoTor
{
	public enum KnownFolder
	{
		Contacts, 
		Desktop,
		Documents,
		Downloads,
		Favorites,
		Links,
		Music,
		Pictures,
		SavedGames,
		SavedSearches,
		Videos,
	}
}
