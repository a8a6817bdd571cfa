// Stand-in for the LandeVio cloud API: the WinUI launcher's calls. The real service is the product's
// licence, billing and sign-in service; this stand-in only signs seeded owners in, never issues a licence
// and answers billing unpaid (checkouts and manual payments are recorded, never paid or approved).
using LandeVio.Application.Billing;
using LandeVio.Application.Security;
using LandeVio.Domain;
using LandeVio.Domain.Billing;

namespace LandeVio.CloudApi.Stub;

/// <summary>The launcher's promo check, in the launcher's shape (004 LauncherContracts.cs).</summary>
public sealed record ValidatePromoCodeRequest(Guid PlanId, string Code);

public sealed record ValidatePromoCodeResult(bool IsValid, decimal FinalAmount, string Currency, decimal DiscountAmount, string Message);

public static class LauncherApi
{
    private const string Currency = "TJS";

    /// <summary>The plans on sale, at CommercialBillingRules' prices; the ids are fixed.</summary>
    private static readonly IReadOnlyList<PlanDto> Plans =
    [
        new(Guid.Parse("90000000-0000-0000-0000-000000000001"), "monthly", "Месяц", BillingInterval.Monthly, CommercialBillingRules.MonthlyPrice, Currency, true),
        new(Guid.Parse("90000000-0000-0000-0000-000000000002"), "annual", "Год", BillingInterval.Annual, CommercialBillingRules.AnnualPrice, Currency, true),
    ];

    public static void Map(WebApplication app, CloudState state)
    {
        // The token's business must be the one the call names; otherwise 401 or 403.
        IResult ForBusiness(HttpContext http, Guid businessId, Func<BusinessDto, IResult> handler)
        {
            lock (state)
            {
                var user = state.Tokens.TryGetValue(CloudApi.TokenOf(http), out var userId) ? state.Users.First(u => u.Id == userId) : null;
                return LauncherAccessPolicy.Evaluate(user is not null, user is null ? null : state.BusinessOf(user).Id.ToString(), businessId) switch
                {
                    LauncherAccessDecision.Unauthenticated => Results.Unauthorized(),
                    LauncherAccessDecision.Forbidden => Results.Text("Нет доступа к этому бизнесу.", statusCode: 403),
                    _ => handler(state.BusinessOf(user!)),
                };
            }
        }

        app.MapPost("/api/launcher/register", () =>
            Results.Text("Регистрация недоступна: пробный период не выдаётся.", statusCode: 403));

        app.MapPost("/api/launcher/login", (LauncherLoginRequest request) =>
        {
            lock (state)
            {
                var email = request.OwnerEmail?.Trim() ?? "";
                var business = state.Businesses.FirstOrDefault(b => string.Equals(b.OwnerEmail, email, StringComparison.OrdinalIgnoreCase));
                var owner = business is null ? null : state.Users.FirstOrDefault(u =>
                    u.Role == UserRole.Owner && u.IsActive && state.StoreOf(u).BusinessId == business.Id);
                if (business is null || owner is null || !PasswordHasher.Verify(request.Password, owner.PasswordHash))
                    return Results.Text("Неверный email или пароль.", statusCode: 401);
                if (business.IsSuspended) return Results.Text("Business is suspended.", statusCode: 403);
                var token = Guid.NewGuid().ToString("N");
                state.Tokens[token] = owner.Id;
                return Results.Ok(new LauncherLoginResult(business.Id, owner.StoreId, business.OwnerName, null, null,
                    "Вход выполнен. Лицензия не выдана: нет активной подписки.", token));
            }
        });

        app.MapGet("/api/launcher/plans", () => Results.Ok(Plans));

        app.MapPost("/api/promo/validate", (ValidatePromoCodeRequest request) =>
            Plans.FirstOrDefault(p => p.Id == request.PlanId) is { } plan
                ? Results.Ok(new ValidatePromoCodeResult(false, plan.Amount, plan.Currency, 0m, "Промокод не найден."))
                : Results.Ok(new ValidatePromoCodeResult(false, 0m, Currency, 0m, "Тариф не найден.")));

        app.MapPost("/api/launcher/checkout", (HttpContext http, CheckoutRequest request) => ForBusiness(http, request.BusinessId, _ =>
        {
            if (Plans.FirstOrDefault(p => p.Id == request.PlanId) is null) return Results.Text("Выберите тариф.", statusCode: 400);
            state.Checkouts.Add((request, DateTimeOffset.UtcNow));
            return Results.Ok(new CheckoutResult(true, null, null, "Промокод не даёт доступа. Оплатите тариф и отправьте заявку на оплату."));
        }));

        app.MapPost("/api/launcher/manual-payment", (HttpContext http, CreateManualPaymentRequest request) => ForBusiness(http, request.BusinessId, business =>
        {
            if (Plans.FirstOrDefault(p => p.Id == request.PlanId) is not { } plan) return Results.Text("Тариф не найден.", statusCode: 400);
            if (string.IsNullOrWhiteSpace(request.PayerName)) return Results.Text("Укажите имя плательщика.", statusCode: 400);
            var payment = new ManualPaymentRequestDto(Guid.NewGuid(), business.Id, plan.Id, plan.Code, business.Name, business.OwnerEmail,
                CommercialBillingRules.SlotPurchaseAmount(plan.Amount, request.AddStoreSlots), plan.Currency, request.PayerName.Trim(),
                request.PayerPhone ?? "", request.ReferenceNote ?? "", ManualPaymentRequestStatus.Pending, null, DateTimeOffset.UtcNow, null);
            state.ManualPayments.Add(payment);
            return Results.Ok(new ManualPaymentSubmitResult(payment, "Заявка принята и ожидает подтверждения."));
        }));

        app.MapGet("/api/launcher/status", (HttpContext http, Guid businessId) => ForBusiness(http, businessId, business =>
        {
            var pending = state.ManualPayments.Count(p => p.BusinessId == business.Id && p.Status == ManualPaymentRequestStatus.Pending);
            return Results.Text($"Нет активной подписки: лицензия не выдана. Заявок на оплату ждёт подтверждения: {pending}.", statusCode: 403);
        }));

        app.MapGet("/api/launcher/start-context", (HttpContext http, Guid businessId) => ForBusiness(http, businessId, _ =>
            Results.Text("Лицензия не выдана: нет активной подписки.", statusCode: 403)));

        app.MapGet("/api/launcher/releases/latest", (string? channel) =>
        {
            lock (state)
            {
                var release = state.LatestRelease(channel ?? "store-win");
                return release is null ? Results.NotFound() : Results.Ok(release);
            }
        });
    }
}
