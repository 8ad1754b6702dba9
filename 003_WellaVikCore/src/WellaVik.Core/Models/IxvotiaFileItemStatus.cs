/*
 * Progress states of a file item, including paused.
 */
namespace WellaVik.Core.Models
{
    public enum IxvotiaFileItemStatus
    {
        NotStarted,
        InProgress,
        CurrentlyPaused,
        Completed
    }
}
