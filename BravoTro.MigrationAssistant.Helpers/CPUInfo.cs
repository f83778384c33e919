/*
 * Plain data holder for processor and motherboard identification strings, with no logic of its
 * own.
 */
namespace BravoTro.MigrationAssistant.Helpers
{
    public class CPUInfo
    {
        public string Architecture { get; set; }
        public string Manufacturer { get; set; }
        public string ProcessorID { get; set; }
        public string MotherboardID { get; set; }
    }
}
