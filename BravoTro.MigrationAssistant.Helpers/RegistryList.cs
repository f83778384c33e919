/*
 * A List of RegistryEntry items with no members of its own.
 */
using System.Collections.Generic;

namespace BravoTro.MigrationAssistant.Helpers
{
    public class RegistryList : List<RegistryEntry>
    {}
}
