/*
 * Kinds of file items, from source and partitions to summary output.
 */
namespace WellaVik.Core.Models
{
    public enum IxvotiaFileItemType
    {
        Source,
        Partition,
        Cleaned,
        Rejected,
        Data,
        Summary
    }
}
