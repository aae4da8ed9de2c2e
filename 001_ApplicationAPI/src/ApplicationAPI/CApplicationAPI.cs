/*
 * Wraps the functions exported by ApplicationAPI.dll in static methods that take managed types and
 * return the native int result unchanged. Most wrappers follow one pattern: they allocate native
 * buffers with AllocMemory, fill strings through StringToPointer and structures through
 * WriteUnmanaged, make the call, read the error and output buffers back, and then release each
 * buffer with FreeMemory. Calls that return a native list hand back a pointer and a count.
 * parse_struct_array copies that list into a managed array at a fixed stride, and then the list is
 * freed. InitApi stores the event handler and, when it gets a result of 1, starts a background
 * thread that polls for events until CloseApi sets exitEvent and joins it.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using System.Threading;

namespace ApplicationAPI
{
	public class CApplicationAPI
	{
		/// <summary>
		/// Loop flag for ThreadProc. A value of 0 keeps polling and any other value ends the loop.
		/// InitApi sets it to 0 before it starts a thread, and CloseApi sets it to 1.
		/// </summary>
		private static int exitEvent = 0;

		/// <summary>
		/// Signature of the callback that ThreadProc calls for each non-zero event id. strData is
		/// the polling thread's 2048-byte event buffer, and it is freed when polling stops.
		/// </summary>
		public delegate void ApplicationHandler(int nEventID, IntPtr strData);

		/// <summary>
		/// Returns an event id and fills the buffer referenced by data. ThreadProc treats 0 as no
		/// pending event.
		/// </summary>
		[DllImport("ApplicationAPI.dll", EntryPoint = "get_event2", CharSet = CharSet.Unicode)]
		private static extern int GetEvent(ref IntPtr data);

		/// <summary>
		/// ThreadProc calls this after each non-zero event, whether or not a handler is set.
		/// </summary>
		[DllImport("ApplicationAPI.dll", EntryPoint = "reset_event2", CharSet = CharSet.Unicode)]
		private static extern void ResetEvent();

		[DllImport("ApplicationAPI.dll", EntryPoint = "AllocMemory", CharSet = CharSet.Unicode)]
		private static unsafe extern void* allocMemory(int nSize);

		/// <summary>
		/// Turns the native pointer into an IntPtr so the wrappers can keep buffers in IntPtr
		/// locals. Each buffer obtained here is later handed to FreeMemory.
		/// </summary>
		private static unsafe IntPtr AllocMemory(int nSize)
		{
			return (IntPtr)allocMemory(nSize);
		}

		[DllImport("ApplicationAPI.dll", EntryPoint = "FreeMemory", CharSet = CharSet.Unicode)]
		private static unsafe extern void FreeMemory(void * ptr);

		/// <summary>
		/// Lets the wrappers free both IntPtr buffers and the raw list pointers that native calls
		/// return, through the same export.
		/// </summary>
		private static unsafe void FreeMemory(IntPtr ptr)
		{
			FreeMemory(ptr.ToPointer());
		}

        /// <summary>
        /// Copies a string into a new native buffer of UTF-16 code units followed by a zero
        /// terminator, and writes null as just the terminator. The size is (Length + 1) * 2 bytes,
        /// so "AB" takes 6 bytes: the two code units sit at offsets 0 and 2 and the zero at offset
        /// 4. The caller owns the buffer and must pass it to FreeMemory.
        /// </summary>
        private static unsafe IntPtr StringToPointer(string str)
        {
			if (str == null)
			{
				str = "";
			}

			IntPtr res = AllocMemory((str.Length + 1) * 2);
			// The address is kept as an int and moves forward 2 bytes for each character written.
			int i = res.ToInt32();

			for (int j = 0; j < str.Length; j++)
			{
				*(Int16*)(((IntPtr)i).ToPointer()) = (Int16)(str[j]);
				i += 2;
			}
			*(Int16*)(((IntPtr)i).ToPointer()) = 0;

			return res;
        }

        /// <summary>
        /// Rebuilds a string from UTF-16 code units at ptr. It stops at the first zero or after
        /// nMaxLength units, whichever comes first. It starts from an empty string, so a zero at
        /// the first position returns "". With GetLocationInfo's 2048-byte buffer and nMaxLength of
        /// 1024, the last unit read is at byte offset 2046, inside the buffer.
        /// </summary>
        private static unsafe string ReadString(IntPtr ptr, int nMaxLength)
        {
			string str = "";

			int i = ptr.ToInt32();

			for (int j = 0; j < nMaxLength; j++)
			{
				Int16 cch = *(Int16*)(((IntPtr)i).ToPointer());

				// A zero code unit ends the string. If no zero comes within nMaxLength units, the
				// string is simply cut at that length.
				if (cch == 0)
					break;

				str += (char)cch;

				i += 2;
			}

			return str;
        }

		/// <summary>
		/// pfnHandler is passed as a null pointer. The managed handler is never handed to the
		/// native side; ThreadProc alone invokes it.
		/// </summary>
		[DllImport("ApplicationAPI.dll", EntryPoint = "init_api2", CharSet = CharSet.Unicode)]
		private static unsafe extern int InitApi(ref IntPtr strPath, ref void * pfnHandler, int nLeft, int nTop, int nWidth, int nHeight);

		[DllImport("ApplicationAPI.dll", EntryPoint = "run_drive2", CharSet = CharSet.Unicode)]
		private static extern int RunApplication(ref IntPtr strPath, int nLeft, int nTop, int nWidth, int nHeight);

		/// <summary>
		/// One of the few externs exposed directly, with no buffer handling. MaxTime is passed
		/// through as given.
		/// </summary>
		[DllImport("ApplicationAPI.dll", EntryPoint = "IsApplicationRunning2", CharSet = CharSet.Unicode)]
		public static extern int IsApplicationRunning(int MaxTime);

		/// <summary>
		/// Like every extern that takes ref IntPtr Error, its wrapper passes a 244-byte buffer that
		/// it allocated itself and reads back after the call.
		/// </summary>
		[DllImport("ApplicationAPI.dll", EntryPoint = "GetActualGpsPosition2", CharSet = CharSet.Unicode)]
		private static extern int GetActualGpsPosition(ref IntPtr Error, ref IntPtr GpsPosition, int bSatellitesInfo, int MaxTime);

		[DllImport("ApplicationAPI.dll", EntryPoint = "ChangeApplicationOptions2", CharSet = CharSet.Unicode)]
		private static extern int ChangeApplicationOptions(ref IntPtr Error, ref IntPtr ChangeOption, int MaxTime);

		[DllImport("ApplicationAPI.dll", EntryPoint = "AddStopOffPointsToFavorites2", CharSet = CharSet.Unicode)]
		private static extern int AddStopOffPointsToFavorites(ref IntPtr Error, ref IntPtr StopOffPoint, int MaxTime);

		/// <summary>
		/// The native side returns a list pointer through FavoriteArr and an element count through
		/// nSize. The wrapper copies the list and then frees it with FreeMemory.
		/// </summary>
		[DllImport("ApplicationAPI.dll", EntryPoint = "GetFavoritesList2", CharSet = CharSet.Unicode)]
		private static unsafe extern int GetFavoritesList(ref IntPtr Error, out void* FavoriteArr, ref int nSize, int bSearchAddress, int MaxTime);

		[DllImport("ApplicationAPI.dll", EntryPoint = "RemoveFavoriteFromList2", CharSet = CharSet.Unicode)]
		private static extern int RemoveFavoriteFromList(ref IntPtr Error, ref IntPtr Favorite, int MaxTime);

		[DllImport("ApplicationAPI.dll", EntryPoint = "SetDefaultValues2", CharSet = CharSet.Unicode)]
		private static extern int SetDefaultValues(ref IntPtr Error, int MaxTime);

		[DllImport("ApplicationAPI.dll", EntryPoint = "ChangeAppRectangle2", CharSet = CharSet.Unicode)]
		private static extern int ChangeAppRectangle(ref IntPtr Error, int nLeft, int nTop, int nWidth, int nHeight, int MaxTime);

		[DllImport("ApplicationAPI.dll", EntryPoint = "AddStopOffPointToHistory2", CharSet = CharSet.Unicode)]
		private static extern int AddStopOffPointToHistory(ref IntPtr Error, ref IntPtr StopOffPoint, int MaxTime);

		[DllImport("ApplicationAPI.dll", EntryPoint = "GetHistoryList2", CharSet = CharSet.Unicode)]
		private static unsafe extern int GetHistoryList(ref IntPtr Error, out void* HistoryArr, ref int nSize, int bSearchAddress, int MaxTime);

		[DllImport("ApplicationAPI.dll", EntryPoint = "AddPoi2", CharSet = CharSet.Unicode)]
		private static extern int AddPoi(ref IntPtr Error, ref IntPtr Poi, int MaxTime);

		[DllImport("ApplicationAPI.dll", EntryPoint = "AddPoiCategory2", CharSet = CharSet.Unicode)]
		private static extern int AddPoiCategory(ref IntPtr Error, ref IntPtr strCategory, ref IntPtr strBitmapPath, ref IntPtr strIsoCode, int MaxTime);

		[DllImport("ApplicationAPI.dll", EntryPoint = "DeletePoiCategory2", CharSet = CharSet.Unicode)]
		private static extern int DeletePoiCategory(ref IntPtr Error, ref IntPtr strCategory, ref IntPtr strIso, int MaxTime);

		[DllImport("ApplicationAPI.dll", EntryPoint = "DeletePoi2", CharSet = CharSet.Unicode)]
		private static extern int DeletePoi(ref IntPtr Error, ref IntPtr Poi, int MaxTime);

		[DllImport("ApplicationAPI.dll", EntryPoint = "MakeUserPoiVisible2", CharSet = CharSet.Unicode)]
		private static extern int MakeUserPoiVisible(ref IntPtr Error, int dwCategory, ref IntPtr strCategory, int bShow, int MaxTime);

		[DllImport("ApplicationAPI.dll", EntryPoint = "GetPoiList2", CharSet = CharSet.Unicode)]
		private static unsafe extern int GetPoiList(ref IntPtr Error, out void* PoiArr, ref int nSize, ref IntPtr strCategory, int bSearchAddress, int MaxTime);

		/// <summary>
		/// Location is passed by value. The address comes back as UTF-16 text in the caller's
		/// buffer.
		/// </summary>
		[DllImport("ApplicationAPI.dll", EntryPoint = "GetLocationInfo2", CharSet = CharSet.Unicode)]
		private static extern int GetLocationInfo(ref IntPtr Error, LONGPOSITION Location, ref IntPtr strAddress, int MaxTime);

		/// <summary>
		/// The StringBuilder is marshalled as a Unicode character buffer, and its content is copied
		/// back into the builder after the call.
		/// </summary>
		[DllImport("ApplicationAPI.dll", EntryPoint = "GetUniqueDeviceId2", CharSet = CharSet.Unicode)]
		private static extern int GetUniqueDeviceId(ref IntPtr Error, StringBuilder strDeviceID, int MaxTime);

		[DllImport("ApplicationAPI.dll", EntryPoint = "GetRouteInfo2", CharSet = CharSet.Unicode)]
		private static extern int GetRouteInfo(ref IntPtr Error, ref IntPtr RouteInfo, int MaxTime);

		[DllImport("ApplicationAPI.dll", EntryPoint = "SwitchMap2", CharSet = CharSet.Unicode)]
		private static extern int SwitchMap(ref IntPtr Error, ref IntPtr strLoadPath, int MaxTime);

		/// <summary>
		/// Location is written in place through ref, so its wrapper needs no native buffer for the
		/// position.
		/// </summary>
		[DllImport("ApplicationAPI.dll", EntryPoint = "LocationFromAddress2", CharSet = CharSet.Unicode)]
		private static extern int LocationFromAddress(ref IntPtr Error, ref LONGPOSITION Location, ref IntPtr strAddress, int bPostal, int bValueMatch, int MaxTime);

		[DllImport("ApplicationAPI.dll", EntryPoint = "LocationFromAddressEx2", CharSet = CharSet.Unicode)]
		private static unsafe extern int LocationFromAddressEx(ref IntPtr Error, ref IntPtr Address, int bPostal, out void* lpPositions, ref int nCount, int dwMaxTime);
		        
		[DllImport("ApplicationAPI.dll", EntryPoint = "ShowCoordinatesOnMap2", CharSet = CharSet.Unicode)]
		private static extern int ShowCoordinatesOnMap(ref IntPtr Error, LONGPOSITION Location, int Zoom, int bShowApplication, int MaxTime);

		[DllImport("ApplicationAPI.dll", EntryPoint = "ShowRectangleOnMap2", CharSet = CharSet.Unicode)]
		private static extern int ShowRectangleOnMap(ref IntPtr Error, LONGRECT rect, int bShowApplication, int MaxTime);
		
		[DllImport("ApplicationAPI.dll", EntryPoint = "StartNavigation2", CharSet = CharSet.Unicode)]
		private static extern int StartNavigation(ref IntPtr Error, ref IntPtr Location, int Flags, int bShowApplication, int bSearchAddress, int MaxTime);

		[DllImport("ApplicationAPI.dll", EntryPoint = "NavigateToAddress2", CharSet = CharSet.Unicode)]
		private static extern int NavigateToAddress(ref IntPtr Error, ref IntPtr Address, int bPostal, int Flags, int bShowApplication, int MaxTime);

		[DllImport("ApplicationAPI.dll", EntryPoint = "StopNavigation2", CharSet = CharSet.Unicode)]
		private static extern int StopNavigation(ref IntPtr Error, int MaxTime);

		[DllImport("ApplicationAPI.dll", EntryPoint = "EndApplication2", CharSet = CharSet.Unicode)]
		private static extern int EndApplication(ref IntPtr Error, int MaxTime);

		[DllImport("ApplicationAPI.dll", EntryPoint = "ShowMessage2", CharSet = CharSet.Unicode)]
		private static extern int ShowMessage(ref IntPtr Error, ref IntPtr strMessage, int nButtons, int bWaitForFeedback, int bShowApplication, ref int nUserFeedback, int MaxTime);

		/// <summary>
		/// PointArr receives the address of one contiguous block of 500-byte stop records, and
		/// nSize gives how many there are.
		/// </summary>
		[DllImport("ApplicationAPI.dll", EntryPoint = "AddItinerary2", CharSet = CharSet.Unicode)]
		private static extern unsafe int AddItinerary(ref IntPtr Error, ref void* PointArr, int nSize, ref IntPtr strItineraryName, int MaxTime);

		[DllImport("ApplicationAPI.dll", EntryPoint = "OnMenuCommand2", CharSet = CharSet.Unicode)]
		private static extern int OnMenuCommand(ref IntPtr Error, int nID, int nSubID, int bShowApplication, int MaxTime);

		[DllImport("ApplicationAPI.dll", EntryPoint = "BringDriveToForeground2", CharSet = CharSet.Unicode)]
		private static extern int BringApplicationToForeground(ref IntPtr Error, int MaxTime);

		[DllImport("ApplicationAPI.dll", EntryPoint = "BringDriveToBackground2", CharSet = CharSet.Unicode)]
		private static extern int BringApplicationToBackground(ref IntPtr Error, int MaxTime);

		[DllImport("ApplicationAPI.dll", EntryPoint = "AddBitmapToMap2", CharSet = CharSet.Unicode)]
		private static extern int AddBitmapToMap(ref IntPtr Error, ref IntPtr strBitmapPath, int lX, int lY, ref int nBitmapID, int MaxTime);

		[DllImport("ApplicationAPI.dll", EntryPoint = "RemoveBitmap2", CharSet = CharSet.Unicode)]
		private static extern int RemoveBitmap(ref IntPtr Error, int nBitmapID, int MaxTime);

		[DllImport("ApplicationAPI.dll", EntryPoint = "ShowBitmap2", CharSet = CharSet.Unicode)]
		private static extern int ShowBitmap(ref IntPtr Error, int nBitmapID, int bShow, int MaxTime);

		[DllImport("ApplicationAPI.dll", EntryPoint = "MoveBitmap2", CharSet = CharSet.Unicode)]
		private static extern int MoveBitmap(ref IntPtr Error, int nBitmapID, int lX, int lY, int MaxTime);

		[DllImport("ApplicationAPI.dll", EntryPoint = "FlashMessage2", CharSet = CharSet.Unicode)]
		private static extern int FlashMessage(ref IntPtr Error, ref IntPtr strMessage, int bShowApplication, int MaxTime);

		[DllImport("ApplicationAPI.dll", EntryPoint = "SetRoute2", CharSet = CharSet.Unicode)]
		private static extern int SetRoute(ref IntPtr Error, ref IntPtr strItineraryName, int Flags, int bShowApplication, int MaxTime);

		[DllImport("ApplicationAPI.dll", EntryPoint = "AddEntryToItinerary2", CharSet = CharSet.Unicode)]
		private static extern int AddEntryToItinerary(ref IntPtr Error, ref IntPtr strItineraryName, ref IntPtr StopOffPoint, int nIndex, int MaxTime);

		[DllImport("ApplicationAPI.dll", EntryPoint = "DeleteEntryInItinerary2", CharSet = CharSet.Unicode)]
		private static extern int DeleteEntryInItinerary(ref IntPtr Error, ref IntPtr strItineraryName, int nIndex, int MaxTime);

		[DllImport("ApplicationAPI.dll", EntryPoint = "FindNearbyPoi2", CharSet = CharSet.Unicode)]
		private static extern int FindNearbyPoi(ref IntPtr Error, ref IntPtr Poi, int CategoryNumber, ref IntPtr strCategoryName, int lX, int lY, int MaxTime);

		[DllImport("ApplicationAPI.dll", EntryPoint = "DeleteItinerary2", CharSet = CharSet.Unicode)]
		private static extern int DeleteItinerary(ref IntPtr Error, ref IntPtr strItineraryName, int MaxTime);

		[DllImport("ApplicationAPI.dll", EntryPoint = "GetItineraryList2", CharSet = CharSet.Unicode)]
		private static unsafe extern int GetItineraryList(ref IntPtr Error, ref IntPtr strItineraryName, out void* PointsArr, ref int nWayPointsCount, int MaxTime);

		/// <summary>
		/// Converts the coordinate in place. The caller's struct is overwritten with the result.
		/// </summary>
		[DllImport("ApplicationAPI.dll", EntryPoint = "MetersToWorldDegree2", CharSet = CharSet.Unicode)]
		public static extern void MetersToWorldDegree(ref LONGPOSITION MetersCoord);

		/// <summary>
		/// The inverse of MetersToWorldDegree, and it also converts in place.
		/// </summary>
		[DllImport("ApplicationAPI.dll", EntryPoint = "WorldDegreeToMeters2", CharSet = CharSet.Unicode)]
		public static extern void WorldDegreeToMeters(ref LONGPOSITION DegreeCoord);

		[DllImport("ApplicationAPI.dll", EntryPoint = "EnableExternalGpsInput2", CharSet = CharSet.Unicode)]
		private static extern int EnableExternalGpsInput(ref IntPtr Error, int MaxTime);

		[DllImport("ApplicationAPI.dll", EntryPoint = "DisableExternalGpsInput2", CharSet = CharSet.Unicode)]
		private static extern int DisableExternalGpsInput(ref IntPtr Error, int MaxTime);

		/// <summary>
		/// The only native call here that takes no error buffer. nSize is whatever count the
		/// wrapper passes.
		/// </summary>
		[DllImport("ApplicationAPI.dll", EntryPoint = "SendGpsData2", CharSet = CharSet.Unicode)]
		private static extern int SendGpsData(ref IntPtr lpszData, int nSize);

		[DllImport("ApplicationAPI.dll", EntryPoint = "ShowHierarchyDialog2", CharSet = CharSet.Unicode)]
		private static extern int ShowHierarchyDialog(ref IntPtr Error, ref IntPtr Iso, ref IntPtr City, ref IntPtr Street, int bPostal, ref IntPtr Position, int MaxTime);

		[DllImport("ApplicationAPI.dll", EntryPoint = "GetAddressList2", CharSet = CharSet.Unicode)]
		private static unsafe extern int GetAddressList(ref IntPtr Error, ref IntPtr lpszAddress, int bPostal, int nMaxCount, out void* lpList, ref int nCount, int dwMaxTime);
			
		[DllImport("ApplicationAPI.dll", EntryPoint = "close_api2", CharSet = CharSet.Unicode)]
		private static extern int close_api();

		/// <summary>
		/// Polling thread started by the latest successful InitApi. CloseApi joins it unless
		/// CloseApi is itself running on it.
		/// </summary>
		private static Thread thread;

		/// <summary>
		/// InitApi sets this before the native init, even if that init fails. ThreadProc reads it
		/// on every event, and while it is null, events are still reset but not delivered.
		/// </summary>
		private static ApplicationHandler m_handler = null;

		[DllImport("ApplicationAPI.dll", EntryPoint = "GpsSwitchOn2", CharSet = CharSet.Unicode)]
		private static extern int GpsSwitchOn(ref IntPtr lpError, ref IntPtr lpszPort, int dwBaudRate, int bSwitchOn, int dwMaxTime);

		[DllImport("ApplicationAPI.dll", EntryPoint = "GetCurrentSpeedLimit2", CharSet = CharSet.Unicode)]
		private static extern int GetCurrentSpeedLimit(ref IntPtr lpError, ref int nSpeedLimit, int dwMaxTime);

		[DllImport("ApplicationAPI.dll", EntryPoint = "TimeGetTime2", CharSet = CharSet.Unicode)]
		private static unsafe extern int TimeGetTime(int lTime, ref void * nYear, ref void * nMonth, ref void * nDay, ref void * nHour, ref void * nMinute, ref void * nSecond);

		/// <summary>
		/// Polls the native side until exitEvent becomes non-zero. One 2048-byte buffer is
		/// allocated for the thread's lifetime. It goes to GetEvent and then to the handler on
		/// every event, so a handler should copy what it needs instead of keeping the pointer,
		/// which is freed when the loop ends. ResetEvent comes only after the handler returns, so a
		/// slow handler delays both the reset and the next poll.
		/// </summary>
		private static void ThreadProc()
		{
			IntPtr data = AllocMemory(2048);

			while (exitEvent == 0)
			{
				// The same buffer is reused for each poll, so data from the previous event can be
				// overwritten here.
				int event_id = GetEvent(ref data);

				if (event_id != 0)
				{
					if (m_handler != null)
						m_handler(event_id, data);

					ResetEvent();
				}

				// The sleep runs on every pass, including after an event, so events are taken at
				// most once per 100 ms.
				Thread.Sleep(100);
			}

			// This runs only once the loop has seen a non-zero exitEvent, which is why CloseApi
			// waits for the thread before it closes the native side.
			FreeMemory(data);
		}

        /// <summary>
        /// Passes a zero rectangle for the left, top, width and height values.
        /// </summary>
        public static int InitApi(string strPath, ApplicationHandler Handler)
        {
			return InitApi(strPath, Handler, 0, 0, 0, 0);
        }

		/// <summary>
		/// Stores the handler first, so it is already in place when the polling thread starts. The
		/// path goes through a temporary native string that is freed after the call, whatever the
		/// result. Only a result of exactly 1 resets exitEvent and starts a new polling thread. Any
		/// other value is returned to the caller without a thread.
		/// </summary>
		public static unsafe int InitApi(string strPath, ApplicationHandler Handler, int nLeft, int nTop, int nWidth, int nHeight)
        {
			m_handler = Handler;

			void * pHandler = null;

			IntPtr strParameter = StringToPointer(strPath);

			int ok = InitApi(ref strParameter, ref pHandler, nLeft, nTop, nWidth, nHeight);

			if (ok == 1)
			{
				// Without this reset, a second InitApi after CloseApi would start a thread that
				// exits at once, because CloseApi leaves exitEvent at 1.
				exitEvent = 0;
				thread = new Thread(new ThreadStart(ThreadProc));
				thread.Start();
			}

			FreeMemory(strParameter);

			return ok;
		}

		/// <summary>
		/// The path buffer passed to run_drive2 is freed whatever the result.
		/// </summary>
		public static int RunApplication(string strPath, int nLeft, int nTop, int nWidth, int nHeight)
		{
			IntPtr strParameter = StringToPointer(strPath);
			int ok = RunApplication(ref strParameter, nLeft, nTop, nWidth, nHeight);
			FreeMemory(strParameter);
			return ok;
		}

        /// <summary>
        /// Passes a zero rectangle to the full overload.
        /// </summary>
        public static int RunApplication(string strPath)
        {
			return RunApplication(strPath, 0, 0, 0, 0);
        }

		#region Public API functions

		/// <summary>
		/// Error and GpsPosition are created before the call, so the out parameters hold objects
		/// even when the native call fails. Both buffers are read back whatever res is, and then
		/// freed. The position buffer is 304 bytes.
		/// </summary>
		public static int GetActualGpsPosition(out SError Error, out SGpsPosition GpsPosition, bool SatellitesInfo, int MaxTime)
		{
			Error = new SError();
			GpsPosition = new SGpsPosition();

			IntPtr strError = AllocMemory(244);
			IntPtr strPosition = AllocMemory(304);

			int res = GetActualGpsPosition(ref strError, ref strPosition, SatellitesInfo ? 1 : 0, MaxTime);

			Error.ReadUnmanaged(strError);
			GpsPosition.ReadUnmanaged(strPosition);

			FreeMemory(strError);
			FreeMemory(strPosition);

			return res;
		}

		/// <summary>
		/// ChangeOption is a round trip. It is written into a 184-byte buffer before the call and
		/// read back from that buffer afterwards, so any change the native side makes reaches the
		/// caller's object.
		/// </summary>
		public static int ChangeApplicationOptions(out SError Error, ref SChangeOption ChangeOption, int MaxTime)
		{
			Error = new SError();

			IntPtr strError = AllocMemory(244);
			IntPtr strChangeOption = AllocMemory(184);

			ChangeOption.WriteUnmanaged(strChangeOption);

			int res = ChangeApplicationOptions(ref strError, ref strChangeOption, MaxTime);

			// The read-back happens regardless of res, so a failed call can still overwrite
			// ChangeOption with whatever the buffer holds.
			ChangeOption.ReadUnmanaged(strChangeOption);

			Error.ReadUnmanaged(strError);

			FreeMemory(strError);
			FreeMemory(strChangeOption);

			return res;
		}

		/// <summary>
		/// Uses the same 612-byte size that parse_struct_array steps by for SPoi. The point is
		/// written before the call and read back after it, so native updates to the record are
		/// returned through ref.
		/// </summary>
		public static int AddStopOffPointsToFavorites(out SError Error, ref SPoi StopOffPoint, int MaxTime)
		{
			Error = new SError();

			IntPtr strError = AllocMemory(244);
			IntPtr strPoi = AllocMemory(612);

			StopOffPoint.WriteUnmanaged(strPoi);

			int res = AddStopOffPointsToFavorites(ref strError, ref strPoi, MaxTime);

			Error.ReadUnmanaged(strError);
			StopOffPoint.ReadUnmanaged(strPoi);

			FreeMemory(strError);
			FreeMemory(strPoi);

			return res;
		}

		/// <summary>
		/// The native call allocates the list. parse_struct_array copies nFavoritesCount SPoi
		/// records from it at 612-byte steps, and the list is then freed only if it is non-null.
		/// FavoriteArr is always assigned a new array; a count of 0 or less gives an empty one.
		/// </summary>
		public static unsafe int GetFavoritesList(out SError Error, out SPoi[] FavoriteArr, bool bSearchAddress, int MaxTime)
		{
			void * lpList = null;
			int nFavoritesCount = 0;

			Error = new SError();

			IntPtr strError = AllocMemory(244);

			int isearch = bSearchAddress ? 1 : 0;

			// bSearchAddress travels as 1 or 0, the same bool-to-int convention every wrapper here
			// uses.
			int res = GetFavoritesList(ref strError, out lpList, ref nFavoritesCount, isearch, MaxTime);

			parse_struct_array(lpList, out FavoriteArr, nFavoritesCount);

			Error.ReadUnmanaged(strError);

			FreeMemory(strError);

			if (lpList != null)
			{
				FreeMemory(lpList);
			}

			return res;
		}

		/// <summary>
		/// A null Favorite is replaced with a new SPoi, so an empty record is sent instead of
		/// failing on WriteUnmanaged. Unlike AddStopOffPointsToFavorites, the record is only
		/// written, never read back.
		/// </summary>
		public static int RemoveFavoriteFromList(out SError Error, SPoi Favorite, int MaxTime)
		{
			Error = new SError();

			IntPtr strError = AllocMemory(244);

			if (Favorite == null)
			{
				Favorite = new SPoi();
			}

			IntPtr strPoi = AllocMemory(612);

			Favorite.WriteUnmanaged(strPoi);

			int res = RemoveFavoriteFromList(ref strError, ref strPoi, MaxTime);

			Error.ReadUnmanaged(strError);

			FreeMemory(strError);
			FreeMemory(strPoi);

			return res;
		}

		/// <summary>
		/// The plainest form of the wrapper pattern: it allocates the error buffer, calls, reads
		/// the error back and frees the buffer.
		/// </summary>
		public static int SetDefaultValues(out SError Error, int MaxTime)
		{
			Error = new SError();

			IntPtr strError = AllocMemory(244);

			int res = SetDefaultValues(ref strError, MaxTime);

			Error.ReadUnmanaged(strError);
			FreeMemory(strError);

			return res;
		}

		/// <summary>
		/// The rectangle values go straight through as ints. There is no buffer except for the
		/// error.
		/// </summary>
		public static int ChangeAppRectangle(out SError Error, int nLeft, int nTop, int nWidth, int nHeight, int MaxTime)
		{
			Error = new SError();

			IntPtr strError = AllocMemory(244);

			int res = ChangeAppRectangle(ref strError, nLeft, nTop, nWidth, nHeight, MaxTime);

			Error.ReadUnmanaged(strError);
			FreeMemory(strError);

			return res;
		}

		/// <summary>
		/// A null record is replaced with a new SHistoryRecord. The 492-byte buffer matches the
		/// stride that parse_struct_array uses for history records. The record is not read back
		/// after the call.
		/// </summary>
		public static int AddStopOffPointToHistory(out SError Error, SHistoryRecord StopOffPoint, int MaxTime)
		{
			Error = new SError();

			if (StopOffPoint == null)
			{
				StopOffPoint = new SHistoryRecord();
			}

			IntPtr strError = AllocMemory(244);
			IntPtr strStop = AllocMemory(492);

			StopOffPoint.WriteUnmanaged(strStop);

			int res = AddStopOffPointToHistory(ref strError, ref strStop, MaxTime);

			Error.ReadUnmanaged(strError);
			FreeMemory(strError);
			FreeMemory(strStop);
			return res;
		}

		/// <summary>
		/// History records are copied at 492-byte steps. A count of 0 or less gives an empty
		/// HistoryArr, and the native list is freed only if the pointer is non-null.
		/// </summary>
		public static unsafe int GetHistoryList(out SError Error, out SHistoryRecord[] HistoryArr, bool bSearchAddress, int MaxTime)
		{
			void * lpList = null;

			int nSize = 0;

			Error = new SError();

			int isearch = bSearchAddress ? 1 : 0;

			IntPtr strError = AllocMemory(244);

			int res = GetHistoryList(ref strError, out lpList, ref nSize, isearch, MaxTime);

			parse_struct_array(lpList, out HistoryArr, nSize);

			Error.ReadUnmanaged(strError);

			FreeMemory(strError);

			if (lpList != null)
			{
				FreeMemory(lpList);
			}

			return res;
		}

		/// <summary>
		/// Same round trip as AddStopOffPointsToFavorites: the 612-byte record goes in before the
		/// call and is read back into Poi afterwards.
		/// </summary>
		public static int AddPoi(out SError Error, ref SPoi Poi, int MaxTime)
		{
			Error = new SError();

			IntPtr strError = AllocMemory(244);
			IntPtr strPoi = AllocMemory(612);

			Poi.WriteUnmanaged(strPoi);

			int res = AddPoi(ref strError, ref strPoi, MaxTime);

			Poi.ReadUnmanaged(strPoi);

			Error.ReadUnmanaged(strError);

			FreeMemory(strError);
			FreeMemory(strPoi);

			return res;
		}

		/// <summary>
		/// Each null string is sent as an empty one. Each of the three strings gets its own native
		/// buffer, and all four buffers, including the error buffer, are freed after the call in
		/// any order.
		/// </summary>
		public static int AddPoiCategory(out SError Error, string strCategory, string strBitmapPath, string strIsoCode, int MaxTime)
		{
			Error = new SError();

			if (strCategory == null)
			{
				strCategory = "";
			}

			if (strBitmapPath == null)
			{
				strBitmapPath = "";
			}

			if (strIsoCode == null)
			{
				strIsoCode = "";
			}

			IntPtr strError = AllocMemory(244);
			IntPtr strCat = StringToPointer(strCategory);
			IntPtr strBitmap = StringToPointer(strBitmapPath);
			IntPtr strIso = StringToPointer(strIsoCode);

			int res = AddPoiCategory(ref strError, ref strCat, ref strBitmap, ref strIso, MaxTime);

			Error.ReadUnmanaged(strError);

			FreeMemory(strError);
			FreeMemory(strBitmap);
			FreeMemory(strCat);
			FreeMemory(strIso);

			return res;
		}

		/// <summary>
		/// The ISO buffer is allocated first, but the category is passed before the ISO code,
		/// following the argument order of DeletePoiCategory2.
		/// </summary>
		public static int DeletePoiCategory(out SError Error, string strCategory, string strIso, int MaxTime)
		{
			Error = new SError();

			if (strIso == null)
			{
				strIso = "";
			}

			if (strCategory == null)
			{
				strCategory = "";
			}

			IntPtr strError = AllocMemory(244);
			IntPtr strIso1 = StringToPointer(strIso);
			IntPtr strCat = StringToPointer(strCategory);

			int res = DeletePoiCategory(ref strError, ref strCat, ref strIso1, MaxTime);

			Error.ReadUnmanaged(strError);

			FreeMemory(strError);
			FreeMemory(strCat);
			FreeMemory(strIso1);

			return res;
		}

		/// <summary>
		/// A null Poi becomes an empty SPoi record. The record is sent but not read back.
		/// </summary>
		public static int DeletePoi(out SError Error, SPoi Poi, int MaxTime)
		{
			Error = new SError();

			if (Poi == null)
			{
				Poi = new SPoi();
			}

			IntPtr strError = AllocMemory(244);
			IntPtr strPoi = AllocMemory(612);

			Poi.WriteUnmanaged(strPoi);

			int res = DeletePoi(ref strError, ref strPoi, MaxTime);

			Error.ReadUnmanaged(strError);

			FreeMemory(strError);
			FreeMemory(strPoi);

			return res;
		}

		/// <summary>
		/// Sends both the numeric category and the category name. A null name goes as an empty
		/// string.
		/// </summary>
		public static int MakeUserPoiVisible(out SError Error, int dwCategory, string strCategory, bool bShow, int MaxTime)
		{
			if (strCategory == null)
			{
				strCategory = "";
			}

			Error = new SError();

			int iShow = bShow ? 1 : 0;

			IntPtr strError = AllocMemory(244);

			IntPtr strCat = StringToPointer(strCategory);

			int res = MakeUserPoiVisible(ref strError, dwCategory, ref strCat, iShow, MaxTime);

			Error.ReadUnmanaged(strError);

			FreeMemory(strError);
			FreeMemory(strCat);
			return res;
		}

		/// <summary>
		/// The category string is sent alongside the list request. The list is copied at 612-byte
		/// steps and freed before the error buffer is read; it is never null-checked before the
		/// copy.
		/// </summary>
		public static unsafe int GetPoiList(out SError Error, out SPoi[] PoiArr, string strCategory, bool bSearchAddress, int MaxTime)
		{
			Error = new SError();

			int isearch = bSearchAddress ? 1 : 0;

			if (strCategory == null)
			{
				strCategory = "";
			}

			void * pList = null;
			int nSize = 0;

			IntPtr strError = AllocMemory(244);
			IntPtr strCat = StringToPointer(strCategory);

			int res = GetPoiList(ref strError, out pList, ref nSize, ref strCat, isearch, MaxTime);

			parse_struct_array(pList, out PoiArr, nSize);

			if (pList != null)
			{
				FreeMemory(pList);
			}

			Error.ReadUnmanaged(strError);

			FreeMemory(strError);
			FreeMemory(strCat);

			return res;
		}

		/// <summary>
		/// The address buffer is 2048 bytes, and at most 1024 UTF-16 units are read back, stopping
		/// earlier at a zero. strAddress starts as "" and is replaced by the text read from the
		/// buffer after the call.
		/// </summary>
		public static int GetLocationInfo(out SError Error, LONGPOSITION Location, out string strAddress, int MaxTime)
		{
			Error = new SError();

			strAddress = "";

			IntPtr strError = AllocMemory(244);
			IntPtr strAdd = AllocMemory(2048);

			int res = GetLocationInfo(ref strError, Location, ref strAdd, MaxTime);

			Error.ReadUnmanaged(strError);

			strAddress = ReadString(strAdd, 1024);

			FreeMemory(strError);
			FreeMemory(strAdd);

			return res;
		}

		/// <summary>
		/// The device id is read from a StringBuilder with a capacity of 1024 characters, which the
		/// interop layer fills as a Unicode buffer.
		/// </summary>
		public static int GetUniqueDeviceId(out SError Error, out string strDeviceID, int MaxTime)
		{
			Error = new SError();

			strDeviceID = "";

			IntPtr strError = AllocMemory(244);

			StringBuilder buffer = new StringBuilder(1024);

			int ret = GetUniqueDeviceId(ref strError, buffer, MaxTime);

			strDeviceID = buffer.ToString();

			Error.ReadUnmanaged(strError);

			FreeMemory(strError);

			return ret;
		}

		/// <summary>
		/// RouteInfo is an output only. The 40-byte buffer is not written before the call and is
		/// read back afterwards whatever res is.
		/// </summary>
		public static int GetRouteInfo(out SError Error, out SRouteInfo RouteInfo, int MaxTime)
		{
			Error = new SError();
			RouteInfo = new SRouteInfo();

			IntPtr strError = AllocMemory(244);
			IntPtr strRoute = AllocMemory(40);

			int res = GetRouteInfo(ref strError, ref strRoute, MaxTime);

			Error.ReadUnmanaged(strError);
			RouteInfo.ReadUnmanaged(strRoute);

			FreeMemory(strError);
			FreeMemory(strRoute);

			return res;
		}

		/// <summary>
		/// A null path is sent as an empty string. The path buffer is freed after the call.
		/// </summary>
		public static int SwitchMap(out SError Error, string strLoadPath, int MaxTime)
		{
			Error = new SError();

			if (strLoadPath == null)
			{
				strLoadPath = "";
			}

			IntPtr strError = AllocMemory(244);
			IntPtr strPath = StringToPointer(strLoadPath);

			int res = SwitchMap(ref strError, ref strPath, MaxTime);

			Error.ReadUnmanaged(strError);

			FreeMemory(strError);
			FreeMemory(strPath);

			return res;
		}

		/// <summary>
		/// Location is passed straight to the native call by ref, so no native buffer or read-back
		/// step is needed for it. Both bools travel as 1 or 0.
		/// </summary>
		public static int LocationFromAddress(out SError Error, out LONGPOSITION Location, string strAddress, bool bPostal, bool bValueMatch, int MaxTime)
		{
			Error = new SError();

			Location = new LONGPOSITION();

			if (strAddress == null)
			{
				strAddress = "";
			}

			IntPtr strError = AllocMemory(244);
			IntPtr strAdd = StringToPointer(strAddress);

			int res = LocationFromAddress(ref strError, ref Location, ref strAdd, bPostal ? 1 : 0, bValueMatch ? 1 : 0, MaxTime);

			Error.ReadUnmanaged(strError);

			FreeMemory(strError);
			FreeMemory(strAdd);

			return res;
		}

		/// <summary>
		/// Fixes bValueMatch to false and otherwise forwards every argument unchanged.
		/// </summary>
		public static int LocationFromAddress(out SError Error, out LONGPOSITION Location, string strAddress, bool bPostal, int MaxTime)
		{
			return LocationFromAddress(out Error, out Location, strAddress, bPostal, false, MaxTime);
		}

		/// <summary>
		/// Matching positions come back as a native list of SWayPoint records, copied at 248-byte
		/// steps. A count of 0 or less yields an empty PositionArr.
		/// </summary>
		public static unsafe int LocationFromAddressEx(out SError Error, string strAddress, bool bPostal, out SWayPoint[] PositionArr, int MaxTime)
		{
			Error = new SError();

			int postal = bPostal ? 1 : 0;

			if (strAddress == null)
			{
				strAddress = "";
			}

			void * lpPositions = null;
			int countPositions = 0;

			IntPtr strError = AllocMemory(244);
			IntPtr strAdd = StringToPointer(strAddress);

			int res = LocationFromAddressEx(ref strError, ref strAdd, postal, out lpPositions, ref countPositions, MaxTime);

			parse_struct_array(lpPositions, out PositionArr, countPositions);

			if (lpPositions != null)
			{
				FreeMemory(lpPositions);
			}

			Error.ReadUnmanaged(strError);

			FreeMemory(strError);
			FreeMemory(strAdd);

			return res;
		}

		/// <summary>
		/// Location is passed by value. bShowApplication becomes 1 or 0.
		/// </summary>
		public static int ShowCoordinatesOnMap(out SError Error, LONGPOSITION Location, int Zoom, bool bShowApplication, int MaxTime)
		{
			Error = new SError();
			int bShow = bShowApplication ? 1 : 0;

			IntPtr strError = AllocMemory(244);

			int res = ShowCoordinatesOnMap(ref strError, Location, Zoom, bShow, MaxTime);

			Error.ReadUnmanaged(strError);

			FreeMemory(strError);
			return res;
		}

		/// <summary>
		/// The rectangle is passed by value, with no buffer of its own.
		/// </summary>
		public static int ShowRectangleOnMap(out SError Error, LONGRECT rect, bool bShowApplication, int MaxTime)
		{
			Error = new SError();
			int bShow = bShowApplication ? 1 : 0;
			IntPtr strError = AllocMemory(244);

			int res = ShowRectangleOnMap(ref strError, rect, bShow, MaxTime);

			Error.ReadUnmanaged(strError);

			FreeMemory(strError);
			return res;
		}

		/// <summary>
		/// The 248-byte buffer matches the SWayPoint stride used by parse_struct_array. Location is
		/// written in before the call and read back after it, so the caller sees any change the
		/// native side makes, even when res reports failure.
		/// </summary>
		public static int StartNavigation(out SError Error, ref SWayPoint Location, int Flags, bool bShowApplication, bool bSearchAddress, int MaxTime)
		{
			Error = new SError();

			int iShow = bShowApplication ? 1 : 0;
			int iSearch = bSearchAddress ? 1 : 0;

			IntPtr strError = AllocMemory(244);
			IntPtr strLocation = AllocMemory(248);

			Location.WriteUnmanaged(strLocation);

			int res = StartNavigation(ref strError, ref strLocation, Flags, iShow, iSearch, MaxTime);

			Location.ReadUnmanaged(strLocation);
			Error.ReadUnmanaged(strError);

			FreeMemory(strError);
			FreeMemory(strLocation);

			return res;
		}

		/// <summary>
		/// The address string is freed before the error buffer. The order does not matter, because
		/// neither buffer is read after its release.
		/// </summary>
		public static int NavigateToAddress(out SError Error, string Address, bool bPostal, int Flags, bool bShowApplication, int MaxTime)
		{
			if (Address == null)
			{
				Address = "";
			}

			Error = new SError();
			int bShow = bShowApplication ? 1 : 0;

			IntPtr strError = AllocMemory(244);
			IntPtr strAddress = StringToPointer(Address);

			int res = NavigateToAddress(ref strError, ref strAddress, bPostal ? 1 : 0, Flags, bShow, MaxTime);

			Error.ReadUnmanaged(strError);

			FreeMemory(strAddress);
			FreeMemory(strError);

			return res;
		}

		public static int StopNavigation(out SError Error, int MaxTime)
		{
			Error = new SError();

			IntPtr strError = AllocMemory(244);

			int res = StopNavigation(ref strError, MaxTime);

			Error.ReadUnmanaged(strError);

			FreeMemory(strError);

			return res;
		}

		public static int EndApplication(out SError Error, int MaxTime)
		{
			Error = new SError();

			IntPtr strError = AllocMemory(244);

			int res = EndApplication(ref strError, MaxTime);

			Error.ReadUnmanaged(strError);

			FreeMemory(strError);

			return res;
		}

		/// <summary>
		/// nUserFeedback goes straight through by ref. The caller's value is left as it was unless
		/// the native side writes it.
		/// </summary>
		public static int ShowMessage(out SError Error, string strMessage, int nButtons, bool bWaitForFeedback, bool bShowApplication, ref int nUserFeedback, int MaxTime)
		{
			Error = new SError();

			int iShow = bShowApplication ? 1 : 0;
			int iWait = bWaitForFeedback ? 1 : 0;

			if (strMessage == null)
			{
				strMessage = "";
			}

			IntPtr strError = AllocMemory(244);
			IntPtr strNewMessage = StringToPointer(strMessage);

			int res = ShowMessage(ref strError, ref strNewMessage, nButtons, iWait, iShow, ref nUserFeedback, MaxTime);

			Error.ReadUnmanaged(strError);

			FreeMemory(strError);
			FreeMemory(strNewMessage);

			return res;
		}

		/// <summary>
		/// Packs all points into one native block with 500 bytes per point. Three points take 1500
		/// bytes, written at offsets 0, 500 and 1000, and the block's address is passed with the
		/// count. An empty array skips the native call entirely and returns 0 with a blank Error.
		/// PointArr must not be null, since GetLength is called on it.
		/// </summary>
		public static unsafe int AddItinerary(out SError Error, SStopOffPoint[] PointArr, string strItineraryName, int MaxTime)
		{
			int res = 0;

			Error = new SError();

			if (strItineraryName == null)
			{
				strItineraryName = "";
			}

			if (PointArr.GetLength(0) > 0)
			{
				IntPtr strPoints = AllocMemory(PointArr.GetLength(0) * 500);

				// The write position is kept as an int and advances by the fixed 500-byte record
				// size.
				int ptr = strPoints.ToInt32();

				for (int i = 0; i < PointArr.GetLength(0); i++)
				{
					PointArr[i].WriteUnmanaged((IntPtr)ptr);

                    ptr += 500;
				}

				IntPtr strError = AllocMemory(244);
				IntPtr strItinerary = StringToPointer(strItineraryName);

				void * ppv = strPoints.ToPointer();

				res = AddItinerary(ref strError, ref ppv, PointArr.GetLength(0), ref strItinerary, MaxTime);

				// The points block is freed straight after the call; the native side gets no
				// chance to use it later through this wrapper.
				FreeMemory(strPoints);

				Error.ReadUnmanaged(strError);

				FreeMemory(strError);
				FreeMemory(strItinerary);
			}

			return res;
		}

		/// <summary>
		/// nID and nSubID are passed unchanged; only the show flag is converted.
		/// </summary>
		public static int OnMenuCommand(out SError Error, int nID, int nSubID, bool bShowApplication, int MaxTime)
		{
			Error = new SError();

			int iShow = bShowApplication ? 1 : 0;

			IntPtr strError = AllocMemory(244);

			int res = OnMenuCommand(ref strError, nID, nSubID, iShow, MaxTime);

			Error.ReadUnmanaged(strError);

			FreeMemory(strError);

			return res;
		}

		/// <summary>
		/// Follows the error-only wrapper pattern. The native entry point is
		/// BringDriveToForeground2.
		/// </summary>
		public static int BringApplicationToForeground(out SError Error, int MaxTime)
		{
			Error = new SError();

			IntPtr strError = AllocMemory(244);

			int res = BringApplicationToForeground(ref strError, MaxTime);

			Error.ReadUnmanaged(strError);

			FreeMemory(strError);

			return res;
		}

		/// <summary>
		/// Counterpart of BringApplicationToForeground; the native entry point is
		/// BringDriveToBackground2.
		/// </summary>
		public static int BringApplicationToBackground(out SError Error, int MaxTime)
		{
			Error = new SError();

			IntPtr strError = AllocMemory(244);

			int res = BringApplicationToBackground(ref strError, MaxTime);

			Error.ReadUnmanaged(strError);

			FreeMemory(strError);

			return res;
		}

		/// <summary>
		/// nBitmapID is set to 0 first, then passed by ref so the native call can store the new id.
		/// That id is the value RemoveBitmap, ShowBitmap and MoveBitmap take.
		/// </summary>
		public static int AddBitmapToMap(out SError Error, string strBitmapPath, int lX, int lY, out int nBitmapID, int MaxTime)
		{
			Error = new SError();
			nBitmapID = 0;

			if (strBitmapPath == null)
			{
				strBitmapPath = "";
			}

			IntPtr strError = AllocMemory(244);
			IntPtr strBitmap = StringToPointer(strBitmapPath);

			int res = AddBitmapToMap(ref strError, ref strBitmap, lX, lY, ref nBitmapID, MaxTime);

			Error.ReadUnmanaged(strError);

			FreeMemory(strError);
			FreeMemory(strBitmap);

			return res;
		}

		public static int RemoveBitmap(out SError Error, int nBitmapID, int MaxTime)
		{
			Error = new SError();

			IntPtr strError = AllocMemory(244);

			int res = RemoveBitmap(ref strError, nBitmapID, MaxTime);

			Error.ReadUnmanaged(strError);

			FreeMemory(strError);

			return res;
		}

		/// <summary>
		/// bShow becomes 1 or 0. The bitmap id is passed unchanged.
		/// </summary>
		public static int ShowBitmap(out SError Error, int nBitmapID, bool bShow, int MaxTime)
		{
			Error = new SError();

			int iShow = bShow ? 1 : 0;

			IntPtr strError = AllocMemory(244);

			int res = ShowBitmap(ref strError, nBitmapID, iShow, MaxTime);

			Error.ReadUnmanaged(strError);

			FreeMemory(strError);

			return res;
		}

		public static int MoveBitmap(out SError Error, int nBitmapID, int lX, int lY, int MaxTime)
		{
			Error = new SError();

			IntPtr strError = AllocMemory(244);

			int res = MoveBitmap(ref strError, nBitmapID, lX, lY, MaxTime);

			Error.ReadUnmanaged(strError);

			FreeMemory(strError);

			return res;
		}

		/// <summary>
		/// A null message is sent as an empty string. Both buffers are freed after the error is
		/// read.
		/// </summary>
		public static int FlashMessage(out SError Error, string strMessage, bool bShowApplication, int MaxTime)
		{
			Error = new SError();

			int iShow = bShowApplication ? 1 : 0;

			if (strMessage == null)
			{
				strMessage = "";
			}

			IntPtr strError = AllocMemory(244);
			IntPtr strNewMessage = StringToPointer(strMessage);

			int res = FlashMessage(ref strError, ref strNewMessage, iShow, MaxTime);

			Error.ReadUnmanaged(strError);

			FreeMemory(strError);
			FreeMemory(strNewMessage);

			return res;
		}

		/// <summary>
		/// The itinerary is named by string. Flags pass through unchanged.
		/// </summary>
		public static int SetRoute(out SError Error, string strItineraryName, int Flags, bool bShowApplication, int MaxTime)
		{
			Error = new SError();

			int iShow = bShowApplication ? 1 : 0;

			if (strItineraryName == null)
			{
				strItineraryName = "";
			}

			IntPtr strError = AllocMemory(244);
			IntPtr strItinerary = StringToPointer(strItineraryName);

			int res = SetRoute(ref strError, ref strItinerary, Flags, iShow, MaxTime);

			Error.ReadUnmanaged(strError);

			FreeMemory(strError);
			FreeMemory(strItinerary);

			return res;
		}

		/// <summary>
		/// The stop record uses the same 500-byte size as the AddItinerary block and the
		/// SStopOffPoint stride. It is written in before the call and read back afterwards, and all
		/// three buffers are then freed.
		/// </summary>
		public static int AddEntryToItinerary(out SError Error, string strItineraryName, ref SStopOffPoint StopOffPoint, int nIndex, int MaxTime)
		{
			Error = new SError();

			if (strItineraryName == null)
			{
				strItineraryName = "";
			}

			IntPtr strError = AllocMemory(244);
			IntPtr strItinerary = StringToPointer(strItineraryName); 
			IntPtr strStop = AllocMemory(500);

			StopOffPoint.WriteUnmanaged(strStop);
			int res = AddEntryToItinerary(ref strError, ref strItinerary, ref strStop, nIndex, MaxTime);

			Error.ReadUnmanaged(strError);
			StopOffPoint.ReadUnmanaged(strStop);

			FreeMemory(strError);
			FreeMemory(strStop);
			FreeMemory(strItinerary);

			return res;
		}

		public static int DeleteEntryInItinerary(out SError Error, string strItineraryName, int nIndex, int MaxTime)
		{
			Error = new SError();

			if (strItineraryName == null)
			{
				strItineraryName = "";
			}

			IntPtr strError = AllocMemory(244);
			IntPtr strItinerary = StringToPointer(strItineraryName); 

			// nIndex is passed unchanged to the native call.
			int res = DeleteEntryInItinerary(ref strError, ref strItinerary, nIndex, MaxTime);

			Error.ReadUnmanaged(strError);

			FreeMemory(strError);
			FreeMemory(strItinerary);

			return res;
		}

		/// <summary>
		/// Poi is an output only. The 612-byte buffer is not written before the call, and Poi is
		/// read from it afterwards whatever res is.
		/// </summary>
		public static int FindNearbyPoi(out SError Error, out SPoi Poi, int CategoryNumber, string strCategoryName, int lX, int lY, int MaxTime)
		{
			Error = new SError();
			Poi = new SPoi();

			if (strCategoryName == null)
			{
				strCategoryName = "";
			}

			IntPtr strError = AllocMemory(244);
			IntPtr strPoi = AllocMemory(612);

			IntPtr strCat = StringToPointer(strCategoryName); 

			int res = FindNearbyPoi(ref strError, ref strPoi, CategoryNumber, ref strCat, lX, lY, MaxTime);

			Error.ReadUnmanaged(strError);
			Poi.ReadUnmanaged(strPoi);

			FreeMemory(strError);
			FreeMemory(strPoi);
			FreeMemory(strCat);

			return res;
		}

		public static int DeleteItinerary(out SError Error, string strItineraryName, int MaxTime)
		{
			Error = new SError();

			if (strItineraryName == null)
			{
				strItineraryName = "";
			}

			IntPtr strError = AllocMemory(244);
			IntPtr strItinerary = StringToPointer(strItineraryName); 

			int res = DeleteItinerary(ref strError, ref strItinerary, MaxTime);

			Error.ReadUnmanaged(strError);

			FreeMemory(strError);
			FreeMemory(strItinerary);

			return res;
		}

		/// <summary>
		/// The native side returns the itinerary's points as a list, copied at 500-byte
		/// SStopOffPoint steps. A count of 0 or less yields an empty PointsArr.
		/// </summary>
		public static unsafe int GetItineraryList(out SError Error, string strItineraryName, out SStopOffPoint[] PointsArr, int MaxTime)
		{
			Error = new SError();

			if (strItineraryName == null)
			{
				strItineraryName = "";
			}

			void * lpList = null;
			int nSize = 0;

			IntPtr strError = AllocMemory(244);
			IntPtr strItinerary = StringToPointer(strItineraryName); 

			int res = GetItineraryList(ref strError, ref strItinerary, out lpList, ref nSize, MaxTime);

			parse_struct_array(lpList, out PointsArr, nSize);

			if (lpList != null)
			{
				FreeMemory(lpList);
			}

			Error.ReadUnmanaged(strError);

			FreeMemory(strError);
			FreeMemory(strItinerary);

			return res;
		}

		/// <summary>
		/// Follows the error-only wrapper pattern, and so does DisableExternalGpsInput below.
		/// </summary>
		public static int EnableExternalGpsInput(out SError Error, int MaxTime)
		{
			Error = new SError();

			IntPtr strError = AllocMemory(244);

			int res = EnableExternalGpsInput(ref strError, MaxTime);

			Error.ReadUnmanaged(strError);

			FreeMemory(strError);

			return res;
		}

		public static int DisableExternalGpsInput(out SError Error, int MaxTime)
		{
			Error = new SError();

			IntPtr strError = AllocMemory(244);

			int res = DisableExternalGpsInput(ref strError, MaxTime);

			Error.ReadUnmanaged(strError);

			FreeMemory(strError);

			return res;
		}

		/// <summary>
		/// The length passed is Data.Length, a character count, while the native buffer holds
		/// (Length + 1) * 2 bytes. "ABC" sends 3 with an 8-byte buffer. No error information is
		/// returned.
		/// </summary>
		public static int SendGpsData(string Data)
		{
			if (Data == null)
			{
				Data = "";
			}

			IntPtr str = StringToPointer(Data);
			int res = SendGpsData(ref str, Data.Length);
			FreeMemory(str);

			return res;
		}

		/// <summary>
		/// The three input strings each get their own buffer, with null sent as empty. The 248-byte
		/// position buffer is read into Position after the call whatever ret is, and then all five
		/// buffers are freed.
		/// </summary>
		public static int ShowHierarchyDialog(out SError Error, string Iso, string City, string Street, bool bPostal, out SWayPoint Position, int MaxTime)
		{
			Error = new SError();

			int iPostal = bPostal ? 1 : 0;

			Position = new SWayPoint();

			if (Iso == null)
			{
				Iso = "";
			}

			if (City == null)
			{
				City = "";
			}

			if (Street == null)
			{
				Street = "";
			}

			IntPtr strError = AllocMemory(244);
			IntPtr strIso = StringToPointer(Iso);
			IntPtr strCity = StringToPointer(City);
			IntPtr strStreet = StringToPointer(Street);

			IntPtr strPosition = AllocMemory(248);

			int ret = ShowHierarchyDialog(ref strError, ref strIso, ref strCity, ref strStreet, iPostal, ref strPosition, MaxTime);

			Error.ReadUnmanaged(strError);
			Position.ReadUnmanaged(strPosition);

			FreeMemory(strCity);
			FreeMemory(strError);
			FreeMemory(strIso);
			FreeMemory(strStreet);
			FreeMemory(strPosition);

			return ret;
		}

		/// <summary>
		/// nMaxCount is passed to the native call. Whatever count comes back drives the copy at
		/// 248-byte SWayPoint steps, and a count of 0 or less yields an empty List.
		/// </summary>
		public static unsafe int GetAddressList(out SError Error, string strAddress, bool bPostal, int nMaxCount, out SWayPoint[] List, int MaxTime)
		{
			Error = new SError();

			int postal = bPostal ? 1 : 0;

			if (strAddress == null)
			{
				strAddress = "";
			}

			void * lpList = null;
			int nCount = 0;

			IntPtr strError = AllocMemory(244);
			IntPtr strAdd = StringToPointer(strAddress);

 			int res = GetAddressList(ref strError, ref strAdd, postal, nMaxCount, out lpList, ref nCount, MaxTime);

			parse_struct_array(lpList, out List, nCount);

			if (lpList != null)
			{
				FreeMemory(lpList);
			}

			Error.ReadUnmanaged(strError);

			FreeMemory(strError);
			FreeMemory(strAdd);

			return res;
		}

		public static int CloseApi()
		{
			// exitEvent is only a plain static field shared with the polling thread. CloseApi waits
			// for that thread to end, unless the handler itself calls it, so that a later InitApi
			// starts the only one.
			exitEvent = 1;
			if (thread != null && thread != Thread.CurrentThread)
				thread.Join();
			// close_api runs only after the join, so the polling thread has already freed its
			// buffer and stopped calling GetEvent before the native side closes. The exception is
			// when CloseApi is called from the handler thread itself.
			return close_api();
		}

		/// <summary>
		/// A null port is sent as an empty string. BaudRate is passed unchanged, and bSwitchOn
		/// becomes 1 or 0.
		/// </summary>
		public static int GpsSwitchOn(out SError Error, string strPort, int BaudRate, bool bSwitchOn, int MaxTime)
		{
			Error = new SError();

			if (strPort == null)
 			{
				strPort = "";
			}

			int iSwitchOn = bSwitchOn ? 1 : 0;

			IntPtr strError = AllocMemory(244);
			IntPtr strGps = StringToPointer(strPort); 
			
			int res = GpsSwitchOn(ref strError, ref strGps, BaudRate, iSwitchOn, MaxTime);

			Error.ReadUnmanaged(strError);
			FreeMemory(strError);
			FreeMemory(strGps);

			return res;
		}

		/// <summary>
		/// nSpeedLimit is set to 0 first, so the caller gets 0 unless the native call writes a
		/// value through the ref.
		/// </summary>
		public static int GetCurrentSpeedLimit(out SError Error, out int nSpeedLimit, int dwMaxTime)
		{
			Error = new SError();

			IntPtr strError = AllocMemory(244);

			nSpeedLimit = 0;
			int res = GetCurrentSpeedLimit(ref strError, ref nSpeedLimit, dwMaxTime);

			Error.ReadUnmanaged(strError);
			FreeMemory(strError);

			return res;
		}
		#endregion
		#region Helper pointer -> struct array

		/// <summary>
		/// Copies size records from a native block laid out back to back, 612 bytes apart, into new
		/// SPoi objects. A size of 3 reads offsets 0, 612 and 1224. A negative size is treated as
		/// 0, which gives an empty array without reading from _ptr.
		/// </summary>
		private static unsafe void parse_struct_array(void * _ptr, out SPoi[] arr, int size)
        {
			if (size < 0)
			{
				size = 0;
			}

			int ptr = ((IntPtr)_ptr).ToInt32();
		
			arr = new SPoi[size];

			for (int i = 0; i < size; i++)
			{
				arr[i] = new SPoi();

				arr[i].ReadUnmanaged((IntPtr)ptr);

				ptr += 612;
			}
		}

		/// <summary>
		/// Same walk for stop records, 500 bytes apart. This stride must match the size
		/// AddItinerary and AddEntryToItinerary use when they write these records.
		/// </summary>
		private static unsafe void parse_struct_array(void * _ptr, out SStopOffPoint[] arr, int size)
        {
			if (size < 0)
			{
				size = 0;
			}

			int ptr = ((IntPtr)_ptr).ToInt32();
		
			arr = new SStopOffPoint[size];

			for (int i = 0; i < size; i++)
			{
				arr[i] = new SStopOffPoint();

				arr[i].ReadUnmanaged((IntPtr)ptr);

				ptr += 500;
			}
		}

		/// <summary>
		/// Same walk for history records, 492 bytes apart. This matches the buffer size
		/// AddStopOffPointToHistory allocates.
		/// </summary>
		private static unsafe void parse_struct_array(void * _ptr, out SHistoryRecord[] arr, int size)
        {
			if (size < 0)
			{
				size = 0;
			}

			int ptr = ((IntPtr)_ptr).ToInt32();
		
			arr = new SHistoryRecord[size];

			for (int i = 0; i < size; i++)
			{
				arr[i] = new SHistoryRecord();

				arr[i].ReadUnmanaged((IntPtr)ptr);

				ptr += 492;
			}
		}

		/// <summary>
		/// Same walk for way points, 248 bytes apart. This matches the buffer size used by
		/// StartNavigation and ShowHierarchyDialog.
		/// </summary>
		private static unsafe void parse_struct_array(void * _ptr, out SWayPoint[] arr, int size)
        {
			if (size < 0)
			{
				size = 0;
			}

			int ptr = ((IntPtr)_ptr).ToInt32();
		
			arr = new SWayPoint[size];

			for (int i = 0; i < size; i++)
			{
				arr[i] = new SWayPoint();

				arr[i].ReadUnmanaged((IntPtr)ptr);
				
				ptr += 248;
			}
		}

        #endregion
	}
}
