using System.Globalization;

namespace LandeVio.Application.Recommendations;

/// <summary>
/// Расчёт рекомендации дозаказа поверх готового прогноза спроса
/// (<see cref="DemandForecastResult"/>). Один продукт за вызов.
///
/// Алгоритм:
/// 1. Прогноз спроса приходит в базовых единицах.
/// 2. <c>DaysLeft</c> — сколько дней при текущей скорости продержится запас.
/// 3. Страховой запас как максимум двух оценок:
///      SS = max(factor-часть · d · L, Z · σ · √L).
/// 4. Сезонность — относительная поправка на горизонт покрытия.
/// 5. Заказ = спрос на срок поставки + спрос на горизонт покрытия − остаток − в пути.
/// 6. Ограничение сроком годности: не больше, чем продастся за срок хранения.
/// 7. Округление до упаковок (MOQ + кратность).
/// 8. Сборка <see cref="ReorderSuggestion"/> с human-readable объяснением.
/// </summary>
public static class ReorderPlanner
{
    /// <summary>
    /// Tolerance for treating velocity, stock or quantities as zero and for comparing doubles.
    /// </summary>
    private const double Eps = 1e-6;

    /// <summary>Жёсткое отсечение DaysLeft для бесконечности — UI/JSON не любят Infinity.</summary>
    private const double DaysLeftCap = 999d;

    /// <summary>
    /// Полу-насыщение гиперболической компоненты urgency по velocity:
    /// при velocity=5 компонента = 0.5.
    /// </summary>
    private const double VelocityHalfSaturation = 5d;

    /// <summary>Сезонная поправка никогда не уменьшает и не увеличивает заказ больше чем вдвое.</summary>
    private const double MinSeasonalAdjustment = 0.5;
    private const double MaxSeasonalAdjustment = 2.0;

    /// <summary>Планирует дозаказ по прогнозу и состоянию запасов.</summary>
    public static ReorderSuggestion Plan(ReorderInput input, ReorderPolicy policy, DateOnly asOf)
    {
        policy ??= ReorderPolicy.Default;

        // Negative inputs are clamped to zero; a non-positive lead time or pack size falls back to
        // the policy default or 1, and the minimum order is at least one pack.
        var velocity = Math.Max(0, input.Forecast.DailyVelocityBase);
        var stock = Math.Max(0, input.CurrentStockBase);
        var onOrder = Math.Max(0, input.OnOrderBase);
        var leadTime = input.LeadTimeDays > 0 ? input.LeadTimeDays : policy.DefaultLeadTimeDays;
        var pack = input.PackSizeBase > 0 ? input.PackSizeBase : 1;
        var minOrder = Math.Max(1, input.MinOrderQty);

        // --- Покрытие: сколько дней продлится текущий запас ---
        // velocity==0 и stock==0 ⇒ daysLeft=0 (нечего продавать); stock=0,velocity>0 ⇒ daysLeft=0 (уже пропало).
        double daysLeftRaw = velocity > Eps
            ? stock / velocity
            : (stock > Eps ? double.PositiveInfinity : 0);
        // Infinite cover (stock with no sales) is shown as 999 days; daysLeftRaw keeps the
        // infinity for the stockout, urgency and reason checks.
        double daysLeft = double.IsInfinity(daysLeftRaw) ? DaysLeftCap : Math.Min(daysLeftRaw, DaysLeftCap);

        // --- Safety stock как максимум из двух эвристик:
        //   - safetyBase: запас по коэффициенту (SafetyFactor − 1) от спроса за срок поставки.
        //   - safetyStat: запас по вариации спроса Z · σ · √L.
        //   - safetySS:   max(safetyBase, safetyStat) — итоговый safety stock.
        double safetyBase = velocity * leadTime * Math.Max(0, policy.SafetyFactor - 1);
        // Lead time is floored at 1 day under the square root. Example: Z 1.65, σ 2, L 4 gives
        // 1.65·2·2 = 6.6.
        double safetyStat = policy.SafetyStockZ * input.Forecast.StdDevDaily * Math.Sqrt(Math.Max(1, leadTime));
        double safetySS = Math.Max(safetyBase, safetyStat);

        double dLead = velocity * leadTime;
        // required is reported only; the order below uses dLead + dSel, not safety stock.
        double required = dLead + safetySS;
        double seasonal = SeasonalAdjustment(input.Forecast.SeasonalMonthlyFactors, asOf, leadTime, policy.CoverHorizonDays);
        double dSel = velocity * policy.CoverHorizonDays
            // Сезонность относится только к спросу на горизонте покрытия.
            * seasonal;

        // --- Заказ до ограничения сроком годности ---
        double raw = Math.Max(0, dLead + dSel - stock - onOrder);

        // --- Cap: не заказывать больше, чем продастся за срок хранения ---
        double shelfLifeCap = Math.Max(0, velocity * policy.DefaultShelfLifeDays - stock - onOrder);
        // Example: velocity 2, shelf life 30, stock 20, on order 0 gives a cap of 40, even if raw
        // is 60.
        double capped = Math.Min(raw, shelfLifeCap);
        bool expiryCapped = capped + Eps < raw;

        // --- Округление до упаковок (MOQ + кратность) ---
        int packsNeeded = capped > Eps ? (int)Math.Ceiling(capped / pack) : 0;
        // MOQ applies only when something is needed; a zero need stays zero packs rather than
        // rising to the minimum.
        int suggestedPacks = packsNeeded > 0 ? Math.Max(packsNeeded, minOrder) : 0;
        // Example: capped 23, pack 6 gives 4 packs; with MOQ 5 it becomes 5 packs = 30 base units.
        int suggestedBase = suggestedPacks * pack;
        double amount = suggestedBase * Math.Max(0, input.UnitPrice);

        List<ReorderFlag> flags = new();
        // Партии с количеством меньше значимого порога не учитываются.
        double meaningful = policy.MeaningfulQtyBase;

        // Stockout imminent — продукт закончится раньше, чем придёт поставка.
        bool stockoutImminent = velocity > Eps && stock > Eps && daysLeftRaw < leadTime;

        // Неликвид оценивается только при достаточной истории наблюдений.
        bool deadStock = stock > meaningful
            && input.Forecast.ObservedDays >= policy.MinObservedDaysForDeadJudgement
            && input.Forecast.DaysSinceLastSale is { } daysSince && daysSince >= policy.DeadStockDays;

        // Есть значимая партия, срок годности которой истекает в ближайшие дни.
        bool nearExpiry = input.Lots is not null
            && input.Lots.Any(l => l.QuantityBase >= meaningful && l.ExpirationDate is { } exp
                && exp.DayNumber - asOf.DayNumber < policy.NearExpiryDays);

        var trendingUp = input.Forecast.Trend == TrendDirection.Up;

        if (stockoutImminent) flags.Add(ReorderFlag.StockoutImminent);
        if (deadStock) flags.Add(ReorderFlag.Dead);
        if (nearExpiry) flags.Add(ReorderFlag.NearExpiry);
        if (trendingUp) flags.Add(ReorderFlag.TrendingUp);
        if (expiryCapped) flags.Add(ReorderFlag.ExpiryCapped);

        // --- Приоритизация ---
        double urgency = ComputeUrgency(velocity, daysLeftRaw, leadTime, policy, deadStock, nearExpiry, trendingUp);

        // stockoutImminent всегда даёт Critical.
        var priority = DerivePriority(urgency, stockoutImminent);

        var reasons = BuildReasons(velocity, stock, daysLeftRaw, leadTime, policy, suggestedBase, deadStock, nearExpiry, trendingUp, expiryCapped: expiryCapped, daysSinceLastSale: input.Forecast.DaysSinceLastSale);

        return new ReorderSuggestion(
            input.ProductId,
            input.ProductName,
            input.SupplierId,
            input.SupplierName,
            stock,
            Math.Round(daysLeft, 1),
            Math.Round(required, 2),
            suggestedBase,
            suggestedPacks,
            Math.Round(Math.Max(0, input.UnitPrice), 2),
            Math.Round(amount, 2),
            flags,
            reasons,
            urgency,
            priority);
    }

