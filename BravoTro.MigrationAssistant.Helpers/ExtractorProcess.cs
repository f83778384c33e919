using System.IO;

namespace BravoTro.MigrationAssistant.Helpers
{
    /// <summary>
    /// The extractor (sklquery), installed by its own package under the 32-bit program folder.
    /// </summary>
    public static class ExtractorProcess
    {
        public static string extractorExecutablePath
        {
            get { return Path.Combine(ProcessHelper.ProgramFolder, @"BravoTro Inc\sklquery", "sklquery.exe"); }
        }
    }
}
