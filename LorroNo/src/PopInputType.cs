/*
 * Lists three input control kinds: text box, password box and text block.
 */
using System.Windows;
using System.Windows.Controls;

namespace LorroNo
{
    public enum PopInputType
    {
        TextBox,
        PasswordBox,
        TextBlock
    }
}
