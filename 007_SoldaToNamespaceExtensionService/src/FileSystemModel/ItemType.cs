/*
 * Kinds of entries the namespace model tells apart, stored as one byte.
 */
namespace SoldaTo.NamespaceExtension.Services.FileSystemModel
{
    public enum ItemType : byte
    {
        Share,
        ShareStack,
        Folder,
        File,
        Root
    }
}
