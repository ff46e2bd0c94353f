namespace IOMux.Properties {
	
	
	[global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "10.0.0.0")]
	internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
		
		private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
		
		public static Settings Default {
			get {
				return defaultInstance;
			}
		}
		
		[global::System.Configuration.UserScopedSettingAttribute()]
		[global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
		[global::System.Configuration.DefaultSettingValueAttribute("175,50,1300,740")]
		public global::System.Windows.Rect WindowPosition {
			get {
				return ((global::System.Windows.Rect)(this["WindowPosition"]));
			}
			set {
				this["WindowPosition"] = value;
			}
		}
		
		[global::System.Configuration.UserScopedSettingAttribute()]
		[global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
		[global::System.Configuration.DefaultSettingValueAttribute("375")]
		public global::System.Windows.GridLength SplitterPosition {
			get {
				return ((global::System.Windows.GridLength)(this["SplitterPosition"]));
			}
			set {
				this["SplitterPosition"] = value;
			}
		}
		
		[global::System.Configuration.UserScopedSettingAttribute()]
		[global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
		[global::System.Configuration.DefaultSettingValueAttribute("Comments")]
		public global::IOMux.DataViewMode LastViewMode {
			get {
				return ((global::IOMux.DataViewMode)(this["LastViewMode"]));
			}
			set {
				this["LastViewMode"] = value;
			}
		}
		
		[global::System.Configuration.UserScopedSettingAttribute()]
		[global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
		[global::System.Configuration.DefaultSettingValueAttribute("True")]
		public bool AutoUpdate {
			get {
				return ((bool)(this["AutoUpdate"]));
			}
			set {
				this["AutoUpdate"] = value;
			}
		}
		
		[global::System.Configuration.UserScopedSettingAttribute()]
		[global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
		[global::System.Configuration.DefaultSettingValueAttribute("FullComments")]
		public global::IOMux.CodeStyles LastCodeStyle {
			get {
				return ((global::IOMux.CodeStyles)(this["LastCodeStyle"]));
			}
			set {
				this["LastCodeStyle"] = value;
			}
		}
		
		[global::System.Configuration.UserScopedSettingAttribute()]
		[global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
		[global::System.Configuration.DefaultSettingValueAttribute("./")]
		public string CodeGenRoot {
			get {
				return ((string)(this["CodeGenRoot"]));
			}
			set {
				this["CodeGenRoot"] = value;
			}
		}
	}
}

namespace IOMux.Properties {
	
	
	internal sealed partial class Settings {
		
		public Settings() {
		}
		
		private void SettingChangingEventHandler(object sender, global::System.Configuration.SettingChangingEventArgs e) {

		}
		
		private void SettingsSavingEventHandler(object sender, global::System.ComponentModel.CancelEventArgs e) {
		}
	}
}
