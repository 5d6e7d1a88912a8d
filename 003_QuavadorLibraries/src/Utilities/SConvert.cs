using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Security;
using System.Security.Policy;
using System.Windows.Forms;

namespace Quavador.Libraries.Utilities
{
    /// <summary>
    /// Provides methods for utility conversion from any type to any type, in a secure environment.
    /// </summary>
    public class SConvert
    {
        /// <summary>
        /// Tries to convert a type with assured default value.
        /// </summary>
        /// <typeparam name="T">The output type.</typeparam>
        /// <param name="data">Data to convert from.</param>
        /// <param name="returnValue">The converted value (default of T if failed.)</param>
        public static bool TryToType<T>(object data, out T returnValue)
        {
            // TryToType returns false only for null or DBNull; any other input returns true even
            // when ToType fell back to default(T).
            returnValue = default(T);
            if (data == DBNull.Value || data == null)
            {
                return false;
            }

            // default(T) doubles as the fallback, so a failed conversion is indistinguishable from
            // a real default value.
            returnValue = SConvert.ToType<T>(data, returnValue);
            return true;
        }

        /// <summary>
        /// Converts a type with supplied valueOnException, inspired by the Convert.ChangeType overloads
        /// that takes an IFormatProvider instance as a third parameter (http://msdn.microsoft.com/en-us/library/dtb69x08(v=vs.110).aspx)
        /// </summary>
        /// <typeparam name="T">The output type.</typeparam>
        /// <param name="data">Data to convert from.</param>
        /// <param name="valueOnException">If data is a string and T is of a numeric type and
        ///                                parsing of string give an exception, valueOnException is returned.</param>
        /// <returns>The converted value</returns>
        public static T ToType<T>(object data, T valueOnException)
        {
            try
            {
                if (data == DBNull.Value || data == null)
                {
                    return valueOnException;
                }

                // This exact-type match is the only way a string or other unhandled type gets
                // through; every type without a branch below returns valueOnException.
                if (data is T)
                {
                    return (T)data;
                }

                Type t = typeof(T);
                // Enums accept the member name, a char, or a raw underlying value. Blank strings
                // and undefined codes give valueOnException.
                if (t.IsEnum)
                {
                    if (data is string)
                    {
                        string s = ((string)data).Trim();
                        if (s.Length == 0)
                        {
                            return valueOnException;
                        }

                        // IsDefined is case-sensitive, so "red" does not match a member named Red
                        // and drops to the character-code fallback.
                        if (Enum.IsDefined(t, s))
                        {
                            return (T)TypeDescriptor.GetConverter(t).ConvertFromString(s);
                        }

                        // Fallback for enums whose members are stored as char codes: only the
                        // first character is used, so "AB" is read as 'A'.
                        T value1 = (T)Enum.ToObject(t, (ushort)s[0]);
                        return Enum.IsDefined(t, value1) ? value1 : valueOnException;
                    }
                    else if (data is char)
                    {
                        T value2 = (T)Enum.ToObject(t, (ushort)(char)data);
                        return Enum.IsDefined(t, value2) ? value2 : valueOnException;
                    }

                    // Numeric data is not checked with IsDefined, so an undefined number still
                    // comes back as an enum value.
                    return (T)Enum.ToObject(t, data);
                }
                else if (t == typeof(char) || t == typeof(char?))
                {
                    if (data is string)
                    {
                        var s = (string)data;
                        // An empty string cannot yield a char, so it gives valueOnException.
                        if (s.Length >= 1)
                        {
                            return (T)(object)s[0];
                        }

                        return valueOnException;
                    }
                }
                else if (t == typeof(bool) || t == typeof(bool?))
                {
                    if (data is string)
                    {
                        string s = (string)data;
                        bool value;
                        // bool.TryParse handles "True"/"False" in any case. Any other non-empty
                        // string is true only if its first character is an uppercase 'T'.
                        if (bool.TryParse(s, out value))
                        {
                            return (T)(object)value;
                        }

                        if (s.Length >= 1)
                        {
                            // Example: "T" and "Today" give true, while "t", "1" and "Yes" give
                            // false.
                            return (T)(object)(s[0] == bool.TrueString[0]);
                        }

                        return valueOnException;
                    }
                }
                else if (t == typeof(int) || t == typeof(int?))
                {
                    if (data is string)
                    {
                        string s = (string)data;
                        int result;
                        // The int, float, double and decimal branches parse with the current
                        // culture, so "1,5" depends on the machine's settings.
                        if (s.Length >= 1 && int.TryParse(s, out result))
                        {
                            return (T)(object)result;
                        }

                        return valueOnException;
                    }
                }
                else if (t == typeof(float) || t == typeof(float?))
                {
                    if (data is string)
                    {
                        var s = (string)data;
                        float result;
                        if (s.Length >= 1 && float.TryParse(s, out result))
                        {
                            return (T)(object)result;
                        }

                        return valueOnException;
                    }
                }
                else if (t == typeof(double) || t == typeof(double?))
                {
                    if (data is string)
                    {
                        var s = (string)data;
                        double result;
                        if (s.Length >= 1 && double.TryParse(s, out result))
                        {
                            return (T)(object)result;
                        }

                        return valueOnException;
                    }
                }
                else if (t == typeof(decimal) || t == typeof(decimal?))
                {
                    if (data is string)
                    {
                        var s = (string)data;
                        decimal result;
                        if (s.Length >= 1 && decimal.TryParse(s, out result))
                        {
                            return (T)(object)result;
                        }

                        return valueOnException;
                    }
                }

                // This second chain covers non-string sources: an int becomes a bool with 0 as
                // false and any other value as true.
                if (t == typeof(bool) || t == typeof(bool?))
                {
                    if (data is int)
                    {
                        var s = (int)data;
                        return (T)(object)(s != 0);
                    }
                }
                else if (t == typeof(Guid) || t == typeof(Guid?))
                {
                    if (data is string)
                    {
                        var s = (string)data;
                        Guid result;
                        if (s.Length >= 1 && Guid.TryParse(s, out result))
                        {
                            return (T)(object)result;
                        }

                        return valueOnException;
                    }
                }

                // Any pairing not listed above, such as long to int or a number to string, ends
                // here with valueOnException.
                return valueOnException;
            }
            catch (Exception)
            {
                // A cast or converter failure never escapes; it always becomes valueOnException.
                return valueOnException;
            }
        }

