/*
 * Stages a file item passes through, from parsing to completion.
 */
namespace WellaVik.Core.Models
{
    public enum IxvotiaFileItemAction
    {
        Parsing,
        Reading,
        Filtering,
        Summarizing,
        StatusComplete
    }
}
