/*
 * Runs a nightly pass over the sales lists. It reads the config, loads the settings and each
 * configured list once, then sends reminders for open deals and recomputes KPI facts from the same
 * in-memory snapshots. Reminders are queued to the notifications job, and each deal is stamped
 * with today's UTC date so it is not nudged twice on the same day. KPI facts are matched to
 * existing rows by employee, KPI and period start, then created or overwritten. Lists are joined
 * in memory through Find, which matches a lookup against a row's preferred ref or its GUID.
 */
using Portal.Contracts.Lists;
using Portal.TimerJob.Sdk;

namespace Valvilin.Sales.Maintenance;

/// <summary>Ночное обслуживание «Продажи»: напоминания ответственным + черновой прогон KPI.</summary>
public sealed class SalesMaintenanceTimerJob : ITimerJob
{
    public async Task<object> ExecuteAsync(TimerJobContext context, ITimerJobApi api, CancellationToken ct)
    {
        SalesJobConfig cfg = SalesJobConfig.From(context.Config);
        // Without a deals list there is nothing to remind about or measure, so the job reports
        // success and skips.
        if (cfg.DealsListId == Guid.Empty)
        {
            return new { ok = true, skipped = true };
        }

        SalesJobSettings settings = await LoadSettingsAsync(api, cfg, ct);
        // Every list loads before any write. A list whose id is Guid.Empty comes back empty, so an
        // unconfigured KPI or activity list gives zero counts rather than an error.
        IReadOnlyList<PortalListItem> stages = await LoadAllAsync(api, cfg.StagesListId, ct);
        IReadOnlyList<PortalListItem> deals = await LoadAllAsync(api, cfg.DealsListId, ct);
        IReadOnlyList<PortalListItem> activities = await LoadAllAsync(api, cfg.ActivitiesListId, ct);
        IReadOnlyList<PortalListItem> kpis = await LoadAllAsync(api, cfg.KpiDefsListId, ct);
        IReadOnlyList<PortalListItem> targets = await LoadAllAsync(api, cfg.KpiTargetsListId, ct);
        IReadOnlyList<PortalListItem> facts = await LoadAllAsync(api, cfg.KpiFactsListId, ct);

        // Both steps share the deals snapshot. RemindAsync only changes last_nagged_on, which the
        // KPI calculation does not read.
        int reminded = await RemindAsync(api, settings, stages, deals, ct);
        int kpiWrote = await WriteFactsAsync(api, cfg, stages, deals, activities, kpis, targets, facts, ct);

        api.Log.Info($"Продажи: reminded={reminded}, kpi={kpiWrote}");
        return new { ok = true, reminded, kpi = kpiWrote };
    }

    /// <summary>Уведомляет владельца про тихие сделки и пустой следующий шаг.</summary>
    private static async Task<int> RemindAsync(
        ITimerJobApi api,
        SalesJobSettings settings,
        IReadOnlyList<PortalListItem> stages,
        IReadOnlyList<PortalListItem> deals,
        CancellationToken ct)
    {
        if (!settings.NotifyInapp)
        {
            return 0;
        }

        // Days are compared as UTC calendar days. todayKey is the same yyyy-MM-dd text that is
        // written to last_nagged_on, so the ordinal check below only matches if GetDate returns
        // that same form.
        DateTime today = DateTime.UtcNow.Date;
        string todayKey = today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        int count = 0;
        foreach (PortalListItem deal in deals)
        {
            // Deals whose stage is marked final are skipped. A deal with no stage, or with a stage
            // that is not found, is still treated as open.
            PortalListItem? stage = Find(stages, deal.GetLookup("stage"));
            if (stage is not null && IsYes(stage.GetString("is_final"), false))
            {
                continue;
            }

            // Only the first person in owner is notified, and only when that person's id parses as
            // a GUID.
            PortalPersonValue? owner = deal.GetPerson("owner").FirstOrDefault();
            if (owner is null || !Guid.TryParse(owner.Id, out Guid ownerId))
            {
                continue;
            }

            if (string.Equals(deal.GetDate("last_nagged_on"), todayKey, StringComparison.Ordinal))
            {
                continue;
            }

            string? reason = NudgeReason(deal, settings.SilenceDays, today);
            if (reason is null)
            {
                continue;
            }

            string title = deal.GetString("title") ?? "Сделка";
            try
            {
                // If the enqueue fails, the error is logged and the deal is left unstamped, so the
                // next run tries it again.
                await api.Jobs.EnqueueAsync(
                    "notifications",
                    "notifications.createUserNotification",
                    new
                    {
                        recipientUserId = ownerId.ToString(),
                        title = "Продажи: " + title,
                        body = reason,
                        link = "/sales/pages/home#deal/" + PreferRef(deal),
                        sourceType = "sales",
                    },
                    ct);
            }
            catch (Exception ex)
            {
                api.Log.Info("Напоминание продаж не поставлено: " + ex.Message);
                continue;
            }

            // The stamp is written only after a successful enqueue, and it is what stops later
            // runs on the same day from repeating the reminder.
            deal["last_nagged_on"] = todayKey;
            await deal.UpdateAsync(ct);
            count++;
        }

        return count;
    }

