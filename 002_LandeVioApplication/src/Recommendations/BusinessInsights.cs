using System.Globalization;

namespace LandeVio.Application.Recommendations;

/// <summary>
/// Ядро «умных рекомендаций по прибыли». Чистая функция без I/O и без состояния:
/// вход — <see cref="InsightsInputs"/>, выход — отранжированный список
/// <see cref="InsightRecommendation"/>.
/// </summary>
public static class BusinessInsights
{
    /// <summary>
    /// Tolerance for double noise. Amounts at or below it count as zero, so rounding dust never
    /// becomes a recommendation or a divisor.
    /// </summary>
    private const double Eps = 1e-6;

    /// <summary>Средняя выручка/прибыль за окно пересчитывается к году через этот коэффициент.</summary>
    private const double DaysPerYear = 365d;

    /// <summary>Порог «низкой маржинальности»: ходовой товар со средней наценкой ниже этой доли.</summary>
    private const double LowMarginPct = 0.15;

    /// <summary>Целевая средняя наценка по выручке, к которой подтягивается низкомаржинальный товар.</summary>
    private const double TargetMarginPct = 0.20;

    /// <summary>День «слаб», если его выручка ниже этой доли от среднего дня (0.25 = 25% недобора).</summary>
    private const double WeekdayWeakGap = 0.25;

    /// <summary>Какую долю «потерянной» выручки слабого дня реалистично вернуть акцией.</summary>
    private const double WeekdayCaptureFactor = 0.30;

    /// <summary>Кассир «слаб», если его средний чек ниже командного более чем на эту долю.</summary>
    private const double CashierWeakGap = 0.20;

    /// <summary>Мин. чеков за окно, чтобы судить об эффективности кассира (отсев шумных выборок).</summary>
    private const int CashierMinReceipts = 10;

    /// <summary>Нижняя граница наценки для повышения цен (ниже — это низкомаржинальные товары).</summary>
    private const double PriceOptMinMarginPct = LowMarginPct;

    /// <summary>Верхняя граница «здоровой» наценки: выше неё наценка уже и так высокая.</summary>
    private const double PriceOptMaxMarginPct = 0.35;

    /// <summary>Размер консервативного повышения цены (5%) — малый, чтобы не потерять покупателя.</summary>
    private const double PriceOptIncreasePct = 0.05;

    /// <summary>Запас (дней) от текущей скорости продаж, при котором товар считается залежавшимся.</summary>
    private const int SlowMoverMinDaysOfStock = 120;

    /// <summary>Целевой запас (дней), до которого распродаётся излишек залежалого товара.</summary>
    private const int SlowMoverTargetDaysOfStock = 60;

    /// <summary>Оценочная оптовая скидка от объединения закупок у одного поставщика (2%).</summary>
    private const double ConsolidationDiscountPct = 0.02;

    /// <summary>Порог зависимости: доля категории в выручке, при котором она считается доминирующей.</summary>
    private const double CategoryConcentrationShare = 0.40;

    /// <summary>Горизонт «мёртвого» стока и мин. наблюдаемых дней окна по умолчанию.</summary>
    private const int DefaultDeadStockDays = 60;
    /// <summary>
    /// Windows shorter than this disable the long-horizon rules. Too few days make "no sales" or a
    /// slow pace look worse than it is.
    /// </summary>
    private const int DefaultMinObservedDays = 30;

    /// <summary>
    /// Порог малого трафика: правило конверсии не срабатывает при меньшем среднем дневном
    /// потоке посетителей — на шуме (1-2 человека) доля покупателей случайна.
    /// </summary>
    private const double ConversionMinAvgDailyVisitors = 20d;

    /// <summary>Конверсия «низкая», когда купили меньше этой доли от числа посетивших.</summary>
    private const double ConversionGapThreshold = 0.5;

    /// <summary>Какую долю упущенных (зашедших, но не купивших) покупателей реалистично вернуть.</summary>
    private const double ConversionCaptureFactor = 0.25;

    /// <summary>Конверсия в час-пик считается «низкой», когда доля покупателей ниже средней на этот запас (0.75 = быть не ниже 75% от средней).</summary>
    private const double PeakConversionFactor = 0.75;

    /// <summary>Минимум посетителей в часы пика, чтобы судить о конверсии в пике.</summary>
    private const int PeakMinVisitors = 10;

    /// <summary>Тренд считается негативным, когда недавний дневной трафик ниже более раннего на эту долю.</summary>
    private const double TrafficDeclineFactor = 0.75;

    /// <summary>Минимум дней с посетителями в каждой половине окна для сравнения трендов.</summary>
    private const int TrafficMinDaysPerHalf = 3;

