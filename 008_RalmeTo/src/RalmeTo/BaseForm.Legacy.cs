/*
 * A WinForms Form subclass with no added members, available as a base for other forms.
 */
using System.Runtime.Versioning;
using System.Windows.Forms;

namespace RalmeTo
{
    public class BaseForm : System.Windows.Forms.Form
    {
        public BaseForm() { }
    }
}
