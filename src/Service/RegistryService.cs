/*
 * Keeps the session token, the user's email and a hash tying that email to the token under one
 * per-user registry key. LoadUserEmail returns the email only when the stored hash equals the hash
 * of the token the caller passes. IsTokenActive combines the stored token with a server expiry
 * check. DeleteToken removes all three values together.
 */
using ObveRa.Common.Utils;
using Microsoft.Win32;
using System;
using System.Security.Cryptography;
using System.Text;

namespace ObveRa.Common.Service;

public static class RegistryService
{
    private const string _registryPath = @"Software\Daldavel\RevitAddin\SessionToken";

    public static void RegisterToken(string token)
    {
        try
        {
            // CreateSubKey opens the key or creates it if absent. Write failures are logged and
            // not rethrown.
            using var key = Registry.CurrentUser.CreateSubKey(_registryPath);
            key?.SetValue("AuthToken", token);
        }
        catch (Exception ex)
        {
            AppLogger.Instance.AddEx(ex, $"Error registering token: {ex.Message}");
        }
    }

    public static void RegisterUserEmail(string email, string token)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(_registryPath);
            // A null email is stored as empty. An empty token gives an empty binding, so
            // LoadUserEmail will return "" afterwards.
            key?.SetValue("UserEmail", email ?? string.Empty);
            key?.SetValue("UserEmailToken", TokenBinding(token));
        }
        catch (Exception ex)
        {
            AppLogger.Instance.AddEx(ex, $"Error registering user email: {ex.Message}");
        }
    }

    public static string LoadToken()
    {
        using var key = Registry.CurrentUser.OpenSubKey(_registryPath, true);
        // Returns "" when the key or value is missing. Exceptions from opening the key reach the
        // caller.
        return key?.GetValue("AuthToken")?.ToString() ?? "";
    }

    public static string LoadUserEmail(string token)
    {
        using var key = Registry.CurrentUser.OpenSubKey(_registryPath, false);
        var email = key?.GetValue("UserEmail")?.ToString() ?? "";
        var binding = key?.GetValue("UserEmailToken")?.ToString() ?? "";

        // Any empty piece, or a binding made from a different token, yields "". The comparison is
        // ordinal, so the Base64 text must match exactly.
        if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(token) ||
            string.IsNullOrEmpty(binding) || !string.Equals(binding, TokenBinding(token), StringComparison.Ordinal))
        {
            return "";
        }

        return email;
    }

    public static bool IsTokenActive()
    {
        var token = LoadToken();
        if (string.IsNullOrEmpty(token)) return false;

        return !IsTokenExpired(token);
    }

    public static bool IsTokenExpired(string token)
    {
        // Blocks the calling thread until the API's asynchronous expiry check completes.
        return Startup.ApiService.CheckIfTokenIsExpired(token)
           .GetAwaiter()
           .GetResult();
    }

    public static void DeleteToken()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(_registryPath, true);
            // The false argument lets deletion continue when a value is already missing.
            key?.DeleteValue("AuthToken", false);
            key?.DeleteValue("UserEmail", false);
            key?.DeleteValue("UserEmailToken", false);
        }
        catch (Exception ex)
        {
            AppLogger.Instance.AddEx(ex, $"Failed to delete token from registry: {ex.Message}");
        }
    }

    // Computes a SHA-256 digest of the session token so the cached email is only
    // returned while it matches the current token.
    private static string TokenBinding(string token)
    {
        if (string.IsNullOrEmpty(token)) return string.Empty;

        using var sha = SHA256.Create();
        var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(token));
        return Convert.ToBase64String(hash);
    }
}
