/*
 * Ties a device and fiscal day number to the day's opening date and counters, all required at
 * construction.
 */
using System.ComponentModel.DataAnnotations;

namespace Telvonex.FDMS.Contracts.Models.Dtos;

public record FiscalDayClosureData
{
    public required int DeviceId { get; set; }
    public required int FiscalDayNo { get; set; }
    public required DateOnly FiscalDayOpenedDate { get; set; }
    public required List<FiscalDayCounter> FiscalDayCounters { get; set; } = [];
}
