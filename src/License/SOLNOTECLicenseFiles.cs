/*
 * Names the folder for licence and flag files and reads a driver's version. cDirectory comes from
 * the environment variable SOLNOTEC_LICENSE_DIR, or a SOLNOTEC folder under the temp folder, and is
 * created when missing. cStem is the flag name shared by every driver.
 */
using System;
using System.IO;
using System.Reflection;

namespace SOLNOTEC.License
{
  public static class SOLNOTECLicenseFiles
  {
    public const string cStem = "SOLNOTEC.Debug";

    public static string cDirectory
    {
      get
      {
        var dir = Environment.GetEnvironmentVariable("SOLNOTEC_LICENSE_DIR");
        if (string.IsNullOrWhiteSpace(dir))
          dir = Path.Combine(Path.GetTempPath(), "SOLNOTEC");
        Directory.CreateDirectory(dir);
        return dir;
      }
    }

    /// <summary>
    /// The assembly's version, or empty when it has none.
    /// </summary>
    public static string driverVersion(Assembly assembly)
    {
      return assembly?.GetName().Version?.ToString() ?? string.Empty;
    }
  }
}
