/*
 * Wraps one share as a drop-target folder, with its file handling inherited from
 * ExplorerFileContainerBase. It overrides only sorting, icon and attributes, and reports no
 * parent.
 */
using System;
using System.IO;
using LogicNP.EZNamespaceExtensions;
using SoldaTo.NamespaceExtension.Services.FileSystemModel;

namespace SoldaTo.NamespaceExtension.Items
{
	internal class ExplorerShare : ExplorerFileContainerBase, IExplorerItem
	{
		public ExplorerShare(FileSystemItem share) : base(share)
		{
		}

		public override int CompareTo(NSEItem otherItem, ShellColumn column)
		{
			// Only the first column sorts, by display name ignoring case; every other column
			// compares as equal.
			if (column.Index == 0)
			{
				return string.Compare(GetDisplayName(), otherItem.GetDisplayName(), StringComparison.OrdinalIgnoreCase);
			}

			return 0;
		}

		public override void GetIconFileAndIndex(GetIconFileAndIndexEventArgs e)
		{
			e.IconExtractMode = IconExtractMode.ViaIconHandler;
			e.IconFile = Path.Combine(Environment.SystemDirectory, "imageres.dll");
			e.IconIndex = -33;
		}

		protected override NSEItemAttributes GetAttributesImpl()
		{
			return NSEItemAttributes.Folder | NSEItemAttributes.DropTarget;
		}

		public override IExplorerItem Parent => null;
	}
}
