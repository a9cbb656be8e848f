using System.Windows;
using System.Windows.Controls;
using FirstFloor.ModernUI.Windows.Controls;
using FirstFloor.ModernUI.Windows.Navigation;

namespace LorroNo
{
    public enum PopInputType
    {
        TextBox,
        PasswordBox,
        TextBlock
    }
}
