/*
 * Event sources; Unknown (0) is used when the entry assembly declares none.
 */
namespace CYDATIA.Client.Events.Model
{
    public enum EventOrigin
    {
        Unknown = 0,
        CydatiaClient,
        Service,
        SCM,
        MapiHelper,
        Migrator,
        ProfileCreator,
        BabyCydatia
    }
}
