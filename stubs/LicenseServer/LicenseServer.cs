/*
 * Stand-in for the licence server, which can't be had here. It takes the licence ID, bundle and key
 * a driver sends and refuses every key, giving the reason as text; no key scheme exists behind it.
 */
namespace LicenseStandIn
{
  public static class LicenseServer
  {
    /// <summary>
    /// Always false: every key is refused. reason tells why.
    /// </summary>
    public static bool verify(string id, string bundle, string key, out string reason)
    {
      if (string.IsNullOrWhiteSpace(key))
        reason = "no key given";
      else if (string.IsNullOrWhiteSpace(id))
        reason = $"no licence ID for key of {key.Length} characters";
      else
        reason = $"key refused for licence ID {id} (bundle {bundle ?? string.Empty})";
      return false;
    }
  }
}
