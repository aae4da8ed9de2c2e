/*
 * Checks the wrapper against a live application: event delivery to the handler, lifecycle calls,
 * GPS input, options, device id, coordinate conversion, and errors returned in SError. Each test
 * starts with a fresh InitApi from the base class and ends with CloseApi, so a GPS fix or changed
 * options do not carry over between tests. Event texts are awaited with WaitFor, because the
 * handler is called from the polling thread, not from the test.
 */
using System;
using System.IO;
using System.Threading;
using ApplicationAPI;
using Xunit;

namespace ApplicationAPI.Tests
{
	/// <summary>
	/// The base constructor has already run InitApi and recorded events into Events, and Dispose
	/// calls CloseApi.
	/// </summary>
	public class ApplicationTests : RunningApplication
	{
		[Fact]
		public void HandlerReceivesLanguageChangeThenExit()
		{
			SChangeOption option = new SChangeOption { strLanguage = "Slovak" };

			Assert.Equal(1, CApplicationAPI.ChangeApplicationOptions(out SError error, ref option, 0));
			// The language-change event carries the new language name as its text.
			Assert.Equal("Slovak", WaitFor(ApplicationEvents.EVENT_CHANGE_LANGUAGE));

			Assert.Equal(1, CApplicationAPI.EndApplication(out error, 0));
			// The exit event carries an empty text.
			Assert.Equal("", WaitFor(ApplicationEvents.EVENT_EXIT));
		}

		[Fact]
		public void InitApiSoonAfterCloseApiLeavesOnePollingThread()
		{
			// Closes the handler the base class installed, so this one is the only one and InitApi
			// follows CloseApi with no delay.
			CApplicationAPI.CloseApi();
			int active = 0, most = 0, calls = 0;
			Assert.Equal(1, CApplicationAPI.InitApi("application", (nEventID, strData) =>
			{
				// most keeps the peak number of handler calls running at once. The 150 ms sleep
				// makes any overlap between two polling threads show up.
				most = Math.Max(most, Interlocked.Increment(ref active));
				Thread.Sleep(150);
				Interlocked.Decrement(ref active);
				Interlocked.Increment(ref calls);
			}));

			foreach (string language in new[] { "Slovak", "Czech", "German", "Polish" })
			{
				SChangeOption option = new SChangeOption { strLanguage = language };
				Assert.Equal(1, CApplicationAPI.ChangeApplicationOptions(out SError error, ref option, 0));
			}
			// Four events handled one after another take about 600 ms, so 1500 ms leaves a margin
			// for all of them.
			Thread.Sleep(1500);
			// A peak of 1 means no two calls ever overlapped, and 4 calls means every language
			// change was delivered.
			Assert.Equal((1, 4), (most, calls));
		}

		[Fact]
		public void ApplicationIsControlledWhileRunning()
		{
			Assert.Equal(1, CApplicationAPI.IsApplicationRunning(0));
			Assert.Equal(1, CApplicationAPI.BringApplicationToForeground(out SError error, 0));
			Assert.Equal(1, CApplicationAPI.BringApplicationToBackground(out error, 0));
			Assert.Equal(1, CApplicationAPI.ChangeAppRectangle(out error, 0, 0, 800, 480, 0));

			Assert.Equal(1, CApplicationAPI.EndApplication(out error, 0));
			// Once ended, the application reports itself not running, and RunApplication starts it
			// again without a new InitApi.
			Assert.Equal(0, CApplicationAPI.IsApplicationRunning(0));

			Assert.Equal(1, CApplicationAPI.RunApplication("application"));
			Assert.Equal(1, CApplicationAPI.IsApplicationRunning(0));
		}

		[Fact]
		public void GpsSentencesMakeTheFix()
		{
			Assert.Equal(1, CApplicationAPI.GpsSwitchOn(out SError error, "COM1", 4800, true, 0));
			Assert.Equal(1, CApplicationAPI.EnableExternalGpsInput(out error, 0));
			Assert.Equal(1, CApplicationAPI.SendGpsData("$GPGGA,123519,4807.038,N,01131.000,E,1,08,0.9,545.4,M,46.9,M,,*47"));
			Assert.Equal(1, CApplicationAPI.SendGpsData("$GPRMC,123520,A,4807.038,N,01131.000,E,022.4,084.4,230394,003.1,W*6A"));

			Assert.Equal(1, CApplicationAPI.GetActualGpsPosition(out error, out SGpsPosition position, true, 0));
			// 4807.038 N is 48 deg 7.038 min, which is 48.1173 deg, giving 4811730. 01131.000 E is
			// 11.5166667 deg, which is 1151666.67 and is expected rounded to 1151667.
			Assert.Equal((1151667, 4811730), (position.Location.lX, position.Location.lY));
			// Speed 22.4 knots x 1.852 is 41.48 km/h, giving 41. Course 84.4 gives 84, altitude
			// 545.4 gives 545, and the GGA sentence gives 8 satellites.
			Assert.Equal((545, 41, 84, 8), (position.nAltitude, position.nSpeed, position.nCourse, position.nSatellites));
			Assert.Equal(1, CApplicationAPI.GetActualGpsPosition(out error, out position, false, 0));
			// With the flag false, the same call leaves nSatellites at 0.
			Assert.Equal(0, position.nSatellites);

			Assert.Equal(1, CApplicationAPI.GetCurrentSpeedLimit(out error, out int limit, 0));
			Assert.Equal(50, limit);

			Assert.Equal(1, CApplicationAPI.DisableExternalGpsInput(out error, 0));
			// Once external input is disabled, SendGpsData returns 0 for a valid sentence.
			Assert.Equal(0, CApplicationAPI.SendGpsData("$GPGGA,123521,4807.038,N,01131.000,E,1,08,0.9,545.4,M,46.9,M,,*47"));
		}