    /// <summary>
    /// Сгенерировать отранжированные инсайты по прибыли из готового снимка данных окна.
    /// Каждое правило возвращает ноль или один <see cref="InsightRecommendation"/>; результат
    /// сортируется по <see cref="InsightRecommendation.EstimatedImpactTjs"/> по убыванию.
    /// </summary>
    /// <param name="inputs">Снимок данных окна (агрегаты по срокам, остаткам, маржинальности, поставщикам, посетителям). Результат пустой, если <c>null</c>.</param>
    /// <param name="deadStockDays">Порог «залежалости»: товар без продаж дольше этого числа дней и есть «мёртвый сток». По умолчанию 60.</param>
    /// <param name="minObservedDays">Минимум дней наблюдения окна; короче ряда долгосрочные правила (мёртвый сток, упущенные продажи, залежавшийся товар) отключаются. По умолчанию 30.</param>
    /// <returns>Список рекомендаций по убыванию оценочной выгоды; пустой список, если сигналов нет.</returns>
    public static IReadOnlyList<InsightRecommendation> Generate(
        InsightsInputs inputs,
        int deadStockDays = DefaultDeadStockDays,
        int minObservedDays = DefaultMinObservedDays)
    {
        // With null input there is nothing to analyse, so an empty result is returned instead of
        // throwing.
        if (inputs is null) return Array.Empty<InsightRecommendation>();

        // Each rule yields at most one item. The order of these calls matters only as the
        // tie-break in the final sort.
        var results = new List<InsightRecommendation>();
        results.AddRange(ExpiryLossRule(inputs));
        results.AddRange(DeadStockRule(inputs, deadStockDays, minObservedDays));
        results.AddRange(SupplierSwitchRule(inputs));
        results.AddRange(LowMarginRule(inputs));
        results.AddRange(WeekdayImbalanceRule(inputs));
        results.AddRange(CashierBasketRule(inputs));
        results.AddRange(OverdueDebtRule(inputs));
        results.AddRange(LostSalesRule(inputs, minObservedDays));
        results.AddRange(PriceOptimizationRule(inputs));
        results.AddRange(SlowMoverClearanceRule(inputs, deadStockDays, minObservedDays));
        results.AddRange(SupplierConsolidationRule(inputs));
        results.AddRange(CategoryConcentrationRule(inputs));
        results.AddRange(ConversionGapRule(inputs));
        results.AddRange(PeakHourStaffingRule(inputs));
        results.AddRange(TrafficTrendRule(inputs));

        // Info items with zero impact survive this filter even though they promise no money, so
        // they end up last. Any other item whose estimate rounds to Eps or below is dropped.
        return results
            .Where(r => r.EstimatedImpactTjs > Eps || r.Severity == InsightSeverity.Info)
            .OrderByDescending(r => r.EstimatedImpactTjs)
            .ToList();
    }

    /// <summary>Пересчитывает значение, накопленное за окно, к году: window * 365 / windowDays.</summary>
    private static double Annualize(double windowValue, int windowDays) =>
        windowDays <= 0 ? windowValue : windowValue * DaysPerYear / windowDays;

    /// <summary>
    /// Правило 1: «Проверьте сроки годности». Потери = сумма qty * unitCost по партиям с
    /// близким истечением срока — это и заморозка, и риск списания/возврата.
    /// </summary>
    private static IEnumerable<InsightRecommendation> ExpiryLossRule(InsightsInputs inputs)
    {
        if (inputs.NearExpiry.Count == 0) yield break;

        // Value at risk is cost (quantity × unit cost), not sale price, so it measures money that
        // could be written off.
        var valueAtRisk = inputs.NearExpiry.Sum(x => x.QuantityBase * x.UnitCost);
        if (valueAtRisk <= Eps) yield break;

        // The earliest expiry date serves as the example batch in the message.
        var soonest = inputs.NearExpiry.OrderBy(x => x.ExpirationDate).First();
        // The Critical threshold of 1000 is in the snapshot's currency units. The same cut applies
        // to debts and lost sales.
        var severity = valueAtRisk >= 1000 ? InsightSeverity.Critical : InsightSeverity.Warning;

        yield return new InsightRecommendation(
            "Снизьте потери по срокам годности",
            $"{inputs.NearExpiry.Count} партий на {Money(valueAtRisk, inputs)} с истечением срока в ближайшие 2 месяца " +
            $"(например, {soonest.Name}, партия {soonest.BatchNumber}). Сделайте скидку или акцию, чтобы успеть продать.",
            Math.Round(valueAtRisk, 2),
            severity,
            InsightCategory.Expiry);
    }

    /// <summary>
    /// Правило 2: «Реализуйте залежалый товар». Замороженный сток = сумма StockValue по
    /// позициям без продаж дольше DeadStockDays.
    /// </summary>
    private static IEnumerable<InsightRecommendation> DeadStockRule(InsightsInputs inputs, int deadStockDays, int minObservedDays)
    {
        if (inputs.WindowDays < minObservedDays || inputs.DeadStock.Count == 0) yield break;

        // Items are filtered again by the caller's threshold, so a DeadStock list built with a
        // different horizon still gives a consistent result.
        var frozen = inputs.DeadStock.Where(x => x.DaysSinceLastSale >= deadStockDays).ToList();
        if (frozen.Count == 0) yield break;

        var frozenValue = frozen.Sum(x => x.StockValue);
        if (frozenValue <= Eps) yield break;

        var top = frozen.OrderByDescending(x => x.StockValue).First();
        // The smallest idle time among the frozen items is the lower bound behind "N+ days", so it
        // holds for every listed item.
        var minIdle = frozen.Min(x => x.DaysSinceLastSale);

        yield return new InsightRecommendation(
            "Заморожены деньги в неликвиде",
            $"{frozen.Count} позиций на {Money(frozenValue, inputs)} не продавались {minIdle}+ дн " +
            $"(например, {top.Name}). Верните поставщику или распродайте со скидкой, чтобы высвободить деньги.",
            Math.Round(frozenValue, 2),
            InsightSeverity.Warning,
            InsightCategory.DeadStock);
    }

