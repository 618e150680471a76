using System;
using System.Runtime.InteropServices;


namespace SelvaRen
{
	/// <summary>
	/// Wraps access to a Windows menu.
	/// </summary>
	public class WinMenu
	{
		private WinMenuHandle _hMenu;

		[DllImport("user32.dll", SetLastError = true)]
		private static extern Int32 GetMenuItemCount(WinMenuHandle hMenu);

		[DllImport("user32.dll", SetLastError = true)]
		private static extern bool GetMenuItemInfoA(WinMenuHandle hMenu, Int32 item, bool byPosition, ref MenuItemInfo itemInfo);

		public WinMenu(WinMenuHandle hMenu)
		{
			_hMenu = hMenu;
		}


		public int ItemCount
		{
			get
			{
				int itemCount = GetMenuItemCount(_hMenu);
				// GetMenuItemCount returns -1 on failure, which is distinct from a valid empty
				// menu of 0 items.
				if (itemCount == -1)
				{
					Windows.LogHResult(Marshal.GetLastWin32Error(), "Failed to get count of items in menu.");
					throw new Exception("Failed to get count of items in menu.");
				}
				return itemCount;
			}
		}

		/// <summary>
		/// The item is read by position, not by command ID. An index out of range makes GetItemInfo
		/// throw.
		/// </summary>
		public bool IsSeparator(int index)
		{
			return (GetItemType(index) & MenuItemType.Separator) == MenuItemType.Separator;
		}


		/// <summary>
		/// <c>true</c> for string type items.
		/// </summary>
		/// <param name="index">Index of the item to be checked.</param>
		/// <returns><c>true</c> if the item at the specified index is a string type item, otherwise <c>false</c>.</returns>
		public bool IsString(int index)
		{
			// MFT_STRING is 0, so a string item is one with none of the other type bits set.
			return (GetItemType(index) & (MenuItemType.Bitmap | MenuItemType.Separator | MenuItemType.OwnerDraw)) == 0;
		}


		/// <summary>
		/// Gets the text of the specified menu item.
		/// </summary>
		/// <param name="index">Index of the item to get the text of.</param>
		/// <returns>The text of the menu item at the specified index.</returns>
		public string GetItemText(int index)
		{
			// First pass, with no buffer supplied, fetches only the character count. Text is read
			// in the second pass.
			MenuItemInfo info = new MenuItemInfo(MenuItemMembers.String);
			GetItemInfo(index, ref info);

			// Now we know the size of the text, reserve a string of the appropriate size and get the text.
			info.TextLength = info.RequiredTextLength;
			GetItemInfo(index, ref info);
			
			// Text is read from the marshalled string field, so on an ANSI call it comes back
			// converted. Whether trailing buffer content appears depends on marshalling.
			return info.Text;
		}


		/// <summary>
		/// Gets the menu item ID for the item at the specified index.
		/// </summary>
		/// <param name="index">The index of the item to get the ID of.</param>
		/// <returns>The menu item ID for the item at the specified index.</returns>
		public Int32 GetItemID(int index)
		{
			return GetItemInfo(MenuItemMembers.ID, index).ID;
		}


		/// <summary>
		/// Gets the checked state for the item at the specified index.
		/// </summary>
		/// <param name="index">The index of the item to get the checked state of.</param>
		/// <returns><c>true</c> if the item is checked, otherwise <c>false</c>.</returns>
		public bool GetItemChecked(int index)
		{
			return (GetItemInfo(MenuItemMembers.State, index).State & MenuItemState.Checked) == MenuItemState.Checked;
		}


		/// <summary>
		/// Gets the sub-menu associated with the specified menu item.
		/// </summary>
		/// <param name="index">The index of the item to get the sub-menu of.</param>
		/// <returns>A sub-menu object, or null if no sub-menu is associated with the specified index.</returns>
		public WinMenu GetSubMenu(int index)
		{
			MenuItemInfo info = GetItemInfo(MenuItemMembers.SubMenu, index);
			// A zero handle means the item has no submenu.
			if (info.SubMenuHandle.IsDestroyed)
				return null;

			return new WinMenu(info.SubMenuHandle);
		}


		/// <summary>
		/// Get the type for the menu item at the specified index.
		/// </summary>
		/// <param name="index">The index of the item to get the type of.</param>
		/// <returns>The type of the menu item at the specified index.</returns>
		private MenuItemType GetItemType(int index)
		{
			MenuItemInfo info = GetItemInfo(MenuItemMembers.Type, index);
			return info.ItemType;
		}


