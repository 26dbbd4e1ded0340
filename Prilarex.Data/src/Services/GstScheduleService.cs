/*
 * Holds a scheduled GST rate change and the notice raised when it takes effect.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Prilarex.Data;

namespace Prilarex.Data.Services;

public sealed record GstSchedule(
    Guid Id, DateOnly EffectiveFrom, DateOnly ScheduledOn, string ScheduledBy,
    GstScheduleStatus Status, IReadOnlyList<GstScheduleItem> Items, string What,
    DateOnly? DoneOn = null, string DoneBy = "", int Changed = 0);

public sealed record GstRateNotice(Guid ScheduleId, int Items, DateOnly ScheduledOn,
    string ScheduledBy, DateOnly EffectiveFrom, bool AppliedNow)
{
    /// <summary>
    /// "item" takes an "s" unless Items is 1, and the date is formatted the same in every culture.
    /// </summary>
    public string Words => $"GST rates changed today for {Items} item{(Items == 1 ? "" : "s")}, as scheduled on {ScheduledOn.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture)} by {ScheduledBy}. Item Master shows the new rates.";
}
