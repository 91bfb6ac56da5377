/*
 * Drives the device functions against fake devices: each device is a temp folder named by its
 * serial, holding files named for its collections, and GH_HID_DEVICES points detection at their
 * root. Devices builds the folders and resets the shared records and message list, Touch appends a
 * 37-byte report to a device's collection 0, and Window logs each posted message with the first
 * contact's X read back from the record. Each test calls Devices first, then Detect, and connects
 * before it expects any messages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Xunit;

public unsafe class DeviceTests
{
	delegate void WndProc(IntPtr window, uint message, uint wParam, int lParam);

	// Each message as (device index, X of the first contact in that device's record).
	static readonly List<(uint, int)> Heard = new List<(uint, int)>();
	static byte* Records;
	/// <summary>
	/// The first contact's X is at byte 3 of a report, and a record's latest report is at 1588, so
	/// device 1's X is read at 2056 + 1591.
	/// </summary>
	static readonly WndProc Window = (w, m, i, n) =>
	{
		lock (Heard)
			Heard.Add((i, *(ushort*)(Records + i * 2056 + 1588 + 3)));
	};

	// Device folders with collections 0 and 1 (only 1 where the serial ends in '-'), and zeroed records.
	static string Devices(params string[] serials)
	{
		var root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
		foreach (var s in serials)
		{
			Directory.CreateDirectory(Path.Combine(root, s));
			File.WriteAllBytes(Path.Combine(root, s, "1"), new byte[0]);
			if (!s.EndsWith("-"))
				File.WriteAllBytes(Path.Combine(root, s, "0"), new byte[0]);
		}
		Environment.SetEnvironmentVariable("GH_HID_DEVICES", root);
		// A fresh pinned block for three records; Window reads Records when it is called, so it
		// follows the new block.
		Records = (byte*)GCHandle.Alloc(new byte[3 * 2056], GCHandleType.Pinned).AddrOfPinnedObject();
		lock (Heard)
			Heard.Clear();
		return root;
	}

	static void Touch(string root, string serial, int x)
	{
		using (var f = File.Open(Path.Combine(root, serial, "0"), FileMode.Append))
			f.Write(HelperTests.Report(x, 0), 0, 37);
	}

	static uint Detect(uint max)
	{
		uint n;
		Assert.Equal(0, Module1.MXDetectGhMtDevices((_GH_MT_DEVICE*)Records, max, &n));
		return n;
	}

	/// <summary>
	/// True once n messages are logged, or false after ms milliseconds.
	/// </summary>
	static bool HeardCount(int n, int ms = 5000) => SpinWait.SpinUntil(() => { lock (Heard) return Heard.Count >= n; }, ms);

	[Fact]
	public void DetectFillsPathsAndSerialNumbersUpToTheMaximum()
	{
		var root = Devices("B2", "A1");
		// A1 lands in record 0 although B2 was created first.
		Assert.Equal(2u, Detect(3));
		Assert.Equal(Path.Combine(root, "A1"), new string((char*)Records));
		Assert.Equal("A1", new string((char*)(Records + 1024)));
		Assert.Equal("B2", new string((char*)(Records + 2056 + 1024)));
		Assert.Equal(1u, Detect(1));
		uint n;
		Environment.SetEnvironmentVariable("GH_HID_DEVICES", root + "/none");
		Assert.NotEqual(0, Module1.MXDetectGhMtDevices((_GH_MT_DEVICE*)Records, 3, &n));
	}

	[Fact]
	public void ConnectedDevicesPostEachReportUntilDisconnected()
	{
		var root = Devices("A1", "B2");
		Touch(root, "A1", 11);
		Touch(root, "B2", 22);
		uint n;
		Assert.Equal(0, Module1.MXConnectGhMtDevices((HWND__*)Marshal.GetFunctionPointerForDelegate(Window), (_GH_MT_DEVICE*)Records, Detect(3), &n, 0x8001));
		Assert.Equal(2u, n);
		// The two reports appended before connecting can arrive in either order, hence the
		// Contains checks below.
		Assert.True(HeardCount(2));
		Touch(root, "A1", 33);
		Assert.True(HeardCount(3));
		Module1.MXDisconnectGhMtDevice((_GH_MT_DEVICE*)Records);
		Touch(root, "A1", 44);
		Module1.MXDisconnectGhMtDevices((_GH_MT_DEVICE*)Records, 2);
		Touch(root, "B2", 55);
		// After the disconnects, neither the A1 report of 44 nor the B2 report of 55 may arrive
		// within 300 ms.
		Assert.False(HeardCount(4, 300));
		lock (Heard)
		{
			Assert.Contains((0u, 11), Heard);
			Assert.Contains((1u, 22), Heard);
			Assert.Equal((0u, 33), Heard[2]);
		}
	}

	[Fact]
	public void ConnectStopsAtADeviceWithoutCollectionZero()
	{
		Devices("A1", "B2-", "C3");
		uint n;
		Assert.NotEqual(0, Module1.MXConnectGhMtDevices((HWND__*)Marshal.GetFunctionPointerForDelegate(Window), (_GH_MT_DEVICE*)Records, Detect(3), &n, 0x8001));
		// B2- lacks collection 0, so connect fails there with only A1 connected; the cleanup then
		// disconnects all three records.
		Assert.Equal(1u, n);
		Module1.MXDisconnectGhMtDevices((_GH_MT_DEVICE*)Records, 3);
	}

	[Fact]
	public void WriteAppendsToTheCollectionFile()
	{
		var root = Devices("A1");
		Detect(1);
		uint n = 0;
		fixed (byte* m = new byte[] { 5, 6, 7 })
		{
			// Passing 1 fails and passing 2 succeeds, and the three bytes end up in the device's
			// file named 1, with n set to 3.
			Assert.NotEqual(0, Module1.MXWriteToGhMtDevice((_GH_MT_DEVICE*)Records, 1, m, 3, &n));
			Assert.Equal(0, Module1.MXWriteToGhMtDevice((_GH_MT_DEVICE*)Records, 2, m, 3, &n));
		}
		Assert.Equal(3u, n);
		Assert.Equal(new byte[] { 5, 6, 7 }, File.ReadAllBytes(Path.Combine(root, "A1", "1")));
	}
}
