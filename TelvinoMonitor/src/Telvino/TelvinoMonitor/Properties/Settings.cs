using System.Configuration;

namespace Quasavia.Telvino.TelvinoMonitor.Properties
{
    internal sealed class Settings {
        
        /// <summary>
        /// The change and save handlers are empty, so setting changes and saves go through
        /// unaltered.
        /// </summary>
        public Settings() {
        }
        
        private void SettingChangingEventHandler(object sender, SettingChangingEventArgs e) {
        }
        
        private void SettingsSavingEventHandler(object sender, System.ComponentModel.CancelEventArgs e) {
        }
   }
}
