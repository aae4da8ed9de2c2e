/*
 * Checks the place calls against a live application: favorites, history, user POIs and categories,
 * address search, map bitmaps, navigation and itineraries. It also checks the failure codes for
 * unknown, empty and out-of-range input. When a record is added with an empty address, the tests
 * expect it filled in as "latitude N, longitude E" with five decimals. Each test starts on a
 * freshly initialized application, so every list begins empty.
 */
using System.Linq;
using ApplicationAPI;
using Xunit;

namespace ApplicationAPI.Tests
{
	/// <summary>
	/// Gets InitApi, event recording and WaitFor from the base class.
	/// </summary>
	public class PlacesTests : RunningApplication
	{
		private static LONGPOSITION Position(int lX, int lY)
		{
			return new LONGPOSITION { lX = lX, lY = lY };
		}

		[Fact]
		public void FavoritesAreListedBackAndRemoved()
		{
			SPoi home = new SPoi { strName = "Home", Location = Position(1710674, 4814816) };
			SPoi work = new SPoi { strName = "Work", strAddress = "Mlynske nivy 1", Location = Position(1712500, 4814500) };

			Assert.Equal(1, CApplicationAPI.AddStopOffPointsToFavorites(out SError error, ref home, 0));
			// Home had no address, so one was written back from its position: lY 4814816 becomes
			// "48.14816 N" and lX 1710674 becomes "17.10674 E".
			Assert.Equal("48.14816 N, 17.10674 E", home.strAddress);
			Assert.Equal(1, CApplicationAPI.AddStopOffPointsToFavorites(out error, ref work, 0));

			Assert.Equal(1, CApplicationAPI.GetFavoritesList(out error, out SPoi[] favorites, true, 0));
			// Favorites come back in the order they were added, each with its position and
			// address.
			Assert.Equal(new[] { ("Home", 1710674, 4814816, "48.14816 N, 17.10674 E"), ("Work", 1712500, 4814500, "Mlynske nivy 1") },
				favorites.Select(f => (f.strName, f.Location.lX, f.Location.lY, f.strAddress)));

			Assert.Equal(1, CApplicationAPI.RemoveFavoriteFromList(out error, home, 0));
			Assert.Equal(1, CApplicationAPI.GetFavoritesList(out error, out favorites, false, 0));
			// After Home is removed, Work is the only entry left.
			Assert.Equal("Work", Assert.Single(favorites).strName);
		}

		[Fact]
		public void HistoryIsListedNewestFirst()
		{
			// The bridge has neither a name nor an address.
			SHistoryRecord bridge = new SHistoryRecord { Location = Position(1710500, 4813900) };
			SHistoryRecord castle = new SHistoryRecord { strName = "Castle", strAddress = "Hrad", Location = Position(1709950, 4814200) };

			Assert.Equal(1, CApplicationAPI.AddStopOffPointToHistory(out SError error, bridge, 0));
			Assert.Equal(1, CApplicationAPI.AddStopOffPointToHistory(out error, castle, 0));

			Assert.Equal(1, CApplicationAPI.GetHistoryList(out error, out SHistoryRecord[] history, false, 0));
			// Newest comes first, so the castle comes before the bridge. With the flag false, the
			// bridge's empty fields stay empty.
			Assert.Equal(new[] { ("Castle", "Hrad"), ("", "") }, history.Select(h => (h.strName, h.strAddress)));
			Assert.Equal(1, CApplicationAPI.GetHistoryList(out error, out history, true, 0));
			// With the flag true, the bridge (index 1) gets its address from its position: 4813900
			// becomes 48.13900 N and 1710500 becomes 17.10500 E.
			Assert.Equal("48.13900 N, 17.10500 E", history[1].strAddress);
		}

