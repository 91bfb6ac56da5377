/*
 * Tests the module's helpers one at a time: the bounded string copy, length and format functions
 * with their result codes, coordinate normalization, the dead zone, step accumulation and MXAdd.
 * Report builds the 37-byte raw reports that the gesture and device tests also use.
 */
using Xunit;

public unsafe class HelperTests
{
	const int E_INVALIDARG = -2147024809, INSUFFICIENT = -2147024774;

	// A report with one contact per (X, Y) pair, ids 1, 2, ... and a logical maximum of 1000.
	internal static byte[] Report(params int[] xy)
	{
		var r = new byte[37];
		r[32] = (byte)(xy.Length / 2);
		// 1000 is stored little-endian as the logical maximum for both X and Y, at 33 and 35.
		r[33] = r[35] = 1000 & 255;
		r[34] = r[36] = 1000 >> 8;
		for (int i = 0; i < xy.Length / 2; i++)
			fixed (byte* c = &r[6 * i])
			{
				// Contact i's id, X and Y land at 6i + 2, 6i + 3 and 6i + 5.
				c[2] = (byte)(i + 1);
				*(ushort*)(c + 3) = (ushort)xy[2 * i];
				*(ushort*)(c + 5) = (ushort)xy[2 * i + 1];
			}
		return r;
	}

	[Fact]
	public void BoundedStringsCopyCountAndCheck()
	{
		char* d = stackalloc char[8];
		fixed (char* s = "abcdef")
		{
			Assert.Equal(0, Module1.StringCbCopyW(d, 16, s));
			Assert.Equal("abcdef", new string(d));
			// 9 bytes hold only four chars, so three are copied plus a terminator; 1 byte holds
			// none, which is an invalid argument.
			Assert.Equal(INSUFFICIENT, Module1.StringCbCopyW(d, 9, s));
			Assert.Equal("abc", new string(d));
			Assert.Equal(E_INVALIDARG, Module1.StringCbCopyW(d, 1, s));
			uint n = 9;
			Assert.Equal(0, Module1.StringLengthW(s, 10, &n));
			Assert.Equal(6u, n);
			// With no terminator within six chars, the call fails and zeroes the length.
			Assert.Equal(E_INVALIDARG, Module1.StringLengthW(s, 6, &n));
			Assert.Equal(0u, n);
		}
		Assert.Equal(0, Module1.ValidateStringDestW(d, 5, 5));
		Assert.Equal(E_INVALIDARG, Module1.ValidateStringDestW(d, 0, 5));
		Assert.Equal(E_INVALIDARG, Module1.ValidateStringDestW(d, 6, 5));
	}

	/// <summary>
	/// The full result needs nine chars with its terminator, so 12 and 9 fit; with 8 it is cut to
	/// seven chars and reported as insufficient.
	/// </summary>
	[Theory]
	[InlineData(12, 0, "ab:z2a%7", 8)]
	[InlineData(9, 0, "ab:z2a%7", 8)]
	[InlineData(8, INSUFFICIENT, "ab:z2a%", 7)]
	public void FormatStringWFitsFillsOrCuts(int cchDest, int result, string text, int length)
	{
		char* d = stackalloc char[12];
		// Arguments are packed in 8-byte slots for "%s:%c%x%%%u": a string pointer, a char and two
		// integers, with 42 printed in hex as 2a.
		long* args = stackalloc long[4];
		fixed (char* s = "ab", f = "%s:%c%x%%%u")
		{
			args[0] = (long)s;
			args[1] = 'z';
			args[2] = 42;
			args[3] = 7;
			uint n;
			Assert.Equal(result, Module1.FormatStringW(d, (uint)cchDest, &n, f, (sbyte*)args));
			Assert.Equal(text, new string(d));
			Assert.Equal((uint)length, n);
		}
	}

	[Fact]
	public void NormalizeCoordinatesTakesFractionsAndClampsTheCount()
	{
		var r = Report(250, 500, 1000, 0);
		NORM_COORDINATE_DATA c;
		byte* p = (byte*)&c;
		fixed (byte* q = r)
		{
			Module1.NormalizeCoordinates((GH_TOUCH_REPORT*)q, &c);
			Assert.Equal(new byte[] { 2, 1, 2 }, new[] { p[0], p[1], p[2] });
			Assert.Equal(new[] { 0.25f, 0.5f, 1f, 0f }, new[] { *(float*)(p + 8), *(float*)(p + 12), *(float*)(p + 16), *(float*)(p + 20) });
			// A count of 9 is clamped to the five contacts a report holds.
			q[32] = 9;
			Module1.NormalizeCoordinates((GH_TOUCH_REPORT*)q, &c);
			Assert.Equal(5, p[0]);
		}
	}

	[Fact]
	public void DeadZoneAndWholeSteps()
	{
		float f = 9;
		// Below the zone a value becomes 0 and 0 is returned; a value of the zone's size or more
		// passes unchanged and 1 is returned.
		Assert.Equal(0, Module1.ApplyDeadZone(0.5f, 1, &f));
		Assert.Equal(0f, f);
		Assert.Equal(1, Module1.ApplyDeadZone(-1, 1, &f));
		Assert.Equal(-1f, f);
		float total = 7;
		int steps;
		// 7 + 25 = 32 gives three whole steps of 10 and keeps 2; 2 - 14 = -12 gives -1 and keeps
		// -2; -2 - 5 = -7 gives no step and returns 0.
		Assert.Equal(1, Module1.AccumulateThreshold(25, 10, &total, &steps));
		Assert.Equal((3, 2f), (steps, total));
		Assert.Equal(1, Module1.AccumulateThreshold(-14, 10, &total, &steps));
		Assert.Equal((-1, -2f), (steps, total));
		Assert.Equal(0, Module1.AccumulateThreshold(-5, 10, &total, &steps));
		Assert.Equal((0, -7f), (steps, total));
	}

	[Fact]
	public void MXAddAdds()
	{
		Assert.Equal(3.75, Module1.MXAdd(1.5, 2.25));
	}
}
