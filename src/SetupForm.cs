// The extension's setup dialog, which Module1 keeps behind a SetupWrap handle.
using System.Windows.Forms;

public class SetupForm : Form
{
}