		/// <summary>
		/// Helper method to retrieve menu item info for a menu item.
		/// </summary>
		/// <param name="members">The menu item information members to be retrieved.</param>
		/// <param name="index">The index of the menu item to get the information of.</param>
		/// <returns>Information about the specified menu item.</returns>
		/// <seealso cref="WinMenu.GetItemInfo(int, ref MenuItemInfo)"/>
		private MenuItemInfo GetItemInfo(MenuItemMembers members, int index)
		{
			MenuItemInfo info = new MenuItemInfo(members);
			GetItemInfo(index, ref info);
			return info;
		}


		/// <summary>
		/// Helper method to retrieve menu item info for a menu item.
		/// </summary>
		/// <param name="index">The index of the menu item to get the information of.</param>
		/// <param name="info">The information structure to be filled.</param>
		/// <exception cref="Exception">If the GetMenuItemInfo call fails.</exception>
		private void GetItemInfo(int index, ref MenuItemInfo info)
		{
			// The ANSI entry point is used, matching the default ANSI marshalling of the string
			// field in MenuItemInfo. Items are addressed by position (true).
			if (!GetMenuItemInfoA(_hMenu, index, true, ref info))
			{
				int lastError = Marshal.GetLastWin32Error();
				string detail = String.Format("Failed to get \"{0}\" for menu item {1}", info.Members, index);
				Windows.LogHResult(lastError, detail);
				// The full detail goes only to the log. The exception message is fixed text.
				throw new Exception("Failed to get information from stamp menu.");
			}
		}
	}


	/// <summary>
	/// The field order must match the native MENUITEMINFO layout exactly, since the struct is
	/// passed by ref to GetMenuItemInfoA.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	internal struct MenuItemInfo
	{
		// MENUITEMINFO structure
		private Int32 _size;
		private MenuItemMembers _members;
		public readonly MenuItemType ItemType;
		public readonly MenuItemState State;
		public readonly Int32 ID;
		public readonly WinMenuHandle SubMenuHandle;
		private WinHandle _hbmpChecked;
		private WinHandle _hbmpUnchecked;
		private IntPtr _itemData;
		private string _typeData;
		private int _characterCount;
		private WinHandle _hbmpItem;

		public MenuItemInfo(MenuItemMembers members)
		{
			this = new MenuItemInfo();
			// cbSize must be set to the marshalled size before any call. The whole struct is reset
			// first, so every other field starts at zero.
			_size = Marshal.SizeOf(this);
			_members = members;
		}

		public int RequiredTextLength
		{
			// The native count excludes the terminating NUL, so one is added.
			get { return _characterCount + 1; }
		}

		public int TextLength
		{
			set
			{
				// Sets MIIM_STRING as well, so that the buffer in _typeData is filled on the next
				// call.
				_members |= (MenuItemMembers.Data | MenuItemMembers.String);
				_typeData = new string(' ', value+1);
				_characterCount = value;
			}
		}

		public string Text
		{
			get { return _typeData; }
		}

		public MenuItemMembers Members
		{
			get { return _members; }
		}
	}


	/// <summary>
	/// Marshalling class for VARIANT objects, which are untyped but may have
	/// a concrete type at runtime.
	/// </summary>
	/// <see cref="http://msdn.microsoft.com/en-us/library/ms221627.aspx"/>
	/// <see cref="http://msdn.microsoft.com/en-us/library/ms891322.aspx"/>
	[StructLayout(LayoutKind.Explicit, Size = 16)]
	class Variant
	{
		/// <summary>
		/// Possible values for the variant type. A variant type cannot be
		/// both a simple type and be combined with a C type (most variant
		/// types are, in fact, simple).
		/// </summary>
		/// <see cref="http://msdn.microsoft.com/en-us/library/ms221627.aspx"/>
		enum VariantType : UInt16
		{
			/// <summary>
			/// Only these VARENUM values are produced or recognised here. The enum is 16-bit to
			/// match the first field of a VARIANT.
			/// </summary>
			I4 = 0x03,
			Bool = 0x0B,
			UI2 = 0x12,
			UI4 = 0x13,
			Int = 0x16,
			UInt = 0x17
		}

