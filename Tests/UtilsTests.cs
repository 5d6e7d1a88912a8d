/*
 * Unit tests for the static Config settings store, General's password encryption, Parameter's
 * command-line parsing, ExpressionParser and QuavadorConfig. Config is used through static
 * members, so values one test sets stay for later tests, and the assembly turns off test
 * parallelization. The expression tests evaluate against WorkVariables, whose properties serve as
 * the expression's variables.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using Quavador.Libraries.Utilities;
using Quavador.Libraries.Utilities.Expression;
using Xunit;

namespace Quavador.Tests
{
    /// <summary>
    /// Hours is the input variable of the expressions below, and Result is the one name listed as a
    /// result.
    /// </summary>
    public class WorkVariables : ExpressionVariables
    {
        public double Hours { get; set; }
        public double Result { get; set; }
    }

    public class ConfigTests
    {
        [Fact]
        public void StoresSettingsWithThePasswordEncrypted()
        {
            Config.SetValue(QuavadorApplication.SyncServer, QuavadorSetting.Password, "pw1");
            Config.SetValue(QuavadorApplication.SyncServer, QuavadorSetting.Server, "db01");
            Config.AddValue(QuavadorApplication.SyncServer, "Extra", "e1");
            // The lower-case "userid" is expected to land on the UserId setting.
            Config.SetValues(QuavadorApplication.SyncServer, new Hashtable { { "userid", "u1" }, { "NoSetting", "x" } });

            Assert.Equal("pw1", Config.GetValue(QuavadorApplication.SyncServer, QuavadorSetting.Password));
            Assert.Equal("db01", Config.GetValue(QuavadorApplication.SyncServer, QuavadorSetting.Server));
            Assert.Equal("u1", Config.GetValue(QuavadorApplication.SyncServer, QuavadorSetting.UserId));
            Assert.Equal("e1", Config.GetValue(QuavadorApplication.SyncServer, "Extra"));
            // ClientPort was never set, so 8085 is the SyncServer default.
            Assert.Equal("8085", Config.GetValue(QuavadorApplication.SyncServer, QuavadorSetting.ClientPort));

            var xml = Config.GenerateXml(QuavadorApplication.SyncServer);
            Assert.Contains("<add key=\"QuavadorDb.Database\"", xml);
            Assert.Contains("<file value=\"C:\\log\\SyncServer.Workflow.log\" />", xml);
            // The generated XML must not hold the password in plain text.
            Assert.DoesNotContain("\"pw1\"", xml);
            using (var temp = new TempFolder())
            {
                Config.SaveToFolder(QuavadorApplication.SyncServer, temp.Path);
                // The saved file holds the generated XML followed by a line end.
                Assert.Equal(xml + Environment.NewLine, File.ReadAllText(temp.File("Quavador.Hcps.ExtData.SyncServer.exe.config")));
            }
            // Under the test runner, the executing application is Unknown.
            Assert.Equal(QuavadorApplication.Unknown, Config.ExecutingApplication);
        }

        [Fact]
        public void IgnoresSettingsOutsideAnApplicationsDefaults()
        {
            Config.SetValue(QuavadorApplication.CustQuavadorRemoting, QuavadorSetting.Server, "db01");
            // The server setting is not among this application's defaults, so the value set is not
            // kept. It reads as "" by enum and by name alike.
            Assert.Equal("", Config.GetValue(QuavadorApplication.CustQuavadorRemoting, QuavadorSetting.Server));
            Assert.Equal("", Config.GetValue(QuavadorApplication.CustQuavadorRemoting, "Server"));
            Assert.DoesNotContain("log4net debug", Config.GenerateXml(QuavadorApplication.CustQuavadorRemoting));
        }

        [Fact]
        public void GeneralDecryptsBothPasswordFormats()
        {
            Assert.Equal("pw1", General.Decrypt(General.Encrypt("pw1")));
            Assert.Equal("pw1", General.Decrypt(Encryption.EncryptAes("pw1")));
            // Text that cannot be decrypted gives an empty string rather than an exception.
            Assert.Equal(string.Empty, General.Decrypt("garbage"));
        }
    }

    public class ParameterTests
    {
        [Fact]
        public void ReadsSwitchesAndValues()
        {
            Assert.Equal("someuser", Parameter.GetValue("UsEr", "-initialize user=someuser PassWord=a=b"));
            // Only the first "=" separates name and value, so the value keeps "a=b". Names match
            // regardless of case.
            Assert.Equal("a=b", Parameter.GetValue("password", "-initialize user=someuser PassWord=a=b"));
            // "use" does not match the longer "user".
            Assert.Equal(string.Empty, Parameter.GetValue("use", "-initialize user=someuser"));
            var table = Parameter.GetAsHashtable(new[] { "-initialize", "user=a", "user=b", "User=c" });
            Assert.Equal(2, table.Count);
            // Of user=a, user=b and User=c, the table ends with two entries, and "user" holds b.
            Assert.Equal("b", table["user"]);
            // The new pair is appended after a space.
            Assert.Equal("-username=someuser password=secret", Parameter.SetKeyAndValue("password", "secret", "-username=someuser"));
            Assert.False(Parameter.ContainsParam("nosuchswitch"));
        }
    }

    public class ExpressionParserTests
    {
        [Fact]
        public void EvaluatesResultExpressions()
        {
            var context = ExpressionParser.CreateExpressionContext(new WorkVariables { Hours = 2 });
            var results = new List<string> { "Result" };
            // "8:30" reads as hours and minutes, 8.5, so 8.5 + 2 * 2 = 12.5.
            Assert.Equal(12.5, ExpressionParser.Evaluate<double>(context, "Result = 8:30 + Hours * 2", results));
            // ";" separates arguments and "," is the decimal mark, so Max(1; 3,5) is 3.5. The
            // lower-case result name is accepted.
            Assert.Equal(3.5, ExpressionParser.Evaluate<double>(context, "result = Max(1; 3,5)", results));
            // 2 > 1.5 holds. A null results list is passed for an expression without assignment.
            Assert.True(ExpressionParser.Evaluate<bool>(context, "Hours > 1:30", null));
            // Hours is listed once though used twice. Neither Result nor Other, which is no
            // WorkVariables property, is listed.
            Assert.Equal(new List<string> { "Hours" }, ExpressionParser.GetVariablesFromExpression<WorkVariables>("Result = Hours * Hours + Other", true));
            Assert.Equal("Result", ExpressionParser.GetResultFromExpression<WorkVariables>("Result = 1"));
            Assert.Equal(string.Empty, ExpressionParser.GetResultFromExpression<WorkVariables>("Other = 1"));
        }

        [Theory]
        [InlineData("Result = Hours + 1", ExpressionParseResult.OK)]
        [InlineData("Hours + 1", ExpressionParseResult.NoResultSpecified)]
        [InlineData("Other = 1", ExpressionParseResult.InvalidResult)]
        [InlineData("Result = ", ExpressionParseResult.NoExpressionSpecified)]
        [InlineData("Result = 8:75", ExpressionParseResult.InvalidHoursMinutesSpecified)]
        [InlineData("Result = Hours +* Nothing", ExpressionParseResult.InvalidExpression)]
        public void CheckSyntaxReportsEachProblem(string expression, ExpressionParseResult expected)
        {
            // The problem text is only checked when the result is OK, where it must be empty.
            ExpressionParser.CheckSyntax<double>(expression, true, new WorkVariables(), out var problem, out var result, new List<string> { "Result" });
            Assert.Equal(expected, result);
            if (expected == ExpressionParseResult.OK)
                Assert.Empty(problem);
        }
    }

    public class QuavadorConfigTests
    {
        [Fact]
        public void BuildsNamesPasswordsAndStatements()
        {
            var config = new QuavadorConfig { Server = "DB01", Extension = "_2", BackupFolder = @"C:\Bu\", UserId = "u1", Password = "pw1" };
            Assert.Equal("pw1", config.ClearPassword);
            Assert.NotEqual("pw1", config.EncPassword);
            config.PartFTPPwd = "ftp1";
            Assert.Equal("ftp1", config.PartFTPPwd);
            Assert.Equal("Hcps_2", config.GetDatabase(Database.Hcps));
            // The backup file is BackupFolder, database name and ".bak" joined as given, so the
            // folder needs its trailing backslash.
            Assert.Equal(@"C:\Bu\QuavadorDb_2.bak", config.GetBackupFile(Database.QuavadorDb));
            Assert.Equal("BACKUP DATABASE QuavadorDb_2\nTO DISK='C:\\Bu\\QuavadorDb_2.bak'\nWITH INIT, COMPRESSION", config.CreateBackupStatement(Database.QuavadorDb));
            // The server name appears lower-cased, and without a pool size the options give Max
            // Pool Size=3.
            Assert.Equal("Persist Security Info=True;server=db01;database=Hcps_2;uid=u1;pwd=pw1;Max Pool Size=3;Pooling=true", config.GetConnectionString("Hcps_2"));
            config.Trusted = true;
            // Pool size 0 with pooling off gives Pooling=false. Trusted adds Integrated Security
            // here but not when pooling is on.
            Assert.Equal("Pooling=false;Integrated Security=SSPI", config.GetOptionsParameter(0, false));
            Assert.Equal("Max Pool Size=5;Pooling=true", config.GetOptionsParameter(5, true));
            // The file name and the backslash before it are dropped.
            Assert.Equal(@"C:\Data", QuavadorConfig.GetFolderFromFile(@"C:\Data\x.mdf"));

            // The copy keeps the clear password.
            var copy = new QuavadorConfig(config);
            Assert.Equal("pw1", copy.ClearPassword);
            // A new QuavadorConfig has this bin folder by default.
            Assert.Equal(@"C:\Program files\Quavador\Hcps\Plan@Quavador\BIN", new QuavadorConfig().ApplicationBinFolder);
        }
    }
}
