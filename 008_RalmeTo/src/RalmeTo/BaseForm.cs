using System.Windows.Forms;

namespace RalmeTo
{
    /// <summary>
    /// Empty Form subclass; it adds nothing beyond Form itself.
    /// </summary>
    public class BaseForm : Form
    {
        public BaseForm()
        {
            // Konstruktor, dědí z Form – nemusí nic dělat
        }
    }
}
