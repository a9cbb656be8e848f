// 替代品：ModernUI.WPF（FirstFloor.ModernUI）的 NotifyPropertyChanged。
// 真实库在本机的包源中没有；程序只用到这一个类型，此处是自己写的最小实现。
using System.ComponentModel;

namespace FirstFloor.ModernUI.Presentation
{
    /// <summary>
    /// 视图模型基类：属性变化时触发 PropertyChanged，属性名为 null 表示全部属性都已变化。
    /// </summary>
    public abstract class NotifyPropertyChanged : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
