/*
 * Drives a native multi-touch HID library and turns its touch reports into gesture steps,
 * alongside imports of the Windows and C runtime functions it uses. DetectGhMtDevices fills
 * caller-owned records with each device's path at byte 0 and serial number at 1024, using the copy
 * helpers above it. ConnectGhMtDevice then puts a read thread's handle at 1536, its overlapped
 * block at 1544 and its context at 1576, and DisconnectGhMtDevice uses that same handle and
 * context to stop the thread. GetGestureData normalizes a report and compares it with the previous
 * sample kept in g_tGestureCalcData, converting moves and distance changes into steps sized by
 * g_afGestureConfig. Both globals are shared by every device, and SaveGestureState and
 * LoadGestureState swap the sample state in and out.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;

internal partial class Module1
{
	/// <summary>
	/// Reports the attached devices as a list and its length; DetectGhMtDevices treats a return of
	/// 0 as failure, and afterwards closes the devices with CloseGhHidDevices before freeing the
	/// list with FreeGhHidDeviceList.
	/// </summary>
	[DllImport("GhMtHid")]
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe byte FindKnownGhHidDevices(_HID_DEVICE** devices, uint* deviceCount);

	[DllImport("GhMtHid")]
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe void FreeGhHidDeviceList(_HID_DEVICE* devices);

	[DllImport("GhMtHid")]
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe byte GetGhHidDeviceSerialNumberString(_HID_DEVICE* device, char* buffer, uint bufferLength);

	[DllImport("GhMtHid")]
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe void CloseGhHidDevices(_HID_DEVICE* devices, uint deviceCount);

	/// <summary>
	/// The kernel32, user32 and msvcrt imports below take handles and buffers as raw pointers, so
	/// the caller keeps each one alive and releases it.
	/// </summary>
	[DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int CloseHandle(void* handle);

	[DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe void* CreateFileW(char* fileName, uint desiredAccess, uint shareMode, _SECURITY_ATTRIBUTES* securityAttributes, uint creationDisposition, uint flagsAndAttributes, void* templateFile);

	[DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern uint GetLastError();

	[DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe void* malloc(uint size);

	[DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe void* calloc(uint count, uint size);

	[DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe void free(void* memory);

	[DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe void* realloc(void* memory, uint size);

	[DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int FreeLibrary(HINSTANCE__* module);

	[DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe HINSTANCE__* LoadLibraryW(char* fileName);

	[DllImport("GhMtHid")]
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe void DisconnectGhMtDevices(_GH_MT_DEVICE* pGhMtDevice, uint dwNumDevices);

	[DllImport("GhMtHid")]
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int WriteToGhMtDevice(_GH_MT_DEVICE* pGhMtDevice, uint dwCollIndex, void* pMessage, uint dwNumBytes, uint* pdwBytesWritten);

	/// <summary>
	/// ConnectGhMtDevice treats a null return as failure; the handle written through threadHandle
	/// is what DisconnectGhMtDevice later passes to CloseReadThread along with the same context.
	/// </summary>
	[DllImport("GhMtHid")]
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe void* CreateReadThread(HWND__* window, void** threadHandle, _OVERLAPPED* overlapped, _READ_THREAD_CONTEXT* context, uint collectionIndex, uint reportLength, uint message, uint flags);

	[DllImport("GhMtHid")]
	[MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe void CloseReadThread(void* threadHandle, _READ_THREAD_CONTEXT* context);

	[DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern void ExitThread(uint exitCode);

	[DllImport("user32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int PostMessageW(HWND__* window, uint message, uint wParam, int lParam);

	[DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int TerminateThread(void* thread, uint exitCode);

	[DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int SetEvent(void* eventHandle);

	[DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int WriteFile(void* file, void* buffer, uint bytesToWrite, uint* bytesWritten, _OVERLAPPED* overlapped);

	[DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int ResetEvent(void* eventHandle);

	[DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int GetOverlappedResult(void* file, _OVERLAPPED* overlapped, uint* bytesTransferred, int wait);

	[DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe uint WaitForSingleObject(void* handle, uint milliseconds);

	[DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int ReadFile(void* file, void* buffer, uint bytesToRead, uint* bytesRead, _OVERLAPPED* overlapped);

	[DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe void* CreateEventW(_SECURITY_ATTRIBUTES* securityAttributes, int manualReset, int initialState, char* name);

	[DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe char* wcsstr(char* text, char* search);

	[DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int wcsncmp(char* first, char* second, uint count);

	/// <summary>
	/// FormatStringW relies on this returning a negative value when the output does not fit in
	/// count characters.
	/// </summary>
	[DllImport("msvcrt.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
	[MethodImpl(MethodImplOptions.Unmanaged)]
	[SuppressUnmanagedCodeSecurity]
	public static extern unsafe int _vsnwprintf(char* buffer, uint count, char* format, sbyte* argList);

	internal unsafe static int StringCbCopyW(char* pszDest, uint cbDest, char* pszSrc)
	{
		// The size is in bytes, so it becomes a count of 2-byte characters; an odd size rounds
		// down, and a size below 2 gives 0 and the error code without anything being written.
		uint cchDest = cbDest / 2u;
		int hr = 0;
		if (cchDest == 0 || cchDest > 2147483647u)
		{
			hr = -2147024809;
		}
		if (hr >= 0)
		{
			uint cchRemaining = cchDest;
			char* ptr = pszDest;
			// Together with cchRemaining, this stops the copy after 2147483646 characters.
			// cchExtra + cchRemaining equals 2147483646 minus the number of characters copied so far.
			uint cchExtra = 2147483646u - cchDest;
			// The source is read through its byte distance from the destination, so one pointer
			// walks both strings.
			long cbSrcOffset = (byte*)pszSrc - (byte*)pszDest;
			while (cchRemaining != 0)
			{
				if (cchExtra + cchRemaining == 0)
				{
					break;
				}
				char ch = *(char*)((byte*)ptr + cbSrcOffset);
				if (ch == '\0')
				{
					break;
				}
				*ptr = ch;
				ptr++;
				cchRemaining--;
			}
			// The loop ran out of room before reaching a terminator, so the last slot is taken
			// back for the terminator and the text is cut. For example, cbDest 8 gives 4
			// characters, so "hello" becomes "hel" and -2147024774 is returned, while "hi" fits
			// and returns 0.
			if (cchRemaining == 0)
			{
				ptr--;
				hr = -2147024774;
			}
			*ptr = '\0';
		}
		return hr;
	}

	/// <summary>
	/// Counts characters before the terminator, looking at no more than cchMax of them. A string
	/// with no terminator among the first cchMax characters gives the error and length 0: "abc"
	/// with cchMax 4 gives 3, but with cchMax 3 it fails. pcchLength may be null.
	/// </summary>
	internal unsafe static int StringLengthW(char* psz, uint cchMax, uint* pcchLength)
	{
		int hr = 0;
		uint cchMaxStart = cchMax;
		while (cchMax != 0 && *psz != '\0')
		{
			psz++;
			cchMax--;
		}
		if (cchMax == 0)
		{
			hr = -2147024809;
		}
		if (pcchLength != null)
		{
			if (hr >= 0)
			{
				*pcchLength = cchMaxStart - cchMax;
			}
			else
			{
				*pcchLength = 0;
			}
		}
		return hr;
	}

	/// <summary>
	/// Checks only the count: 0, or more than cchMax, fails. pszDest is not read.
	/// </summary>
	internal unsafe static int ValidateStringDestW(char* pszDest, uint cchDest, uint cchMax)
	{
		int result = 0;
		if (cchDest == 0 || cchDest > cchMax)
		{
			result = -2147024809;
		}
		return result;
	}

	/// <summary>
	/// Formats into pszDest, holding one slot back for the terminator, and reports the length
	/// without it.
	/// </summary>
	internal unsafe static int FormatStringW(char* pszDest, uint cchDest, uint* pcchNewDestLength, char* pszFormat, sbyte* argList)
	{
		int hr = 0;
		uint cchNewDestLength;
		uint cchMax = cchDest - 1;
		int iRet = _vsnwprintf(pszDest, cchMax, pszFormat, argList);
		if (iRet >= 0 && (uint)iRet <= cchMax)
		{
			// An exact fit leaves no terminator from _vsnwprintf, so one is written in the held
			// slot. For example, cchDest 6 and "hello" give 5 characters, a terminator at index 5
			// and result 0.
			if (iRet == (int)cchMax)
			{
				pszDest[cchMax] = '\0';
				cchNewDestLength = cchMax;
			}
			else
			{
				cchNewDestLength = (uint)iRet;
			}
		}
		else
		{
			// A negative result means the output was cut at cchMax characters with no terminator.
			// For example, with cchDest 5, "hello" is left as "hell".
			pszDest[cchMax] = '\0';
			cchNewDestLength = cchMax;
			hr = -2147024774;
		}
		if (pcchNewDestLength != null)
		{
			*pcchNewDestLength = cchNewDestLength;
		}
		return hr;
	}

	/// <summary>
	/// Connects the records in order, passing each record's position as its index. It stops at the
	/// first failure and returns that code, so the count then tells how many records before it are
	/// connected.
	/// </summary>
	internal unsafe static byte ConnectGhMtDevices(HWND__* hwndDlg, _GH_MT_DEVICE* pGhMtDevice, uint dwNumDevices, uint* pdwDevicesConnected, uint dwReadThreadMessage)
	{
		*pdwDevicesConnected = 0;
		ushort usIndex = 0;
		while (usIndex < dwNumDevices)
		{
			byte result = ConnectGhMtDevice(hwndDlg, pGhMtDevice + usIndex, usIndex, dwReadThreadMessage);
			if (result != 0)
			{
				return result;
			}
			(*pdwDevicesConnected)++;
			usIndex++;
		}
		return 0;
	}

	/// <summary>
	/// Fills at most dwMaxDevices records with the path and serial number of each attached device.
	/// It returns 0, or 1 when the device list can't be had.
	/// </summary>
	internal unsafe static byte DetectGhMtDevices(_GH_MT_DEVICE* pGhMtDevice, uint dwMaxDevices, uint* pdwDevicesDetected)
	{
		_HID_DEVICE* devices;
		uint deviceCount;
		// The list is used only within this call; the records keep copies of its strings.
		if (FindKnownGhHidDevices(&devices, &deviceCount) == 0)
		{
			return 1;
		}
		// More devices than records: the first dwMaxDevices are kept. For example, 3 found with
		// dwMaxDevices 2 gives 2.
		uint count = deviceCount < dwMaxDevices ? deviceCount : dwMaxDevices;
		for (uint i = 0; i < count; i++)
		{
			// The path goes to byte 0 of the record (1024 bytes) and the serial number to 1024 (512).
			byte* record = (byte*)(pGhMtDevice + i);
			// The path is read from the first pointer field of each list entry. 1024 bytes hold
			// 512 characters, so a longer path is cut.
			StringCbCopyW((char*)record, 1024u, *(char**)(devices + i));
			GetGhHidDeviceSerialNumberString(devices + i, (char*)(record + 1024), 512u);
		}
		*pdwDevicesDetected = count;
		// All deviceCount entries are closed, including any past dwMaxDevices, before the list
		// itself is freed.
		CloseGhHidDevices(devices, deviceCount);
		FreeGhHidDeviceList(devices);
		return 0;
	}

	/// <summary>
	/// Starts the read thread of one record on collection 0, which posts dwReadThreadMessage to the
	/// window with wParam usIndex for each report. It returns 0, or 1 when the thread did not start.
	/// </summary>
	internal unsafe static byte ConnectGhMtDevice(HWND__* hwndDlg, _GH_MT_DEVICE* pGhMtDevice, ushort usIndex, uint dwReadThreadMessage)
	{
		// The context at 1576 gets the record's path at 0 and the index at 8; the thread goes to 1536.
		byte* record = (byte*)pGhMtDevice;
		*(char**)(record + 1576) = (char*)record;
		*(uint*)(record + 1584) = usIndex;
		// Each read is sizeof(GH_TOUCH_REPORT) bytes. Pointers into the record for the handle, the
		// overlapped block and the context are handed to the thread.
		if (CreateReadThread(hwndDlg, (void**)(record + 1536), (_OVERLAPPED*)(record + 1544), (_READ_THREAD_CONTEXT*)(record + 1576), 0u, (uint)sizeof(GH_TOUCH_REPORT), dwReadThreadMessage, 0u) == null)
		{
			return 1;
		}
		return 0;
	}

	/// <summary>
	/// Stops the read thread of one record, if it has one, and clears it.
	/// </summary>
	internal unsafe static void DisconnectGhMtDevice(_GH_MT_DEVICE* pGhMtDevice)
	{
		void** threadHandle = (void**)((byte*)pGhMtDevice + 1536);
		// A null handle means no thread is running; clearing the handle afterwards makes a second
		// call do nothing.
		if (*threadHandle != null)
		{
			CloseReadThread(*threadHandle, (_READ_THREAD_CONTEXT*)((byte*)pGhMtDevice + 1576));
			*threadHandle = null;
		}
	}

	/// <summary>
	/// The MX methods forward their arguments unchanged and return the callee's result.
	/// </summary>
	internal unsafe static byte MXDetectGhMtDevices(_GH_MT_DEVICE* pGhMtDevice, uint dwMaxDevices, uint* pdwDevicesDetected)
	{
		return DetectGhMtDevices(pGhMtDevice, dwMaxDevices, pdwDevicesDetected);
	}

	internal unsafe static byte MXConnectGhMtDevices(HWND__* hwndDlg, _GH_MT_DEVICE* pGhMtDevice, uint dwNumDevices, uint* pdwDevicesConnected, uint dwReadThreadMessage)
	{
		return ConnectGhMtDevices(hwndDlg, pGhMtDevice, dwNumDevices, pdwDevicesConnected, dwReadThreadMessage);
	}

	internal unsafe static void MXDisconnectGhMtDevice(_GH_MT_DEVICE* pGhMtDevice)
	{
		DisconnectGhMtDevice(pGhMtDevice);
	}

	internal unsafe static void MXDisconnectGhMtDevices(_GH_MT_DEVICE* pGhMtDevice, uint dwNumDevices)
	{
		// This call goes to the native DisconnectGhMtDevices, not to the per-record method above.
		DisconnectGhMtDevices(pGhMtDevice, dwNumDevices);
	}

	internal unsafe static int MXWriteToGhMtDevice(_GH_MT_DEVICE* pGhMtDevice, uint dwCollIndex, void* pMessage, uint dwNumBytes, uint* pdwBytesWritten)
	{
		return WriteToGhMtDevice(pGhMtDevice, dwCollIndex, pMessage, dwNumBytes, pdwBytesWritten);
	}

	internal unsafe static int MXGetGestureData(GH_TOUCH_REPORT* ptCurrentSample, GESTURE_DATA* ptGestureData, byte ucReturnMode)
	{
		return GetGestureData(ptCurrentSample, ptGestureData, ucReturnMode);
	}

	internal unsafe static byte MXGestureConfigure(ushort usIndex, void* pUserValue, ushort usCount)
	{
		return GestureConfigure(usIndex, pUserValue, usCount);
	}

	internal unsafe static void MXSaveGestureState(GH_GESTURE_CALCDATA* ptGestureCalcData)
	{
		SaveGestureState(ptGestureCalcData);
	}

	internal unsafe static void MXLoadGestureState(GH_GESTURE_CALCDATA* ptGestureCalcData)
	{
		LoadGestureState(ptGestureCalcData);
	}

	internal static double MXAdd(double a, double b)
	{
		return a + b;
	}

	/// <summary>
	/// Copies up to five contacts from a report. The count goes to byte 0, byte 2 of each contact
	/// goes to bytes 1 to 5, and its X and Y become floats at 8 + 8*i and 12 + 8*i, each divided by
	/// the report's maximum at 33 or 35. For example, X 512 with a maximum of 1024 gives 0.5. A
	/// zero maximum gives infinity or NaN, not an exception.
	/// </summary>
	internal unsafe static void NormalizeCoordinates(GH_TOUCH_REPORT* ptTouchReport, NORM_COORDINATE_DATA* ptCoordData)
	{
		byte* report = (byte*)ptTouchReport;
		byte* coords = (byte*)ptCoordData;
		byte count = report[32];
		// Contact records are 6 bytes each and lie before the count at offset 32.
		if (count > 32 / 6)
		{
			// 32 / 6 is 5, so a count of 6 or more is cut to 5. Five points end at byte 48, which
			// is where GetGestureData's results begin.
			count = 32 / 6;
		}
		coords[0] = count;
		for (byte i = 0; i < coords[0]; i++)
		{
			byte* contact = report + i * 6;
			coords[i + 1] = contact[2];
			byte* point = coords + i * 8;
			*(float*)(point + 8) = (float)((double)*(ushort*)(contact + 3) / *(ushort*)(report + 33));
			*(float*)(point + 12) = (float)((double)*(ushort*)(contact + 5) / *(ushort*)(report + 35));
		}
	}

	/// <summary>
	/// Adds fValue to the running total and reports how many whole thresholds it holds, truncated
	/// toward zero. When there is at least one, those thresholds are taken out, the remainder is
	/// kept and the result is 1. For example, with threshold 0.01, a total of 0.017 gives 1 step
	/// and leaves 0.007; -0.025 gives -2 and leaves -0.005; 0.004 gives 0 and is kept whole.
	/// </summary>
	internal unsafe static int AccumulateThreshold(float fValue, float fThreshold, float* pfCumulativeValue, int* plOutValue)
	{
		float fTotal = (float)((double)*pfCumulativeValue + fValue);
		*pfCumulativeValue = fTotal;
		int lSteps = (int)((double)fTotal / fThreshold);
		*plOutValue = lSteps;
		if (lSteps == 0)
		{
			return 0;
		}
		*pfCumulativeValue = (float)(*pfCumulativeValue - (double)(float)lSteps * fThreshold);
		return 1;
	}

	/// <summary>
	/// Values strictly between -fMinValue and fMinValue become 0 with result 0, and others pass
	/// through with result 1. With 0.005 as the minimum, 0.003 gives 0, while 0.005 itself is kept.
	/// </summary>
	internal unsafe static int ApplyDeadZone(float fValue, float fMinValue, float* pfOutValue)
	{
		int result = 0;
		if (fValue < fMinValue && fValue > 0f - fMinValue)
		{
			*pfOutValue = 0f;
		}
		else
		{
			*pfOutValue = fValue;
			result = 1;
		}
		return result;
	}

	/// <summary>
	/// The gesture settings, in the order GestureConfigure takes them: move dead zone, move step,
	/// zoom dead zone and zoom step, as fractions of the pad.
	/// </summary>
	internal static float[] g_afGestureConfig = new float[4] { 0.005f, 0.01f, 0.005f, 0.01f };

	/// <summary>
	/// Holds the previous sample's NORM_COORDINATE_DATA at its start and the running X, Y and zoom
	/// totals as floats at 48, 52 and 56. It is one state shared by every caller and starts all
	/// zero.
	/// </summary>
	internal static GH_GESTURE_CALCDATA g_tGestureCalcData;

	/// <summary>
	/// Normalizes the report into the start of ptGestureData and returns the number of contacts.
	/// With ucReturnMode nonzero, the move of the contacts' centre and, for two contacts, the change
	/// of their distance since the previous sample become whole steps. A change in the number of
	/// contacts restarts the running totals.
	/// </summary>
	internal unsafe static int GetGestureData(GH_TOUCH_REPORT* ptCurrentSample, GESTURE_DATA* ptGestureData, byte ucReturnMode)
	{
		byte* data = (byte*)ptGestureData;
		// The normalized points fill bytes 0 to 47. The step results at 48, 52 and 56 are cleared
		// so that mode 0, a count change, or a move under one step reports 0.
		NormalizeCoordinates(ptCurrentSample, (NORM_COORDINATE_DATA*)data);
		*(int*)(data + 48) = 0;
		*(int*)(data + 52) = 0;
		*(int*)(data + 56) = 0;
		byte count = *data;
		// Mode 0 leaves the stored state alone, so the next call with a nonzero mode compares with
		// the last sample seen in a nonzero mode.
		if (ucReturnMode == 0)
		{
			return count;
		}
		// The work is done on a copy that is written back at the end.
		GH_GESTURE_CALCDATA tGestureCalcData = g_tGestureCalcData;
		byte* previous = (byte*)&tGestureCalcData;
		float* totals = (float*)(previous + 48);
		// With a different number of contacts the points can't be paired, so no steps are made;
		// the sample is still stored as the new previous one.
		if (count != *previous)
		{
			totals[0] = 0f;
			totals[1] = 0f;
			totals[2] = 0f;
		}
		else if (count != 0)
		{
			// The centre moves by the mean move of the contacts. X floats are at 8 + 8*i, Y at 12 + 8*i.
			float dx = 0f;
			float dy = 0f;
			for (int i = 0; i < count; i++)
			{
				dx += *(float*)(data + 8 + i * 8) - *(float*)(previous + 8 + i * 8);
				dy += *(float*)(data + 12 + i * 8) - *(float*)(previous + 12 + i * 8);
			}
			float fValue;
			// Each axis first passes the dead zone and then adds to its own total. For example,
			// two contacts each moving X by 0.02 give a sum of 0.04 and a mean of 0.02, which with
			// a step of 0.01 gives 2 steps at 48.
			ApplyDeadZone(dx / count, g_afGestureConfig[0], &fValue);
			AccumulateThreshold(fValue, g_afGestureConfig[1], totals, (int*)(data + 48));
			ApplyDeadZone(dy / count, g_afGestureConfig[0], &fValue);
			AccumulateThreshold(fValue, g_afGestureConfig[1], totals + 1, (int*)(data + 52));
			if (count == 2)
			{
				// Contacts moving apart give a positive change and positive zoom steps; contacts
				// moving together give negative ones.
				ApplyDeadZone(ContactDistance(data) - ContactDistance(previous), g_afGestureConfig[2], &fValue);
				AccumulateThreshold(fValue, g_afGestureConfig[3], totals + 2, (int*)(data + 56));
			}
		}
		*(NORM_COORDINATE_DATA*)previous = *(NORM_COORDINATE_DATA*)data;
		// The copy now holds this sample and the updated totals.
		g_tGestureCalcData = tGestureCalcData;
		return count;
	}

	/// <summary>
	/// The distance between the first two contacts of a NORM_COORDINATE_DATA.
	/// </summary>
	internal unsafe static float ContactDistance(byte* coords)
	{
		float* xy = (float*)(coords + 8);
		return (float)Math.Sqrt((xy[2] - xy[0]) * (xy[2] - xy[0]) + (xy[3] - xy[1]) * (xy[3] - xy[1]));
	}

	/// <summary>
	/// Sets usCount settings from the floats at pUserValue, starting at usIndex. A range past the
	/// last setting changes nothing and returns 1. For example, index 2 with count 2 sets the zoom
	/// settings.
	/// </summary>
	internal unsafe static byte GestureConfigure(ushort usIndex, void* pUserValue, ushort usCount)
	{
		// The sum is done in int, so it can't wrap. A count of 0 with an index up to 4 succeeds
		// and changes nothing, while index 3 with count 2 reaches 5 and fails.
		if (usIndex + usCount > g_afGestureConfig.Length)
		{
			return 1;
		}
		for (int i = 0; i < usCount; i++)
		{
			g_afGestureConfig[usIndex + i] = ((float*)pUserValue)[i];
		}
		return 0;
	}

	/// <summary>
	/// Copies the gesture state out, so that a caller with several devices keeps one for each.
	/// </summary>
	internal unsafe static void SaveGestureState(GH_GESTURE_CALCDATA* ptGestureCalcData)
	{
		*ptGestureCalcData = g_tGestureCalcData;
	}

	/// <summary>
	/// Replaces the shared state. Paired with SaveGestureState, it lets each device's samples
	/// continue from that device's own previous sample and totals.
	/// </summary>
	internal unsafe static void LoadGestureState(GH_GESTURE_CALCDATA* ptGestureCalcData)
	{
		g_tGestureCalcData = *ptGestureCalcData;
	}
}