    /// <summary>
    /// Правило 3: «Перейдите на более выгодного поставщика». Экономия в год = (цена текущего
    /// поставщика − цена самого дешёвого) * годовой объём в базовых единицах.
    /// </summary>
    private static IEnumerable<InsightRecommendation> SupplierSwitchRule(InsightsInputs inputs)
    {
        // Only lines where the current supplier is dearer by more than Eps and the annual volume
        // is positive. Example: 12 against 10 over 500 units gives 1000 per year.
        var savings = inputs.SupplierDeltas
            .Where(d => d.CurrentPrice > d.CheapestPrice + Eps && d.AnnualUnitsBase > Eps)
            .Select(d => (Delta: d, Annual: (d.CurrentPrice - d.CheapestPrice) * d.AnnualUnitsBase))
            .Where(x => x.Annual > Eps)
            .OrderByDescending(x => x.Annual)
            .ToList();

        if (savings.Count == 0) yield break;

        var totalAnnual = savings.Sum(x => x.Annual);
        var top = savings[0];

        yield return new InsightRecommendation(
            "Купите дешевле у другого поставщика",
            $"По {savings.Count} товарам есть поставщик дешевле — экономия до {Money(totalAnnual, inputs)} в год. " +
            $"Например, {top.Delta.ProductName}: покупайте у «{top.Delta.CheapestSupplierName}» и экономьте " +
            $"{Money((top.Delta.CurrentPrice - top.Delta.CheapestPrice) * top.Delta.AnnualUnitsBase, inputs)} в год.",
            Math.Round(totalAnnual, 2),
            InsightSeverity.Suggestion,
            InsightCategory.Supplier);
    }

    /// <summary>
    /// Правило 4: «Поднимите цены». Для продаваемых товаров с наценкой ниже LowMarginPct
    /// доплата = TargetMarginPct * выручки минус уже имеющаяся прибыль; сумма пересчитывается к году.
    /// </summary>
    private static IEnumerable<InsightRecommendation> LowMarginRule(InsightsInputs inputs)
    {
        var low = inputs.Products
            .Where(p => p.Revenue > Eps && p.Cogs > Eps && p.UnitsSoldBase > Eps)
            .Select(p => (Product: p, Margin: (p.Revenue - p.Cogs) / p.Revenue))
            .Where(x => x.Margin < LowMarginPct)
            .Select(x => (x.Product, Uplift: (TargetMarginPct - x.Margin) * x.Product.Revenue))
            .Where(x => x.Uplift > Eps)
            .OrderByDescending(x => x.Uplift)
            .ToList();

        if (low.Count == 0) yield break;

        // The sum of window uplifts is converted to a year once. Example: an uplift of 1200 over
        // 60 days becomes 1200 × 365 / 60 = 7300.
        var totalUplift = Annualize(low.Sum(x => x.Uplift), inputs.WindowDays);
        var top = low[0].Product;
        var topMargin = top.Revenue > Eps ? (top.Revenue - top.Cogs) / top.Revenue : 0d;

        yield return new InsightRecommendation(
            "Поднимите цены на низкомаржинальные товары",
            $"{low.Count} ходовых товаров продаются с наценкой ниже {Pct(LowMarginPct)} " +
            $"(например, {top.Name}: {Pct(topMargin)}). Небольшое повышение цены может дать до " +
            $"{Money(totalUplift, inputs)} прибыли в год.",
            Math.Round(totalUplift, 2),
            InsightSeverity.Suggestion,
            InsightCategory.Pricing);
    }

    /// <summary>
    /// Правило 5: «Выровняйте неравномерные продажи». Средняя выручка по дням недели с чеками;
    /// слабый день — самый низкий. Недобор = средняя − слабый день; возвращаемая выручка в год =
    /// недобор * WeekdayCaptureFactor, пересчитанный к году.
    /// </summary>
    private static IEnumerable<InsightRecommendation> WeekdayImbalanceRule(InsightsInputs inputs)
    {
        var days = inputs.Weekdays.Where(w => w.ReceiptCount > 0).ToList();
        // Needs at least five weekdays with receipts. With fewer, the average is not a fair
        // baseline.
        if (days.Count < 5) yield break;

        var average = days.Average(w => w.Revenue);
        if (average <= Eps) yield break;

        var weakest = days.OrderBy(w => w.Revenue).First();
        // With gap 0.25 the weakest day must be below 75% of the average to count.
        if (weakest.Revenue >= average * (1 - WeekdayWeakGap)) yield break;

        // Недобор слабого дня относительно среднего, пересчитанный к году: реалистично вернуть
        // только часть недобора, поэтому доохват = недобор * WeekdayCaptureFactor.
        var annualGap = Annualize((average - weakest.Revenue) * WeekdayCaptureFactor, inputs.WindowDays);
        if (annualGap <= Eps) yield break;

        yield return new InsightRecommendation(
            "Выровняйте продажи по дням недели",
            $"{WeekdayName(weakest.DayOfWeek)} — самый слабый день ({Money(weakest.Revenue, inputs)} против среднего " +
            $"{Money(average, inputs)}). Запустите акцию или скидку в этот день — это может добавить около " +
            $"{Money(annualGap, inputs)} выручки в год.",
            Math.Round(annualGap, 2),
            InsightSeverity.Suggestion,
            InsightCategory.Sales);
    }

