/*
 * Mutable data holder with three nullable properties, each null until assigned.
 */
namespace RalmeTo;

public sealed class LoginResponse {
    public string? token { get; set; }
    public string? username { get; set; }
    public string[]? roles { get; set; }
}
