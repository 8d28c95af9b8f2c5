/*
 * Writes shell items to a binary stream and reads them back as new shell items, through extension
 * methods on BinaryWriter and BinaryReader. Each record starts with a version byte and an
 * item-type byte. The remaining fields follow in a fixed order that Serialize and Deserialize must
 * keep identical. Deserialize hands the rebuilt record to ItemFactory, so the type byte selects
 * the wrapper class.
 */
using System;
using System.IO;
using LogicNP.EZNamespaceExtensions;
using SoldaTo.Client.Windows.Desktop.Models;
using SoldaTo.NamespaceExtension.Items;
using SoldaTo.NamespaceExtension.Services.FileSystemModel;

namespace SoldaTo.NamespaceExtension.Infrastructure
{
    internal static class ItemSerializer
    {
        internal static NSEItem Deserialize(this BinaryReader reader)
        {
            // Version 1 records carry a single string after the type byte; versions 2 and 3 take
            // the full field layout below.
            byte version = reader.ReadByte();
            var wideStringsAreFsi = version != 3;
            var itemType = (ItemType)reader.ReadByte();
            FileSystemItem item = null;
            if (wideStringsAreFsi && version == 1)
            {
                item = new FileSystemItem(reader.ReadString(), itemType, null, null);
            }
            else
            {
                FileSystemInfoEx fsi = new FileSystemInfoEx();
                fsi.Extension = reader.ReadString();
                fsi.Name = reader.ReadString();
                // FromBinary pairs with the ToBinary values written by Serialize, which keep the
                // DateTime kind.
                fsi.CreationTimeUtc = DateTime.FromBinary(reader.ReadInt64());
                fsi.LastWriteTimeUtc = DateTime.FromBinary(reader.ReadInt64());
                fsi.FullPathReal = reader.ReadString();
                fsi.FullName = reader.ReadString();
                fsi.Attributes = (FileAttributes)reader.ReadInt32();
                fsi.IsFolder = reader.ReadBoolean();
                fsi.XmlLocks = reader.ReadString();
                fsi.XmlProperties = reader.ReadString();
                fsi.OfficeFileOpenedDirectly = reader.ReadBoolean();
                fsi.Exists = reader.ReadBoolean();
                fsi.Length = reader.ReadInt64();
                fsi.IsFile = reader.ReadBoolean();
                fsi.IsLocked = reader.ReadBoolean();
                fsi.WopiEditUrl = reader.ReadString();
                var tag = reader.ReadString();
                // Children are stored as one CRLF-joined string; an empty list comes back as an
                // array holding one empty string.
                var children = reader.ReadString().Split(new[] { "\r\n" }, StringSplitOptions.None);

                item = new FileSystemItem(fsi, itemType, tag, children);
            }

            return ItemFactory.Create(item);
        }

        internal static void Serialize(this BinaryWriter writer, NSEItem item)
        {
            var explorerItem = (IExplorerItem)item;

            // Serialize always writes version 3, so new records always take Deserialize's
            // full-layout branch.
            writer.Write((byte)3); //current version
            writer.Write((byte)explorerItem.Type);
            // BinaryWriter.Write(string) throws on null, so optional strings are written as empty
            // and read back as "" rather than null.
            writer.Write(explorerItem.Item.Info.Extension ?? "");
            writer.Write(explorerItem.Item.Info.Name);
            writer.Write(explorerItem.Item.Info.CreationTimeUtc.ToBinary());
            writer.Write(explorerItem.Item.Info.LastWriteTimeUtc.ToBinary());
            writer.Write(explorerItem.Item.Info.FullPathReal ?? "");
            writer.Write(explorerItem.Item.Info.FullName);
            writer.Write((int)explorerItem.Item.Info.Attributes);
            writer.Write(explorerItem.Item.Info.IsFolder);
            writer.Write(explorerItem.Item.Info.XmlLocks ?? "");
            writer.Write(explorerItem.Item.Info.XmlProperties ?? "");
            writer.Write(explorerItem.Item.Info.OfficeFileOpenedDirectly);
            writer.Write(explorerItem.Item.Info.Exists);
            writer.Write(explorerItem.Item.Info.Length);
            writer.Write(explorerItem.Item.Info.IsFile);
            writer.Write(explorerItem.Item.Info.IsLocked);
            writer.Write(explorerItem.Item.Info.WopiEditUrl ?? "");
            writer.Write(explorerItem.Item.Tag ?? "");
            writer.Write(string.Join("\r\n", explorerItem.Item.Children));
        }
    }
}
