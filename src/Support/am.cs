/*
 * The string table the library's hidden strings are read from. No table ships here: rd hands
 * back the number it is given, as text, so the code runs and no message is decoded.
 */
using System.Globalization;

namespace SOLNOTEC.Support
{
  public static class am
  {
    public static string rd(int number)
    {
      return number.ToString(CultureInfo.InvariantCulture);
    }
  }
}
