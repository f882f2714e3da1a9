/*
 * Declares an empty internal class that has no members.
 */
namespace CsUtility_ns
{
    internal class CmdCtrl
    {
    }
}