    // --- Сезонная поправка ---
    // Возвращает фактор ≈ среднее S по покрываемым дням / S[месяц анализа],
    // ограниченный диапазоном [0.5, 2].
    private static double SeasonalAdjustment(double[] monthly, DateOnly asOf, int leadTime, int coverHorizon)
    {
        // Without exactly 12 monthly factors or a positive horizon, no seasonal correction is
        // applied.
        if (monthly is not { Length: 12 } || coverHorizon <= 0)
            return 1d;

        double current = monthly[asOf.Month - 1];
        // A zero current-month factor is replaced by 1 to avoid division by zero.
        if (current <= Eps)
            current = 1;

        double coverSum = 0;
        int coverCount = 0;
        // Averages factors day by day over the days after delivery, so months are weighted by the
        // days they cover; asOf.AddDays crosses into the next year as needed.
        for (int offset = leadTime; offset < leadTime + coverHorizon; offset++)
        {
            var day = asOf.AddDays(offset);
            int idx = (day.Month - 1);
            coverSum += monthly[idx];
            coverCount++;
        }

        // Example: current 1.0 and covered days averaging 1.3 give 1.3; 3.0 would be clamped to 2.
        return Math.Clamp((coverCount > 0 ? coverSum / coverCount : current) / current, MinSeasonalAdjustment, MaxSeasonalAdjustment);
    }

