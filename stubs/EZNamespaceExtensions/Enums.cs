// Stand-in for the LogicNP EZNamespaceExtensions library (see NSEItem.cs): its enumerations, with the
// values of the matching Windows shell constants. The extension uses two naming styles (the Windows
// names and the library's own), so both stand here with the same values.
using System;

namespace LogicNP.EZNamespaceExtensions
{
    [Flags]
    public enum NSEItemAttributes : uint
    {
        SFGAO_CANCOPY = 0x1,
        SFGAO_CANMOVE = 0x2,
        SFGAO_CANRENAME = 0x10,
        SFGAO_CANDELETE = 0x20,
        SFGAO_DROPTARGET = 0x100,
        SFGAO_ENCRYPTED = 0x2000,
        SFGAO_READONLY = 0x40000,
        SFGAO_HIDDEN = 0x80000,
        SFGAO_COMPRESSED = 0x4000000,
        SFGAO_BROWSABLE = 0x8000000,
        SFGAO_FOLDER = 0x20000000,
        SFGAO_HASSUBFOLDER = 0x80000000,

        DropTarget = SFGAO_DROPTARGET,
        Browsable = SFGAO_BROWSABLE,
        Folder = SFGAO_FOLDER,
        HasSubFolder = SFGAO_HASSUBFOLDER
    }

    [Flags]
    public enum DisplayNameFlags
    {
        SIGDN_FORPARSING = 0x8000,
        ForParsing = SIGDN_FORPARSING
    }

    [Flags]
    public enum ChildrenType
    {
        Folders = 0x20,
        NonFolders = 0x40
    }

    [Flags]
    public enum NSEItemChildrenType
    {
        Folders = ChildrenType.Folders,
        NonFolders = ChildrenType.NonFolders
    }

    public enum NSETarget
    {
        Pidl
    }

    public enum IconExtractMode
    {
        File,
        System,
        ViaIconHandler
    }

    [Flags]
    public enum GetSystemIconIndexFlags
    {
        None = 0
    }
}
