/*
 * Keeps each PasswordBox under a parent in sync, in both directions, with the
 * EncryptedPropertyModel set as its DataContext. Binding subscribes to typing, copies the model's
 * current value into the box and listens for later Value changes. Unbinding removes only the
 * typing handler.
 */
namespace Garvovex.Connectors.SDK.Common.Windows
{
    using System.Windows;
    using System.Windows.Controls;

    using Garvovex.Connectors.SDK.Common.Windows.Models;

    /// <summary>
    /// Helper class for binding secure properties to SDK Dialog's PasswordBox element.
    /// <para>Actual binding, is bound to a non-encrypted property that is set once the user clicks OK.</para>
    /// <para>This allows properties that should not be decrypted (cancel button pressed), to maintain the State in QVX.</para>
    /// </summary>
    public class EncryptedPropertyBindingHelper
    {
        public static void BindEncryptedProperties(DependencyObject parentObject)
        {
            HookEvents(parentObject);
        }

        public static void UnBindEncryptedProperties(DependencyObject parentObject)
        {
            HookEvents(parentObject, true);
        }

        /// <summary>
        /// The unhook flag lets binding and unbinding share one tree walk, and a null parent does
        /// nothing.
        /// </summary>
        private static void HookEvents(DependencyObject parentObject, bool unhook = false)
        {
            if (parentObject == null)
            {
                return;
            }

            foreach (var passwordBox in WindowsVisualTreeHelper.GetChildren<PasswordBox>(parentObject, true))
            {
                if (unhook)
                {
                    passwordBox.PasswordChanged -= passwordBox_PasswordChanged;
                    continue;
                }

                // This subscribes before SetPassword, so the initial copy also raises
                // PasswordChanged. The handler then finds the box and the model equal and writes
                // nothing.
                passwordBox.PasswordChanged += passwordBox_PasswordChanged;

                var property = passwordBox.DataContext as EncryptedPropertyModel;
                SetPassword(passwordBox, property);

                if (property == null)
                {
                    continue;
                }

                // The closure captures this box, so a later change to the model's Value is pushed
                // back into the same box.
                property.PropertyChanged += (sender, e) =>
                    {
                        if (e.PropertyName == "Value")
                        {
                            var currentProperty = sender as EncryptedPropertyModel;
                            SetPassword(passwordBox, currentProperty);
                        }
                    };
            }
        }


        private static void SetPassword(PasswordBox passwordBox, EncryptedPropertyModel property)
        {
            // A null Value leaves the box unchanged. The DataContext check skips a box that is no
            // longer bound to this model, for example after the captured box was given a different
            // DataContext.
            if (property != null && property.Value != null && passwordBox.DataContext == property)
            {
                passwordBox.Password = property.Value;
            }
        }

        private static void passwordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            PasswordBox passwordBox = sender as PasswordBox;
            if (passwordBox == null)
            {
                return;
            }

            EncryptedPropertyModel property = passwordBox.DataContext as EncryptedPropertyModel;
            if (property != null && passwordBox.Password != property.Value)
            {
                property.SetValueWithoutPropertyChange(passwordBox.Password);
            }
        }
    }
}
