namespace RalmeTo;

/// <summary>What the last timetable lookup of ExcelDataLoader found.</summary>
public enum ExcelDataLoadStatus
{
    None,
    NotFound,
    Miss,
    Success,
    TransientFailure
}
