/*
 * Represents a remote folder as a shell item: a drop target that can be copied, moved, renamed and
 * deleted, plus its mapped file attributes. It sorts before files and by name, takes a fixed
 * Shell32.dll icon, and reports the shell parent folder as its Parent.
 */
using System.IO;
using LogicNP.EZNamespaceExtensions;
using SoldaTo.NamespaceExtension.Services.FileSystemModel;
using static LogicNP.EZNamespaceExtensions.NSEItemAttributes;
using static System.Environment;
using static System.IO.Path;

namespace SoldaTo.NamespaceExtension.Items
{
    class ExplorerFolder : ExplorerFileContainerBase, IExplorerItem
    {
        public ExplorerFolder( FileSystemItem folder )
            : base( folder )
        {
        }


        protected override NSEItemAttributes GetAttributesImpl()
        {
            var attrs = NSEItemAttributes.SFGAO_DROPTARGET |
                         NSEItemAttributes.SFGAO_FOLDER |
                         NSEItemAttributes.SFGAO_CANCOPY |
                         NSEItemAttributes.SFGAO_CANMOVE |
                         NSEItemAttributes.SFGAO_CANRENAME |
                         NSEItemAttributes.SFGAO_CANDELETE;

            var fileAttrs = ExtensionUtils.ConvertFileAttributes(Item.Info.Attributes);

            return attrs | fileAttrs;
        }

        public override int CompareTo( NSEItem otherItem, ShellColumn column )
        {
            // Folders always precede files, mirroring ExplorerFile returning 1 against a folder.
            if( otherItem is ExplorerFile )
                return -1;

            switch( column.Index )
            {
            case 0:
                return string.Compare(GetDisplayName(), otherItem.GetDisplayName(), System.StringComparison.OrdinalIgnoreCase);
            default:
                return 0;
            }
        }

        public override void GetIconFileAndIndex( GetIconFileAndIndexEventArgs e )
        {
            e.IconExtractMode = IconExtractMode.File;
            e.IconFile = Combine( SystemDirectory, "Shell32.dll" );
            // A negative index selects an icon by resource identifier rather than by position,
            // here identifier 5.
            e.IconIndex = -5;
        }

        public override IExplorerItem Parent
        {
            get { return (IExplorerItem)ParentFolder; }
        }
    }
}