    /// <summary>
    /// Правило 6: «Обучите кассиров допродажам». Кассир слаб, если его средний чек ниже
    /// командного более чем на CashierWeakGap; упущенная выручка = (командный − кассира) *
    /// число чеков кассира, пересчитанная к году, по всем слабым кассирам.
    /// </summary>
    private static IEnumerable<InsightRecommendation> CashierBasketRule(InsightsInputs inputs)
    {
        var cashiers = inputs.Cashiers.Where(c => c.ReceiptCount >= CashierMinReceipts).ToList();
        // A comparison needs at least two cashiers who each clear the minimum receipt count.
        // Low-volume cashiers are left out of the team average as well.
        if (cashiers.Count < 2) yield break;

        var totalReceipts = cashiers.Sum(c => c.ReceiptCount);
        if (totalReceipts == 0) yield break;
        // The team average is weighted by receipts, so it equals total basket revenue over total
        // receipts. A cashier with many receipts moves it more than one with few.
        var teamAvg = cashiers.Sum(c => c.AverageBasket * c.ReceiptCount) / totalReceipts;
        if (teamAvg <= Eps) yield break;

        var weak = cashiers
            .Where(c => c.AverageBasket < teamAvg * (1 - CashierWeakGap))
            .Select(c => (Cashier: c, Lost: (teamAvg - c.AverageBasket) * c.ReceiptCount))
            .Where(x => x.Lost > Eps)
            .OrderByDescending(x => x.Lost)
            .ToList();

        if (weak.Count == 0) yield break;

        // Example: team 50 and cashier 35 over 200 receipts is (50 − 35) × 200 = 3000 in the
        // window. For a 30-day window that is 3000 × 365 / 30 ≈ 36500 per year.
        var totalLost = Annualize(weak.Sum(x => x.Lost), inputs.WindowDays);
        var topWeak = weak[0].Cashier;

        yield return new InsightRecommendation(
            "Обучите кассиров допродажам",
            $"У {topWeak.Name} средний чек {Money(topWeak.AverageBasket, inputs)} против команды " +
            $"{Money(teamAvg, inputs)}. Подтянув средний чек до команды, можно добавить около " +
            $"{Money(totalLost, inputs)} выручки в год.",
            Math.Round(totalLost, 2),
            InsightSeverity.Suggestion,
            InsightCategory.Staff);
    }

    /// <summary>
    /// Правило 7: «Соберите просроченные долги». Сумма RemainingAmount просроченных долгов.
    /// </summary>
    private static IEnumerable<InsightRecommendation> OverdueDebtRule(InsightsInputs inputs)
    {
        if (inputs.OverdueDebts.Count == 0) yield break;

        var remaining = inputs.OverdueDebts.Sum(d => d.RemainingAmount);
        if (remaining <= Eps) yield break;

        // The debtor with the largest balance becomes the example. When balances are equal, the
        // first in input order is chosen.
        var worst = inputs.OverdueDebts.OrderByDescending(d => d.RemainingAmount).First();
        var severity = remaining >= 1000 ? InsightSeverity.Critical : InsightSeverity.Warning;

        yield return new InsightRecommendation(
            "Соберите просроченные долги",
            $"{inputs.OverdueDebts.Count} должников не платят на сумму {Money(remaining, inputs)} " +
            $"(например, {worst.DebtorName}: {Money(worst.RemainingAmount, inputs)}, просрочка {worst.DaysOverdue} дн). " +
            "Напомните о погашении, чтобы вернуть деньги в оборот.",
            Math.Round(remaining, 2),
            severity,
            InsightCategory.Debt);
    }

    /// <summary>
    /// Правило 8: «Теряете продажи из-за отсутствия товара». Товар не в наличии, но его
    /// DailyVelocityBase > 0 — спрос не закрыт. Упущенная выручка =
    /// DailyVelocityBase * DaysOutOfStock * UnitPrice, суммарно по ходовым товарам. Короткое окно
    /// или пустой/отсутствующий список правило выключает целиком.
    /// </summary>
    private static IEnumerable<InsightRecommendation> LostSalesRule(InsightsInputs inputs, int minObservedDays)
    {
        var stockouts = inputs.Stockouts;
        // Stockouts may be null. Both null and empty turn the rule off, as does a short window.
        if (inputs.WindowDays < minObservedDays || stockouts is null || stockouts.Count == 0) yield break;

        var lost = stockouts
            .Where(s => s.DailyVelocityBase > Eps && s.DaysOutOfStock > 0 && s.UnitPrice > Eps)
            .Select(s => (Item: s, Revenue: s.DailyVelocityBase * s.DaysOutOfStock * s.UnitPrice))
            .Where(x => x.Revenue > Eps)
            .OrderByDescending(x => x.Revenue)
            .ToList();

        if (lost.Count == 0) yield break;

        // Lost revenue is counted over the days out of stock and is not annualized. Example: 3/day
        // × 10 days × 20 = 600.
        var totalLost = lost.Sum(x => x.Revenue);
        var top = lost[0].Item;
        var severity = totalLost >= 1000 ? InsightSeverity.Critical : InsightSeverity.Warning;

        yield return new InsightRecommendation(
            "Теряете продажи из-за отсутствия товара",
            $"{lost.Count} ходовых товаров закончились, но их спрашивают — упущенная выручка около " +
            $"{Money(totalLost, inputs)}. Например, {top.Name}: нет в наличии {top.DaysOutOfStock} дн " +
            $"при спросе ~{Qty(top.DailyVelocityBase)} шт/день. Пополните запас в первую очередь.",
            Math.Round(totalLost, 2),
            severity,
            InsightCategory.LostSales);
    }