        /// <summary>
        /// Converts a type to Nullable<int>, returning null on non-valid data, DbNull or null.
        /// </summary>
        /// <param name="data">Data to convert from.</param>
        /// <returns>The converted value</returns>
        public static int? ToNullableInt(object data)
        {
            // A null fallback makes invalid input indistinguishable from DBNull or null.
            return SConvert.ToType<int?>(data, null);
        }

        /// <summary>
        /// Converts a type to int, returning -1 on non-valid data, DbNull or null.
        /// </summary>
        /// <param name="data">Data to convert from.</param>
        /// <returns>The converted value</returns>
        public static int ToInt(object data)
        {
            return ToInt(data, -1);
        }

        /// <summary>
        /// Converts a type to int, returning valueOnException on non-valid data, DbNull or null.
        /// </summary>
        /// <param name="data">Data to convert from.</param>
        /// <param name="valueOnException">Value to return on exception.</param>
        /// <returns>The converted value</returns>
        public static int ToInt(object data, int valueOnException)
        {
            try
            {
                // int.Parse throws on bad text, and the catch below turns that into
                // valueOnException.
                if (data is string)
                {
                    return SConvert.ToType(int.Parse(data.ToString()), valueOnException);
                }

                if (data is int)
                {
                    return (int)data;
                }

                // Int16 and short are the same type, so the second test never adds a case.
                if ((data is Int16 || data is short))
                {
                    return (Int16)data;
                }

                if (data == DBNull.Value || data == null)
                {
                    return valueOnException;
                }

                // Other numeric types go through Convert.ToInt32, which rounds to even (2.5 gives
                // 2) and throws on overflow, which the catch turns into valueOnException.
                return Convert.ToInt32(data);
            }
            catch
            {
                return valueOnException;
            }
        }

