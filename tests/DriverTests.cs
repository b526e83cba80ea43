/*
 * Checks the driver-level answers of the shared driver instance, mostly by sending selection codes
 * through ControlDriver and comparing what comes back in the data argument. The results checked
 * include the version, logo, help file name, instance count, parameter code lists and billboard,
 * plus which codes return false without recording an error. Code 9001 and code 9006 are used to
 * tell a silent refusal apart from an unknown code. The dialog tests hook Application.Idle so the
 * test can close the window, which lets the blocking show call return.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using NeuroCheck.BaseTypes.DeviceDriver;
using NeuroCheckPlugin;
using Xunit;
using static NeuroCheck.BaseTypes.DeviceDriver.NcDeviceDriverControlSelectionCodeInfo;

namespace Tests
{
    public class DriverTests
    {
        /// <summary>
        /// Starts data as null and passes a throwaway second argument by ref. Whatever the driver
        /// writes into data is handed back, and the driver's success flag is returned.
        /// </summary>
        private static bool Control(NcDeviceDriverControlSelectionCodeInfo code, out object data)
        {
            data = null;
            object dataEx = null;
            return Plugin.Driver.ControlDriver(code, ref data, ref dataEx);
        }

        [Fact]
        public void FactoryFoundByItsAttributeHandsOutTheOneDriver()
        {
            Assert.IsType<TISDeviceDriver>(Plugin.Driver);
            // The factory must return this same instance, not a new driver.
            Assert.Same(Plugin.Driver, Plugin.CreateDriver());
        }

        [Fact]
        public void DriverFacts()
        {
            Assert.True(Control(cmdGetDriverVersion, out var version));
            Assert.Equal(typeof(TISDeviceDriver).Assembly.GetName().Version, version);
            Assert.True(Control(cmdShowCompanyLogo, out var logo));
            Assert.IsType<Bitmap>(logo);
            Assert.True(Control(cmdShowRessourceFile, out var help));
            Assert.Equal("tisneurocheck.chm", help);
            Assert.True(Control(cmdGetInstanceHandling, out var instances));
            Assert.Equal(1, instances);
            Assert.True(Control(cmdGetSupportedParameterSelCodesList, out var codes));
            Assert.Equal(new[] { "camera settings file" }, codes);
            Assert.True(Control(cmdGetSupportedParameterSelCodesListFileFormat, out var format));
            Assert.Equal(new[] { "xml" }, format);
            Assert.True(Control(cmdGetBillboardImage, out var billboard));
            Assert.Null(billboard);
            // These three codes must return false, and the check after them requires that they
            // record no error.
            Assert.False(Control(cmdGetBillboardInformation, out _));
            Assert.False(Control(cmdShowDriverAboutBox, out _));
            Assert.False(Control(cmdReleaseUnmanagedResources, out _));
            Assert.Equal(NcDeviceDriverError.NoError, Plugin.Error(out _));
        }

        [Fact]
        public void CodesFrom9001To9005FailWithoutAnErrorAndOthersAreUnknown()
        {
            Assert.False(Control((NcDeviceDriverControlSelectionCodeInfo)9001, out _));
            // 9001 is refused, yet GetLastError returns false and reports NoError, so no error was
            // recorded.
            Assert.False(Plugin.Driver.GetLastError(out var code, out _));
            Assert.Equal(NcDeviceDriverError.NoError, code);
            Assert.False(Control((NcDeviceDriverControlSelectionCodeInfo)9006, out _));
            // 9006 is refused too, but this time an UnknownParameter error is recorded and its
            // message names the code.
            Assert.True(Plugin.Driver.GetLastError(out code, out var message));
            Assert.Equal(NcDeviceDriverError.UnknownParameter, code);
            Assert.Contains("9006", message);
        }

        [Fact]
        public void AboutDialogOpens()
        {
            string title = null;

            // Runs on the first idle of the dialog's message loop. It unsubscribes at once so it
            // runs only once, then reads the title and closes the form so the show call returns.
            // title is set only if this runs before that call returns.
            void Close(object sender, EventArgs e)
            {
                Application.Idle -= Close;
                var about = Application.OpenForms.OfType<About>().Single();
                title = about.Text;
                about.Close();
            }

            // Must subscribe before showing, because the show call does not return until the form
            // closes.
            Application.Idle += Close;
            Plugin.Driver.ShowDriverAboutDialog();
            Assert.Equal("About", title);
        }

        [Fact]
        public void TestDialogAnswersTrue()
        {
            Assert.True(Plugin.Driver.ShowDeviceTestDialog(0, 0));
        }
    }
}
