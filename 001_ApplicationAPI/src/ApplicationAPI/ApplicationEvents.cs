namespace ApplicationAPI
{
	/// <summary>
	/// Values are fixed numeric codes, not sequential; 1104 is unused, and EVENT_APP_ERROR (1200)
	/// is declared before the menu codes (1150 to 1161) although its value is higher.
	/// </summary>
	public enum ApplicationEvents
	{
		EVENT_EXIT                  = 1100,
		EVENT_ROUTE_USERCANCEL      = 1101,
		EVENT_WAIPOINT_VISITED      = 1102,
		EVENT_ROUTE_FINISH			= 1103,
	    EVENT_ROUTE_COMPUTED		= 1105,
		EVENT_OFF_ROUTE				= 1106,
	    EVENT_APP_ERROR				= 1200,
		EVENT_MAIN_MENU				= 1150,
		EVENT_CONTEXT_MENU          = 1151,
		EVENT_EXIT_MENU             = 1152,
		EVENT_CHANGE_LANGUAGE       = 1160,
		EVENT_CHANGE_ORIENTATION    = 1161
	}
}