        /// <summary>
        /// Converts a type to decimal, returning defaultValue on non-valid data, DbNull or null.
        /// </summary>
        /// <param name="data">Data to convert from.</param>
        /// <param name="defaultValue">Value to convert if data is not valid.</param>
        /// <returns>The converted value</returns>
        public static decimal ToDecimal(object data, decimal defaultValue, bool checkWithInvariant = false)
        {
            if (checkWithInvariant)
            {
                // In invariant mode every comma is treated as the decimal point, so "12,5" parses
                // as 12.5.
                var stringValue = Convert.ToString(data, System.Globalization.CultureInfo.InvariantCulture);
                if (string.IsNullOrEmpty(stringValue))
                {
                    return defaultValue;
                }
                // Text that still fails to parse, such as "1,234.5" once its comma is a point, gives
                // defaultValue.
                decimal result;
                return decimal.TryParse(stringValue.Replace(",", System.Globalization.CultureInfo.InvariantCulture.NumberFormat.NumberDecimalSeparator), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture.NumberFormat, out result) ? result : defaultValue;
            }

            return ToType(data, defaultValue);
        }

        /// <summary>
        /// Converts a type to string, returning string.Empty on non-valid data, DbNull or null.
        /// </summary>
        /// <param name="data">Data to convert from.</param>
        /// <returns>The converted value</returns>
        public static string ToString(object data)
        {
            // ToType passes only string data through unchanged; any other type, such as an int,
            // gives string.Empty here.
            return ToType(data, string.Empty);
        }

        /// <summary>
        /// Converts a type to string, returning valueOnException on non-valid data, DbNull or null.
        /// </summary>
        /// <param name="data">Data to convert from.</param>
        /// <param name="valueOnException">Value to return on exception.</param>
        /// <returns>The converted value</returns>
        public static string ToString(object data, string valueOnException)
        {
            // Calling ToString() first lets non-string values become text; only null becomes
            // valueOnException.
            return ToType(data == null ? null : data.ToString(), valueOnException);
        }

        /// <summary>
        /// Converts the specified data to char, with ' ' as valueOnException.
        /// </summary>
        /// <param name="data">Data to convert from.</param>
        /// <returns>The converted value</returns>
        public static char ToChar(object data)
        {
            return ToChar(data, ' ');
        }

        /// <summary>
        /// Converts the specified data to char, with valueOnException as valueOnException.
        /// </summary>
        /// <param name="data">Data to convert from.</param>
        /// <param name="valueOnException">Value to return on exception.</param>
        /// <returns>The converted value</returns>
        public static char ToChar(object data, char valueOnException)
        {
            // For a non-empty string, only the first character is kept.
            if (data is string && !string.IsNullOrEmpty((string)data))
            {
                return ToType(((string)data)[0], valueOnException);
            }
            else
            {
                return ToType(data, valueOnException);
            }
        }

        /// <summary>
        /// Converts a type to bool, returning false on non-valid data, DbNull or null.
        /// </summary>
        /// <param name="data">Data to convert from.</param>
        /// <returns>The converted value</returns>
        public static bool ToBool(object data)
        {
            return ToBool(data, false);
        }

        /// <summary>
        /// Converts a type to boolean, returning valueOnException on non-valid data, DbNull or null.
        /// </summary>
        /// <param name="data">Data to convert from.</param>
        /// <param name="valueOnException">Value to return on exception.</param>
        /// <returns>The converted value</returns>
        public static bool ToBool(object data, bool valueOnException)
        {
            try
            {
                if (data is string)
                {
                    // bool.Parse accepts only "True"/"False" in any case; any other string throws
                    // and gives valueOnException, unlike the first-character rule in ToType.
                    return ToType(bool.Parse(data.ToString()), valueOnException);
                }

                return ToType(data, valueOnException);
            }
            catch (Exception)
            {
                return valueOnException;
            }
        }

        /// <summary>
        /// Converts a type to datetime, returning DateTime.MinValue on non-valid data, DbNull or null.
        /// </summary>
        /// <param name="data">Data to convert from.</param>
        /// <returns>The converted value</returns>
        public static DateTime ToDateTime(object data)
        {
            return ToDateTime(data, DateTime.MinValue);
        }

