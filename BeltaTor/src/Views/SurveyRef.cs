namespace BeltaTor.Views;

/// <summary>A survey to open, or none for the list; optionally for editing.</summary>
public sealed record SurveyRef(long? Id, bool Edit = false);
