using System.Globalization;
using System.Text.Json;

namespace CyberHacker.Updates;

/// <summary>
/// The newest beta the update server offers. PublishedAt is null when the server gives no date.
/// </summary>
public sealed record BetaRelease(string Version, string DownloadUrl, DateTimeOffset? PublishedAt, string ReleaseNotes);

/// <summary>
/// Reads the …/api/beta/latest answer (camelCase JSON, like the statistics server's) and orders
/// versions. A version is two to four dot-separated numbers, as application/config/version gives
/// it ("0.1.0"). Downloads are opened only from https addresses on the update host.
/// </summary>
public static class BetaReleaseContract {
	private const string TrustedHost = "updates.example";

	/// <summary>
	/// Null when the release is malformed: no valid version, no trusted download address, or a
	/// date or notes field of the wrong form. A value of the wrong JSON kind throws
	/// InvalidOperationException, which the caller treats the same way.
	/// </summary>
	public static BetaRelease? Parse(JsonElement root) {
		if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("version", out JsonElement version) || !root.TryGetProperty("downloadUrl", out JsonElement download))
			return null;
		string number = version.GetString() ?? "", url = download.GetString() ?? "";
		if (!ValidVersion(number) || !TrustedDownload(url))
			return null;
		DateTimeOffset? published = null;
		if (root.TryGetProperty("publishedAt", out JsonElement date) && date.ValueKind != JsonValueKind.Null) {
			if (!date.TryGetDateTimeOffset(out DateTimeOffset value))
				return null;
			published = value;
		}
		string notes = root.TryGetProperty("releaseNotes", out JsonElement text) && text.ValueKind != JsonValueKind.Null ? text.GetString() ?? "" : "";
		return new BetaRelease(number, url, published, notes);
	}

	public static bool ValidVersion(string version) {
		string[] parts = (version ?? "").Split('.');
		return parts.Length is >= 2 and <= 4 && parts.All(part => int.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out _));
	}

	/// <summary>
	/// Above 0 when a is newer than b, 0 when equal ("1.2" equals "1.2.0"), below 0 when older.
	/// Both must be valid versions.
	/// </summary>
	public static int Compare(string a, string b) {
		if (!ValidVersion(a) || !ValidVersion(b))
			throw new ArgumentException("Invalid beta version.");
		int[] left = a.Split('.').Select(int.Parse).ToArray(), right = b.Split('.').Select(int.Parse).ToArray();
		for (int i = 0; i < Math.Max(left.Length, right.Length); i++) {
			int order = (i < left.Length ? left[i] : 0).CompareTo(i < right.Length ? right[i] : 0);
			if (order != 0)
				return order;
		}
		return 0;
	}

	public static bool TrustedDownload(string url) =>
		Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) && uri.Scheme == Uri.UriSchemeHttps && uri.Host == TrustedHost;
}
