/*
 * Contract for a check with a read-only switch and a Run method.
 */
namespace reconfigurator
{
    interface IZalnotorCheck
    {
        bool ReadOnly { get; set; }
        bool Run();
    }
}
