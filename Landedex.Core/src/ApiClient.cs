namespace Landedex.Core;

/// <summary>HTTP failure with a status code.</summary>
public sealed class ApiException : Exception
{
    /// <summary>
    /// Status holds the HTTP status code that failed.
    /// </summary>
    public ApiException(int status, string message) : base(message) => Status = status;
    public int Status { get; }
}

/// <summary>Thrown when the server asks for the second factor. The caller prompts and retries.</summary>
public sealed class TwoFactorRequiredException : Exception
{
    /// <summary>
    /// ChallengeToken carries the pending sign-in into the retry. When Setup is true, Secret and
    /// OtpauthUri can be used to enrol the authenticator.
    /// </summary>
    public TwoFactorRequiredException(string challengeToken, bool setup, string? secret,
                                      string? otpauthUri)
        : base("Enter the code from Google Authenticator.")
    {
        ChallengeToken = challengeToken;
        Setup = setup;
        Secret = secret;
        OtpauthUri = otpauthUri;
    }

    public string ChallengeToken { get; }
    public bool Setup { get; }
    public string? Secret { get; }
    public string? OtpauthUri { get; }
}
