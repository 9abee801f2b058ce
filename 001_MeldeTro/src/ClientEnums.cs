/*
 * Shared client enumerations: auto-start choice, error codes carried by request results, message
 * severity, and server region, where Unknown is the last value.
 */
namespace MeldeTro {
	public enum AutoStartMethod {
        None = 0,
        StartWithWindows = 1,
		StartESO = 2
	}

    public enum ErrorCodes {
        GameUIDNotSet = 1001,
        UnregisteredItem = 1002,
        TradeLimitReached = 1003,
        PostTradeDenied = 1004
    }

    public enum MessageType {
        Normal = 0,
        Warning = 1,
        Error = 2,
        Success = 3
    }

    public enum ServerRegion {
        NA = 0,
        EU,
        Unknown
    }
}
