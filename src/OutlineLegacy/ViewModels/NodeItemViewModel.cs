/*
 * Holds one selectable node row and derives its status text, label and colour from a single delay
 * value. Delay doubles as a state code: -2 is pending, -3 is testing, any other negative is a
 * timeout, and zero or more is a measured time in milliseconds. When Set reports a change to Delay
 * or IsSelected, the setter raises notifications for the computed properties that depend on it.
 */
namespace OutlineLegacy.ViewModels;

using System.Windows.Media;

public sealed class NodeItemViewModel : ObservableObject
{
    /// <summary>
    /// Starts at -2, so a new row reads Pending with the text "--".
    /// </summary>
    private int _delay = -2;
    private bool _selected;
    public string Name { get; set; }
    public string GroupName { get; set; }
    public string Subtitle => DelayState == "Testing" ? "正在进行 TCP 连通性测试" : "点击即可选择并返回首页";
    public string DelayState => _delay == -2 ? "Pending" : _delay == -3 ? "Testing" : _delay < 0 ? "Timeout" : "Ready";
    /// <summary>
    /// -3 shows the testing text and -1 the timeout text. Any other negative, such as the initial
    /// -2, shows "--".
    /// </summary>
    public string DelayText => _delay < 0 ? (_delay == -3 ? "测试中…" : _delay == -1 ? "超时" : "--") : $"{_delay} ms";
    public string IsSelectedLabel => _selected ? "当前使用" : string.Empty;
    /// <summary>
    /// Grey while pending or testing, red on timeout, green under 300 ms, and yellow from 300 ms
    /// up. For example, 250 is green and 300 is yellow.
    /// </summary>
    public Brush StatusBrush => _delay == -3 || _delay == -2 ? new SolidColorBrush(Color.FromRgb(148, 163, 184)) : _delay < 0 ? new SolidColorBrush(Color.FromRgb(220, 38, 38)) : _delay < 300 ? new SolidColorBrush(Color.FromRgb(22, 163, 74)) : new SolidColorBrush(Color.FromRgb(234, 179, 8));
    public int Delay { get => _delay; set { if (!Set(ref _delay, value, nameof(Delay))) return; OnPropertyChanged(nameof(DelayState)); OnPropertyChanged(nameof(DelayText)); OnPropertyChanged(nameof(StatusBrush)); OnPropertyChanged(nameof(Subtitle)); } }
    public bool IsSelected { get => _selected; set { if (!Set(ref _selected, value, nameof(IsSelected))) return; OnPropertyChanged(nameof(IsSelectedLabel)); } }
}