		[Fact]
		public void PoisAreKeptInCategoriesAndTheNearerIsFound()
		{
			SPoi roland = new SPoi { strCategory = "Cafes", nCategory = (int)PoiService.RESTAURANT, strName = "Roland", Location = Position(1710780, 4814330) };
			SPoi mayer = new SPoi { strCategory = "Cafes", nCategory = (int)PoiService.RESTAURANT, strName = "Mayer", Location = Position(1710860, 4814300) };

			// The category has to exist before AddPoi accepts POIs in it.
			Assert.Equal(1, CApplicationAPI.AddPoiCategory(out SError error, "Cafes", "cafe.bmp", "SK", 0));
			Assert.Equal(1, CApplicationAPI.AddPoi(out error, ref roland, 0));
			Assert.Equal(1, CApplicationAPI.AddPoi(out error, ref mayer, 0));
			Assert.Equal(1, CApplicationAPI.MakeUserPoiVisible(out error, (int)PoiService.USERDEFINE, "Cafes", true, 0));

			Assert.Equal(1, CApplicationAPI.GetPoiList(out error, out SPoi[] pois, "Cafes", false, 0));
			// POIs are listed in the order they were added.
			Assert.Equal(new[] { "Roland", "Mayer" }, pois.Select(p => p.strName));

			// From (1710900, 4814290), Mayer is 40 and 10 units away and Roland is 120 and 40, so
			// Mayer is nearer. Service 0 with the name "Cafes" searches by category name.
			Assert.Equal(1, CApplicationAPI.FindNearbyPoi(out error, out SPoi found, 0, "Cafes", 1710900, 4814290, 0));
			Assert.Equal("Mayer", found.strName);
			// Searching by service with an empty name, from (1710674, 4814816): Roland is 106 and
			// 486 units away and Mayer 186 and 516, so Roland is found.
			Assert.Equal(1, CApplicationAPI.FindNearbyPoi(out error, out found, (int)PoiService.RESTAURANT, "", 1710674, 4814816, 0));
			Assert.Equal("Roland", found.strName);

			Assert.Equal(1, CApplicationAPI.DeletePoi(out error, roland, 0));
			// An empty category name lists the POIs of every category.
			Assert.Equal(1, CApplicationAPI.GetPoiList(out error, out pois, "", false, 0));
			Assert.Equal("Mayer", Assert.Single(pois).strName);

			Assert.Equal(1, CApplicationAPI.DeletePoiCategory(out error, "Cafes", "SK", 0));
			Assert.Equal(1, CApplicationAPI.GetPoiList(out error, out pois, "", false, 0));
			// Deleting the category also removes the POI still in it.
			Assert.Empty(pois);
		}

		[Fact]
		public void PlacesAreFoundFromTheirNamesAndAddressesFromPositions()
		{
			SPoi hall = new SPoi { strName = "Old Town Hall", strAddress = "Hlavne namestie 1", Location = Position(1710900, 4814350) };
			Assert.Equal(1, CApplicationAPI.AddStopOffPointsToFavorites(out SError error, ref hall, 0));

			// "old town" finds the favorite "Old Town Hall" despite the different case and the
			// missing word.
			Assert.Equal(1, CApplicationAPI.LocationFromAddress(out error, out LONGPOSITION found, "old town", false, 0));
			Assert.Equal((1710900, 4814350), (found.lX, found.lY));
			// The overload with the extra true flag rejects the partial name but accepts the full
			// name in any case.
			Assert.Equal(0, CApplicationAPI.LocationFromAddress(out error, out found, "old town", false, true, 0));
			Assert.Equal(1, CApplicationAPI.LocationFromAddress(out error, out found, "OLD TOWN HALL", false, true, 0));
			// A coordinate text in the format of filled-in addresses is parsed back into its
			// position.
			Assert.Equal(1, CApplicationAPI.LocationFromAddress(out error, out found, "48.14816 N, 17.10674 E", false, 0));
			Assert.Equal((1710674, 4814816), (found.lX, found.lY));

			// A point 10 units north of the hall returns the hall's address.
			Assert.Equal(1, CApplicationAPI.GetLocationInfo(out error, Position(1710900, 4814360), out string address, 0));
			Assert.Equal("Hlavne namestie 1", address);
			Assert.Equal(1, CApplicationAPI.GetLocationInfo(out error, Position(1710900, 4814500), out address, 0));
			// A point 150 units north finds nothing, so the address is the formatted coordinate
			// text.
			Assert.Equal("48.14500 N, 17.10900 E", address);

			// The upper-case street word matches the hall's address.
			Assert.Equal(1, CApplicationAPI.LocationFromAddressEx(out error, "HLAVNE", false, out SWayPoint[] positions, 0));
			Assert.Equal("Hlavne namestie 1", Assert.Single(positions).strAddress);
			Assert.Equal(1, CApplicationAPI.GetAddressList(out error, "Hlavne namestie 1", false, 5, out positions, 0));
			Assert.Equal(1710900, Assert.Single(positions).Location.lX);
			// The region "SK" and the fragment "Old" lead to the hall, with both its position and
			// its address.
			Assert.Equal(1, CApplicationAPI.ShowHierarchyDialog(out error, "SK", "Old", "", false, out SWayPoint position, 0));
			Assert.Equal((1710900, "Hlavne namestie 1"), (position.Location.lX, position.strAddress));
		}