    /// <summary>
    /// Правило 9: «Оптимизируйте цены на ходовые товары». Кандидаты — товары со средней
    /// наценкой в здоровом коридоре и с продажами не ниже медианы (ходовые). Достаточно малого
    /// повышения (PriceOptIncreasePct), чтобы не потерять покупателя. Годовой эффект =
    /// сумма PriceOptIncreasePct * Revenue по кандидатам, пересчитанная к году.
    /// </summary>
    private static IEnumerable<InsightRecommendation> PriceOptimizationRule(InsightsInputs inputs)
    {
        var rated = inputs.Products
            .Where(p => p.Revenue > Eps && p.Cogs > Eps && p.UnitsSoldBase > Eps)
            .ToList();
        // Without rated products there is no median. Median would return 0 and every product would
        // count as a best seller.
        if (rated.Count == 0) yield break;

        // Ходовые = продажи в штуках не ниже медианы по ассортименту.
        var medianUnits = Median(rated.Select(p => p.UnitsSoldBase));

        // Margins from 0.15 up to but excluding 0.35, with units at or above the median. A product
        // at exactly the median qualifies.
        var candidates = rated
            .Select(p => (Product: p, Margin: (p.Revenue - p.Cogs) / p.Revenue))
            .Where(x => x.Margin >= PriceOptMinMarginPct
                        && x.Margin < PriceOptMaxMarginPct
                        && x.Product.UnitsSoldBase >= medianUnits)
            .Select(x => (x.Product, Uplift: Annualize(PriceOptIncreasePct * x.Product.Revenue, inputs.WindowDays)))
            .Where(x => x.Uplift > Eps)
            .OrderByDescending(x => x.Uplift)
            .ToList();

        if (candidates.Count == 0) yield break;

        var totalUplift = candidates.Sum(x => x.Uplift);
        var top = candidates[0].Product;

        yield return new InsightRecommendation(
            "Оптимизируйте цены на ходовые товары",
            $"{candidates.Count} ходовых товаров со средней наценкой выдержат небольшое повышение цены " +
            $"(+{Pct(PriceOptIncreasePct)}) почти без потери спроса (например, {top.Name}). " +
            $"Это может дать до {Money(totalUplift, inputs)} прибыли в год.",
            Math.Round(totalUplift, 2),
            InsightSeverity.Suggestion,
            InsightCategory.Pricing);
    }

    /// <summary>
    /// Правило 10: «Распродайте залежавшийся товар». Залежавшийся = продаётся слишком медленно:
    /// текущий запас покрывает не меньше SlowMoverMinDaysOfStock дней при текущем темпе, но
    /// товар всё ещё не «мёртвый» (не превышен порог DeadStockDays). Излишек сверх
    /// SlowMoverTargetDaysOfStock дней покрытия распродаётся со скидкой; замороженный капитал =
    /// доля излишка от стоимости запаса.
    /// </summary>
    private static IEnumerable<InsightRecommendation> SlowMoverClearanceRule(InsightsInputs inputs, int deadStockDays, int minObservedDays)
    {
        if (inputs.WindowDays < minObservedDays) yield break;

        var candidates = new List<(ProductAggregate Product, double FrozenValue, double DaysOfStock)>();

        foreach (var p in inputs.Products)
        {
            if (p.UnitsSoldBase <= Eps || p.CurrentStockBase <= Eps || p.StockValue <= Eps) continue;
            // Items at or past the dead-stock threshold are skipped. This rule only covers goods
            // that still sell, just too slowly.
            if (p.DaysSinceLastSale >= deadStockDays) continue;

            // Velocity is the average over the whole window. WindowDays has already passed the
            // minObservedDays check above.
            var dailyVelocity = p.UnitsSoldBase / inputs.WindowDays;
            if (dailyVelocity <= Eps) continue;

            var daysOfStock = p.CurrentStockBase / dailyVelocity;
            // Залежалый только если запаса хватает не меньше чем на SlowMoverMinDaysOfStock дней.
            if (daysOfStock < SlowMoverMinDaysOfStock) continue;

            var targetUnits = dailyVelocity * SlowMoverTargetDaysOfStock;
            var excessUnits = p.CurrentStockBase - targetUnits;
            if (excessUnits <= Eps) continue;

            // Frozen value is the excess share of the stock value. Example: 60 sold over 30 days
            // is 2/day; a stock of 300 lasts 150 days, the target is 120 units, the excess is 180
            // units, and 180/300 of a stock value of 3000 gives 1800.
            var frozenValue = (excessUnits / p.CurrentStockBase) * p.StockValue;
            if (frozenValue <= Eps) continue;

            candidates.Add((p, frozenValue, daysOfStock));
        }

        if (candidates.Count == 0) yield break;

        // Largest frozen value first, so the example in the message is the biggest item.
        candidates.Sort((a, b) => b.FrozenValue.CompareTo(a.FrozenValue));
        var totalFrozen = candidates.Sum(x => x.FrozenValue);
        var top = candidates[0];

        yield return new InsightRecommendation(
            "Распродайте залежавшийся товар",
            $"{candidates.Count} позиций продаются медленно, но занимают склад на {Money(totalFrozen, inputs)} " +
            $"(например, {top.Product.Name}: запаса на {Qty(top.DaysOfStock)} дн). Скидка ускорит продажу и высвободит деньги.",
            Math.Round(totalFrozen, 2),
            InsightSeverity.Suggestion,
            InsightCategory.SlowMover);
    }