        /// <summary>
        /// Converts a type to datetime, returning valueOnException on non-valid data, DbNull or null.
        /// </summary>
        /// <param name="data">Data to convert from.</param>
        /// <param name="valueOnException">Value to return on exception.</param>
        /// <returns>The converted value</returns>
        public static DateTime ToDateTime(object data, DateTime valueOnException)
        {
            try
            {
                if (data is string)
                {
                    // DateTime.Parse uses the current culture, so the same text can give different
                    // dates on different machines.
                    return ToType(DateTime.Parse(data.ToString()), valueOnException);
                }

                return ToType(data, valueOnException);
            }
            catch (Exception)
            {
                return valueOnException;
            }
        }

        private static readonly string _tvs = "Microsoft.VisualStudio.TestPlatform.Extensions.VSTestIntegration";
        private static readonly string _xunit = "xunit";
        private static readonly string _mstest = "MSTestFramework";

        /// <summary>
        /// Percent signs and apostrophes are trimmed from the ends only, so "'12%'" parses as 12.
        /// </summary>
        private static char[] invalidCharsArray = new char[] { '%', '\'' };

        public static double ParseNumber(string number)
        {
            try
            {
                // Commas become decimal points before the invariant parse. Example: "7,5" gives
                // 7.5, while "1,234.5" fails and returns 0.
                return double.Parse(number.Trim(invalidCharsArray).Replace(',', '.'), System.Globalization.NumberFormatInfo.InvariantInfo);
            }
            catch
            {
                // Any parse failure, including null input, gives 0, so 0 cannot be told apart from
                // bad input.
                return 0;
            }
        }

        /// <summary>
        /// Converts to color.
        /// </summary>
        /// <param name="data">The data.</param>
        /// <param name="valueOnException">The value on exception.</param>
        /// <returns></returns>
        public static Color ToColor(object data, Color valueOnException)
        {
            if (data == null || data == DBNull.Value)
            {
                return valueOnException;
            }

            // Only int data or numeric strings produce a colour, because other numeric types fall
            // back to 0.
            var intColor = ToType(data, 0);
            // 0 is returned as Color.Empty rather than transparent black from FromArgb(0).
            if (intColor == 0)
            {
                return Color.Empty;
            }

            return Color.FromArgb(intColor);
        }

        /// <summary>
        /// Converts Keys to a string.
        /// </summary>
        /// <param name="key">The key to convert.</param>
        /// <returns></returns>
        public static string KeysToString(Keys key)
        {
            if (key == Keys.Space)
            {
                return " ";
            }
            else if (key >= Keys.D0 && key <= Keys.D9)
            {
                // Key codes D0 to D9 are consecutive, so subtracting D0 gives the digit. Example:
                // D7 gives "7".
                return (key - Keys.D0).ToString();
            }
            else if (key >= Keys.NumPad0 && key <= Keys.NumPad9)
            {
                return (key - Keys.NumPad0).ToString();
            }
            else if (key >= Keys.A && key <= Keys.Z)
            {
                // Letter keys map to uppercase only: Keys.C - Keys.A + 65 = 67, which is 'C'.
                return ((char)(key - Keys.A + 65)).ToString();
            }
            else if (key == Keys.OemSemicolon)
            {
                return ";";
            }
            else if (key == Keys.Oemplus)
            {
                return "+";
            }
            else if (key == Keys.Oemcomma)
            {
                return ",";
            }
            else if (key == Keys.OemMinus)
            {
                return "-";
            }
            else if (key == Keys.OemPeriod)
            {
                return ".";
            }
            else if (key == Keys.OemQuestion)
            {
                return "?";
            }
            else if (key == Keys.OemOpenBrackets)
            {
                return "[";
            }
            else if (key == Keys.OemCloseBrackets)
            {
                return "]";
            }
            else if (key == Keys.OemPipe)
            {
                return "|";
            }
            else if (key == Keys.OemQuotes)
            {
                return "'";
            }
            else if (key == Keys.OemBackslash)
            {
                return "\\";
            }

            // Any key not listed above, including modifiers and function keys, gives an empty
            // string.
            return string.Empty;
        }

