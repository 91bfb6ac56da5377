// The example: a touch application's window code, run against the devices in GH_HID_DEVICES.
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

unsafe static class Program
{
	delegate void WndProc(IntPtr window, uint message, uint wParam, int lParam);

	/// <summary>
	/// Eight 2056-byte device records in one pinned array, so native read threads can write reports
	/// into it at a fixed address; record i starts at i * 2056.
	/// </summary>
	static readonly byte* Records = (byte*)GCHandle.Alloc(new byte[8 * 2056], GCHandleType.Pinned).AddrOfPinnedObject();
	static readonly GH_GESTURE_CALCDATA[] States = new GH_GESTURE_CALCDATA[8];
	static readonly bool[] Heard = new bool[8];
	/// <summary>
	/// The static field keeps the delegate alive while native code calls through its function
	/// pointer.
	/// </summary>
	static readonly WndProc Window = OnReport;
	/// <summary>
	/// Tick count of the latest report, from which Main's wait measures the quiet time.
	/// </summary>
	static int last;

	// Each device keeps its own gesture state; the latest report is at 1588 in its record.
	static void OnReport(IntPtr window, uint message, uint wParam, int lParam)
	{
		// The module holds one current gesture state, so this device's copy is loaded before the
		// calculation and saved after it; the lock keeps two reports from interleaving between
		// load and save.
		lock (States)
			fixed (GH_GESTURE_CALCDATA* s = &States[wParam])
			{
				GESTURE_DATA g;
				byte* p = (byte*)&g;
				Module1.MXLoadGestureState(s);
				int n = Module1.MXGetGestureData((GH_TOUCH_REPORT*)(Records + wParam * 2056 + 1588), &g, 1);
				Module1.MXSaveGestureState(s);
				Console.Write($"device {wParam}:");
				for (int i = 0; i < n; i++)
					Console.Write($" contact {p[i + 1]} ({*(float*)(p + 8 + 8 * i):0.000}, {*(float*)(p + 12 + 8 * i):0.000})");
				Console.WriteLine($"; move {*(int*)(p + 48)}, {*(int*)(p + 52)}; zoom {*(int*)(p + 56)}");
				Heard[wParam] = true;
				last = Environment.TickCount;
			}
	}

	static int Main()
	{
		// The same four settings that GestureTests configures, written from index 0.
		float* settings = stackalloc float[4] { 0.005f, 0.01f, 0.005f, 0.01f };
		Module1.MXGestureConfigure(0, settings, 4);
		uint found, connected, written;
		byte r = Module1.MXDetectGhMtDevices((_GH_MT_DEVICE*)Records, 8, &found);
		if (r != 0)
		{
			Console.WriteLine($"detect failed: {r}");
			return 1;
		}
		for (uint i = 0; i < found; i++)
			Console.WriteLine($"device {i}: serial {new string((char*)(Records + i * 2056 + 1024))}, path {new string((char*)(Records + i * 2056))}");
		last = Environment.TickCount;
		r = Module1.MXConnectGhMtDevices((HWND__*)Marshal.GetFunctionPointerForDelegate(Window), (_GH_MT_DEVICE*)Records, found, &connected, 0x8001);
		if (r != 0)
		{
			Console.WriteLine($"connect failed: {r}");
			// connected counts the devices that connected before the failure, and only those are
			// released.
			Module1.MXDisconnectGhMtDevices((_GH_MT_DEVICE*)Records, connected);
			return 1;
		}
		// Report 2 with the value 1 to collection 1.
		byte* report = stackalloc byte[2] { 2, 1 };
		for (uint i = 0; i < found; i++)
		{
			Module1.MXWriteToGhMtDevice((_GH_MT_DEVICE*)(Records + i * 2056), 1, report, 2, &written);
			Console.WriteLine($"device {i}: wrote {written} bytes to collection 1");
		}
		// The reports have all come when none has come for 300 ms; at most 10 s are waited.
		for (int start = Environment.TickCount; Environment.TickCount - last < 300 && Environment.TickCount - start < 10000;)
			Thread.Sleep(50);
		// Disconnecting stops the read threads from posting further reports.
		Module1.MXDisconnectGhMtDevices((_GH_MT_DEVICE*)Records, found);
		Console.WriteLine($"found {found}, connected {connected}, heard from {Heard.Count(h => h)}");
		return 0;
	}
}