    /// <summary>
    /// Правило 11: «Объедините закупки у одного поставщика». По позициям SupplierDeltas с
    /// годовым объёмом и ценой экономия в год — оценочная оптовая скидка ConsolidationDiscountPct
    /// от годового объёма по самой выгодной цене (CheapestPrice). Правило выключается, если
    /// таких позиций меньше двух.
    /// </summary>
    private static IEnumerable<InsightRecommendation> SupplierConsolidationRule(InsightsInputs inputs)
    {
        // Нужны позиции с годовым объёмом и ценой.
        var purchaseLines = inputs.SupplierDeltas
            .Where(d => d.AnnualUnitsBase > Eps && d.CheapestPrice > Eps)
            .ToList();

        // Одна позиция или ноль — консолидировать нечего.
        if (purchaseLines.Count < 2) yield break;

        // Оценочная оптовая скидка от объединения закупок у одного поставщика.
        var savings = purchaseLines.Sum(d => ConsolidationDiscountPct * d.AnnualUnitsBase * d.CheapestPrice);
        if (savings <= Eps) yield break;

        yield return new InsightRecommendation(
            "Объедините закупки у одного поставщика",
            $"{purchaseLines.Count} товаров вы покупаете у разных поставщиков. Сосредоточив объём у самого выгодного, " +
            $"можно получить оптовую скидку — экономия около {Money(savings, inputs)} в год.",
            Math.Round(savings, 2),
            InsightSeverity.Suggestion,
            InsightCategory.Supplier);
    }

    /// <summary>
    /// Правило 12: «Высокая зависимость от одной категории». Доля категории = её выручка /
    /// общая выручка. Если максимум выше CategoryConcentrationShare — информационный риск;
    /// напрямую прибылью не оценивается (0). Если выручки нет или категорий меньше двух —
    /// правило выключается.
    /// </summary>
    private static IEnumerable<InsightRecommendation> CategoryConcentrationRule(InsightsInputs inputs)
    {
        // Непустые категории с выручкой — кандидаты.
        var rated = (inputs.CategoryRevenues ?? Array.Empty<CategoryRevenue>())
            .Where(c => c.Revenue > Eps && !string.IsNullOrWhiteSpace(c.Category))
            .ToList();
        // A single category always has a 100% share. At least two are required for a dependency
        // signal to mean anything.
        if (rated.Count < 2) yield break;

        var total = rated.Sum(c => c.Revenue);
        if (total <= Eps) yield break;

        // Самая выручистая категория — её доля и есть показатель зависимости.
        var top = rated.OrderByDescending(c => c.Revenue).First();
        var share = top.Revenue / total;
        // Example: 4500 out of 10000 is 0.45, which is above 0.40. A share of exactly 0.40 does
        // not fire.
        if (share <= CategoryConcentrationShare) yield break;

        yield return new InsightRecommendation(
            "Высокая зависимость от одной категории",
            $"Категория «{top.Category}» даёт {Pct(share)} всей выручки. Если спрос на неё упадёт, это ударит по обороту — " +
            $"стоит расширить ассортимент в других категориях.",
            0d,
            InsightSeverity.Info,
            InsightCategory.Concentration);
    }

    /// <summary>
    /// Правило 13: «Низкая конверсия посетителей». При ненулевом потоке посетителей конверсия =
    /// чеки / посетители. Если купили меньше ConversionGapThreshold — упущенные покупатели =
    /// посетители − чеки; возвращаем ConversionCaptureFactor от них через средний чек. Без ряда посетителей — молчим.
    /// </summary>
    private static IEnumerable<InsightRecommendation> ConversionGapRule(InsightsInputs inputs)
    {
        var visitorPoints = inputs.VisitorHours;
        if (visitorPoints is null || visitorPoints.Count == 0) yield break;

        // Общий поток посетителей окна и число локальных дней с посетителями.
        var totalVisitors = visitorPoints.Sum(v => v.VisitorsIn);
        // Days are counted as distinct local dates, not UTC dates. An evening hour that falls on
        // the next day in UTC stays on its local day.
        var activeDays = visitorPoints.Select(v => TajikistanTime.LocalDate(v.HourUtc)).Distinct().Count();
        // Конверсии нет ни без трафика, ни на микро-трафике: иначе 2 посетителя + 1 чек дают
        // 50% конверсию, которая ничего не говорит.
        if (totalVisitors <= Eps || activeDays == 0
            || totalVisitors / activeDays < ConversionMinAvgDailyVisitors) yield break;

        // Receipts come from the hourly buckets, or from the weekday totals when there are none.
        // The conversion therefore always uses the window's receipt count.
        var receipts = TotalReceipts(inputs);
        var conversion = receipts / totalVisitors;
        if (conversion >= ConversionGapThreshold) yield break;

        // With no receipts the average receipt is 0, so the loss is 0 and the next check stops the
        // rule instead of dividing by zero.
        var avgReceipt = receipts > Eps ? inputs.TotalRevenue / receipts : 0d;
        // Example: 1000 visitors and 300 receipts leave 700 non-buyers. At an average receipt of
        // 40 and capture 0.25 that is 700 × 40 × 0.25 = 7000. Unlike most rules, this amount is
        // for the window, not annualized.
        var lost = (totalVisitors - receipts) * avgReceipt * ConversionCaptureFactor;
        if (lost <= Eps) yield break;

        yield return new InsightRecommendation(
            "Низкая конверсия посетителей",
            $"Конверсия {Pct(conversion)} — из {Qty(totalVisitors)} посетителей покупают только {Qty(receipts)}. " +
            $"Поработайте с выкладкой, ценниками и допродажами: вернув даже {Pct(ConversionCaptureFactor)} упущенных покупателей, " +
            $"вы добавите около {Money(lost, inputs)} за {inputs.WindowDays} дн.",
            Math.Round(lost, 2),
            InsightSeverity.Warning,
            InsightCategory.Sales);
    }

