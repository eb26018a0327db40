namespace Landedex.Core;

using System.Text.Json;

/// <summary>One multiple-choice response, its words and its value.</summary>
public sealed record SurveyResponse(string Text, string Value);

/// <summary>One question, its words and the fixed answers it may be given.</summary>
public sealed record SurveyQuestion(string Key, string Text, string Description, IReadOnlyList<SurveyResponse> Responses);
