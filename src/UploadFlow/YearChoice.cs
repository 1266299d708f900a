/*
 * Describes one start year with its date span, status flags, optional Id and period count.
 */
namespace UploadFlow;

public sealed record YearChoice(
    int StartYear,
    string YearName,
    DateOnly StartDate,
    DateOnly EndDate,
    bool Exists,
    int? Id,
    bool IsCurrent,
    bool IsClosed,
    bool IsLocked,
    int PeriodCount);