        /// <summary>
        /// Entry names in the connectionStrings section; they are written and looked up by their
        /// ToString() names "a" and "s".
        /// </summary>
        private enum ConnectionKey
        {
            a = 0,
            s = 1
        }

        /// <summary>
        /// Reads the stored connection for the caller named by s, with the password decrypted.
        /// Returns true only if the section is protected; an absent section or entry gives false
        /// and an empty cs.
        /// </summary>
        public static bool IsV(System.Configuration.Configuration c, string s, out string cs)
        {
            cs = string.Empty;
            var key = GetConnectionKey(s);
            // The caller check runs before any configuration is read, so an unauthorised caller
            // gets a SecurityException rather than false.
            CA();
            var section = c.GetSection("connectionStrings") as ConnectionStringsSection;
            if (section == null || !HasConnection(section, key))
            {
                return false;
            }

            cs = UnprotectPassword(section.ConnectionStrings[key.ToString()].ConnectionString);
            return section.SectionInformation.IsProtected;
        }

        /// <summary>
        /// Stores both connections from appSettings once, then returns the one selected by s. If
        /// the section is already protected, the existing entries are used.
        /// </summary>
        public static void P(System.Configuration.Configuration c, string s, out string cs)
        {
            cs = string.Empty;
            var key = GetConnectionKey(s);
            CA();
            var section = c.GetSection("connectionStrings") as ConnectionStringsSection;
            // Order matters: the entries are added before ProtectSection so they are encrypted
            // with it. The plain appSettings values are removed only after that, then saved, so
            // the plain values are never saved without the protected copy.
            if (!section.SectionInformation.IsProtected)
            {
                // Cs(c, ...) reads appSettings by indexer, so a missing Server, UserId, Password,
                // Options or database key throws a NullReferenceException.
                section.ConnectionStrings.Add(new ConnectionStringSettings(ConnectionKey.s.ToString(), Cs(c, true)));
                section.ConnectionStrings.Add(new ConnectionStringSettings(ConnectionKey.a.ToString(), Cs(c, false)));
                section.SectionInformation.ProtectSection("DataProtectionConfigurationProvider");
                
                ClearConnectionSettings(c);
                c.Save();
            }

            cs = UnprotectPassword(section.ConnectionStrings[key.ToString()].ConnectionString);
        }

        /// <summary>
        /// Decrypts the pwd value in place. It needs ";pwd=" to be preceded by another field and
        /// followed by a ';'. The Cs format always satisfies both.
        /// </summary>
        static string UnprotectPassword(string connectionString)
        {
            var start = connectionString.IndexOf(";pwd=", 0);
            if (start < 0)
            {
                return string.Empty;
            }

            // 5 is the length of ";pwd=".
            start += 5;
            var end = connectionString.IndexOf(';', start);
            if (end < 0)
            {
                return string.Empty;
            }

            var encrypted = connectionString.Substring(start, end - start);
            var decrypted = Encryption.DecryptAes(encrypted, EncryptionAesType.StandardAes, null);
            // Replace swaps every occurrence of the encrypted text, not only the pwd value.
            return connectionString.Replace(encrypted, decrypted);
        }

        /// <summary>
        /// Throws SecurityException unless the entry assembly's strong-name public key matches this
        /// assembly's, or the entry assembly is one of the named test hosts.
        /// </summary>
        public static void CA()
        {
            var entryAssembly = Assembly.GetEntryAssembly();
            if (entryAssembly == null)
            {
                // GetEntryAssembly is null when the process was not started from a managed
                // executable, for example under some hosts; the stack is searched instead.
                entryAssembly = FindEntryAssembly();
            }

            var entryName = GetStrongName(entryAssembly.Evidence);
            var ownName = GetStrongName(Assembly.GetExecutingAssembly().Evidence);
            // An unsigned entry assembly or an unsigned library yields null strong names and is
            // always rejected.
            if (entryName == null || ownName == null || entryName.PublicKey.ToString() != ownName.PublicKey.ToString() && !entryName.Name.Equals(_tvs) && !AssemblyNameContains(entryAssembly, _xunit) && !AssemblyNameContains(entryAssembly, _mstest))
            {
                var trace = new StackTrace(true);
                throw new SecurityException("Unauthorized execution detected, caller assembly unknown." + System.Environment.NewLine + trace);
            }
        }