		// Variants, as used by Microsoft objects, consist of a simple type
		// followed by up to six bytes of padding data followed by the type's
		// value. Only the union of the possibilities - we don't handle arrays,
		// pointers, interfaces or (most strings).
		[FieldOffset(0)]
		private VariantType variantType;

		// Only one kind of data will ever be present in this, but here we
		// take advantage of the fact that Microsoft is (usually) little-endian
		// to cast between some different representations without type casting
		// them.

		// Single byte value.
		[FieldOffset(8)]
		byte bVal;

		// VariantType.Int
		[FieldOffset(8)]
		Int32 lVal;

		// String pointer value.
		[FieldOffset(8)]
		IntPtr bstrVal;

		// VariantType.Bool
		[FieldOffset(8)]
		Int16 boolVal;
		/// <summary>
		/// VARIANT_TRUE is all bits set (-1), not 1. Native code may compare against it exactly.
		/// </summary>
		const Int16 BoolTrue = -1;
		const Int16 BoolFalse = 0;

		/// <summary>
		/// Create a Boolean variant.
		/// </summary>
		/// <param name="value">The Boolean value to record.</param>
		public Variant(bool value)
		{
			variantType = VariantType.Bool;
			// The 16-bit boolVal shares offset 8 with lVal, so only its two bytes are written.
			boolVal = value ? BoolTrue : BoolFalse;
		}

		/// <summary>
		/// Create an integer variant. Since 32-bit signed integers are the
		/// default binary type for doing anything, there is a small chance you
		/// may want to use VT_I4 instead.
		/// </summary>
		/// <param name="value">Integer value to encode.</param>
		/// <param name="useI4">Whether or not to use VT_I4.</param>
		public Variant(int value, bool useI4 = false)
		{
			// Defaults to VT_INT unless the flag asks for VT_I4. Both store the same 32 bits at
			// offset 8.
			variantType = VariantType.Int;
			if (useI4)
				variantType = VariantType.I4;
			lVal = value;
		}

		/// <summary>
		/// Create a 32-bit unsigned integer variant.
		/// </summary>
		/// <param name="value">Integer value to encode.</param>
		public Variant(UInt32 value)
		{
			variantType = VariantType.UI4;
			// The unchecked cast keeps the bits, so 0xFFFFFFFF is stored as -1 and IntValue
			// returns -1 for it.
			lVal = (Int32)value;
		}

		/// <summary>
		/// Create a 16-bit unsigned integer variant.
		/// </summary>
		/// <param name="value">Integer value to encode.</param>
		public Variant(UInt16 value)
		{
			variantType = VariantType.UI2;
			// A 16-bit value is written as 32 bits, so the upper bytes are zeroed, for example
			// 65535 reads back as 65535.
			lVal = (Int32)value;
		}

		/// <summary>
		/// Get whether the variant is a Boolean.
		/// </summary>
		public bool IsBool
		{
			get { return (variantType == VariantType.Bool); }
		}

		/// <summary>
		/// Get the Boolean value of this variant.
		/// </summary>
		public bool BoolValue
		{
			get
			{
				// Any non-zero value counts as true here, although ToString reports values other
				// than 0 and -1 as "invalid".
				return (boolVal != 0);
			}
		}

		/// <summary>
		/// Get the (signed) integer value of this variant. > This may not be
		/// the integer value you intended to get. If you requested a 16-bit
		/// unsigned integer, the lower 32-bits of the value may not have their
		/// sign extended by all code.
		/// </summary>
		public int IntValue
		{
			get
			{
				// This reads the 32 bits at offset 8 whatever the variant type is. For a Bool it
				// also includes whatever is in the two bytes past boolVal.
				return lVal;
			}
		}

		/// <summary>
		/// Return a human-readable string-ish representation of this variant.
		/// </summary>
		/// <returns>The string representation.</returns>
		public override string ToString()
		{
			switch (variantType)
			{
			case VariantType.Bool:
				switch (boolVal)
				{
					case BoolTrue: return "true";
					case BoolFalse: return "false";
				}
				return "invalid";
			case VariantType.I4:
			case VariantType.Int:
				return String.Format("{0} ({1})", lVal, variantType);
			case VariantType.UInt:
			case VariantType.UI2:
			case VariantType.UI4:
				// Unsigned types are reinterpreted for printing, so the stored value -1 prints as
				// 4294967295.
				return String.Format("{0} ({1})", (UInt32)lVal, variantType);
			}
			return base.ToString();
		}
	}
} // End of SelvaRen namespace.
