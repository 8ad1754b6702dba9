namespace WellaVik.Core.Models
{
    /// <summary>
    /// Index of the checked operating system radio button of the driver install screen.
    /// </summary>
    public enum SelectedOs
    {
        OS_X86 = 0,
        OS_AMD64 = 1
    }
}