    /// <summary>
    /// Правило 14: «Кассы не справляются в часы пик». Сворачиваем посетителей и чеки по
    /// локальному часу и берём два часа с наибольшим числом посетителей (пик). Конверсия в
    /// пике = чеки пика / посетители пика; она считается низкой, когда пик проседает ниже
    /// PeakConversionFactor от средней конверсии окна — сигнал нагрузки на кассу (очередь).
    /// Выигрыш оцениваем как чеки, недобранные пиком до средней конверсии, через средний чек.
    /// Если суммарный поток посетителей в часы пика ниже PeakMinVisitors — правило молчит:
    /// конверсию на нескольких посетителях нельзя отличить от случайности.
    /// </summary>
    private static IEnumerable<InsightRecommendation> PeakHourStaffingRule(InsightsInputs inputs)
    {
        // The rule needs both hourly series. Peak conversion cannot be computed from weekday
        // totals.
        if (inputs.VisitorHours is null || inputs.VisitorHours.Count == 0 ||
            inputs.ReceiptHours is null || inputs.ReceiptHours.Count == 0) yield break;

        // Свёртка по суткам: 24 часовых ведра посетителей и чеков.
        var visitorsByHour = new double[24];
        // LocalHour is used as the index into a 24-slot array, so it has to return 0..23. Hours
        // from different days fold into the same bucket.
        foreach (var v in inputs.VisitorHours)
            visitorsByHour[TajikistanTime.LocalHour(v.HourUtc)] += v.VisitorsIn;

        var receiptsByHour = new double[24];
        foreach (var h in inputs.ReceiptHours)
            receiptsByHour[TajikistanTime.LocalHour(h.HourUtc)] += h.Receipts;

        var totalVisitors = visitorsByHour.Sum();
        var totalReceipts = receiptsByHour.Sum();
        // Нет трафика или чеков — ни пика, ни конверсии не рассчитать (и нет деления на ноль).
        if (totalVisitors <= Eps || totalReceipts <= Eps) yield break;

        var avgConversion = totalReceipts / totalVisitors;

        // Два занятых часа с наибольшим числом посетителей — это и есть часы пика.
        var peak = Enumerable.Range(0, 24)
            .Where(h => visitorsByHour[h] > Eps)
            .OrderByDescending(h => visitorsByHour[h])
            .Take(2)
            .OrderBy(h => h)
            .ToList();
        if (peak.Count < 2) yield break;

        var peakVisitors = peak.Sum(h => visitorsByHour[h]);
        var peakReceipts = peak.Sum(h => receiptsByHour[h]);
        // Пиковый поток слишком мал: конверсия в 1-2 посетителя случайна и не служит сигналом.
        if (peakVisitors < PeakMinVisitors) yield break;

        var peakConversion = peakReceipts / peakVisitors;
        // With a factor of 0.75 and an average of 0.4, the peak must fall below 0.3 to count as a
        // problem.
        if (peakConversion >= avgConversion * PeakConversionFactor) yield break;

        var avgReceipt = inputs.TotalRevenue / totalReceipts;
        // Receipts the peak would have had at the average conversion, minus the receipts it
        // actually had, valued at the average receipt. Example: 200 peak visitors at average 0.4
        // gives 80 expected; with 50 actual and a receipt of 30, the loss is (80 − 50) × 30 = 900.
        var lost = (peakVisitors * avgConversion - peakReceipts) * avgReceipt;
        if (lost <= Eps) yield break;

        yield return new InsightRecommendation(
            "Кассы не справляются в часы пик",
            $"В часы пик ({FormatHourRange(peak)}) кассы не справляются — конверсия падает до {Pct(peakConversion)} " +
            $"при средней {Pct(avgConversion)}. Поставьте второго кассира на эти часы — это может вернуть около " +
            $"{Money(lost, inputs)} за {inputs.WindowDays} дн.",
            Math.Round(lost, 2),
            InsightSeverity.Warning,
            InsightCategory.Staff);
    }

