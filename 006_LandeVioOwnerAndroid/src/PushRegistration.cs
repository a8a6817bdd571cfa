using System.Net.Http.Json;
using LandeVio.Application.Mobile;

namespace LandeVio.Owner.Android;

/// <summary>
/// Registers this device with the cloud after sign-in, so the server knows where to send the
/// owner's notifications. No push-service token is held in this build, so none is sent.
/// </summary>
public static class PushRegistration
{
    /// <summary>The server's answer to the last registration, null until one succeeded.</summary>
    public static MobileDeviceRegistrationResult? LastResult { get; private set; }

    public static async Task RegisterAsync()
    {
        try
        {
            var session = AppServices.Get<SessionState>();
            var request = new RegisterMobileDeviceRequest(session.DeviceId(), DeviceInfo.Current.Name,
                DeviceInfo.Current.Platform.ToString(), null);
            using var response = await AppServices.Get<ApiClient>().PostAsJsonRawAsync("/api/mobile/devices/register", request);
            if (response.IsSuccessStatusCode)
                LastResult = await response.Content.ReadFromJsonAsync<MobileDeviceRegistrationResult>(ApiClient.JsonOptions);
        }
        catch (Exception)
        {
            // Registration is retried at the next login; it never fails the login itself.
        }
    }
}