		[Fact]
		public void MapViewAndBitmapsReachTheApplication()
		{
			Assert.Equal(1, CApplicationAPI.ShowCoordinatesOnMap(out SError error, Position(1710674, 4814816), 3, true, 0));
			// North is on top, so lTop holds the larger latitude. A rectangle whose left equals
			// its right is rejected later in this file.
			Assert.Equal(1, CApplicationAPI.ShowRectangleOnMap(out error, new LONGRECT { lLeft = 1700000, lTop = 4820000, lRight = 1720000, lBottom = 4810000 }, true, 0));

			Assert.Equal(1, CApplicationAPI.AddBitmapToMap(out error, "pin.bmp", 1710674, 4814816, out int first, 0));
			Assert.Equal(1, CApplicationAPI.AddBitmapToMap(out error, "flag.bmp", 1710780, 4814330, out int second, 0));
			// Bitmap ids start at 1 and go up by one per bitmap added.
			Assert.Equal((1, 2), (first, second));
			Assert.Equal(1, CApplicationAPI.ShowBitmap(out error, second, false, 0));
			Assert.Equal(1, CApplicationAPI.MoveBitmap(out error, second, 1710800, 4814300, 0));
			Assert.Equal(1, CApplicationAPI.RemoveBitmap(out error, first, 0));
			// A removed id can no longer be shown.
			Assert.Equal(0, CApplicationAPI.ShowBitmap(out error, first, true, 0));
		}

		[Fact]
		public void NavigationRoutesFromTheFixAndRaisesItsEvents()
		{
			Assert.Equal(1, CApplicationAPI.EnableExternalGpsInput(out SError error, 0));
			// This fix is 48.14816 N, 17.10674 E, which becomes the route start (1710674, 4814816)
			// checked below.
			Assert.Equal(1, CApplicationAPI.SendGpsData("$GPGGA,101500,4808.8896,N,01706.4044,E,1,07,1.0,140.0,M,44.0,M,,*4B"));
			SWayPoint cafe = new SWayPoint { strAddress = "Hlavne namestie 5", Location = Position(1710780, 4814330) };

			Assert.Equal(1, CApplicationAPI.StartNavigation(out error, ref cafe, (int)NavigationParams.NpAskDeleteRoute, true, true, 0));
			// The route-computed event carries the destination's address.
			Assert.Equal("Hlavne namestie 5", WaitFor(ApplicationEvents.EVENT_ROUTE_COMPUTED));
			Assert.Equal(1, CApplicationAPI.GetRouteInfo(out error, out SRouteInfo route, 0));
			// The expected times match the distances at 50 km/h, about 13.9 m/s: 546 m takes 39 s
			// here, and 3894 m takes 280 s in the itinerary test.
			Assert.Equal((546, 39), (route.nDistance, route.nTime));
			Assert.Equal((1710674, 4814816, 1710780, 4814330), (route.Start.lX, route.Start.lY, route.Finish.lX, route.Finish.lY));

			Assert.Equal(1, CApplicationAPI.StopNavigation(out error, 0));
			WaitFor(ApplicationEvents.EVENT_ROUTE_USERCANCEL);
			// Once navigation has stopped there is no route, and the call fails with code 4.
			Assert.Equal(0, CApplicationAPI.GetRouteInfo(out error, out route, 0));
			Assert.Equal((4, "no route"), (error.nCode, error.strDescription));

			SPoi hall = new SPoi { strName = "Old Town Hall", Location = Position(1710900, 4814350) };
			Assert.Equal(1, CApplicationAPI.AddStopOffPointsToFavorites(out error, ref hall, 0));
			// The address text resolves to the favorite of that name, so the route ends at the
			// hall.
			Assert.Equal(1, CApplicationAPI.NavigateToAddress(out error, "Old Town Hall", false, 0, true, 0));
			Assert.Equal(1, CApplicationAPI.GetRouteInfo(out error, out route, 0));
			Assert.Equal(1710900, route.Finish.lX);
		}

