/*
 * Bundles the batch sizes, connection limits, thread pool sizes and heartbeat settings for a
 * migration run as plain settable properties. The constructor fills them from a NamedConfiguration
 * preset, and the parameterless constructor chooses Default. Clone copies every value into a new
 * instance, and ReverseDirection swaps the source and destination connection limits. Callers may
 * also set any property directly after construction.
 */
namespace GALLANIX.Common.Types
{
    /// <summary>
    /// Holds all the basic runtime configuration to run migration.
    /// </summary>
    public class MigrationConfig
    {
        /// <summary>
        /// Each preset sets two batch sizes. BigScan, BigChunk and QuickScan raise the large one to
        /// 500, 250 and 200; Symmetric uses 100, and the rest use 50.
        /// </summary>
        public int BatchSizeLarge { get; set; }
        public int BatchSizeSmall { get; set; }
        /// <summary>
        /// Source and destination limits are kept as separate properties so that ReverseDirection
        /// can swap them.
        /// </summary>
        public int SourceConnectionLimit { get; set; }
        public int DestinationConnectionLimit { get; set; }
        public int ThrottledChannelSize { get; set; }
        public int ItemThreadPoolSize { get; set; }
        public int FolderThreadPoolSize { get; set; }
        /// <summary>
        /// Every preset sets this to 3 * 10000 = 30000 milliseconds, which is 30 seconds.
        /// </summary>
        public int GlobalHeartbeatIntervalMS { get; set; }
        /// <summary>
        /// The three multiples are 10, 30 and 30 in every preset except Debug, which uses 1, 2 and
        /// 2.
        /// </summary>
        public int PingHeartbeatMultiple { get; set; }
        public int SaveHeartbeatMultiple { get; set; }
        public int HealthCheckHeartbeatMultiple { get; set; }

        /// <summary>
        /// Default constructor.
        /// </summary>
        public MigrationConfig()
            : this(NamedConfiguration.Default)
        { }

