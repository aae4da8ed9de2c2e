/*
 * Drives one session against the navigation application, from start to shutdown. The GPS fix sent
 * in becomes the origin of both the cafe search and the route. Positions are degrees x 100000
 * throughout. Every call after InitApi takes an out SError and a trailing 0.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using ApplicationAPI;

// Starts the navigation application, gives it a GPS fix, adds two cafes as POIs, finds the nearer one
// and navigates to it.
SError error;

// The handler gets an event id and a pointer to UTF-16 text. A return of 1 means the application
// started; any other value ends the script with exit code 1.
int started = CApplicationAPI.InitApi("application", (nEventID, strData) =>
	Console.WriteLine($"event {(ApplicationEvents)nEventID}: \"{Marshal.PtrToStringUni(strData)}\""));
if (started != 1)
{
	Console.WriteLine("the application did not start");
	return 1;
}

CApplicationAPI.EnableExternalGpsInput(out error, 0);
CApplicationAPI.SendGpsData("$GPGGA,101500,4808.8896,N,01706.4044,E,1,07,1.0,140.0,M,44.0,M,,*4B");
CApplicationAPI.GetActualGpsPosition(out error, out SGpsPosition fix, true, 0);
Console.WriteLine($"GPS fix: {fix.Location.lY / 100000.0} N, {fix.Location.lX / 100000.0} E, {fix.nAltitude} m, {fix.nSatellites} satellites");

// The category has to exist before AddPoi, which otherwise fails with "unknown category".
CApplicationAPI.AddPoiCategory(out error, "Cafes", "", "SK", 0);
SPoi roland = new SPoi { strCategory = "Cafes", nCategory = (int)PoiService.RESTAURANT, strName = "Cafe Roland", strAddress = "Hlavne namestie 5", Location = new LONGPOSITION { lX = 1710780, lY = 4814330 } };
SPoi mayer = new SPoi { strCategory = "Cafes", nCategory = (int)PoiService.RESTAURANT, strName = "Cafe Mayer", strAddress = "Hlavne namestie 4", Location = new LONGPOSITION { lX = 1710860, lY = 4814300 } };
CApplicationAPI.AddPoi(out error, ref roland, 0);
CApplicationAPI.AddPoi(out error, ref mayer, 0);

// From the fix, the first cafe is 106 units east and 486 south, and the second is 186 and 516, so
// the first one is returned.
if (CApplicationAPI.FindNearbyPoi(out error, out SPoi nearest, 0, "Cafes", fix.Location.lX, fix.Location.lY, 0) != 1)
{
	Console.WriteLine($"no cafe found: {error.strDescription}");
	return 1;
}
Console.WriteLine($"nearest cafe: {nearest.strName}, {nearest.strAddress}");

SWayPoint destination = new SWayPoint { Location = nearest.Location };
CApplicationAPI.StartNavigation(out error, ref destination, (int)NavigationParams.NpMessageRouteUnable, true, true, 0);
CApplicationAPI.GetRouteInfo(out error, out SRouteInfo route, 0);
Console.WriteLine($"route to {destination.strAddress}: {route.nDistance} m, {route.nTime} s");

CApplicationAPI.EndApplication(out error, 0);
// Leaves time for the exit event to reach the handler before CloseApi.
Thread.Sleep(300);
CApplicationAPI.CloseApi();
return 0;
