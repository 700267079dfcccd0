using System;

namespace CyberHacker;

/// <summary>The beta stops working on its expiry day; the main menu then shows only the expiry screen.</summary>
public static class BetaLifetime
{
	/// <summary>
	/// The day the beta expires, the date the main menu's beta notice gives.
	/// </summary>
	public static readonly DateTime Expires = new(2026, 11, 30);

	public static bool IsExpired(DateTime today) => today.Date >= Expires;
}
