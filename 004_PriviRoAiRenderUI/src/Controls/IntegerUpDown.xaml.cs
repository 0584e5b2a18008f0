/*
 * An integer entry control keeps a WPF Value dependency property clamped to Minimum..Maximum, with
 * minus and plus buttons around a digits-only text box. Typed text stays in the box until
 * CommitInput parses it, which happens on Enter, on focus loss, and before each button or
 * arrow-key step. CommitInput then clamps the number or reverts to the last valid value, raising
 * ValueCorrected with a message. Every Value write passes through CoerceValue and then
 * OnValueChanged, and a bound change re-coerces Value. RefreshVisualState syncs the buttons and
 * text with the current value and bounds.
 */
namespace PriviRo.AiRender.UI.Controls;

using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

/// <summary>
/// 面向成像任务设置的整数输入控件。
///
/// 采用“减号 + 文本输入框 + 加号”的交互。
/// </summary>
public partial class IntegerUpDown
{
    /// <summary>
    /// 当前整数值的绑定入口。
    ///
    /// 这里显式声明为双向绑定，避免外部在 XAML 中直接使用 `{Binding Value}` 时
    /// 出现默认单向绑定导致输入项永远写不回视图模型。
    /// </summary>
    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register(
            nameof(Value),
            typeof(int),
            typeof(IntegerUpDown),
            new FrameworkPropertyMetadata(
                1,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnValueChanged,
                CoerceValue));

    /// <summary>
    /// 允许输入的最小值。
    /// </summary>
    public static readonly DependencyProperty MinimumProperty =
        DependencyProperty.Register(
            nameof(Minimum),
            typeof(int),
            typeof(IntegerUpDown),
            new PropertyMetadata(1, OnBoundsChanged));

    /// <summary>
    /// 允许输入的最大值。
    /// </summary>
    public static readonly DependencyProperty MaximumProperty =
        DependencyProperty.Register(
            nameof(Maximum),
            typeof(int),
            typeof(IntegerUpDown),
            new PropertyMetadata(1, OnBoundsChanged));

    /// <summary>
    /// 控件是否处于只读模式。
    ///
    /// 这里通过依赖属性把“只读”语义显式暴露出来，避免界面还停留在可编辑状态。
    /// </summary>
    public static readonly DependencyProperty IsReadOnlyProperty =
        DependencyProperty.Register(
            nameof(IsReadOnly),
            typeof(bool),
            typeof(IntegerUpDown),
            new PropertyMetadata(false, OnIsReadOnlyChanged));

    // Starts at the Value default of 1, which raises no change callback.
    private int _lastValidValue = 1;

    public IntegerUpDown()
    {
        this.InitializeComponent();
        // The defaults (Value, Minimum and Maximum all 1) raise no change callback, so the first
        // sync of text and buttons happens when the control loads.
        this.Loaded += this.IntegerUpDownLoaded;
    }

    /// <summary>
    /// 当用户输入越界值，控件自动纠正时触发。
    /// </summary>
    [SuppressMessage("Design", "MA0046:Use EventHandler<T> to declare events", Justification = "这个事件的参数模型和纠错语义绑定，这里保留显式签名。")]
    [SuppressMessage("Design", "CA1003:Use generic event handler instances", Justification = "这个事件的参数模型和纠错语义绑定，这里保留显式签名。")]
    public event EventHandler<IntegerValueCorrectedEventArgs>? ValueCorrected;

    /// <summary>
    /// 获取或设置当前整数值。
    /// </summary>
    public int Value
    {
        get => (int)this.GetValue(ValueProperty);
        set => this.SetValue(ValueProperty, value);
    }

    /// <summary>
    /// 获取或设置允许输入的最小值。
    /// </summary>
    public int Minimum
    {
        get => (int)this.GetValue(MinimumProperty);
        set => this.SetValue(MinimumProperty, value);
    }

