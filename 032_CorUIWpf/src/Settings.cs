/*
 * Declares an internal settings class whose constructor and two settings-event-shaped private
 * methods all have empty bodies.
 */
using System.CodeDom.Compiler;
using System.Configuration;
using System.Runtime.CompilerServices;
using System.Windows;

namespace CorUI.Wpf
{
	internal sealed class Settings {

		public Settings() {}

		private void SettingChangingEventHandler(object sender, global::System.Configuration.SettingChangingEventArgs e) {}

		private void SettingsSavingEventHandler(object sender, global::System.ComponentModel.CancelEventArgs e) {}
	}
}
