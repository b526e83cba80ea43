/*
 * Defines an empty form titled "About", with font-based scaling and nothing else.
 */
using System.Windows.Forms;

namespace NeuroCheckPlugin
{
    public partial class About : Form
    {
        public About()
        {
            InitializeComponent();
        }
    }
}