    /// <summary>
    /// 获取或设置允许输入的最大值。
    /// </summary>
    public int Maximum
    {
        get => (int)this.GetValue(MaximumProperty);
        set => this.SetValue(MaximumProperty, value);
    }

    /// <summary>
    /// 获取或设置控件是否只读。
    /// </summary>
    public bool IsReadOnly
    {
        get => (bool)this.GetValue(IsReadOnlyProperty);
        set => this.SetValue(IsReadOnlyProperty, value);
    }

    /// <summary>
    /// 把用户手动输入的文本提交为真正的整数值。
    ///
    /// 这里的交互语义：
    /// - 空文本时回滚到最近一次有效值；
    /// - 超出范围时自动夹紧；
    /// - 把纠错原因通过事件暴露给界面层提示。
    /// </summary>
    public void CommitInput()
    {
        string trimmedInput = this.ValueTextBox.Text.Trim();

        // Whitespace-only text counts as empty here and silently restores the last valid value
        // without raising ValueCorrected.
        if (trimmedInput.Length == 0)
        {
            this.ValueTextBox.Text = this._lastValidValue.ToString(CultureInfo.InvariantCulture);
            return;
        }

        // NumberStyles.None rejects signs and separators, and a value that overflows int, such as
        // 3000000000, also fails here and reverts.
        if (!int.TryParse(trimmedInput, NumberStyles.None, CultureInfo.InvariantCulture, out int parsedValue))
        {
            this.ValueTextBox.Text = this._lastValidValue.ToString(CultureInfo.InvariantCulture);
            this.ValueCorrected?.Invoke(this, new IntegerValueCorrectedEventArgs($"生成张数已恢复为 {this._lastValidValue}。"));
            return;
        }

        // For example, with Minimum 1, Maximum 4 and input 9, min(4, 9) = 4 and max(1, 4) = 4, so
        // Value becomes 4 and the limit message is raised.
        int clampedValue = Math.Max(this.Minimum, Math.Min(this.Maximum, parsedValue));
        this.Value = clampedValue;
        // If the clamped number equals the current Value, no change callback fires, so the box
        // text is written here directly.
        this.ValueTextBox.Text = clampedValue.ToString(CultureInfo.InvariantCulture);

        if (clampedValue != parsedValue)
        {
            this.ValueCorrected?.Invoke(
                this,
                new IntegerValueCorrectedEventArgs($"生成张数已限制为 {this.Minimum}～{this.Maximum}。"));
        }
    }

