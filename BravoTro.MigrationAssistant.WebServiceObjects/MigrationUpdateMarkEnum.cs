using System;

namespace BravoTro.MigrationAssistant.WebServiceObjects
{
    /// <summary>
    /// The members rely on implicit numbering, so intermediate is 0, initial is 1, final is 2 and initialSendOnly is 3.
    /// Reordering them changes the stored values.
    /// </summary>
    [Serializable]
    public enum migrationUpdateMarkEnum
    {
        intermediate,
        initial,
        final,
        initialSendOnly
    }
}
