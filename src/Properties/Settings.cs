using System;
using System.Security.Cryptography;
using System.Text;

namespace SellerSign.Properties {

    internal sealed partial class Settings {

        public Settings() {
            this.SettingsSaving += this.SettingsSavingEventHandler;
        }

        private void SettingsSavingEventHandler(object sender, System.ComponentModel.CancelEventArgs e) {
            // Mono saves a setting that still holds its default value as empty: give each one its value again.
            foreach (System.Configuration.SettingsPropertyValue value in this.PropertyValues) {
                value.PropertyValue = value.PropertyValue;
            }
        }

        // The login and certificate passwords are kept protected for the current user (DPAPI), not as plain text.
        private static bool IsProtected(string propertyName) {
            return propertyName == "Pwd" || propertyName == "CertPwd";
        }

        public override object this[string propertyName] {
            get {
                object value = base[propertyName];
                if (!IsProtected(propertyName) || string.IsNullOrEmpty(value as string)) return value;
                try {
                    return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String((string)value), null, DataProtectionScope.CurrentUser));
                }
                catch (Exception) {
                    return value; // saved as plain text before it was protected
                }
            }
            set {
                string text = value as string;
                if (IsProtected(propertyName) && !string.IsNullOrEmpty(text))
                    value = Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(text), null, DataProtectionScope.CurrentUser));
                base[propertyName] = value;
            }
        }
    }
}
