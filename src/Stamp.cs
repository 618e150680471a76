namespace SelvaRen
{
	using System;
	using System.Windows.Forms;

	/// <summary>
	/// A stamp of the viewer's stamp menu.
	/// </summary>
	internal class Stamp
	{
		/// <summary>
		/// The name of the stamp.
		/// </summary>
		internal string Name { get; }

		/// <summary>
		/// The command id that selects the stamp.
		/// </summary>
		internal short Id { get; }

		private Stamp(string name, short id)
		{
			Name = name;
			Id = id;
		}

		/// <summary>
		/// Adds the items of the viewer's stamp menu to <paramref name="items"/>: each stamp as an item that
		/// holds its <see cref="Stamp"/> in its Tag and calls <paramref name="onClickHandler"/>, each sub-menu as
		/// an item with no Tag that holds its own items.
		/// </summary>
		internal static void PopulateStampMenu(WinMenuHandle stampMenu, ToolStripItemCollection items, EventHandler onClickHandler)
		{
			Populate(new WinMenu(stampMenu), items, onClickHandler);
		}

		private static void Populate(WinMenu menu, ToolStripItemCollection items, EventHandler onClickHandler)
		{
			int itemCount = menu.ItemCount;
			for (int index = 0; index < itemCount; index++)
			{
				if (menu.IsSeparator(index))
				{
					items.Add(new ToolStripSeparator());
					continue;
				}
				var item = new ToolStripMenuItem(menu.GetItemText(index));
				WinMenu subMenu = menu.GetSubMenu(index);
				if (subMenu != null)
				{
					Populate(subMenu, item.DropDownItems, onClickHandler);
				}
				else
				{
					// A WM_COMMAND carries the command id in its low 16 bits.
					item.Tag = new Stamp(item.Text, unchecked((short)menu.GetItemID(index)));
					item.Click += onClickHandler;
				}
				items.Add(item);
			}
		}
	}
}
