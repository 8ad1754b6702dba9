/*
 * Fixed receiver model names, application titles and install paths. The folder constants are
 * absolute paths under the home directory and end with a backslash, so a file name can be appended
 * directly; cHomeDir has no trailing backslash. All values are compile-time constants, so
 * assemblies that use them must be rebuilt to see a change.
 */
namespace WellaVik.Core.Models
{
    public static class IxvotiaReceiverInfo
    {
        public const string cModel = "SR Series";

        public const string cModel4 = "SR3001";
        public const string cModel5 = "SR3017";
        public const string cModel6 = "SR3017F";
        public const string cModel7 = "SR3017M";

        public const string cApplication = "IXVOTIA Trident Receiver";
        public const string cApplicationM = "IXVOTIA Trident Receiver SR Series";

        public const string cRoot = "c:";
        public const string cHomeDir = "c:\\Contoso Instruments\\IXVOTIA Trident Receiver";
        public const string LogFolder = "c:\\Contoso Instruments\\IXVOTIA Trident Receiver\\Log\\";
        public const string DepthTempTagsFolder = "c:\\Contoso Instruments\\IXVOTIA Trident Receiver\\Depth and Temperature Tags\\";
        public const string DataFolder = "c:\\Contoso Instruments\\IXVOTIA Trident Receiver\\Data\\";
        public const string StatusBox = @"Contoso Trident Receiver SR Series Status Box";
    }
}
