/*
 * Common view over shell items: wrapped server record, its kind, and parent link.
 */
using SoldaTo.NamespaceExtension.Services.FileSystemModel;

namespace SoldaTo.NamespaceExtension.Items
{
    public interface IExplorerItem
    {
        FileSystemItem Item { get; }
        ItemType Type { get; }
        IExplorerItem Parent { get; }

    }
}
