/*
 * Static migration defaults: concurrency caps for regular sync (32) and final sync (128), plus a
 * license key string.
 */
namespace GALLANIX.Common.Types
{
    public class MigrationSettingConstants {
        public MigrationSettingConstants() {

        }


        public static readonly int DefaultSyncMaxConcurrencyCount = 32;
        public static readonly int DefaultFinalSyncMaxConcurrencyCount = 128;
        public static readonly string ChilkatLicenseKey = "CHILKAT-UNLOCK-CODE-PLACEHOLDER";
    }
}
