/*
 * A horizontal zoom control made of a − button, a slider, a + button and a percent button that
 * resets to 100; it reports user-driven percent changes through Changed. Every change, from the
 * buttons or the slider, lands on the slider. Its ValueChanged handler refreshes the percent
 * caption and raises Changed unless Show is setting the value under the m_bSetting guard. SetTexts
 * takes its accessible names and tooltips from messages and relies on the order in which the
 * constructor adds the children.
 */
namespace FileAuthorityDesigner.Wpf.Views;

using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

using FileAuthorityDesigner.Core;

using Messages = FileAuthorityDesigner.Lib.Messages;

/// <summary>The 50–200 zoom bar: − / + step by 10, the slider snaps to ticks of 10 and the percent
/// button resets to 100. Texts come from messages 11027 (name), 11028 (tooltip key) and 11029 (percent).</summary>
internal sealed class ZoomBar : StackPanel
{
    public const int MIN = 50;
    public const int MAX = 200;

    public static int[] Steps
    {
        get
        {
            // (200 − 50) / 10 + 1 = 16 entries (50, 60, …, 200), and each read builds a fresh
            // array.
            int[] steps = new int[(MAX - MIN) / 10 + 1];
            for(int i = 0; i < steps.Length; i++) steps[i] = MIN + 10 * i;
            return steps;
        }
    }

    /// <summary>Fills a zoom drop-down menu with the 50–200 steps; <paramref name="pick"/> gets the value.</summary>
    public static void FillMenu(ItemCollection items, int nNow, Action<int> pick)
    {
        items.Clear();
        foreach(int step in Steps)
        {
            // Tag carries the step value, which the shared click handler reads back from the
            // clicked item.
            MenuItem item = new MenuItem { Header = step + "%", IsCheckable = true, IsChecked = step == nNow, Tag = step };

            // This only shows the gesture text beside the item; no key binding is made here.
            if(step == 100) item.InputGestureText = "Ctrl+0";
            item.Click += (s, args) => pick((int)((MenuItem)s).Tag);

            items.Add(item);
        }
    }

    private readonly Slider m_slider;
    private readonly Button m_percent;
    public event Action<int>? Changed;
    /// <summary>
    /// This is true only inside Show, so a value set there does not come back as a Changed event.
    /// </summary>
    private bool m_bSetting;

    public ZoomBar(int nMinimum, int nMaximum)
    {
        Orientation = Orientation.Horizontal;
        VerticalAlignment = VerticalAlignment.Center;

        Button minusButton = MakeButton("−", (s, e) => Step(-1));

        Slider slider = new Slider
        {
            Minimum = nMinimum,
            Maximum = nMaximum,
            Value = 100,
            Width = 110,
            SmallChange = 10,
            LargeChange = 10,
            TickFrequency = 10,
            IsSnapToTickEnabled = true,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(4, 0, 4, 0)
        };
        m_slider = slider;
        // This runs on every slider change, including those from Show, so the caption always
        // follows the slider.
        m_slider.ValueChanged += (s, e) =>
        {
            UpdatePercent();
            if(!m_bSetting) Changed?.Invoke(Value);
        };

        Button plusButton = MakeButton("+", (s, e) => Step(1));

        m_percent = MakeButton("100%", (s, e) => Value = 100);
        m_percent.MinWidth = 52;

        Children.Add(minusButton);
        Children.Add(m_slider);
        Children.Add(plusButton);
        Children.Add(m_percent);

        SetTexts();
    }

    public void SetTexts()
    {
        string strName = FileAuthorityDesigner.Core.AccessKeyText.Strip(
            FileAuthorityDesigner.Lib.Messages.Message(11027));
        AutomationProperties.SetName(m_slider, strName);
        m_slider.ToolTip = strName + " (Ctrl+" + FileAuthorityDesigner.Lib.Messages.Message(11028) + ")";
        AutomationProperties.SetName(m_percent, FileAuthorityDesigner.Lib.Messages.Message(11029));
        m_percent.ToolTip = FileAuthorityDesigner.Lib.Messages.Message(11029);
        // Children[0] and Children[2] are the − and + buttons, by the order of the Children.Add
        // calls above.
        AutomationProperties.SetName(Children[0], strName + " −");
        AutomationProperties.SetName(Children[2], strName + " +");
    }

    /// <summary>The current percent.</summary>
    public int Value
    {
        get => (int)Math.Round(m_slider.Value);
        // The value is clamped to the slider's range, e.g. 210 becomes 200, so + at the maximum
        // changes nothing and raises no event.
        set => m_slider.Value = Math.Max(m_slider.Minimum, Math.Min(m_slider.Maximum, value));
    }

    /// <summary>Shows a percent without firing Changed.</summary>
    public void Show(int nPercent)
    {
        m_bSetting = true;
        try
        {
            Value = nPercent;
            // This refreshes the caption even when the value was unchanged and ValueChanged did
            // not fire.
            UpdatePercent();
        }
        finally
        {
            // This clears the guard even if setting the value throws, so later changes still raise
            // Changed.
            m_bSetting = false;
        }
    }

    private void Step(int nDirection)
    {
        // The rounded current value moves by ±10, and the Value setter then clamps it to the
        // range.
        Value += nDirection * 10;
    }

    private void UpdatePercent()
    {
        m_percent.Content = Value + "%";
    }

    private static Button MakeButton(string strText, RoutedEventHandler click)
    {
        Button button = new Button
        {
            Content = strText,
            Padding = new Thickness(6, 0, 6, 0),
            MinWidth = 28,
            VerticalAlignment = VerticalAlignment.Center,
            Focusable = true
        };
        button.Click += click;
        return button;
    }
}
