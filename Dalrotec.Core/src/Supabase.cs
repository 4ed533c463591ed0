/*
 * Exposes backend endpoints, an access key, a sign-in callback and an ordering link as public
 * compile-time constants.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dalrotec.Core;

public static class Supabase
{
    public const string Url = "https://backend-project.example";
    public const string AnonKey = "YOUR_SUPABASE_ANON_KEY";
    /// <summary>
    /// Built from Url at compile time, so changing Url also moves this releases path.
    /// </summary>
    public const string Releases = Url + "/storage/v1/object/public/releases";
    public const string OAuthCallback = "https://app-site.example/auth/callback";
    public const string OrderInstagram = "https://www.instagram.com/example.shop";
}
