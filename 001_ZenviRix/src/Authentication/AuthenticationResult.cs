namespace ZenviRix.Authentication;

public class AuthenticationResult
{
    public enum Result
    {
        Success,
        Error
    }

    public Result Status { get; set; }
    public string Message { get; set; }
    public string Token { get; set; }

    /// <summary>
    /// The auth_type that device registration sends with the token.
    /// </summary>
    public string Type { get; set; }

    public static AuthenticationResult Error(string message) => new() { Status = Result.Error, Message = message };
}
