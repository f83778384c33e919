/*
 * Gives the labels used to describe bitness, once as an operating system label and once as a CPU
 * architecture label.
 */
namespace BravoTro.MigrationAssistant.Common.Constants
{
    public static class PCConstants
    {
        public static class OS
        {
            public static string bit32 = "32 bit";
            public static string bit64 = "64 bit";
        }

        public static class CPUType
        {
            public static string bit32 = "x86";
            public static string bit64 = "x64";
        }
    }
}
