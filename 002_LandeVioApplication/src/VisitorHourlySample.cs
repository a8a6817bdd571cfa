/*
 * Turns a JSON payload into one store's visitor count for an hour, with an optional camera, and
 * truncates the time to the start of its UTC hour. TryParse returns false with a null sample
 * instead of throwing on bad input. BuildEventId hashes the store, hour bucket and count, so equal
 * inputs always give the same Guid.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace LandeVio.Application;

public sealed record VisitorHourlySample(
    Guid StoreId,
    DateTimeOffset HourUtc,
    int VisitorsIn,
    Guid? CameraId)
{
    public static bool TryParse(string payloadJson, out VisitorHourlySample? sample)
    {
        sample = null;
        if (string.IsNullOrWhiteSpace(payloadJson))
        {
            return false;
        }

        try
        {
            using var document = JsonDocument.Parse(payloadJson);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            // StoreId must be a JSON string holding a parseable Guid; a bare number or Guid.Empty
            // rejects the whole payload.
            if (!TryReadProperty(root, "StoreId", out var storeElement) ||
                storeElement.ValueKind != JsonValueKind.String ||
                !Guid.TryParse(storeElement.GetString(), out var storeId) ||
                storeId == Guid.Empty)
            {
                return false;
            }

            // An offset in the text is honoured; a time with no offset is read as UTC, as the name
            // says.
            if (!TryReadProperty(root, "HourUtc", out var hourElement) ||
                hourElement.ValueKind != JsonValueKind.String ||
                !DateTimeOffset.TryParse(
                    hourElement.GetString(),
                    System.Globalization.CultureInfo.CurrentCulture,
                    System.Globalization.DateTimeStyles.AssumeUniversal,
                    out var hourUtc))
            {
                return false;
            }

            // VisitorsIn must be a JSON integer that fits Int32 and is not negative; 3.5 fails
            // TryGetInt32, while 0 is accepted.
            if (!TryReadProperty(root, "VisitorsIn", out var visitorsElement) ||
                visitorsElement.ValueKind != JsonValueKind.Number ||
                !visitorsElement.TryGetInt32(out var visitorsIn) ||
                visitorsIn < 0)
            {
                return false;
            }

            // CameraId is optional: a missing, non-string or unparseable value leaves it null
            // instead of failing.
            Guid? cameraId = null;
            if (TryReadProperty(root, "CameraId", out var cameraElement) &&
                cameraElement.ValueKind == JsonValueKind.String &&
                Guid.TryParse(cameraElement.GetString(), out var parsedCameraId))
            {
                cameraId = parsedCameraId;
            }

            // Converts to UTC first, then drops minutes and seconds, so 14:47:10+05:00 becomes
            // 09:00 UTC.
            var hourValue = hourUtc.ToUniversalTime();
            var hourBucket = new DateTimeOffset(
                hourValue.Year,
                hourValue.Month,
                hourValue.Day,
                hourValue.Hour,
                0,
                0,
                TimeSpan.Zero);

            sample = new VisitorHourlySample(storeId, hourBucket, visitorsIn, cameraId);
            return true;
        }
        catch (JsonException)
        {
            // Only malformed JSON lands here; the value checks above return false themselves.
            return false;
        }
    }

    public static Guid BuildEventId(Guid storeId, DateTimeOffset hourUtc, int visitorsIn)
    {
        var hourValue = hourUtc.ToUniversalTime();
        var hourBucket = new DateTimeOffset(
            hourValue.Year,
            hourValue.Month,
            hourValue.Day,
            hourValue.Hour,
            0,
            0,
            TimeSpan.Zero);

        // The hour is rebuilt the same way as in TryParse, so inputs in the same UTC hour give the
        // same id whatever their offset or minutes; MD5's 16 bytes fill the Guid exactly.
        var material = $"visitors:{storeId:N}:{hourBucket:O}:{visitorsIn}";
        var hash = MD5.HashData(Encoding.UTF8.GetBytes(material));
        return new Guid(hash);
    }

    private static bool TryReadProperty(
        JsonElement element,
        string propertyName,
        out JsonElement value)
    {
        // An exact name match wins; failing that, the first case-insensitive match in document
        // order is returned.
        if (element.TryGetProperty(propertyName, out value))
        {
            return true;
        }

        foreach (var property in element.EnumerateObject())
        {
            if (property.Name.Equals(propertyName, StringComparison.OrdinalIgnoreCase))
            {
                value = property.Value;
                return true;
            }
        }

        value = default;
        return false;
    }
}
