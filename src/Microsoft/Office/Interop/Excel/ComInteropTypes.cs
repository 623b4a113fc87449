/*
 * Declares the COM interfaces used to drive Excel through dispatch calls. The application's
 * Workbooks collection hands out a Workbook through Add. That workbook's ActiveSheet comes back as
 * a plain IDispatch object, which must be cast to _Worksheet before its Cells range can be
 * indexed. Each member carries the DispId Excel expects, so calls are routed by those numbers
 * rather than by member names. TypeIdentifier with the fixed Guid values lets the runtime treat
 * these interfaces as equivalent to the same-named Excel interop types.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Excel
{
	[ComImport]
	[TypeIdentifier]
	[Guid("000208DB-0000-0000-C000-000000000046")]
	[DefaultMember("_Default")]
	public interface Workbooks : IEnumerable
	{
		/// <summary>
		/// LCIDConversion(1) makes the marshaler pass the caller's locale ID as an extra COM
		/// argument at position 1, right after Template.
		/// </summary>
		[LCIDConversion(1)]
		[DispId(181)]
		[MethodImpl(MethodImplOptions.InternalCall)]
		[return: MarshalAs(UnmanagedType.Interface)]
		Workbook Add([Optional][In][MarshalAs(UnmanagedType.Struct)] object Template);
	}

    [ComImport]
    [TypeIdentifier]
    [Guid("00024449-0000-0000-C000-000000000046")]
    public interface WebOptions
    {
        [DispId(1822)]
        Microsoft.Office.Core.MsoEncoding Encoding
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(1822)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall)]
            [param: In]
            [DispId(1822)]
            set;
        }
    }

	[ComImport]
	[TypeIdentifier]
	[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	[Guid("00020846-0000-0000-C000-000000000046")]
	public interface Range : IEnumerable
	{
		[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
		[DispId(237)]
		[return: MarshalAs(UnmanagedType.Struct)]
		object AutoFit();

		/// <summary>
		/// Columns returns another Range, so AutoFit can be called on it to size those columns to
		/// their contents.
		/// </summary>
		[DispId(241)]
		Range Columns
		{
			[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
			[DispId(241)]
			[return: MarshalAs(UnmanagedType.Interface)]
			get;
		}

		/// <summary>
		/// DispId 0 makes this the default property, so Cells[row, column] reads or writes one
		/// cell; both indices travel as VARIANTs, e.g. Cells[1, 2] addresses row 1, column B.
		/// </summary>
		[IndexerName("_Default")]
		[DispId(0)]
		object this[[In][Optional][MarshalAs(UnmanagedType.Struct)] object RowIndex, [In][Optional][MarshalAs(UnmanagedType.Struct)] object ColumnIndex]
		{
			[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
			[DispId(0)]
			[return: MarshalAs(UnmanagedType.Struct)]
			get;
			[MethodImpl(MethodImplOptions.PreserveSig | MethodImplOptions.InternalCall)]
			[DispId(0)]
			[param: In]
			[param: Optional]
			[param: MarshalAs(UnmanagedType.Struct)]
			set;
		}
	}

	[ComImport]
	[TypeIdentifier]
	[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	[Guid("000208D5-0000-0000-C000-000000000046")]
	public interface _Application
	{
		[DispId(572)]
		Workbooks Workbooks
		{
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(572)]
			[return: MarshalAs(UnmanagedType.Interface)]
			get;
		}

		/// <summary>
		/// Setting DisplayAlerts to false suppresses Excel's prompts, such as the overwrite
		/// question a SaveAs onto an existing file would raise.
		/// </summary>
		[DispId(343)]
		bool DisplayAlerts
		{
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(343)]
			get;
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(343)]
			[param: In]
			set;
		}

		/// <summary>
		/// Quit shuts down the Excel application; unsaved workbooks can trigger a prompt unless
		/// DisplayAlerts is false.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(302)]
		void Quit();
	}

	/// <summary>
	/// Declared under the workbook's interface ID, _Workbook, and dispatch-only like Range.
	/// </summary>
	[ComImport]
	[TypeIdentifier]
	[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	[Guid("000208DA-0000-0000-C000-000000000046")]
	public interface Workbook
	{
		/// <summary>
		/// Typed as object with IDispatch marshaling, so callers must cast the result to _Worksheet
		/// to reach Cells.
		/// </summary>
		[DispId(307)]
		object ActiveSheet
		{
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(307)]
			[return: MarshalAs(UnmanagedType.IDispatch)]
			get;
		}

		/// <summary>
		/// Setting the Encoding on these options chooses the character encoding Excel uses when the
		/// workbook is saved as a web page.
		/// </summary>
		[DispId(1820)]
		WebOptions WebOptions
		{
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(1820)]
			[return: MarshalAs(UnmanagedType.Interface)]
			get;
		}

		/// <summary>
		/// Only the Filename argument is declared, so every other SaveAs option keeps Excel's
		/// default.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(1925)]
		void SaveAs([Optional][In][MarshalAs(UnmanagedType.Struct)] object Filename);

		[MethodImpl(MethodImplOptions.InternalCall)]
		[DispId(277)]
		void Close();
	}

	[ComImport]
	[TypeIdentifier]
	[InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
	[Guid("000208D8-0000-0000-C000-000000000046")]
	public interface _Worksheet
	{
		[DispId(238)]
		Range Cells
		{
			[MethodImpl(MethodImplOptions.InternalCall)]
			[DispId(238)]
			[return: MarshalAs(UnmanagedType.Interface)]
			get;
		}
	}
}

namespace Microsoft.Office.Core
{
	/// <summary>
	/// TypeIdentifier names the Office type library and the type, so this enum is matched to
	/// Office's MsoEncoding across assemblies.
	/// </summary>
	[TypeIdentifier("2DF8D04C-5BFA-101B-BDE5-00AA0044DE52", "Microsoft.Office.Core.MsoEncoding")]
	public enum MsoEncoding
	{
		/// <summary>
		/// 65001 is the Windows code page number for UTF-8; it is the enum's sole member.
		/// </summary>
		msoEncodingUTF8 = 65001
	}
}
