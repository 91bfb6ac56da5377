/*
 * Checks the gesture calculation against one module-wide state: the constructor, run anew for each
 * test, loads a zeroed state and reapplies the four default settings. Steps feeds one report in
 * mode 1 and reads back the contact count and the move and zoom steps at bytes 48, 52 and 56. With
 * a logical maximum of 1000, an X change of 35 is a move of 0.035.
 */
using Xunit;

public unsafe class GestureTests
{
	public GestureTests()
	{
		GH_GESTURE_CALCDATA s = default;
		Module1.MXLoadGestureState(&s);
		float* f = stackalloc float[4] { 0.005f, 0.01f, 0.005f, 0.01f };
		Assert.Equal(0, Module1.MXGestureConfigure(0, f, 4));
	}

	// The contact count, then the move X, move Y and zoom steps.
	static int[] Steps(byte[] report, byte mode = 1)
	{
		GESTURE_DATA g;
		int* p = (int*)&g;
		fixed (byte* r = report)
			return new[] { Module1.MXGetGestureData((GH_TOUCH_REPORT*)r, &g, mode), p[12], p[13], p[14] };
	}

	[Fact]
	public void AMoveGivesStepsWithItsSign()
	{
		Assert.Equal(new[] { 1, 0, 0, 0 }, Steps(HelperTests.Report(100, 500)));
		// From 100 to 135 the move is 0.035: three steps of 0.01 with 0.005 kept; going back to 65
		// adds -0.07 for -0.065, so -6.
		Assert.Equal(new[] { 1, 3, 0, 0 }, Steps(HelperTests.Report(135, 500)));
		Assert.Equal(new[] { 1, -6, 0, 0 }, Steps(HelperTests.Report(65, 500)));
	}

	[Fact]
	public void TwoContactsSpreadingApartGiveZoomSteps()
	{
		Steps(HelperTests.Report(400, 500, 600, 500));
		// The spread grows from 0.2 to 0.255, giving five zoom steps, while the centre shifts by
		// only 0.0005.
		Assert.Equal(new[] { 2, 0, 0, 5 }, Steps(HelperTests.Report(372, 500, 627, 500)));
	}

	[Fact]
	public void JitterInsideTheDeadZoneNeverAddsUp()
	{
		Steps(HelperTests.Report(100, 500));
		for (int i = 0; i < 4; i++)
			Assert.Equal(new[] { 1, 0, 0, 0 }, Steps(HelperTests.Report(104 - i % 2 * 4, 500)));
	}

	[Fact]
	public void ReturnModeZeroGivesCoordinatesAndLeavesTheState()
	{
		Steps(HelperTests.Report(100, 500));
		GESTURE_DATA g;
		fixed (byte* r = HelperTests.Report(900, 500))
			Assert.Equal(1, Module1.MXGetGestureData((GH_TOUCH_REPORT*)r, &g, 0));
		Assert.Equal(0.9f, *(float*)((byte*)&g + 8));
		Assert.Equal(0, *(int*)((byte*)&g + 48));
		// Mode 0 left 100 as the previous sample, so the move to 135 still gives three steps.
		Assert.Equal(new[] { 1, 3, 0, 0 }, Steps(HelperTests.Report(135, 500)));
	}

	[Fact]
	public void AChangeInTheContactCountRestartsTheTotals()
	{
		Steps(HelperTests.Report(100, 500));
		Assert.Equal(new[] { 1, 0, 0, 0 }, Steps(HelperTests.Report(107, 500)));
		Steps(HelperTests.Report(107, 500, 300, 300));
		Steps(HelperTests.Report(107, 500));
		// The move to 107 kept 0.007; had that survived the count changes, the 0.006 move to 113
		// would total 0.013 and give a step.
		Assert.Equal(new[] { 1, 0, 0, 0 }, Steps(HelperTests.Report(113, 500)));
	}

	[Fact]
	public void ConfigurePastTheLastSettingChangesNothing()
	{
		float* f = stackalloc float[2] { 0.005f, 0.005f };
		Assert.NotEqual(0, Module1.MXGestureConfigure(1, f, 4));
		Steps(HelperTests.Report(100, 500));
		Assert.Equal(new[] { 1, 3, 0, 0 }, Steps(HelperTests.Report(135, 500)));
		Assert.Equal(0, Module1.MXGestureConfigure(1, f, 1));
		// Index 1 with four values runs past the fourth setting and changes nothing; setting only
		// index 1 to 0.005 makes 0.032 plus the kept 0.005 give seven steps.
		Assert.Equal(new[] { 1, 7, 0, 0 }, Steps(HelperTests.Report(167, 500)));
	}

	[Fact]
	public void ALoadedStateGivesTheStepsItWouldHaveGiven()
	{
		Steps(HelperTests.Report(100, 500));
		GH_GESTURE_CALCDATA s;
		Module1.MXSaveGestureState(&s);
		Steps(HelperTests.Report(500, 900));
		Steps(HelperTests.Report(900, 100));
		Module1.MXLoadGestureState(&s);
		// Loading the state saved after 100 undoes the moves to 500 and 900.
		Assert.Equal(new[] { 1, 3, 0, 0 }, Steps(HelperTests.Report(135, 500)));
	}
}