        /// <summary>
        /// Walks the stack from the innermost frame outward and returns the first assembly whose
        /// full name contains one of the listed fragments. Throws if none match.
        /// </summary>
        private static Assembly FindEntryAssembly()
        {
            var trace = new StackTrace(true);
            Assembly found = null;
            for (int i = 0; i < trace.FrameCount; i += 1)
            {
                var type = trace.GetFrame(i).GetMethod().DeclaringType;
                if (type == null)
                {
                    continue;
                }
                else if (AssemblyNameContains(type.Assembly, "xpsservice") || AssemblyNameContains(type.Assembly, "quavadorstart") || AssemblyNameContains(type.Assembly, "AutoUpgrS") ||
                         AssemblyNameContains(type.Assembly, "WorkForce.BusinessLogic") || AssemblyNameContains(type.Assembly, "Quavador.Hcps.WorkFlow.Application.WorkForce") || AssemblyNameContains(type.Assembly, "WorkForce.Api") || AssemblyNameContains(type.Assembly, "Quavador.Hcps.BLogic") || AssemblyNameContains(type.Assembly, "WorkForce.Installer") || 
                         AssemblyNameContains(type.Assembly, "Quavador.Hcps.ExtData") || 
                         AssemblyNameContains(type.Assembly, _tvs) || AssemblyNameContains(type.Assembly, _xunit) || AssemblyNameContains(type.Assembly, _mstest)
                         )
                {
                    found = type.Assembly;
                    break;
                }
            }

            if (found == null)
            {
                var debugState = " NOT";
                throw new SecurityException("Unauthorized execution detected, entry assembly unknown." + debugState + " DEBUG" + Environment.NewLine + trace);
            }

            return found;
        }

        /// <summary>
        /// Substring match, ignoring case, against the full name including version, culture and
        /// key.
        /// </summary>
        private static bool AssemblyNameContains(Assembly a, string s)
        {
            return a.FullName.IndexOf(s, 0, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Returns the first StrongName evidence item, or null when the assembly is not
        /// strong-named.
        /// </summary>
        private static StrongName GetStrongName(Evidence evidence)
        {
            foreach (var item in evidence)
            {
                if (item is StrongName)
                {
                    return item as StrongName;
                }
            }
            return null;
        }

        private static bool HasConnection(ConnectionStringsSection css, ConnectionKey f)
        {
            for (int i = 0; i < css.ConnectionStrings.Count; i++)
            {
                if (css.ConnectionStrings[i].Name == f.ToString())
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Names starting with "Quavador" (any case) select entry s, built from the "QuavadorDb.Database"
        /// setting; all others select entry a, built from "Database".
        /// </summary>
        private static ConnectionKey GetConnectionKey(string s)
        {
            if (s.StartsWith("Quavador", StringComparison.OrdinalIgnoreCase))
            {
                return ConnectionKey.s;
            }

            return ConnectionKey.a;
        }

        private static string Cs(Configuration c, bool s)
        {
            return Cs(
                c.AppSettings.Settings["Server"].Value,
                c.AppSettings.Settings[s ? "QuavadorDb.Database" : "Database"].Value,
                c.AppSettings.Settings["UserId"].Value,
                c.AppSettings.Settings["Password"].Value,
                c.AppSettings.Settings["Options"].Value);
        }

        public static string Cs(string server, string database, string userId, string pwd, string options)
        {
            return string.Format(
                "Persist Security Info=True;server={0};database={1};uid={2};pwd={3};Application Name=Quavador Framework;Workstation ID={4};{5}",
                server,
                database,
                userId,
                pwd,
                SystemInformation.ComputerName,
                options);
        }

        private static void ClearConnectionSettings(System.Configuration.Configuration c)
        {
            c.AppSettings.Settings.Remove("Server");
            c.AppSettings.Settings.Remove("UserId");
            c.AppSettings.Settings.Remove("Password");
            c.AppSettings.Settings.Remove("Database");
            c.AppSettings.Settings.Remove("QuavadorDb.Database");
            c.AppSettings.Settings.Remove("Options");
        }
    }
}
