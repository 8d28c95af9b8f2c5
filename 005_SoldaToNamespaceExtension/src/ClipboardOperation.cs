/*
 * Clipboard transfer kinds; Unknown, being zero, is the default value.
 */
namespace SoldaTo.NamespaceExtension
{
    enum ClipboardOperation
    {
        Unknown,
        Copy,
        Cut
    }
}
