/*
 * Four shared label strings: name, type, date modified and size.
 */
namespace SoldaTo.NamespaceExtension
{
    static class ColumnNames
    {
        public const string Name = "Name";
        public const string Type = "Type";
        public const string DateModified = "Date Modified";
        public const string Size = "Size";
    }
}
