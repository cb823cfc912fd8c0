/*
 * Declares GroupNameCache as a public class with no members.
 */
namespace Selrinor
{
    public class GroupNameCache
    {
    }
}
