/*
 * Tests two platform-facing parts of the utilities library. The first writes an appSettings config
 * whose Password holds an AES-encrypted value, expects SConvert.IsV to find no connection in it,
 * and calls SConvert.P. It then expects the file on disk to be protected, and a freshly opened
 * copy of it to give a connection string through IsV. The second sounds a message beep and runs
 * ShowDialogWorkAround.ShowMyDialog with a dialog that returns at once, then checks the result and
 * the host form's state.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Quavador.Libraries.Utilities;
using Xunit;

namespace Quavador.Tests
{
    public class ProtectedConnectionTests
    {
        [Fact]
        public void PProtectsTheConnectionAndIsVReadsItBack()
        {
            using (var temp = new TempFolder())
            {
                var file = temp.File("QuavadorFramework.exe.config");
                File.WriteAllText(file, "<configuration><appSettings>" +
                    "<add key=\"Server\" value=\"db01\" /><add key=\"QuavadorDb.Database\" value=\"QuavadorDb\" /><add key=\"Database\" value=\"Hcps\" />" +
                    "<add key=\"UserId\" value=\"u1\" /><add key=\"Password\" value=\"" + Encryption.EncryptAes("pw1") + "\" /><add key=\"Options\" value=\"Pooling=false\" />" +
                    "</appSettings></configuration>");
                var config = temp.OpenConfig("QuavadorFramework.exe.config");
                Assert.False(SConvert.IsV(config, "quavador", out var cs));
                Assert.Equal(string.Empty, cs);

                SConvert.P(config, "quavador", out cs);

                Assert.StartsWith("Persist Security Info=True;server=db01;database=QuavadorDb;uid=u1;pwd=pw1;Application Name=Quavador Framework;", cs);
                var text = File.ReadAllText(file);
                Assert.Contains("configProtectionProvider=\"DataProtectionConfigurationProvider\"", text);
                Assert.DoesNotContain("db01", text);
                // The config is opened again from disk so that the read goes through the rewritten
                // file, not the object already in memory. With "Hcps" the expected database is the
                // value of the Database key, where "quavador" gave the value of
                // QuavadorDb.Database.
                Assert.True(SConvert.IsV(temp.OpenConfig("QuavadorFramework.exe.config"), "Hcps", out cs));
                Assert.StartsWith("Persist Security Info=True;server=db01;database=Hcps;uid=u1;pwd=pw1;", cs);
                // The Options value is expected at the end of the connection string, after the
                // fixed parts and the Application Name.
                Assert.EndsWith(";Pooling=false", cs);
            }
        }
    }

    public class DesktopTests
    {
        /// <summary>
        /// RunDialog returns true without showing a window, so ShowDialog gives OK. While it runs,
        /// it records whether the active form, the host, was top-most; having no active form at all
        /// also counts as top-most.
        /// </summary>
        private class ImmediateDialog : CommonDialog
        {
            public bool HostWasTopMost;

            public override void Reset() { }

            protected override bool RunDialog(IntPtr hwndOwner)
            {
                HostWasTopMost = Form.ActiveForm == null || Form.ActiveForm.TopMost;
                return true;
            }
        }

        [Fact]
        public void MessageBeepSoundsWithoutError()
        {
            Sound.MessageBeep(Beeps.Asterisk);
        }

        [Fact]
        public void ShowMyDialogReturnsTheDialogsResultAndClosesTheHost()
        {
            var dialog = new ImmediateDialog();
            var host = new ShowDialogWorkAround();

            Assert.Equal(DialogResult.OK, host.ShowMyDialog(dialog));
            Assert.True(host.TopMost);
            Assert.True(dialog.HostWasTopMost);
            Assert.True(host.IsDisposed);
        }
    }
}
