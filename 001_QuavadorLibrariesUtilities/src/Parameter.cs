using System;
using System.Collections;

namespace Quavador.Libraries.Utilities
{
   /// <summary>
   /// Helper class to analyse command line parameters
   /// </summary>
   public class Parameter
   {
      /// <summary>
      /// Filled once at type load; the first element is the program path itself.
      /// </summary>
      private static string[] _ParameterArray = Environment.GetCommandLineArgs();
      #region Methoden ContainsParam, GetDboCmd

      /// <summary>
      /// Test if program has been called with special parameter, e.g. -initialize
      /// </summary>
      /// <param name="param"></param>
      /// <returns></returns>
      public static bool ContainsParam(string param)
      {
         // Both the switch and each argument are upper-cased and trimmed, so matching ignores case
         // and surrounding spaces.
         param = param.ToUpper().Trim();
         foreach ( string arg in _ParameterArray )
         {
            // A switch may be given with "-" or "/"; "-initialize" and "/INITIALIZE" both match
            // "initialize".
            if (arg.ToUpper().Trim() == string.Format("-{0}", param) || 
                arg.ToUpper().Trim() == string.Format("/{0}", param))
            {
               return true;
            }
         }
         return false;
      }

      /// <summary>
      /// Reads the value of a command line parameter.<br/>
      /// <b>Examples: <br/></b>
      /// -initialize user=someuser PassWord=dev <br/>
      /// GetValue("UsEr") returns "someuser"; <br/>
      /// GetValue("password") returns "dev"; <br/>
      /// Note: Keys are treated as upper-case, so "UserID" is the same asd "userid" or "UserId"
      /// </summary>
      /// <param name="paramKey">Name of the parameter which values is to retrieve</param>
      /// <returns>The value of the parameter</returns>
      public static string GetValue(string paramKey)
      {
         return GetValue(paramKey, _ParameterArray);
      }
      /// <summary>
      /// Reads the value of a command line parameter from a given parameter string<br/>.
      /// </summary>
      /// <param name="paramKey">Name of the parameter which values is to retrieve</param>
      /// <param name="parameterString">Whitespace separated string containing parameters.</param>
      /// <returns>The value of the parameter</returns>
      public static string GetValue(string paramKey, string parameterString)
      {
         // Split on single spaces only, so values with spaces are cut off and repeated spaces give
         // empty entries that never match.
         return GetValue(paramKey, parameterString.Split(' '));
      }

      /// <summary>
      /// Reads the value of a parameter that was provided by using a custom string array
      /// instead of Environment.CommandLine as the parameter collection.
      /// </summary>
      /// <param name="paramKey">Name of the parameter</param>
      /// <param name="parameters">A string array with string of the form "Key=value"</param>
      /// <returns>The value of the parameter</returns>
      public static string GetValue(string paramKey, string[] parameters)
      {
         string key = "";
         string theValue = "";
         // The "=" is appended so "user" does not match "username=x"; the first matching entry
         // wins.
         paramKey = paramKey.ToUpper().Trim() + "=";
         foreach (string param in parameters)
         {
            // Only the key part is compared case-insensitively; the returned value keeps its
            // original case.
            if (param.ToUpper().Trim().StartsWith(paramKey))
            {
               GetKeyAndValue(param, ref key, ref theValue);
               return theValue;
            }
         }
         return string.Empty;
      }
      /// <summary>
      /// Returns the parameters as a Hashtable with the parameter names as keys. No upper case treatment:
      /// user=someuser will be returned as key "user" and value "someuser". If the same parameter
      /// set more than once, only the last set values is taken.
      /// </summary>
      /// <returns></returns>
      public static Hashtable GetAsHashtable()
      {
         return GetAsHashtable(_ParameterArray);
      }

      /// <summary>
      /// Returns the parameters as a Hashtable with the parameter names as keys. No upper case treatment:
      /// user=someuser will be returned as key "user" and value "someuser". If the same parameter
      /// set more than once, only the last set values is taken.
      /// </summary>
      /// <returns></returns>
      public static Hashtable GetAsHashtable(string[] parameters)
      {
         string key = "";
         string theValue = "";
         // Keys keep their case, so "User" and "user" are stored as two entries; later duplicates
         // overwrite earlier ones.
         Hashtable parameterHashtable = new Hashtable(parameters.Length);
         foreach (string parameter in parameters)
         {
            if (GetKeyAndValue(parameter, ref key, ref theValue))
            {
               parameterHashtable[key] = theValue;
            }
         }
         return parameterHashtable;
      }
      
      #endregion Methoden ContainsParam, GetDboCmd

      /// <summary>
      /// Splits a string in its key and value parts by using the "=" operator as the separator.
      /// </summary>
      /// <param name="keyValue">The string, e.g. "username=someuser"</param>
      /// <param name="key">Out parameter with key or "" (username)</param>
      /// <param name="theValue">Out parameter with value or "" (someuser)</param>
      /// <returns>True if string contains key and value, false otherwise</returns>
      public static bool GetKeyAndValue(string keyValue, ref string key, ref string theValue)
      {
         return GetKeyAndValue(keyValue, ref key, ref theValue, '=');
      }
      private static bool GetKeyAndValue(string keyValue, ref string key, ref string theValue, char separator)
      {
         // Only the first separator splits key from value; the loop below puts later ones back, so
         // "a=b=c" gives key "a" and value "b=c".
         string[] parts = keyValue.Split(separator);
         // Entries without a separator, such as "-initialize", return false and leave key and
         // value as they were.
         if (parts.Length < 2)
         {
            return false;
         }
         key = parts[0];
         theValue = "";
         for (int i = 1; i < parts.Length; i++ )
         {
            if (i != 1)
            {
               theValue += separator.ToString();
            }
            theValue += parts[i];
         }
         return true;
      }
      /// <summary>
      /// Sets a key/value pair within a whitespace separated parameter string. 
      /// SetKeyAndValue("password", "secret", "-username=someuser")
      /// returns "-username=someuser password=secret"
      /// </summary>
      /// <param name="key">The key</param>
      /// <param name="theValue">The value of the key</param>
      /// <param name="parameterString">Whitespace separated string of key/value pairs of the form
      /// key=value</param>
      /// <returns>New parameter string</returns>
      public static string SetKeyAndValue(string key, string theValue, string parameterString)
      {
         return SetKeyAndValue(key, theValue, parameterString, '=');
      }

      private static string SetKeyAndValue(string key, string theValue, string parameterString, char separator)
      {
         // The key must start the string or follow a space, so "password=" does not match inside
         // "oldpassword="; the case of the key must match.
         int pos = (" " + parameterString).IndexOf(" " + key + separator);
         if (pos == -1)
         {
            // Appends when the key is missing; an empty parameter string gives a leading space.
            return string.Format("{0} {1}={2}", parameterString, key, theValue);
         }
         else
         {
            // The old value runs up to the next space; the rest of the string after it is kept
            // unchanged.
            int spacePos = parameterString.IndexOf(' ', pos);
            return string.Format("{0}{1}={2}{3}", parameterString.Substring(0, pos), key, 
                                                  theValue, (spacePos == - 1 ? "" : parameterString.Substring(spacePos)));
         }
      }
   }
}