        /// <summary>
        /// Constructs the Migration using one of the NamedConfiguration values.
        /// </summary>
        /// <param name="namedConfiguration"></param>
        public MigrationConfig(NamedConfiguration namedConfiguration)
        {
            // There is no default branch, so a NamedConfiguration value without a case here leaves
            // every property at 0.
            switch (namedConfiguration)
            {
                // Identical to Default except for the three heartbeat multiples, which are lowered
                // to 1, 2 and 2.
                case NamedConfiguration.Debug:
                    //Tiny-o-rama, Debug.    There should be no more that 8 here, because most servers have an 8 connection limit.
                    this.BatchSizeLarge = 50;
                    this.BatchSizeSmall = 5;
                    this.SourceConnectionLimit = 8;
                    this.DestinationConnectionLimit = 10;
                    this.ThrottledChannelSize = 2;
                    this.ItemThreadPoolSize = 16;
                    this.FolderThreadPoolSize = 8;
                    this.GlobalHeartbeatIntervalMS = 3 * 10000;
                    this.PingHeartbeatMultiple = 1;
                    this.SaveHeartbeatMultiple = 2;
                    this.HealthCheckHeartbeatMultiple = 2;
                    break;

                // Differs from Default by its large batch of 500, a source limit of 10 and an item
                // pool of 12.
                case NamedConfiguration.BigScan:
                    //Use a big batch size for scan, and keep the rest average
                    this.BatchSizeLarge = 500;
                    this.BatchSizeSmall = 5;
                    this.SourceConnectionLimit = 10;
                    this.DestinationConnectionLimit = 10;
                    this.ThrottledChannelSize = 2;
                    this.ItemThreadPoolSize = 12;
                    this.FolderThreadPoolSize = 8;
                    this.GlobalHeartbeatIntervalMS = 3 * 10000;
                    this.PingHeartbeatMultiple = 10;
                    this.SaveHeartbeatMultiple = 30;
                    this.HealthCheckHeartbeatMultiple = 30;
                    break;

                // The baseline the other presets are described against: batches 50 and 5, source
                // limit 8, destination limit 10, item pool 16 and folder pool 8.
                case NamedConfiguration.Default:
                    //AverageSized, Average
                    this.BatchSizeLarge = 50;
                    this.BatchSizeSmall = 5;
                    this.SourceConnectionLimit = 8;
                    this.DestinationConnectionLimit = 10;
                    this.ThrottledChannelSize = 2;
                    this.ItemThreadPoolSize = 16;
                    this.FolderThreadPoolSize = 8;
                    this.GlobalHeartbeatIntervalMS = 3 * 10000;
                    this.PingHeartbeatMultiple = 10;
                    this.SaveHeartbeatMultiple = 30;
                    this.HealthCheckHeartbeatMultiple = 30;
                    break;

                // Raises both batch sizes, to 250 and 20, and otherwise matches Default.
                case NamedConfiguration.BigChunk:
                    //Large chunks
                    this.BatchSizeLarge = 250;
                    this.BatchSizeSmall = 20;
                    this.SourceConnectionLimit = 8;
                    this.DestinationConnectionLimit = 10;
                    this.ThrottledChannelSize = 2;
                    this.ItemThreadPoolSize = 16;
                    this.FolderThreadPoolSize = 8;
                    this.GlobalHeartbeatIntervalMS = 3 * 10000;
                    this.PingHeartbeatMultiple = 10;
                    this.SaveHeartbeatMultiple = 30;
                    this.HealthCheckHeartbeatMultiple = 30;
                    break;

                case NamedConfiguration.QuickScan:
                    //Quick scan, again not to be used with real data
                    this.BatchSizeLarge = 200;
                    this.BatchSizeSmall = 5;
                    this.SourceConnectionLimit = 6;
                    this.DestinationConnectionLimit = 10;
                    // 99 here; this is the only preset where ThrottledChannelSize is above 2. The
                    // source limit drops to 6, the item pool to 12 and the folder pool rises to
                    // 10.
                    this.ThrottledChannelSize = 99;
                    this.ItemThreadPoolSize = 12;
                    this.FolderThreadPoolSize = 10;
                    this.GlobalHeartbeatIntervalMS = 3 * 10000;
                    this.PingHeartbeatMultiple = 10;
                    this.SaveHeartbeatMultiple = 30;
                    this.HealthCheckHeartbeatMultiple = 30;
                    break;

                // Compared with Default: source limit 10, small batch 8 and folder pool 10, with
                // the item pool unchanged at 16.
                case NamedConfiguration.HighThroughput:
                    //Provides high throughtput, but leave a nice margin for error, and won't overload connections.
                    this.BatchSizeLarge = 50;
                    this.BatchSizeSmall = 8;
                    this.SourceConnectionLimit = 10;
                    this.DestinationConnectionLimit = 10;
                    this.ThrottledChannelSize = 2;
                    this.ItemThreadPoolSize = 16;
                    this.FolderThreadPoolSize = 10;
                    this.GlobalHeartbeatIntervalMS = 3 * 10000;
                    this.PingHeartbeatMultiple = 10;
                    this.SaveHeartbeatMultiple = 30;
                    this.HealthCheckHeartbeatMultiple = 30;
                    break;

                // Compared with Default: source limit 6, item pool 10 and folder pool 6.
                case NamedConfiguration.MediumThroughput:
                    //Provides medium throughtput, but leave a nice margin for error, and won't overload connections.
                    this.BatchSizeLarge = 50;
                    this.BatchSizeSmall = 5;
                    this.SourceConnectionLimit = 6;
                    this.DestinationConnectionLimit = 10;
                    this.ThrottledChannelSize = 2;
                    this.ItemThreadPoolSize = 10;
                    this.FolderThreadPoolSize = 6;
                    this.GlobalHeartbeatIntervalMS = 3 * 10000;
                    this.PingHeartbeatMultiple = 10;
                    this.SaveHeartbeatMultiple = 30;
                    this.HealthCheckHeartbeatMultiple = 30;
                    break;

                // Compared with Default: source limit 4, item pool 6 and folder pool 4.
                case NamedConfiguration.LowThroughput:
                    //Kind of a no wake-the-neighbors setting.
                    this.BatchSizeLarge = 50;
                    this.BatchSizeSmall = 5;
                    this.SourceConnectionLimit = 4;    //leave a little margin to breath with bad connections
                    this.DestinationConnectionLimit = 10;
                    this.ThrottledChannelSize = 2;
                    this.ItemThreadPoolSize = 6;
                    this.FolderThreadPoolSize = 4;
                    this.GlobalHeartbeatIntervalMS = 3 * 10000;
                    this.PingHeartbeatMultiple = 10;
                    this.SaveHeartbeatMultiple = 30;
                    this.HealthCheckHeartbeatMultiple = 30;
                    break;

                // Compared with Default: source limit 2, item pool 4 and folder pool 2.
                case NamedConfiguration.ExtremelyLowThroughput:
                    //The 2nd no wake-the-neighbors setting.
                    this.BatchSizeLarge = 50;
                    this.BatchSizeSmall = 5;
                    this.SourceConnectionLimit = 2;    //one real connection and one margin to breath
                    this.DestinationConnectionLimit = 10;
                    this.ThrottledChannelSize = 2;
                    this.ItemThreadPoolSize = 4;
                    this.FolderThreadPoolSize = 2;
                    this.GlobalHeartbeatIntervalMS = 3 * 10000;
                    this.PingHeartbeatMultiple = 10;
                    this.SaveHeartbeatMultiple = 30;
                    this.HealthCheckHeartbeatMultiple = 30;
                    break;

                // Both thread pools and the throttled channel are set to 1, with a source limit of
                // 2.
                case NamedConfiguration.Serial:
                    //One item and one folder at a time
                    this.BatchSizeLarge = 50;
                    this.BatchSizeSmall = 5;
                    this.SourceConnectionLimit = 2;
                    this.DestinationConnectionLimit = 10;
                    this.ThrottledChannelSize = 1;
                    this.ItemThreadPoolSize = 1;
                    this.FolderThreadPoolSize = 1;
                    this.GlobalHeartbeatIntervalMS = 3 * 10000;
                    this.PingHeartbeatMultiple = 10;
                    this.SaveHeartbeatMultiple = 30;
                    this.HealthCheckHeartbeatMultiple = 30;
                    break;
                                                        
                case NamedConfiguration.LowConcurrency:  //Keeps SourceConnections to 8, or the max Destination connections
                    this.BatchSizeLarge = 50;
                    this.BatchSizeSmall = 5;
                    this.SourceConnectionLimit = 8;
                    // One of only two presets that lower the destination limit; here it equals the
                    // source limit of 8, and the item pool drops to 6.
                    this.DestinationConnectionLimit = 8;
                    this.ThrottledChannelSize = 2;
                    this.ItemThreadPoolSize = 6;
                    this.FolderThreadPoolSize = 8;
                    this.GlobalHeartbeatIntervalMS = 3 * 10000;
                    this.PingHeartbeatMultiple = 10;
                    this.SaveHeartbeatMultiple = 30;
                    this.HealthCheckHeartbeatMultiple = 30;
                    break;

                // Compared with Default: source limit 10, item pool 15 and folder pool 10.
                case NamedConfiguration.HighConcurrency:  //Keeps SourceConnections to the max Destination connections, but starts to overload the channel (and memory?)
                    this.BatchSizeLarge = 50;
                    this.BatchSizeSmall = 5;
                    this.SourceConnectionLimit = 10;
                    this.DestinationConnectionLimit = 10;
                    this.ThrottledChannelSize = 2;
                    this.ItemThreadPoolSize = 15;
                    this.FolderThreadPoolSize = 10;
                    this.GlobalHeartbeatIntervalMS = 3 * 10000;
                    this.PingHeartbeatMultiple = 10;
                    this.SaveHeartbeatMultiple = 30;
                    this.HealthCheckHeartbeatMultiple = 30;
                    break;

                // Source and destination limits are both 2, so ReverseDirection leaves them
                // unchanged. This preset also uses a large batch of 100, an item pool of 12 and a
                // folder pool of 5.
                case NamedConfiguration.Symmetric:
                    this.BatchSizeLarge = 100;
                    this.BatchSizeSmall = 5;
                    this.SourceConnectionLimit = 2;
                    this.DestinationConnectionLimit = 2;
                    this.ThrottledChannelSize = 2;
                    this.ItemThreadPoolSize = 12;
                    this.FolderThreadPoolSize = 5;
                    this.GlobalHeartbeatIntervalMS = 3 * 10000;
                    this.PingHeartbeatMultiple = 10;
                    this.SaveHeartbeatMultiple = 30;
                    this.HealthCheckHeartbeatMultiple = 30;
                    break;
            }
        }