    private static void OnValueChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs eventArgs)
    {
        IntegerUpDown typedSource = (IntegerUpDown)dependencyObject;
        // NewValue is already coerced, so the remembered fallback is always inside the bounds in
        // force when it was stored.
        typedSource._lastValidValue = (int)eventArgs.NewValue;
        typedSource.RefreshVisualState();
    }

    private static object CoerceValue(DependencyObject dependencyObject, object baseValue)
    {
        IntegerUpDown source = (IntegerUpDown)dependencyObject;
        int rawValue = (int)baseValue;
        // When Maximum is below Minimum, the outer Max wins. For example, with Minimum 5, Maximum
        // 3 and raw 4, min(3, 4) = 3 and max(5, 3) = 5, so the result is 5.
        return Math.Max(source.Minimum, Math.Min(source.Maximum, rawValue));
    }

    private static void OnBoundsChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs eventArgs)
    {
        IntegerUpDown source = (IntegerUpDown)dependencyObject;
        // Re-runs coercion against the new bounds. For example, Value 5 becomes 3 when Maximum
        // drops to 3, and the change callback then updates the fallback value.
        source.CoerceValue(ValueProperty);
        source.RefreshVisualState();
    }

    private static void OnIsReadOnlyChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs eventArgs)
    {
        IntegerUpDown source = (IntegerUpDown)dependencyObject;
        source.RefreshVisualState();
    }

    private void DecreaseClick(object sender, RoutedEventArgs eventArgs)
    {
        // Pending typed text is committed first so the step starts from it; the stepped value is
        // then coerced, so a step past a limit leaves Value unchanged.
        this.CommitInput();
        this.Value = this.Value - 1;
    }

    private void IncreaseClick(object sender, RoutedEventArgs eventArgs)
    {
        this.CommitInput();
        this.Value = this.Value + 1;
    }

    private void ValueTextBoxPreviewTextInput(object sender, TextCompositionEventArgs eventArgs)
    {
        string enteredText = eventArgs.Text;

        // Any non-digit character in the composed text cancels the whole input.
        for (int index = 0; index < enteredText.Length; index++)
        {
            if (!char.IsDigit(enteredText[index]))
            {
                eventArgs.Handled = true;
                break;
            }
        }
    }

    private void ValueTextBoxPreviewKeyDown(object sender, KeyEventArgs eventArgs)
    {
        // Only the IsReadOnly property is checked here; steps made while the range is empty are
        // still coerced back into it.
        if (this.IsReadOnly)
        {
            return;
        }

        if (eventArgs.Key == Key.Up)
        {
            this.CommitInput();
            this.Value = this.Value + 1;
            // RefreshText skips the focused box, so the stepped value is written here.
            this.ValueTextBox.Text = this.Value.ToString(CultureInfo.InvariantCulture);
            eventArgs.Handled = true;
            return;
        }

        if (eventArgs.Key == Key.Down)
        {
            this.CommitInput();
            this.Value = this.Value - 1;
            // RefreshText skips the focused box, so the stepped value is written here.
            this.ValueTextBox.Text = this.Value.ToString(CultureInfo.InvariantCulture);
            eventArgs.Handled = true;
            return;
        }

        if (eventArgs.Key == Key.Enter)
        {
            this.CommitInput();
            // Marking Enter handled stops the key from going on to other handlers after the
            // commit.
            eventArgs.Handled = true;
        }
    }

    private void ValueTextBoxGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs eventArgs)
    {
        // Selecting everything on focus lets the next keystroke replace the shown value.
        this.ValueTextBox.SelectAll();
    }

    private void ValueTextBoxLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs eventArgs)
    {
        // Leaving the box applies whatever was typed, so edits are not lost when focus moves
        // elsewhere.
        this.CommitInput();
    }

    private void RefreshText()
    {
        if (this.ValueTextBox is null)
        {
            return;
        }

        // The focused box is left untouched so value changes do not overwrite text being typed.
        if (!this.ValueTextBox.IsKeyboardFocused)
        {
            this.ValueTextBox.Text = this.Value.ToString(CultureInfo.InvariantCulture);
        }
    }

    private void RefreshVisualState()
    {
        if (this.ValueTextBox is null)
        {
            return;
        }

        // Equal bounds, such as the default 1..1, allow only one value, so the control is treated
        // as read-only and the buttons are collapsed.
        bool hasUsableRange = this.Maximum > this.Minimum;
        bool shouldBeReadOnly = this.IsReadOnly || !hasUsableRange;
        this.ValueTextBox.IsReadOnly = shouldBeReadOnly;
        this.DecreaseButton.Visibility = shouldBeReadOnly ? Visibility.Collapsed : Visibility.Visible;
        this.IncreaseButton.Visibility = shouldBeReadOnly ? Visibility.Collapsed : Visibility.Visible;
        // For example, with Value 1 and Minimum 1, decrease is disabled while increase stays
        // enabled if Maximum is above 1.
        this.DecreaseButton.IsEnabled = !shouldBeReadOnly && this.Value > this.Minimum;
        this.IncreaseButton.IsEnabled = !shouldBeReadOnly && this.Value < this.Maximum;
        this.RefreshText();
    }

    private void IntegerUpDownLoaded(object sender, RoutedEventArgs eventArgs)
    {
        this.RefreshVisualState();
    }
}
