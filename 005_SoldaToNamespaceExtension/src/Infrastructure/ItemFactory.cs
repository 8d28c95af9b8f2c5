/*
 * Turns server FileSystemItem records into shell items by their ItemType: shares, share stacks,
 * folders and files each get their own wrapper class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LogicNP.EZNamespaceExtensions;
using SoldaTo.NamespaceExtension.Items;
using SoldaTo.NamespaceExtension.Services.FileSystemModel;

namespace SoldaTo.NamespaceExtension.Infrastructure
{
    static class ItemFactory
    {
        /// <summary>
        /// Null input returns null; any ItemType outside the four handled cases throws
        /// ArgumentException.
        /// </summary>
        internal static NSEItem Create(FileSystemItem fileSystemItem)
        {
            if (fileSystemItem == null) return null;
            switch (fileSystemItem.Type)
            {
                case ItemType.Share:
                    return new ExplorerShare(fileSystemItem);
                case ItemType.ShareStack:
                    return new ExplorerShareStack(fileSystemItem);
                case ItemType.Folder:
                    return new ExplorerFolder(fileSystemItem);
                case ItemType.File:
                    return new ExplorerFile(fileSystemItem);
                default:
                    throw new ArgumentException(
                        $"Type {fileSystemItem?.GetType()} is not supported by ItemFactory");
            }
        }

        /// <summary>
        /// Output puts all non-file items first, then files, each group in input order. For input
        /// [fileA, folderB, shareC] with both flags set, the result is [folderB, shareC, fileA].
        /// With both flags false it is empty.
        /// </summary>
        internal static NSEItem[] Create(FileSystemItem[] fileSystemItems, bool includeFolders, bool includeFiles)
        {
            List<NSEItem> children =
                new List<NSEItem>();
            if (includeFolders)
            {
                IEnumerable<NSEItem> childrenFolders = fileSystemItems.Where(fsi => fsi.Type != ItemType.File)
                    .Select(fsi => Create(fsi));
                children.AddRange(childrenFolders);
            }

            if (includeFiles)
            {
                IEnumerable<NSEItem> childrenFiles = fileSystemItems.Where(fsi => fsi.Type == ItemType.File)
                    .Select(fsi => Create(fsi));
                children.AddRange(childrenFiles);
            }

            return children.ToArray();
        }
    }
}