        /// <summary>
        /// Creates a copy of this configuration.
        /// </summary>
        /// <returns></returns>
        public MigrationConfig Clone()
        {
           
            // The parameterless constructor first fills in the Default preset, then the
            // initializer overwrites all eleven properties, so the copy matches this instance. Any
            // property added to the class must also be copied here, or the copy will carry the
            // Default value instead.
            return new MigrationConfig()
            {
                BatchSizeLarge = this.BatchSizeLarge,
                BatchSizeSmall = this.BatchSizeSmall,
                DestinationConnectionLimit = this.DestinationConnectionLimit,
                FolderThreadPoolSize = this.FolderThreadPoolSize,
                GlobalHeartbeatIntervalMS = this.GlobalHeartbeatIntervalMS,
                HealthCheckHeartbeatMultiple = this.HealthCheckHeartbeatMultiple,
                ItemThreadPoolSize = this.ItemThreadPoolSize,
                PingHeartbeatMultiple = this.PingHeartbeatMultiple,
                SaveHeartbeatMultiple = this.SaveHeartbeatMultiple,
                SourceConnectionLimit = this.SourceConnectionLimit,
                ThrottledChannelSize = this.ThrottledChannelSize
            };
        }

        /// <summary>
        /// Call this when doing a domain native migration, that takes advantage of a special feature to eliminate limits on the source.
        /// It reverses the direction so it looks like we are migrating towards the destination.
        /// </summary>
        public void ReverseDirection()
        {
            // Swaps the two limits, so calling it twice restores the original values. Example:
            // Default's source 8 and destination 10 become source 10 and destination 8.
            int temp = this.DestinationConnectionLimit;
            this.DestinationConnectionLimit = this.SourceConnectionLimit;
            this.SourceConnectionLimit = temp;
        }

    }
}
