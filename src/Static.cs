using System.Text;
using System.IO;
using s2industries.ZUGFeRD;
using System.Reflection;
using System;
using System.Runtime.InteropServices;
using System.Linq.Expressions;

namespace ZUGFeRDComposer
{
  #region Statics
  /// <summary>
  /// Useful methods to read/write text filed and creating directories
  /// </summary>
  public static class Static
  {

    /// <summary>
    /// Gets the code page or name from the given value by using int.TryParse() or Encoding.GetEncoding(name)
    /// </summary>
    /// <param name="nameOrPage">The name or page.</param>
    /// <returns></returns>
    public static Encoding GetEncodingCodePageOrName(string nameOrPage)
    {
      // A purely numeric value such as '1252' is taken as a code page; anything else is taken as
      // an encoding name such as 'utf-8'. An unknown page or name makes Encoding.GetEncoding
      // throw.
      if (int.TryParse(nameOrPage, out var codePage))
      {
        return Encoding.GetEncoding(codePage);
      }
      return Encoding.GetEncoding(nameOrPage);
    }

    /// <summary>
    /// Gets and creates the full path for an existing absolute or relative file.
    /// </summary>
    /// <param name="absoluteOrRelativeFileName">Name of the absolute or relative file.</param>
    /// <returns>Full path for the file containing the absolute path name without file name.
    /// Directory is created if it does not exist.
    /// </returns>
    public static string GetAndCreateFullPath(string absoluteOrRelativeFileName)
    {
      // Returns the directory, not the file path. A relative name resolves against the current
      // working directory, not the executable, and missing parent folders are created too.
      if (absoluteOrRelativeFileName == null) { return null; }
      var directory = Path.GetDirectoryName(Path.GetFullPath(absoluteOrRelativeFileName));
      if (!Directory.Exists(directory))
      {
        Directory.CreateDirectory(directory);
      }
      return directory;
    }
  }
  #endregion


  #region Attributes

  /// <summary>
  /// An enumeration attribute to specify an alias or number per enum field;
  /// Used for alias table where <see cref="System.ComponentModel.TypeConverter(Type)"/> is too less
  /// BT<sup></sup> Specification list BT<sub><i>n</i></sub><br />
  /// This attribute can be packed together.<br />
  /// Support rule 3: BT<sub><i>n</i></sub><i>i</i> which is represented by a string
  /// Rule 1 is done by the enum name/value
  /// Rule 2 is done by the enum description.
  /// </summary>
  [AttributeUsage(AttributeTargets.Field)]
  public class BTNumber: Attribute
  {
    private string btNumber;
    private bool useAlias = true;

    /// <summary>
    /// Initializes a new instance of the <see cref="BTNumber"/> class from a number.
    /// </summary>
    /// <param name="nr">The nr.</param>
    /// <param name="supportAlias">if set to <c>true</c> aliasing is working well.</param>
    public BTNumber(int nr, bool supportAlias = true)
    {
      // Stored as text so numeric and string BT numbers share one form; for example, 130 becomes
      // '130'.
      btNumber = nr.ToString();
      useAlias = supportAlias;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="BTNumber"/> class from a string.
    /// </summary>
    /// <param name="s">The s.</param>
    /// <param name="supportAlias">if set to <c>true</c> [support alias].</param>
    public BTNumber(string s, bool supportAlias = true) { btNumber = s; useAlias = supportAlias; }

    private static BTNumber BT(object enm)
    {
      if (enm != null)
      {
        // Looks the member up by the value's name. A value with no defined name finds no member
        // and yields null.
        MemberInfo[] memInfo = enm.GetType().GetMember(enm.ToString());
        if (memInfo != null && memInfo.Length != 0)
        {
          if (Attribute.GetCustomAttribute(memInfo[0], typeof(BTNumber)) is BTNumber attribute)
          {
            return attribute;
          }
        }
      }
      return null;
    }

    /// <summary>
    /// Is aliasing supported.
    /// </summary>
    /// <param name="enm">The enum/param>
    /// <returns>supported or not</returns>
    public static bool UseAlias(object enm)
    {
      var attribute = BT(enm);
      // Values without the attribute allow aliasing by default.
      if (attribute == null) { return true; }
      return attribute.useAlias;
    }

    /// <summary>
    /// Gets the specified enummeration.
    /// </summary>
    /// <param name="enm">The enum/param>
    /// <returns>BT<sup></sup> Specification list number as string BT<sub><i>n</i></sub></returns>
    public static string Get(object enm)
      {
      var attribute = BT(enm);
      // A missing attribute yields '0', which the help output shows as 'BT-0'.
      if (attribute == null) { return "0"; }
      return attribute.btNumber;
    }
  }
  #endregion

  #region clipboard
  /// <summary>
  /// Class to read from clipboard
  /// </summary>
  public static class MyClipboard
    {
      // From: https://social.msdn.microsoft.com/Forums/vstudio/en-US/e603eb82-2165-41ec-aa62-675b95e7d78c/cflls-with-c-1?forum=csharpgeneral
      private const uint CF_UNICODETEXT = 13;

      [DllImport("user32.dll")]
      static extern IntPtr GetClipboardData(uint uFormat);

      [DllImport("user32.dll")]
      static extern bool IsClipboardFormatAvailable(uint format);

      [DllImport("user32.dll", SetLastError = true)]
      static extern bool OpenClipboard(IntPtr hWndNewOwner);

      [DllImport("user32.dll", SetLastError = true)]
      static extern bool CloseClipboard();

      [DllImport("kernel32.dll")]
      static extern IntPtr GlobalLock(IntPtr hMem);

      [DllImport("kernel32.dll")]
      static extern bool GlobalUnlock(IntPtr hMem);

      /// <summary>
      /// Gets the text.
      /// </summary>
      /// <returns></returns>
      public static string GetText()
      {
        // Returns null when there is no Unicode text on the clipboard or it cannot be opened, for
        // example while another window holds it open.
        string result = null;
        if (!IsClipboardFormatAvailable(CF_UNICODETEXT)) { return null; }
        // IntPtr.Zero associates the open clipboard with the current task instead of a window.
        if (!OpenClipboard(IntPtr.Zero)) { return null; }
        // Get handle of clipboard object for Unicode text
        IntPtr hClipboardData = GetClipboardData(CF_UNICODETEXT);
        // The handle belongs to the clipboard and is not freed here. The text is copied into a
        // managed string before the clipboard is closed.
        if (hClipboardData != IntPtr.Zero)
        {
          // Lock the handle to get the actual text pointer
          IntPtr pchData = GlobalLock(hClipboardData);
          if (pchData != IntPtr.Zero)
          {
            // Reads up to the terminating null character that CF_UNICODETEXT data carries.
            result = Marshal.PtrToStringUni(pchData);
            GlobalUnlock(hClipboardData);
          }
        }
        // Reached on every path after a successful open, so the clipboard is released for other
        // programs.
        CloseClipboard();
        return result;
      }
    }
    #endregion
}
