/*
 * Declares navigation options as single-bit values from 0x0002 to 0x0040, with 0x0001 unassigned,
 * so they can be OR-combined into one integer.
 */
namespace ApplicationAPI
{
	public enum NavigationParams
	{
		NpAskDeleteRoute                = 0x0002,
		NpMessageAvoidMotorwaysUnable   = 0x0004,
		NpMessageAvoidTollRoadsUnable   = 0x0008,
		NpMessageAvoidFerriesUnable     = 0x0010,
		NpMessageRouteUnable            = 0x0020,
		NpMessageWaypointsDistant       = 0x0040,
	}
}
