/*
 * Kinds of request passed to GetNewSampleInstance: folder, item, attachment and batch operations,
 * plus Other.
 */
namespace GALLANIX.RALDEZO.Common.Performance
{
    public enum RequestType
    {
        ListFolders,
        GetFolder,
        CreateFolder,
        DeleteFolder,
        GetBatch,
        GetItem,
        GetAttachment,
        CreateItem,
        CreateAttachment,
        DeleteItem,
        UpdateItem,
        MoveItem,
        Other,
        /// <summary>
        /// Values are implicit, so ForwardItem is 13 and comes after Other at 12.
        /// </summary>
        ForwardItem
    }
}
