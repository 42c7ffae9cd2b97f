/// <summary>
/// Data holder for a token, a username and an array of role names.
/// </summary>
public class LoginResponse
{
    public string token { get; set; }
    public string username { get; set; }
    public string[] roles { get; set; }
}