		[Fact]
		public void ItinerariesAreEditedAndRouted()
		{
			SStopOffPoint[] points =
			{
				new SStopOffPoint { strName = "Start", Location = Position(1710674, 4814816) },
				new SStopOffPoint { strName = "Cafe", Location = Position(1710780, 4814330) },
				new SStopOffPoint { strName = "Finish", Location = Position(1715000, 4813000) },
			};
			SStopOffPoint station = new SStopOffPoint { strName = "Station", Location = Position(1712500, 4814500) };

			Assert.Equal(1, CApplicationAPI.AddItinerary(out SError error, points, "Trip", 0));
			Assert.Equal(1, CApplicationAPI.GetItineraryList(out error, "Trip", out SStopOffPoint[] listed, 0));
			// Point types follow position: the first point is 0, the last is 2 and every one in
			// between is 1, although all three were given 0.
			Assert.Equal(new[] { ("Start", 0), ("Cafe", 1), ("Finish", 2) }, listed.Select(p => (p.strName, p.nPointType)));

			// Index 1 inserts Station before Cafe. Its empty address is filled from 1712500 and
			// 4814500.
			Assert.Equal(1, CApplicationAPI.AddEntryToItinerary(out error, "Trip", ref station, 1, 0));
			Assert.Equal("48.14500 N, 17.12500 E", station.strAddress);
			// After the insert the order is Start, Station, Cafe, Finish, so index 2 deletes Cafe.
			Assert.Equal(1, CApplicationAPI.DeleteEntryInItinerary(out error, "Trip", 2, 0));
			Assert.Equal(1, CApplicationAPI.GetItineraryList(out error, "Trip", out listed, 0));
			// Types are reassigned after each edit, so Station becomes the only via point.
			Assert.Equal(new[] { ("Start", 0), ("Station", 1), ("Finish", 2) }, listed.Select(p => (p.strName, p.nPointType)));

			Assert.Equal(1, CApplicationAPI.SetRoute(out error, "Trip", 0, true, 0));
			// For an itinerary, the route-computed event carries the name of the last point.
			Assert.Equal("Finish", WaitFor(ApplicationEvents.EVENT_ROUTE_COMPUTED));
			Assert.Equal(1, CApplicationAPI.GetRouteInfo(out error, out SRouteInfo route, 0));
			Assert.Equal((3894, 280), (route.nDistance, route.nTime));

			Assert.Equal(1, CApplicationAPI.DeleteItinerary(out error, "Trip", 0));
			Assert.Equal(0, CApplicationAPI.GetItineraryList(out error, "Trip", out listed, 0));
			// A failed list call still returns an empty array, not null.
			Assert.Empty(listed);
		}

		[Fact]
		public void UnknownNamesAndIdsFail()
		{
			// "None" was never added as a category, so every call naming it fails.
			SPoi nobody = new SPoi { strName = "Nobody", strCategory = "None" };

			Assert.Equal(0, CApplicationAPI.RemoveFavoriteFromList(out SError error, nobody, 0));
			// Unknown names and ids fail with code 3.
			Assert.Equal((3, "unknown favorite"), (error.nCode, error.strDescription));
			Assert.Equal(0, CApplicationAPI.AddPoi(out error, ref nobody, 0));
			Assert.Equal("unknown category", error.strDescription);
			Assert.Equal(0, CApplicationAPI.DeletePoi(out error, nobody, 0));
			Assert.Equal(0, CApplicationAPI.DeletePoiCategory(out error, "None", "", 0));
			Assert.Equal(0, CApplicationAPI.MakeUserPoiVisible(out error, 0, "None", true, 0));
			Assert.Equal(0, CApplicationAPI.FindNearbyPoi(out error, out SPoi found, (int)PoiService.BANK, "", 0, 0, 0));
			Assert.Equal("no POI found", error.strDescription);
			Assert.Equal(0, CApplicationAPI.LocationFromAddress(out error, out LONGPOSITION location, "Nowhere", false, 0));
			Assert.Equal(0, CApplicationAPI.NavigateToAddress(out error, "Nowhere", false, 0, true, 0));
			Assert.Equal("address not found", error.strDescription);
			Assert.Equal(0, CApplicationAPI.SetRoute(out error, "Nowhere", 0, true, 0));
			Assert.Equal("unknown itinerary", error.strDescription);
			// No bitmap was added in this test, so id 7 is unknown.
			Assert.Equal(0, CApplicationAPI.MoveBitmap(out error, 7, 0, 0, 0));
			Assert.Equal("unknown bitmap", error.strDescription);
		}

