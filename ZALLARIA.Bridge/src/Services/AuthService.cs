/*
 * Keeps the pairing session token and user email in memory, loaded once from the current user's
 * registry key when the service is constructed. SetSession and ClearSession update memory first
 * and then write the same change to the registry, so the next start sees it. ValidateToken checks
 * incoming Authorization headers against the in-memory token. Registry errors are swallowed, so a
 * failed write changes only the in-memory values.
 */
using Microsoft.Win32;

namespace ZALLARIA.Bridge.Services;

public class AuthService
{
    private const string RegistryKey = @"SOFTWARE\ZALLARIA\Bridge";
    private const string TokenValue = "SessionToken";
    private const string EmailValue = "UserEmail";

    private string? _sessionToken;
    private string? _userEmail;

    public AuthService()
    {
        _sessionToken = ReadValue(TokenValue);
        _userEmail = ReadValue(EmailValue);
    }

    /// <summary>
    /// Fails while unpaired or when no header is given. Otherwise it removes "Bearer " and outer
    /// whitespace, so "Bearer abc " becomes "abc", and it needs an exact, case-sensitive match.
    /// </summary>
    public bool ValidateToken(string? authHeader)
    {
        if (string.IsNullOrEmpty(_sessionToken))
            return false;

        if (string.IsNullOrEmpty(authHeader))
            return false;

        var token = authHeader.Replace("Bearer ", "").Trim();
        return token == _sessionToken;
    }

    public string? GetToken() => _sessionToken;

    public string? UserEmail => _userEmail;

    public bool IsPaired() => !string.IsNullOrEmpty(_sessionToken);

    public void SetSession(string token, string email)
    {
        _sessionToken = token;
        _userEmail = email;
        SaveValue(TokenValue, token);
        // A null email is stored as "", and ReadValue turns it back into null on the next start.
        SaveValue(EmailValue, email ?? "");
    }

    public void ClearSession()
    {
        _sessionToken = null;
        _userEmail = null;
        DeleteValue(TokenValue);
        DeleteValue(EmailValue);
    }

    private static string? ReadValue(string name)
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RegistryKey);
            var val = key?.GetValue(name)?.ToString();
            // Empty values come back as null, so IsPaired treats a blank stored token as unpaired.
            return string.IsNullOrEmpty(val) ? null : val;
        }
        catch { return null; }
    }

    private static void SaveValue(string name, string value)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RegistryKey);
            key.SetValue(name, value);
        }
        catch { }
    }

    private static void DeleteValue(string name)
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RegistryKey, true);
            // With false, deleting a value that is already absent does not throw.
            key?.DeleteValue(name, false);
        }
        catch { }
    }
}
