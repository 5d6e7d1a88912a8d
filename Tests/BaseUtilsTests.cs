/*
 * Unit tests of the base utilities: encryption round trips and refusals, SConvert conversions and
 * their fallbacks, XML serialization of objects that hold a SerializableDictionary, XmlEnum name
 * mapping, date and range helpers, list, enum and DataTable extensions, and reading a
 * CustomConfigSection from a web.config. The Shift enum, Holder and Failing types are fixtures
 * that several test classes share. Tests that touch files work inside a TempFolder that is
 * disposed afterwards. The one test that changes the thread culture puts it back in a finally
 * block, so a failed assertion cannot leak the culture into later tests.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Xml.Serialization;
using Quavador.Libraries;
using Quavador.Libraries.Utilities;
using Quavador.Libraries.Utilities.CustomConfig;
using Xunit;

namespace Quavador.Tests
{
    /// <summary>
    /// Two members carry XmlEnum names and Night has none, so XmlEnumConvertor is tested both on
    /// mapped names and on its fallback to the member name. The tests also show that Parse matches
    /// "1" to "01" and "02" to "2".
    /// </summary>
    public enum Shift
    {
        [XmlEnum("01")] Early,
        [XmlEnum("2")] Late,
        Night
    }

    public class Holder
    {
        public string Name { get; set; }
        /// <summary>
        /// The dictionary property is what makes the serializer write the item/key/value layout
        /// checked below.
        /// </summary>
        public SerializableDictionary<string, int> Counts { get; set; }
    }

    public class Failing
    {
        /// <summary>
        /// The getter always throws, so serializing this type checks that ClassSerializer.Serialize
        /// lets the exception through instead of returning a value.
        /// </summary>
        public string Name { get { throw new InvalidOperationException("no name"); } set { } }
    }

    public class EncryptionTests
    {
        [Fact]
        public void EncryptsAndDecryptsEachWay()
        {
            var aes = Encryption.EncryptAes("secret");
            Assert.NotEqual("secret", aes);
            // EncryptAes with no type argument is read back both through Default and through
            // DecryptAesStandard, which works because Default equals StandardAes.
            Assert.Equal("secret", Encryption.DecryptAes(aes, EncryptionAesType.Default));
            Assert.Equal("secret", Encryption.DecryptAesStandard(aes));

            var rijndael = Encryption.EncryptAes("secret", EncryptionAesType.Rijndael, "0123456789abcdef");
            // Rijndael output is 32 lowercase hex digits, which is 16 bytes. A six-character text
            // therefore fits in a single block.
            Assert.Matches("^[0-9a-f]{32}$", rijndael);
            Assert.Equal("secret", Encryption.DecryptAes(rijndael, EncryptionAesType.Rijndael, "0123456789abcdef"));

            var key = Encoding.ASCII.GetBytes("8bytekey");
            // DES takes an 8-byte key, the same length as the key General uses.
            var des = Encryption.Encrypt("secret", key);
            Assert.Equal("secret", Encryption.Decrypt(des, key));
        }

        [Fact]
        public void RefusesWhatItCannotEncryptOrDecrypt()
        {
            // Each failure case returns string.Empty instead of throwing: an empty key, a blank
            // key, a 101-character plain text for standard AES, input that is not Base64, and DES
            // with the wrong key.
            Assert.Equal(string.Empty, Encryption.EncryptAes("secret", EncryptionAesType.Rijndael, ""));
            Assert.Equal(string.Empty, Encryption.DecryptAes("00ff", EncryptionAesType.Rijndael, " "));
            Assert.Equal(string.Empty, Encryption.EncryptAes(new string('x', 101)));
            Assert.Equal(string.Empty, Encryption.DecryptAesStandard("not base64!"));
            // Because a wrong DES key gives an empty string, General.Decrypt can detect the
            // failure and retry with AES.
            Assert.Equal(string.Empty, Encryption.Decrypt(Encryption.Encrypt("secret", Encoding.ASCII.GetBytes("8bytekey")), Encoding.ASCII.GetBytes("otherkey")));
        }
    }

    public class SConvertTests
    {
        [Fact]
        public void ConvertsBetweenTypes()
        {
            // The text is parsed by member name. When parsing fails, the second argument comes
            // back, as the tests at 210 and 211 show.
            Assert.Equal(Shift.Late, SConvert.ToType("Late", Shift.Night));
            Assert.Equal(42, SConvert.ToInt("42"));
            Assert.True(SConvert.ToBool("True"));
            // With the third argument true, "7,5" reads as 7.5. The text "1,234.5" at 213 falls
            // back to 3, so a comma followed by a dot is refused rather than read as a thousands
            // separator.
            Assert.Equal(7.5m, SConvert.ToDecimal("7,5", 0m, true));
            Assert.Equal(12.5m, SConvert.ToDecimal(12.5m, 0m, true));
            Assert.Equal('a', SConvert.ToChar("abc"));
            Assert.Equal(new DateTime(2024, 5, 17), SConvert.ToDateTime(new DateTime(2024, 5, 17), DateTime.MinValue));
            // A value that can be converted ignores the fallback "x".
            Assert.Equal("12", SConvert.ToString(12, "x"));
            // The colours are compared through ToArgb because Color equality also compares the
            // name and kind of the colour, not only its ARGB value.
            Assert.Equal(Color.FromArgb(0xFF0000).ToArgb(), SConvert.ToColor(0xFF0000, Color.Black).ToArgb());
            Assert.Equal(7.5, SConvert.ParseNumber("'7,5%'"));
            Assert.Equal("C", SConvert.KeysToString(Keys.C));
            Assert.Equal("7", SConvert.KeysToString(Keys.NumPad7));
        }

        [Fact]
        public void FallsBackOnValuesItCannotConvert()
        {
            Assert.Equal(Shift.Night, SConvert.ToType("", Shift.Night));
            Assert.Equal(Shift.Night, SConvert.ToType("Z", Shift.Night));
            // The overload without a default returns -1 when conversion fails.
            Assert.Equal(-1, SConvert.ToInt("abc"));
            Assert.Equal(3m, SConvert.ToDecimal("1,234.5", 3m, true));
            Assert.Equal(5, SConvert.ToInt(DBNull.Value, 5));
            Assert.Equal(DateTime.MinValue, SConvert.ToDateTime("no date", DateTime.MinValue));
            // The text "0" gives Color.Empty rather than the fallback, while DBNull gives the
            // fallback Black.
            Assert.Equal(Color.Empty, SConvert.ToColor("0", Color.Black));
            Assert.Equal(Color.Black, SConvert.ToColor(DBNull.Value, Color.Black));
            Assert.Equal(0, SConvert.ParseNumber("1,234.5"));
            Assert.Equal(string.Empty, SConvert.KeysToString(Keys.F1));
            // A null input makes TryToType return false.
            Assert.False(SConvert.TryToType<int>(null, out var value));
        }
    }

    public class SerializerTests
    {
        [Fact]
        public void WritesAndReadsObjectsAsXml()
        {
            var holder = new Holder { Name = "a", Counts = new SerializableDictionary<string, int> { { "x", 1 }, { "y", 2 } } };
            var xml = ClassSerializer.Serialize(holder);
            // Each entry is written as an item element, with key and value elements that wrap a
            // type-named element around the value.
            Assert.Contains("<item><key><string>x</string></key><value><int>1</int></value></item>", xml);

            var back = ClassSerializer.DeSerialize<Holder>(xml);
            Assert.Equal("a", back.Name);
            Assert.Equal(2, back.Counts["y"]);

            using (var temp = new TempFolder())
            {
                // The file round trip goes through the stream overload with true as its second
                // argument.
                ClassSerializer.SerializeToFile(holder, temp.File("holder.xml"));
                using (var stream = File.OpenRead(temp.File("holder.xml")))
                    Assert.Equal(1, ClassSerializer.DeSerialize<Holder>(stream, true).Counts["x"]);
            }
        }

        [Fact]
        public void InvalidXmlGivesNullOrThrowsOnRequest()
        {
            Assert.Null(ClassSerializer.DeSerialize<Holder>("<Holder><Name>"));
            var xml = "<Holder><Name>";
            Assert.ThrowsAny<Exception>(() => ClassSerializer.DeSerialize<Holder>(ref xml, true));
            Assert.ThrowsAny<Exception>(() => ClassSerializer.Serialize(new Failing()));
        }
    }

    public class HelperTests
    {
        [Fact]
        public void XmlEnumConvertorMapsXmlEnumNames()
        {
            Assert.Equal(Shift.Early, XmlEnumConvertor.Parse("1", Shift.Night));
            Assert.Equal(Shift.Late, XmlEnumConvertor.Parse("02", Shift.Night));
            // An unknown name returns the given default.
            Assert.Equal(Shift.Late, XmlEnumConvertor.Parse("unknown", Shift.Late));
            Assert.Equal("01", XmlEnumConvertor.ToString(Shift.Early));
            Assert.Equal("Night", XmlEnumConvertor.ToString(Shift.Night));
            // A value that is not a declared member is written as its number.
            Assert.Equal("7", XmlEnumConvertor.ToString((Shift)7));
        }

        [Fact]
        public void DateTimeExWorksOnDatesAndRanges()
        {
            var date = new DateTime(2024, 2, 14, 10, 30, 0);
            Assert.Equal(new DateTime(2024, 2, 1), date.FirstOfMonth());
            // 2024 is a leap year, so the last day of February is the 29th.
            Assert.Equal(new DateTime(2024, 2, 29), date.LastOfMonth());
            // 17 February 2024 is a Saturday.
            Assert.True(new DateTime(2024, 2, 17).IsWeekend());
            Assert.Equal(new DateTime(2024, 2, 20), DateTimeEx.Max(date, new DateTime(2024, 2, 20)));
            Assert.True(date.Between(new DateTimePair { From = date.AddHours(-1), To = date.AddHours(1) }));
            Assert.False(date.Between(new DateTimePair { From = date.AddHours(1), To = date.AddHours(2) }));

            // A time pair from 22:00 to 06:00 the next day.
            var night = new DateTimePair { From = DateTimeEx.LowDate1.AddHours(22), To = DateTimeEx.LowDate2.AddHours(6) };
            // The tested dates are on 14 February while the pair lies on LowDate1 and LowDate2, so
            // only the time of day decides the result. 23:00 and 05:00 fall within 22:00 to 06:00
            // across midnight, and 07:00 does not.
            Assert.True(new DateTime(2024, 2, 14, 23, 0, 0).Between(night, false));
            Assert.True(new DateTime(2024, 2, 14, 5, 0, 0).Between(night, true));
            Assert.False(new DateTime(2024, 2, 14, 7, 0, 0).Between(night, true));
            // Someone born on 15 February 1990 is still one day short of their 34th birthday on 14
            // February 2024, so the age is 33.
            Assert.Equal(33, DateTimeEx.GetAge(new DateTime(2024, 2, 14), new DateTime(1990, 2, 15)));
            // A span of 6 days and 23 hours still counts as 1 week.
            Assert.Equal(1, date.WeeksUntil(date.AddDays(7).AddHours(-1)));

            var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            // The th-TH culture uses the Buddhist calendar, where the year is 2567. The assertion
            // therefore checks that DateAsSqlString writes the Gregorian year whatever the current
            // culture is.
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("th-TH");
            try
            {
                Assert.Equal("20240214 10:30", date.DateAsSqlString(true, true));
            }
            finally
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void ListAndDataExtensionsWork()
        {
            var list = new List<int> { 1, 2 };
            // A value already in the list is not added again, and the method reports false.
            Assert.False(list.AddOnceToList(2));
            Assert.True(list.AddOnceToList(3));
            Assert.Equal("1,2,3", list.ToCsvString());
            Assert.Equal(new List<int> { 4, 5 }, new List<int>().FromCsvString("4,5"));
            // The first item for each key is kept, so "ab" wins over "ax".
            Assert.Equal(new[] { "ab", "c" }, new List<string> { "ab", "ax", "c" }.DistinctBy(s => s[0]));
            Assert.Equal(new List<Shift> { Shift.Early, Shift.Late, Shift.Night }, EnumEx.ConvertToList<Shift>());
            // A type argument that is not an enum throws InvalidCastException.
            Assert.Throws<InvalidCastException>(() => EnumEx.ConvertToList<int>());
            // The value 7 goes into the Guid's first int field and 1 into its first short field.
            Assert.Equal(new Guid(7, 1, 0, 0, 0, 0, 0, 0, 0, 0, 0), 7.ToGuid(1));

            var table = new DataTable("t");
            table.Columns.Add("Id", typeof(int));
            table.Rows.Add(1);
            table.Rows.Add(2);
            // Any and FirstOrDefault are used directly on DataRowCollection through the library's
            // extensions.
            Assert.True(table.Rows.Any(r => (int)r["Id"] == 2));
            Assert.Equal(2, table.Rows.FirstOrDefault(r => (int)r["Id"] > 1)["Id"]);
            // The clone keeps both rows while adding the new column.
            var clone = table.CloneAndAddColumn("Name", typeof(string));
            Assert.Equal(2, clone.Rows.Count);
            Assert.Equal(2, table.AsDynamicList().Count);
            using (var reader = table.CreateDataReader())
            {
                reader.Read();
                Assert.Equal(1, reader.GetValueOrDefault<int>("Id"));
            }
        }

        [Fact]
        public void CustomConfigSectionReadsFromWebConfig()
        {
            using (var temp = new TempFolder())
            {
                // The section element names the type in Quavador.BaseUtils, so the configuration
                // system can load CustomConfigSection from this file.
                File.WriteAllText(temp.File("web.config"),
@"<configuration>
  <configSections>
    <section name=""CustomConfigSection"" type=""Quavador.Libraries.Utilities.CustomConfig.CustomConfigSection, Quavador.BaseUtils"" />
  </configSections>
  <CustomConfigSection>
    <DatabaseInfo QuavadorDb=""QuavadorDb_1"" AppDb=""Hcps_1"" SqlUId=""sa"" SqlEncrPassword=""abc"" SqlServer=""db01"" />
    <PathPrefix Value=""x1"" />
    <LogonInfo CookieLifetime=""30"" />
  </CustomConfigSection>
</configuration>");
                var config = temp.OpenConfig("web.config");
                var section = (CustomConfigSection)config.GetSection(ConfigProperties.CustomConfigSection);
                IDatabaseConfig db = section.DatabaseInfo;
                Assert.Equal("QuavadorDb_1", db.QuavadorDb);
                Assert.Equal("db01", db.SqlServer);
                Assert.Equal("x1", ((IPathPrefixConfig)section.PathPrefix).Value);
                // The CookieLifetime attribute comes back as the int property CookieLifeTime
                // through the ILogonConfig interface.
                Assert.Equal(30, ((ILogonConfig)section.LogonInfo).CookieLifeTime);
            }
        }
    }
}