    /// <summary>Что именно просрочено по сделке; <c>null</c> — пинать не за что.</summary>
    private static string? NudgeReason(PortalListItem deal, int silenceDays, DateTime today)
    {
        List<string> reasons = new();

        // A blank step or blank date counts as missing. Otherwise a due date before today counts
        // as overdue, and an unparseable date adds no reason.
        string nextStepAt = deal.GetDate("next_step_at") ?? "";
        if (string.IsNullOrWhiteSpace(deal.GetString("next_step")) || string.IsNullOrWhiteSpace(nextStepAt))
        {
            reasons.Add("нет следующего шага");
        }
        else if (DateTime.TryParse(nextStepAt, out DateTime dueAt) && dueAt.Date < today)
        {
            reasons.Add("просрочен следующий шаг");
        }

        // The date-time field is tried first, then loose text. No activity at all counts as
        // silence. For example, with today on the 10th, last activity on the 5th and silenceDays
        // 5, the gap is 5 days, which is at least 5, so the reason is added.
        DateTime? activityAt = deal.GetDateTimeLocal("last_activity_at")
            ?? ParseLoose(deal.GetString("last_activity_at"));
        if (activityAt is null || (today - activityAt.Value.Date).TotalDays >= silenceDays)
        {
            reasons.Add($"тишина больше {silenceDays} дн");
        }

        // Reasons are joined into one sentence. A deal with no next step that is also silent gets
        // both reasons, separated by a comma and ending with a period.
        return reasons.Count == 0 ? null : string.Join(", ", reasons) + ".";
    }

