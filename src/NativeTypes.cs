using System.Runtime.InteropServices;

// Native structs: opaque, sized as on 64-bit Windows, and reached by byte offsets.

/// <summary>
/// A device record, 2056 bytes; stubs/ghmthid.c reads the same layout. The path is at 0 (512
/// characters), the serial number at 1024 (256 characters), the read thread at 1536, an _OVERLAPPED
/// at 1544 and the _READ_THREAD_CONTEXT at 1576.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 2056)]
internal struct _GH_MT_DEVICE
{
}

/// <summary>
/// A read thread's context, 480 bytes: a pointer to the device's path at 0, the device index as a
/// uint at 8 and the latest report from 12. For example, a record's latest report is at 1588.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 480)]
internal struct _READ_THREAD_CONTEXT
{
}

/// <summary>
/// One entry of the native device list: a pointer to the device's terminated path at 0.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct _HID_DEVICE
{
}

/// <summary>
/// A raw report, 37 bytes: the report ID at 0, five 6-byte contacts from 1 (status, id, X and Y as
/// ushorts), the contact count at 32 and the logical maximum X at 33 and Y at 35.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 37)]
internal struct GH_TOUCH_REPORT
{
}

/// <summary>
/// Normalized contacts, 48 bytes, laid out as NormalizeCoordinates describes.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 48)]
internal struct NORM_COORDINATE_DATA
{
}

/// <summary>
/// A NORM_COORDINATE_DATA at 0, then the whole steps as ints: move X at 48, move Y at 52 and zoom
/// at 56.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 60)]
internal struct GESTURE_DATA
{
}

/// <summary>
/// The gesture state: the previous sample as a NORM_COORDINATE_DATA at 0, then the running totals
/// as floats: move X at 48, move Y at 52 and zoom at 56.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 60)]
internal struct GH_GESTURE_CALCDATA
{
}

[StructLayout(LayoutKind.Sequential, Size = 32)]
internal struct _OVERLAPPED
{
}

[StructLayout(LayoutKind.Sequential, Size = 24)]
internal struct _SECURITY_ATTRIBUTES
{
}

[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct HWND__
{
}

[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct HINSTANCE__
{
}
