/*
 * Lists three permission levels; Host, being first, is the default value.
 */
namespace TalvoTor
{
	public enum PermissionLevel
	{
		Host,
		Cloud,
		External
	}
}
