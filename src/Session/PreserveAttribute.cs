/*
 * Attribute carrying two public boolean flags, AllMembers and Conditional, both false by default.
 */
namespace SolmeTix.Session;

public sealed class PreserveAttribute : Attribute
{
	public bool AllMembers;
		
	public bool Conditional;
}
