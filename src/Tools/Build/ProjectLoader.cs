/*
 * Empty abstract base type of MsBuildProjectLoader, declaring no members.
 */
namespace Tools.Build
{
	public abstract class ProjectLoader
	{
	}
}
