/*
 * Marks the change a staged zone awaits in Commit; None means unchanged.
 */
namespace SimpleProvHelper
{
    internal enum Operation
    {
        None = 0,
        Create = 1,
        Delete = 2,
        Modify = 3
    }
}