    /// <summary>Черновой расчёт фактов по авторским KPI.</summary>
    private static async Task<int> WriteFactsAsync(
        ITimerJobApi api,
        SalesJobConfig cfg,
        IReadOnlyList<PortalListItem> stages,
        IReadOnlyList<PortalListItem> deals,
        IReadOnlyList<PortalListItem> activities,
        IReadOnlyList<PortalListItem> kpis,
        IReadOnlyList<PortalListItem> targets,
        IReadOnlyList<PortalListItem> facts,
        CancellationToken ct)
    {
        // Without a facts list there is nowhere to write results.
        if (cfg.KpiFactsListId == Guid.Empty)
        {
            return 0;
        }

        int count = 0;
        // One fact is produced per target row. Targets whose KPI is not found, or whose KPI source
        // is Вручную, are left for people to fill in.
        foreach (PortalListItem target in targets)
        {
            PortalListItem? kpi = Find(kpis, target.GetLookup("kpi"));
            if (kpi is null)
            {
                continue;
            }

            string source = kpi.GetString("source") ?? "";
            if (string.Equals(source, "Вручную", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            PortalPersonValue? employee = target.GetPerson("employee").FirstOrDefault();
            string periodStart = target.GetDate("period_start") ?? "";
            // The period window needs a parseable start and an employee, so targets without either
            // are skipped.
            if (employee is null || string.IsNullOrWhiteSpace(periodStart)
                || !DateTime.TryParse(periodStart, out DateTime start))
            {
                continue;
            }

            // The period defaults to Месяц. InPeriod treats any value other than Квартал as one
            // month.
            string period = kpi.GetString("period") ?? "Месяц";
            // Source Активности counts activities. Any other non-manual source measures won deals.
            double actual = string.Equals(source, "Активности", StringComparison.OrdinalIgnoreCase)
                ? CountActivities(activities, employee.Id, kpi.GetString("activity_kind"), start, period)
                : SumDeals(deals, stages, employee.Id, kpi.GetString("unit"), start, period);

            // Matching uses the employee id and KPI item id (case-insensitive) plus the exact
            // period_start text. Only the first matching fact is updated.
            PortalListItem? existing = facts.FirstOrDefault(f =>
                Same(f.GetPerson("employee").FirstOrDefault()?.Id, employee.Id)
                && Same(f.GetLookup("kpi")?.ItemId, target.GetLookup("kpi")?.ItemId)
                && string.Equals(f.GetDate("period_start"), periodStart, StringComparison.Ordinal));

            if (existing is null)
            {
                PortalListItem row = await api.Lists.NewListItemAsync(cfg.KpiFactsListId, ct);
                row["title"] = $"{kpi.GetString("title")} · {employee.Display} · {periodStart}";
                row["employee"] = Person(employee);
                row["kpi"] = Lookup(target.GetLookup("kpi"));
                row["period_start"] = periodStart;
                row["actual"] = actual;
                row["source"] = "Рассчитано";
                await row.CreateAsync(ct);
            }
            else
            {
                existing["actual"] = actual;
                existing["source"] = "Рассчитано";
                await existing.UpdateAsync(ct);
            }

            // The count includes created and updated facts alike.
            count++;
        }

        return count;
    }

    private static double SumDeals(
        IReadOnlyList<PortalListItem> deals,
        IReadOnlyList<PortalListItem> stages,
        string employeeId,
        string? unit,
        DateTime start,
        string period)
    {
        // Won deals are those owned by the employee, whose stage outcome is win, and whose
        // close_on falls inside the period.
        List<PortalListItem> won = deals.Where(d =>
            Same(d.GetPerson("owner").FirstOrDefault()?.Id, employeeId)
            && string.Equals(Find(stages, d.GetLookup("stage"))?.GetString("outcome"), "win", StringComparison.OrdinalIgnoreCase)
            && InPeriod(d.GetDate("close_on"), start, period)).ToList();

        // Проценты gives the win rate among deals closed in the period, where closed means outcome
        // win or loss. For example, 3 won out of 8 closed gives 37.5, and no closed deals gives 0.
        if (string.Equals(unit, "Проценты", StringComparison.OrdinalIgnoreCase))
        {
            int closed = deals.Count(d =>
                Same(d.GetPerson("owner").FirstOrDefault()?.Id, employeeId)
                && InPeriod(d.GetDate("close_on"), start, period)
                && Find(stages, d.GetLookup("stage"))?.GetString("outcome")?.ToLowerInvariant() is "win" or "loss");
            return closed > 0 ? Math.Round(100.0 * won.Count / closed, 1) : 0;
        }

        // Штуки counts won deals. Any other unit sums amount, with a missing amount counted as 0.
        if (string.Equals(unit, "Штуки", StringComparison.OrdinalIgnoreCase))
        {
            return won.Count;
        }

        return won.Sum(d => d.GetNumber("amount") ?? 0);
    }

    private static double CountActivities(
        IReadOnlyList<PortalListItem> activities,
        string employeeId,
        string? kind,
        DateTime start,
        string period)
    {
        return activities.Count(a =>
        {
            // An activity belongs to the employee only through its first author.
            if (!Same(a.GetPerson("author").FirstOrDefault()?.Id, employeeId))
            {
                return false;
            }

            // A blank kind, or Все, counts activities of every kind.
            if (!string.IsNullOrWhiteSpace(kind)
                && !string.Equals(kind, "Все", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(a.GetString("kind"), kind, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            DateTime? happened = a.GetDateTimeLocal("happened_at") ?? ParseLoose(a.GetString("happened_at"));
            // The time is reduced to yyyy-MM-dd text so it goes through the same InPeriod check as
            // deal dates.
            return happened is not null && InPeriod(happened.Value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), start, period);
        });
    }

    /// <summary>
    /// The window is half-open: from start, inclusive, up to start plus one or three months,
    /// exclusive. A start on the first of a month with Квартал covers that month and the next two.
    /// Raw text that does not parse is outside every period.
    /// </summary>
    private static bool InPeriod(string? raw, DateTime start, string period)
    {
        if (!DateTime.TryParse(raw, out DateTime day))
        {
            return false;
        }

        DateTime end = string.Equals(period, "Квартал", StringComparison.OrdinalIgnoreCase)
            ? start.AddMonths(3)
            : start.AddMonths(1);
        return day.Date >= start.Date && day.Date < end.Date;
    }

    private static async Task<SalesJobSettings> LoadSettingsAsync(ITimerJobApi api, SalesJobConfig cfg, CancellationToken ct)
    {
        if (cfg.SettingsListId == Guid.Empty)
        {
            return SalesJobSettings.Default;
        }

        IReadOnlyList<PortalListItem> rows = await LoadAllAsync(api, cfg.SettingsListId, ct);
        if (rows.Count == 0)
        {
            return SalesJobSettings.Default;
        }

        // Only the first settings row is used.
        PortalListItem row = rows[0];
        // The value is truncated to an int and raised to at least 1. For example, 2.7 becomes 2,
        // and 0 or -3 becomes 1.
        int silence = (int)(row.GetNumber("silence_days") ?? SalesJobSettings.Default.SilenceDays);
        if (silence < 1)
        {
            silence = 1;
        }

        // When the flag is blank, notifications stay on.
        return new SalesJobSettings(silence, IsYes(row.GetString("notify_inapp_enabled"), true));
    }

    private static async Task<IReadOnlyList<PortalListItem>> LoadAllAsync(ITimerJobApi api, Guid listId, CancellationToken ct)
    {
        if (listId == Guid.Empty)
        {
            return Array.Empty<PortalListItem>();
        }

        // The query asks for at most 1000 items, so the job does not see rows beyond that.
        return await api.Lists.QueryListItemsAsync(
            listId,
            ListItemQueryBuilder.ForList(listId).Take(1000).Build(),
            ct);
    }

    /// <summary>
    /// A blank or null lookup matches nothing. Otherwise the first row whose preferred ref or GUID
    /// equals the lookup's item id, ignoring case, is returned.
    /// </summary>
    private static PortalListItem? Find(IReadOnlyList<PortalListItem> rows, PortalLookupValue? lookup)
        => lookup is null || string.IsNullOrWhiteSpace(lookup.ItemId)
            ? null
            : rows.FirstOrDefault(r => Same(PreferRef(r), lookup.ItemId) || Same(r.Guid.ToString(), lookup.ItemId));

    /// <summary>
    /// This is the value shape written to the person field of a new fact. A blank principal type
    /// becomes user.
    /// </summary>
    private static Dictionary<string, object?> Person(PortalPersonValue person) => new()
    {
        ["principalType"] = string.IsNullOrWhiteSpace(person.PrincipalType) ? "user" : person.PrincipalType,
        ["id"] = person.Id,
        ["display"] = person.Display,
    };

    private static Dictionary<string, object?> Lookup(PortalLookupValue lookup) => new()
    {
        ["itemId"] = lookup.ItemId,
        ["display"] = lookup.Display,
    };

    /// <summary>
    /// Uses the numeric Id when it is positive, otherwise ItemRef, otherwise the GUID. The same
    /// value builds the reminder link.
    /// </summary>
    private static string PreferRef(PortalListItem item)
        => item.Id > 0 ? item.Id.ToString() : string.IsNullOrWhiteSpace(item.ItemRef) ? item.Guid.ToString() : item.ItemRef;

    /// <summary>
    /// Null is treated as an empty string, so two nulls compare as equal.
    /// </summary>
    private static bool Same(string? a, string? b)
        => string.Equals(a ?? "", b ?? "", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A blank value gives the default. Otherwise only the listed exact tokens count as yes after
    /// trimming, so "Yes" or "TRUE" read as no.
    /// </summary>
    private static bool IsYes(string? value, bool defaultYes)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return defaultYes;
        }

        string v = value.Trim();
        return v == "Да" || v == "да" || v == "yes" || v == "true" || v == "1";
    }

    /// <summary>
    /// Parses with the invariant culture, and text without a time zone is taken as UTC.
    /// </summary>
    private static DateTime? ParseLoose(string? raw)
        => DateTime.TryParse(raw, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out DateTime dt)
            ? dt
            : null;
}

/// <summary>Настройки ночного задания.</summary>
internal sealed record SalesJobSettings(int SilenceDays, bool NotifyInapp)
{
    /// <summary>
    /// The defaults are five silent days with in-app reminders on.
    /// </summary>
    public static SalesJobSettings Default { get; } = new(5, true);
}
