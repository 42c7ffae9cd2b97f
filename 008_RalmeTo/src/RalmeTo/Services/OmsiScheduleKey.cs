namespace RalmeTo.Services;

/// <summary>One scheduled trip of a vehicle, as OMSI's AI_Scheduled_* values name it.</summary>
internal readonly record struct OmsiScheduleKey(int StartDay, int Line, int Tour, int TourEntry, int Trip);
