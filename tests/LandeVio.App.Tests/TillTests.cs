using System.Net;
using System.Net.Http.Json;
using LandeVio.App.WinUI;
using LandeVio.Domain;

namespace LandeVio.App.Tests;

/// <summary>The till's payment plans on credit and the phone scanner bridge.</summary>
public sealed class TillTests
{
    [Theory]
    [InlineData(0, "0", "", "", 100, 0, null)]
    [InlineData(1, "0", "Анна", "", 0, 100, "Анна")]
    [InlineData(2, "40,5", "", "+992 90 111", 40.5, 59.5, "+992 90 111")]
    public void PaymentPlanSplitsWhatIsPaidNowFromTheDebt(int mode, string paid, string name, string phone, decimal paidNow, decimal debt, string? debtor)
    {
        var customerId = Guid.NewGuid();

        Assert.True(SalePaymentPlan.TryCreate(100m, mode, paid, customerId, name, phone, out var plan, out var error));

        Assert.Null(error);
        Assert.Equal(Money.Somoni(paidNow), plan!.PaidNow);
        Assert.Equal(Money.Somoni(debt), plan.RemainingDebt);
        if (debtor is not null) Assert.Equal((debtor, customerId), (plan.DebtorName, plan.CustomerId));
    }

    [Theory]
    [InlineData(100, 1, "0", "", "")]
    [InlineData(100, 2, "100", "Анна", "")]
    [InlineData(100, 2, "0", "Анна", "")]
    [InlineData(100, 2, "сто", "Анна", "")]
    [InlineData(0, 1, "0", "Анна", "")]
    [InlineData(100, 3, "0", "Анна", "")]
    public void PaymentPlanRefusesCreditWithoutDebtorOrWithAWrongPart(decimal total, int mode, string paid, string name, string phone)
    {
        Assert.False(SalePaymentPlan.TryCreate(total, mode, paid, null, name, phone, out var plan, out var error));

        Assert.Null(plan);
        Assert.False(string.IsNullOrEmpty(error));
    }

    [Fact]
    public async Task PhoneBarcodesAndSalesReachTheTillOnlyWithTheLinkCode()
    {
        var barcodes = new List<string>();
        var sales = new List<PhoneSaleDto>();
        await using var bridge = DesktopScannerBridge.Start(0, "link-code", barcodes.Add, sale =>
        {
            sales.Add(sale);
            return Task.FromResult(sale.Paid > 0 ? PhoneSaleAck.Persisted : PhoneSaleAck.Reject);
        });
        using var http = new HttpClient { BaseAddress = new Uri($"http://{IPAddress.Loopback}:{bridge.Port}") };
        http.DefaultRequestHeaders.Add("X-LandeVio-Token", "link-code");
        var sale = new PhoneSaleDto(Guid.NewGuid(), DateTimeOffset.UtcNow, [new PhoneSaleLineDto(Guid.NewGuid(), "Чай", "Штука", 2, 15, 2, "Sale")], 0, 30, 50, "Cash");

        var scanned = await http.PostAsJsonAsync("/barcode", new { barcode = " 4600001 " });
        var booked = await http.PostAsJsonAsync("/sale", sale);
        var rejected = await http.PostAsJsonAsync("/sale", sale with { Id = Guid.NewGuid(), Paid = 0 });
        var stranger = await new HttpClient().PostAsJsonAsync($"http://{IPAddress.Loopback}:{bridge.Port}/barcode?token=guess", new { barcode = "1" });

        Assert.True(bridge.IsListening);
        Assert.Equal((HttpStatusCode.OK, HttpStatusCode.OK, HttpStatusCode.UnprocessableEntity, HttpStatusCode.Unauthorized),
            (scanned.StatusCode, booked.StatusCode, rejected.StatusCode, stranger.StatusCode));
        Assert.Contains("Persisted", await booked.Content.ReadAsStringAsync());
        Assert.Equal(["4600001"], barcodes);
        Assert.Equal((sale.Id, 2m, "Чай"), (sales[0].Id, sales[0].Lines![0].Quantity, sales[0].Lines![0].ProductName));
    }
}
