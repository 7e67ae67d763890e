// Stand-in for Extended.Wpf.Toolkit, which NuGet does not serve: only the DateTimePicker and the
// MessageBox that multi_gw_control calls, under the toolkit's XAML namespace.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit")]

namespace Xceed.Wpf.Toolkit
{
    /// <summary>
    /// A box where a date is typed or set. Value and Text are kept in step; Text is null while no
    /// date is set.
    /// </summary>
    public class DateTimePicker : UserControl
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(DateTime?), typeof(DateTimePicker),
            new PropertyMetadata(null, OnValueChanged));

        public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text", typeof(string), typeof(DateTimePicker),
            new PropertyMetadata(null, OnTextChanged));

        private readonly TextBox box = new TextBox();

        public DateTimePicker()
        {
            Content = box;
            box.LostFocus += (s, e) => Text = box.Text;
        }

        public DateTime? Value
        {
            get { return (DateTime?)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            DateTimePicker picker = (DateTimePicker)d;
            picker.Text = picker.Value?.ToString();
            picker.box.Text = picker.Text ?? "";
        }

        private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            DateTimePicker picker = (DateTimePicker)d;
            DateTime date;
            picker.Value = DateTime.TryParse(picker.Text, out date) ? date : (DateTime?)null;
            if (picker.Value == null)
                picker.Text = null;
        }
    }

    public static class MessageBox
    {
        public static MessageBoxResult Show(Window owner, string messageText, string caption, MessageBoxButton button, MessageBoxImage icon)
        {
            return System.Windows.MessageBox.Show(owner, messageText, caption, button, icon);
        }
    }
}
