/*
 * Encodes the online order status rules and the math behind nearby search: allowed status moves,
 * spherical distance, phone normalization and coordinate checks, all static and stateless.
 */
namespace LandeVio.Application.Mobi;

public static class OnlineOrderStatuses
{
    public const string New = "new";
    public const string Accepted = "accepted";
    public const string Ready = "ready";
    public const string Done = "done";
    public const string Declined = "declined";
    public const string Cancelled = "cancelled";

    /// <summary>
    /// Stores move forward one step at a time: new to accepted or declined, accepted to ready or
    /// declined, ready to done; no move leads to cancelled or out of done.
    /// </summary>
    public static bool CanStoreTransition(string from, string to)
        => from == New && (to == Accepted || to == Declined)
           || from == Accepted && (to == Ready || to == Declined)
           || from == Ready && to == Done;

    public static bool CanConsumerCancel(string from) => from == New;
}

public static class MobiSearchRules
{
    public const double MaxRadiusKm = 10;

    /// <summary>
    /// Haversine distance in kilometres on a sphere of radius 6371, with all four inputs given in
    /// degrees.
    /// </summary>
    public static double DistanceKm(double lat1, double lon1, double lat2, double lon2)
    {
        const double r = 6371;
        var dLat = (lat2 - lat1) * Math.PI / 180;
        var dLon = (lon2 - lon1) * Math.PI / 180;
        var a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2)
                + Math.Cos(lat1 * Math.PI / 180) * Math.Cos(lat2 * Math.PI / 180)
                * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
        return 2 * r * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
    }

    /// <summary>
    /// Keeps digits only; nine digits gain a 992 prefix (931234567 becomes 992931234567), ten
    /// digits led by 8 or 0 drop that digit first, other lengths pass through unchanged and blank
    /// input gives empty.
    /// </summary>
    public static string NormalizePhone(string? phone)
    {
        if (string.IsNullOrWhiteSpace(phone))
        {
            return string.Empty;
        }

        var digits = new string(phone.Where(char.IsDigit).ToArray());
        if (digits.Length == 9)
        {
            return "992" + digits;
        }

        if (digits.Length == 10 && (digits[0] == '8' || digits[0] == '0'))
        {
            return "992" + digits[1..];
        }

        return digits;
    }

    /// <summary>
    /// Both values must be present and finite, with inclusive bounds: 90 passes, 90.1 fails.
    /// </summary>
    public static bool IsValidCoordinate(double? lat, double? lng)
    {
        if (!lat.HasValue || !lng.HasValue)
        {
            return false;
        }

        var latitude = lat.Value;
        var longitude = lng.Value;
        return !double.IsNaN(latitude) && !double.IsInfinity(latitude)
               && !double.IsNaN(longitude) && !double.IsInfinity(longitude)
               && latitude is >= -90 and <= 90
               && longitude is >= -180 and <= 180;
    }
}

public sealed record ConsumerAccount(
    Guid Id,
    string Phone,
    string PasswordHash,
    string? ContactName,
    string? Address,
    string? Comment,
    double? Latitude,
    double? Longitude,
    string? LocationLabel,
    bool IsSuspended,
    DateTimeOffset CreatedAtUtc);
