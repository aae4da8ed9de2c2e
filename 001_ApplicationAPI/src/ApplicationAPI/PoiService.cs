/*
 * Assigns fixed numeric codes to point-of-interest service categories; the codes rise in
 * declaration order but skip many numbers, so they are not a contiguous range and cannot serve as
 * array indexes.
 */
namespace ApplicationAPI
{
	public enum PoiService
	{
		VEHICLEREPAIRFACILITY		= 10,
		PETROLSTATION				= 11,
	    RENTCARFACILITY 			= 12,
		PARKINGGARAGE				= 13,
	    HOTELORMOTEL				= 14,
		RESTAURANT					= 15,
		TOURISTOFFICE				= 16,
		MUSEUM						= 17,
	    THEATRE 					= 18,
		/// <summary>
		/// Code 19 is skipped between THEATRE and SPORTSACTIVITY.
		/// </summary>
		SPORTSACTIVITY				= 20,
	    HOSPITALORPOLYCLINIC		= 21,
	    POLICESTATION				= 22,
	    CITYHALL					= 23,
	    BANK						= 28,
	    SKIRESORT					= 34,
	    FERRYTERMINAL				= 52,
	    COMMUNITYCENTRE 			= 63,
	    FRONTIERCROSSING			= 66,
		MOTORINGORGANISATIONOFFICE	= 68,
	    OPENPARKINGAREA 			= 69,
		RECREATIONFACILITY			= 70,
	    SCHOOL						= 72,
		SHOPPINGCENTRE				= 73,
		TOURISTATTRACTION			= 76,
		UNIVERSITYORCOLLEGE			= 77,
		BUSINESSFACILITY			= 78,
	    RAILWAYSTATION              = 80,
		AIRPORT						= 83,
		BUSSTATION					= 84,
		EXHIBITIONORCONFERENCE		= 85,
		PARKANDRIDE					= 87,
		/// <summary>
		/// USERDEFINE has the highest code, 88.
		/// </summary>
		USERDEFINE					= 88
	}
}
