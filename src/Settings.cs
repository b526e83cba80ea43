using System;
using System.Windows.Forms;

namespace NeuroCheckPlugin
{
    public partial class Settings : Form
    {
        /// <summary>
        /// Lists every property of the camera with its value as text. An edited value is set on the
        /// camera and the cell then shows the value read back; a value the property can't take leaves
        /// the camera as it was.
        /// </summary>
        public Settings(Device device)
        {
            InitializeComponent();

            Text = device.Name;

            foreach (var key in device.Properties.Keys)
            {
                grid.Rows.Add(key, Convert.ToString(device.GetPropertyValue(key)));
            }

            grid.CellEndEdit += (sender, e) =>
            {
                var key = (string)grid.Rows[e.RowIndex].Cells[0].Value;

                try
                {
                    device.SetPropertyValue(key, grid.Rows[e.RowIndex].Cells[1].Value);
                }
                catch (Exception)
                {
                }

                grid.Rows[e.RowIndex].Cells[1].Value = Convert.ToString(device.GetPropertyValue(key));
            };
        }
    }
}