    /// <summary>
    /// Правило 15: «Поток посетителей снижается». Сравниваем средний дневной поток недавней
    /// половины окна с более ранней: если недавний ниже раннего с учётом TrafficDeclineFactor,
    /// трафик проседает — первый сигнал, ещё до падения выручки. Оценочный эффект на выручку =
    /// (ранний − недавний средний поток) * число недавних дней * конверсия (чеки/посетители)
    /// * средний чек. Если денежной оценки нет (нет чеков или выручки) — правило всё же
    /// сообщает о спаде без балла, чтобы не терялся сигнал.
    /// </summary>
    private static IEnumerable<InsightRecommendation> TrafficTrendRule(InsightsInputs inputs)
    {
        var visitorPoints = inputs.VisitorHours;
        if (visitorPoints is null || visitorPoints.Count == 0) yield break;

        // Дневной поток посетителей окна по локальным датам.
        var byDay = visitorPoints
            .GroupBy(v => TajikistanTime.LocalDate(v.HourUtc))
            .ToDictionary(g => g.Key, g => g.Sum(v => v.VisitorsIn));

        // Rounds the recent half up, so for odd windows the recent half is the larger one. A
        // window of 30 gives 15 days and a window of 31 gives 16.
        var recentDays = (inputs.WindowDays + 1) / 2;
        // The start is recentDays − 1 days back so that AsOf itself counts as one of the recent
        // days. With AsOf on the 30th and 15 recent days, the recent half runs from the 16th to
        // the 30th.
        var recentStart = inputs.AsOf.AddDays(-(recentDays - 1));

        // Only dates that actually have visitor points are counted. A day with no data does not
        // pull the average down as a zero.
        var recent = byDay.Where(kv => kv.Key >= recentStart).ToList();
        var earlier = byDay.Where(kv => kv.Key < recentStart).ToList();
        // Сравнение двух половин окна требует значимой выборки в каждой: неполные половины
        // дают ложное снижение и обещанный из него денежный эффект.
        if (recent.Count < TrafficMinDaysPerHalf || earlier.Count < TrafficMinDaysPerHalf) yield break;

        var recentAvgVisitors = (double)recent.Sum(kv => kv.Value) / recent.Count;
        var earlierAvgVisitors = (double)earlier.Sum(kv => kv.Value) / earlier.Count;
        // Раннего дня с посетителями нет — относительного спада считать не от чего.
        if (earlierAvgVisitors <= Eps || recentAvgVisitors >= earlierAvgVisitors * TrafficDeclineFactor) yield break;

        // Средняя конверсия и средний чек окна — из чеков и посетителей за весь период.
        var totalVisitors = visitorPoints.Sum(v => v.VisitorsIn);
        // Without visitors the conversion is 0, so the money estimate is 0 and the decline is
        // reported as Info.
        var conversion = totalVisitors > Eps ? TotalReceipts(inputs) / totalVisitors : 0d;
        var receipts = TotalReceipts(inputs);
        var avgReceipt = receipts > Eps ? inputs.TotalRevenue / receipts : 0d;
        // Example: 100 visitors/day earlier and 60 recently over 15 days is 40 × 15 = 600 missed
        // visitors. At conversion 0.3 and an average receipt of 50 that is 600 × 0.3 × 50 = 9000.
        var missedSales = (earlierAvgVisitors - recentAvgVisitors) * recent.Count * conversion * avgReceipt;

        // A decline is always reported. When no money estimate is possible it comes as Info with
        // impact 0, which passes the final filter.
        yield return new InsightRecommendation(
            "Поток посетителей снижается",
            $"За последние {recent.Count} дн в магазин заходит в среднем {Qty(recentAvgVisitors)} чел/день против {Qty(earlierAvgVisitors)} ранее " +
            $"(падение {Pct(1 - recentAvgVisitors / earlierAvgVisitors)}). Проверьте вывеску, витрину и график работы, пока спад не ударил по выручке.",
            Math.Round(Math.Max(missedSales, 0d), 2),
            missedSales > Eps ? InsightSeverity.Warning : InsightSeverity.Info,
            InsightCategory.Sales);
    }

    /// <summary>
    /// Общее число чеков окна: сумма почасовых бакетов чеков; без них — сумма чеков по дням недели.
    /// </summary>
    private static double TotalReceipts(InsightsInputs inputs)
    {
        // Weekday receipt counts are the fallback when there are no hourly receipt buckets.
        if (inputs.ReceiptHours is null || inputs.ReceiptHours.Count == 0) return inputs.Weekdays.Sum(w => w.ReceiptCount);
        return inputs.ReceiptHours.Sum(h => h.Receipts);
    }

    /// <summary>
    /// Человекочитаемый диапазон часов (<c>14:00–16:00</c> или <c>14:00–15:00 и 19:00–20:00</c>).
    /// Час хранится как 0..23, поэтому верхняя граница окна — следующий час.
    /// </summary>
    private static string FormatHourRange(IReadOnlyList<int> hours)
    {
        // Два соседних часа — один непрерывный диапазон.
        if (hours.Count == 2 && hours[1] == hours[0] + 1)
            return $"{hours[0]:00}:00–{hours[1] + 1:00}:00";
        // Non-adjacent hours are listed separately. Hour 23 is shown as 23:00–24:00.
        return string.Join(" и ", hours.Select(h => $"{h:00}:00–{h + 1:00}:00"));
    }

    /// <summary>Медиана набора значений (для пустого набора — 0). Для чётного числа — среднее двух центральных.</summary>
    private static double Median(IEnumerable<double> values)
    {
        // Example: {3, 1, 4, 2} sorts to 1, 2, 3, 4, and the median is (2 + 3)/2 = 2.5. An odd
        // count takes the middle element.
        var ordered = values.OrderBy(v => v).ToList();
        if (ordered.Count == 0) return 0d;
        var mid = ordered.Count / 2;
        return ordered.Count % 2 == 1 ? ordered[mid] : (ordered[mid - 1] + ordered[mid]) / 2d;
    }

    /// <summary>Количество товара/посетителей: одна дробная цифра до 10, иначе целое (<c>4.5</c>, <c>12</c>).</summary>
    private static string Qty(double value) =>
        Math.Round(value, value < 10 ? 1 : 0).ToString("0.#", CultureInfo.InvariantCulture);

    /// <summary>Форматирует деньги без копеек: целое число и код валюты из снимка.</summary>
    private static string Money(double amount, InsightsInputs inputs) =>
        Math.Round(amount, 0).ToString("0", CultureInfo.InvariantCulture) + " " + inputs.Currency;

    /// <summary>Форматирует долю как проценты без знаков после запятой: 15% (0.15).</summary>
    private static string Pct(double fraction) =>
        Math.Round(fraction * 100, 0).ToString("0", CultureInfo.InvariantCulture) + "%";

    /// <summary>День недели (0 = воскресенье) на русском.</summary>
    private static string WeekdayName(int dayOfWeek) => dayOfWeek switch
    {
        0 => "Воскресенье",
        1 => "Понедельник",
        2 => "Вторник",
        3 => "Среда",
        4 => "Четверг",
        5 => "Пятница",
        6 => "Суббота",
        _ => "День",
    };
}