    // --- Urgency score [0..100] ---
    //   velocityScore = velocity / (velocity + 5).
    //   Без продаж: nearExpiry ⇒ 15, неликвид ⇒ 10, иначе 0.
    //   DaysLeft ≤ L            ⇒ 80..100 (чем меньше остаток дней и выше скорость, тем выше).
    //   L < DaysLeft ≤ L + H    ⇒ линейно от 80 к 20, масштабируется скоростью.
    //   DaysLeft > L + H        ⇒ гиперболическое затухание от 20.
    //   Рост спроса +5, nearExpiry × 0.7.
    private static double ComputeUrgency(
        double velocity,
        double daysLeftRaw,
        int leadTime,
        ReorderPolicy policy,
        bool dead,
        bool nearExpiry,
        bool trendingUp)
    {
        // Hyperbolic saturation по velocity. Half-saturation при velocity == 5.
        double velocityScore = velocity / (velocity + VelocityHalfSaturation);

        // Товары без продаж получают фиксированный низкий скор.
        if (velocity <= Eps)
        {
            if (nearExpiry) return 15d;
            if (dead) return 10d;
            return 0d;
        }

        // A lead time below 1 is treated as 1, so the division in the top band never divides by
        // zero.
        int leadTimeClamp = Math.Max(1, leadTime);
        double cover = leadTimeClamp + policy.CoverHorizonDays;
        double daysLeft = double.IsInfinity(daysLeftRaw) ? DaysLeftCap : daysLeftRaw;

        double expComponent;
        if (daysLeft <= leadTimeClamp)
        {
            // Высокая срочность: [80, 100].
            double safetyFactor = 1d - daysLeft / leadTimeClamp;
            // Example: daysLeft 2, L 4, velocity 5 gives 80 + 20·(0.25 + 0.25) = 90.
            expComponent = 80d + 20d * (0.5 * safetyFactor + 0.5 * velocityScore);
        }
        else if (daysLeft <= cover)
        {
            // Средняя срочность: линейно от 80 до 20 по daysLeft от L до L + H.
            double span = Math.Max(Eps, cover - leadTimeClamp);
            double progress = (daysLeft - leadTimeClamp) / span;
            // Velocity scales this band by 0.6..1, so a slow item can score below 20 near the top
            // of the band.
            expComponent = (80d - 60d * progress) * (0.6 + 0.4 * velocityScore);
        }
        else
        {
            // Низкая срочность: гиперболическое затухание при DaysLeft > L + H.
            double decay = cover / Math.Max(Eps, daysLeft);
            // Example: cover 18, daysLeft 36, velocity 5 gives 20·0.5·0.8 = 8.
            expComponent = 20d * decay * (0.6 + 0.4 * velocityScore);
        }

        // Поправки на тренд и близкое истечение срока.
        double urgency = expComponent;
        if (trendingUp) urgency += 5d;
        // The trend bonus is added before the expiry damping, so both together give (x + 5)·0.7.
        if (nearExpiry) urgency *= 0.7;

        return Math.Clamp(Math.Round(urgency, 1), 0d, 100d);
    }

    private static ReorderPriority DerivePriority(double urgency, bool stockoutImminent)
    {
        // A stockout before delivery is Critical whatever the score.
        if (stockoutImminent || urgency >= 80)
            return ReorderPriority.Critical;
        if (urgency >= 55)
            return ReorderPriority.High;
        if (urgency >= 25)
            return ReorderPriority.Medium;
        return ReorderPriority.Low;
    }

    // --- Объяснения ---
    private static IReadOnlyList<string> BuildReasons(
        double velocity,
        double stock,
        double daysLeftRaw,
        int leadTime,
        ReorderPolicy policy,
        double suggestedBase,
        bool dead,
        bool nearExpiry,
        bool trendingUp,
        bool expiryCapped,
        int? daysSinceLastSale)
    {
        var reasons = new List<string>();

        // Dead stock returns early, so no stock-cover or order reasons are shown even when an
        // order is suggested.
        if (dead)
        {
            string inactivity = daysSinceLastSale switch
            {
                { } daysSince => $"не продавался {daysSince} дн",
                _ => "нет продаж за период"
            };
            reasons.Add($"Неликвид: {inactivity} — остаток {Num(stock)} завис без движения");
            if (nearExpiry) reasons.Add($"Есть партии с истечением срока < {policy.NearExpiryDays} дн");
            return reasons;
        }

        if (velocity <= Eps)
        {
            reasons.Add("Нет продаж за период — заказ не требуется");
            return reasons;
        }

        // A negative daysLeftRaw cannot occur since stock is clamped; 0 days reads as running out
        // now.
        if (daysLeftRaw < leadTime)
            reasons.Add($"Заканчивается через {Num(daysLeftRaw)} дн (срок поставки {leadTime} дн)");
        else if (!double.IsInfinity(daysLeftRaw))
            reasons.Add($"Хватит на {Num(daysLeftRaw)} дн");

        if (suggestedBase > Eps)
            reasons.Add($"Рекомендуем заказать {Num(suggestedBase)} на {policy.CoverHorizonDays} дн");

        if (trendingUp) reasons.Add("Спрос растёт");
        if (nearExpiry) reasons.Add($"Часть остатка истекает < {policy.NearExpiryDays} дн");
        if (expiryCapped) reasons.Add("Заказ ограничен сроком годности");

        return reasons;
    }

    // Округление для UI: 10,4 → "10.4", 100,5 → "100"
    private static string Num(double value)
        => Math.Round(value, value < 10 ? 1 : 0).ToString("0.#", CultureInfo.InvariantCulture);
}