		[Fact]
		public void OptionsComeBackAsInForceAndDefaultsRestoreThem()
		{
			SChangeOption option = new SChangeOption { bAvoidMotorways = true, bAvoidFerries = true };

			Assert.Equal(1, CApplicationAPI.ChangeApplicationOptions(out SError error, ref option, 0));
			// The record comes back as the options now in force, so the language left empty reads
			// "English".
			Assert.Equal((true, false, true, "English"), (option.bAvoidMotorways, option.bAvoidTollRoads, option.bAvoidFerries, option.strLanguage));

			Assert.Equal(1, CApplicationAPI.SetDefaultValues(out error, 0));
			option = new SChangeOption { bAvoidTollRoads = true };
			Assert.Equal(1, CApplicationAPI.ChangeApplicationOptions(out error, ref option, 0));
			// SetDefaultValues cleared the motorway and ferry avoidance, so only the toll flag
			// from the new record is set.
			Assert.Equal((false, true, false), (option.bAvoidMotorways, option.bAvoidTollRoads, option.bAvoidFerries));

			Assert.Equal(1, CApplicationAPI.SwitchMap(out error, "maps/europe", 0));
		}

		[Fact]
		public void MessagesAndMenuReachTheApplication()
		{
			int feedback = 0;

			Assert.Equal(1, CApplicationAPI.ShowMessage(out SError error, "Turn left", 2, true, true, ref feedback, 0));
			// ShowMessage writes its result back through the ref argument.
			Assert.Equal(1, feedback);
			Assert.Equal(1, CApplicationAPI.FlashMessage(out error, "Speed camera", true, 0));
			Assert.Equal(1, CApplicationAPI.OnMenuCommand(out error, 3, 1, true, 0));
		}

		[Fact]
		public void DeviceIdIsTheMachineId()
		{
			// The expected id is the trimmed machine-id file when it exists and is not empty;
			// otherwise it is the machine name.
			string expected = File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : "";

			Assert.Equal(1, CApplicationAPI.GetUniqueDeviceId(out SError error, out string id, 0));
			Assert.Equal(expected != "" ? expected : Environment.MachineName, id);
		}

		[Fact]
		public void CoordinatesSurviveTheRoundTrip()
		{
			LONGPOSITION position = new LONGPOSITION { lX = 1710674, lY = 4814816 };

			CApplicationAPI.WorldDegreeToMeters(ref position);
			// Converts degrees x 100000 to meters in place; for this point the tests expect these
			// exact values.
			Assert.Equal((1904314, 6131539), (position.lX, position.lY));

			CApplicationAPI.MetersToWorldDegree(ref position);
			// The conversion back is integer, so each coordinate is allowed to be off by 1.
			Assert.InRange(position.lX, 1710673, 1710675);
			Assert.InRange(position.lY, 4814815, 4814817);
		}

		[Fact]
		public void CallsFailWhileTheApplicationIsNotRunning()
		{
			Assert.Equal(1, CApplicationAPI.EndApplication(out SError error, 0));

			Assert.Equal(0, CApplicationAPI.SetDefaultValues(out error, 0));
			// Once the application has ended, calls return 0 with code 1. A second EndApplication
			// fails the same way.
			Assert.Equal((1, "application is not running"), (error.nCode, error.strDescription));
			Assert.Equal(0, CApplicationAPI.EndApplication(out error, 0));
			Assert.Equal(1, error.nCode);
		}

		[Fact]
		public void InitApiWithAnEmptyPathFailsAndStartsNoPolling()
		{
			// Closes the base handler and ends the application, so that a failing InitApi is the
			// only thing tried.
			CApplicationAPI.CloseApi();
			Assert.Equal(1, CApplicationAPI.RunApplication("application"));
			Assert.Equal(1, CApplicationAPI.EndApplication(out SError error, 0));

			// An empty path makes InitApi return 0. No events arrive within 300 ms, which shows no
			// polling started.
			Assert.Equal(0, CApplicationAPI.InitApi("", Record));
			Thread.Sleep(300);
			Assert.Empty(Events);
			Assert.Equal(0, CApplicationAPI.SetDefaultValues(out error, 0));
		}

		[Fact]
		public void SpeedLimitWithoutAFixReturnsTheError()
		{
			// This test sent no GPS data, so both calls fail with code 4.
			Assert.Equal(0, CApplicationAPI.GetCurrentSpeedLimit(out SError error, out int limit, 0));
			Assert.Equal((4, "no GPS fix"), (error.nCode, error.strDescription));
			Assert.Equal(0, CApplicationAPI.GetActualGpsPosition(out error, out SGpsPosition position, true, 0));
			Assert.Equal("no GPS fix", error.strDescription);
		}

		[Fact]
		public void StringsAreCutToTheirBufferAndNullIsSentEmpty()
		{
			SChangeOption option = new SChangeOption { strLanguage = new string('x', 100) };

			Assert.Equal(1, CApplicationAPI.ChangeApplicationOptions(out SError error, ref option, 0));
			// 100 chars are cut to 85: the 86-char buffer keeps one char for the terminator.
			Assert.Equal(new string('x', 85), option.strLanguage);

			// A null port is sent as an empty string and rejected with code 2.
			Assert.Equal(0, CApplicationAPI.GpsSwitchOn(out error, null, 4800, true, 0));
			Assert.Equal((2, "empty GPS port"), (error.nCode, error.strDescription));
		}
	}
}
