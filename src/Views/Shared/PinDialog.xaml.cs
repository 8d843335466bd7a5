using System.Linq;
using System.Windows;
using MivaVel.Services;

namespace MivaVel.Views.Shared
{
    /// <summary>
    /// Modal prompt for the developer PIN; the entered text is checked only by DeveloperPin.
    /// </summary>
    public partial class PinDialog : Window
    {
        private PinDialog(string title, string message)
        {
            InitializeComponent();
            Title = title;
            MessageText.Text = message;
            // The active window (the configurator) owns the prompt, so it opens above it.
            Owner = Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive);
            OkButton.Click += (_, _) => DialogResult = true;
            Loaded += (_, _) => PinBox.Focus();
        }

        /// <summary>
        /// Shows the prompt and returns true only when it is confirmed with the developer PIN;
        /// cancelling or closing it gives false.
        /// </summary>
        public static bool ShowAndValidate(string title, string message)
        {
            var dialog = new PinDialog(title, message);
            return dialog.ShowDialog() == true && DeveloperPin.Validate(dialog.PinBox.Password);
        }
    }
}
