/*
 * Drives the property dialog of camera 0 from an Application.Idle handler that edits two grid rows
 * and then closes the form. It checks that a valid edit is written to the camera, and that text
 * which cannot be parsed leaves the earlier value in place, both in the grid and on the device.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using NeuroCheck.BaseTypes.DeviceDriver;
using NeuroCheckPlugin;
using Xunit;
using static NeuroCheck.BaseTypes.DeviceDriver.NcDeviceControlSelectionCodeInfo;

namespace Tests
{
    public class SettingsTests
    {
        [Fact]
        public void DialogSetsEditedValuesAndKeepsBadOnes()
        {
            object gainCell = null;

            // Picks the row whose first column equals key, edits its second column and commits.
            // Going through the editing control makes the grid parse and validate the text as a
            // user edit would.
            void Edit(DataGridView grid, string key, string text)
            {
                grid.CurrentCell = grid.Rows.Cast<DataGridViewRow>().Single(row => (string)row.Cells[0].Value == key).Cells[1];
                grid.BeginEdit(true);
                grid.EditingControl.Text = text;
                grid.EndEdit();
            }

            void Use(object sender, EventArgs e)
            {
                Application.Idle -= Use;
                var settings = Application.OpenForms.OfType<Settings>().Single();
                var grid = settings.Controls.OfType<DataGridView>().Single();
                Edit(grid, "Brightness 0", "77");
                Edit(grid, "Gain 2", "much");
                // The current cell is still Gain 2, read after the rejected edit.
                gainCell = grid.CurrentCell.Value;
                settings.Close();
            }

            // Presets Gain 2 to 5.0 so the value kept after the bad edit is known.
            Plugin.Control(0, cmdCameraSetPropertyValue, "Gain 2", 5.0);
            Application.Idle += Use;
            Assert.True(Plugin.Driver.ShowDevicePropertyDialog(0, 0, out _));
            Assert.Equal(NcDeviceDriverError.NoError, Plugin.Error(out _));

            // Brightness reads back as the int 77, while gain stays at the double 5.0. The grid
            // cell shows that same value as "5".
            Assert.Equal(77, Plugin.Get(0, cmdCameraGetPropertyValue, "Brightness 0"));
            Assert.Equal(5.0, Plugin.Get(0, cmdCameraGetPropertyValue, "Gain 2"));
            Assert.Equal("5", gainCell);
            // The camera must still digitize after the dialog has closed.
            Assert.True(Plugin.Control(0, cmdCameraDigDigitizeSynchronous));
        }
    }
}