		[Fact]
		public void EmptyAndExistingNamesFail()
		{
			SPoi unnamed = new SPoi();

			Assert.Equal(0, CApplicationAPI.AddStopOffPointsToFavorites(out SError error, ref unnamed, 0));
			// Empty names fail with code 2.
			Assert.Equal((2, "empty name"), (error.nCode, error.strDescription));
			Assert.Equal(1, CApplicationAPI.AddPoiCategory(out error, "Cafes", "", "", 0));
			// Adding a category that already exists fails.
			Assert.Equal(0, CApplicationAPI.AddPoiCategory(out error, "Cafes", "", "", 0));
			Assert.Equal(0, CApplicationAPI.AddBitmapToMap(out error, "", 0, 0, out int id, 0));
			Assert.Equal(0, CApplicationAPI.AddItinerary(out error, new[] { new SStopOffPoint() }, "", 0));
			Assert.Equal("empty itinerary name", error.strDescription);
			// lLeft equals lRight, so the rectangle has no width.
			Assert.Equal(0, CApplicationAPI.ShowRectangleOnMap(out error, new LONGRECT { lLeft = 5, lTop = 9, lRight = 5, lBottom = 1 }, true, 0));
			Assert.Equal("rectangle has no area", error.strDescription);
		}

		[Fact]
		public void EntryIndexesOutsideTheItineraryFail()
		{
			SStopOffPoint point = new SStopOffPoint { strName = "Via" };
			Assert.Equal(1, CApplicationAPI.AddItinerary(out SError error, new[] { new SStopOffPoint { strName = "Start" } }, "Trip", 0));

			// With one point, valid insert indexes are 0 and 1, so 2 and -1 fail.
			Assert.Equal(0, CApplicationAPI.AddEntryToItinerary(out error, "Trip", ref point, 2, 0));
			Assert.Equal((2, "entry index out of range"), (error.nCode, error.strDescription));
			Assert.Equal(0, CApplicationAPI.AddEntryToItinerary(out error, "Trip", ref point, -1, 0));
			// Only index 0 exists, so deleting index 1 fails. Inserting at 1 then appends.
			Assert.Equal(0, CApplicationAPI.DeleteEntryInItinerary(out error, "Trip", 1, 0));
			Assert.Equal(1, CApplicationAPI.AddEntryToItinerary(out error, "Trip", ref point, 1, 0));
		}

		[Fact]
		public void EmptyListsComeBackAsEmptyArrays()
		{
			Assert.Equal(1, CApplicationAPI.GetFavoritesList(out SError error, out SPoi[] favorites, true, 0));
			// Empty lists come back as empty arrays, not null.
			Assert.Empty(favorites);
			Assert.Equal(1, CApplicationAPI.GetHistoryList(out error, out SHistoryRecord[] history, false, 0));
			Assert.Empty(history);
		}

		[Fact]
		public void AddItineraryWithNoPointsReturnsZeroWithoutANativeCall()
		{
			// Ends the application, so any call that reached it would fail with code 1.
			Assert.Equal(1, CApplicationAPI.EndApplication(out SError error, 0));

			Assert.Equal(0, CApplicationAPI.AddItinerary(out error, new SStopOffPoint[0], "Trip", 0));
			// Code 0 with an empty description, instead of the not-running error, shows the empty
			// array is rejected before the application is called.
			Assert.Equal((0, ""), (error.nCode, error.strDescription));
		}
	}
}
