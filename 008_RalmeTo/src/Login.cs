using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using Ralmeto;

/// <summary>
/// Process-wide session state, persisted to session.json beside the executable.
/// </summary>
public static class UserSession
{
    public static bool IsUserLoggedIn { get; set; } = false;
    public static string LoggedInUsername { get; set; }
    public static List<string> UserRole { get; set; } = new List<string>();
    public static string Token { get; set; }
    public static bool stay_logged_in { get; set; } = false;
    public static string session_path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "session.json");

    /// <summary>
    /// Overwrites the file on every call; the token is stored as plain JSON text.
    /// </summary>
    public static void SaveSession()
    {
        var sessionData = new
        {
            IsUserLoggedIn,
            LoggedInUsername,
            UserRole,
            Token,
            stay_logged_in
        };
        // Anonymous member names become the JSON keys, so they must stay in step with SessionData
        // or LoadSession reads defaults.
        var json = Newtonsoft.Json.JsonConvert.SerializeObject(sessionData);
        File.WriteAllText(session_path, json);
    }

    /// <summary>
    /// Returns true whenever the file exists, even if the stored token has expired; call
    /// validateLogin to check it.
    /// </summary>
    public static bool LoadSession()
    {
        if (File.Exists(session_path))
        {
            var json = File.ReadAllText(session_path);
            // A file holding "null" deserializes to null and the next line throws.
            var sessionData = Newtonsoft.Json.JsonConvert.DeserializeObject<SessionData>(json);
            IsUserLoggedIn = sessionData.IsUserLoggedIn;
            LoggedInUsername = sessionData.LoggedInUsername;
            UserRole = sessionData.UserRole;
            Token = sessionData.Token;
            stay_logged_in = sessionData.stay_logged_in;
            return true;
        }
        else
        {
            return false;
        }
    }
    /// <summary>
    /// True only when the service answers with a success status; a null response or any error
    /// status gives false.
    /// </summary>
    public static async Task<bool> validateLogin()
    {
        var requestHandler = new RequestsHandler("https://api.example:84/api/");
        // The server expects the "Token " prefix before the token value.
        var response = await requestHandler.getRestData("getLastValidRole/", RestSharp.Method.Get, null, new Dictionary<string, string> { { "Authorization", "Token " + Token } });

        if (response != null)
        {
            if (response.IsSuccessStatusCode)
            {
                return true;
            }

        }
        return false;
    }

}

/// <summary>
/// Deserialization target for session.json; property names must match SaveSession's anonymous
/// object.
/// </summary>
public class SessionData
{
    public bool IsUserLoggedIn { get; set; }
    public string LoggedInUsername { get; set; }
    public List<string> UserRole { get; set; }
    public string Token { get; set; }
    public bool stay_logged_in { get; set; }
}

public class Rootobject
{
    public DateTime? last_valid_role_date { get; set; }
    public bool has_subscription { get; set; }
}
