/*
 * Defines the XML-serializable model of a pin mux design in two layouts. The current layout is
 * PinMuxDesign with flat SignalDesign, RegisterDesign and PowerSetting lists. The older layout is
 * OldPinMuxDesign, which adds Peripheral groups, AltMode data and registers stored as plain
 * numbers. Both roots serialize under the same element name, PinMuxDesign. Header setters raise
 * PropertyChanged so bound views refresh, and ToString builds an identifier from the chip, board
 * and version fields.
 */
using System;
using System.ComponentModel;
using System.Xml.Serialization;

namespace IOMux {
	#region 2012-10-23 (IP Rev. 3.4.x)
	/// <summary>
	/// With no name given, the root element takes the class name, PinMuxDesign, which is the same
	/// name OldPinMuxDesign declares explicitly.
	/// </summary>
	[XmlRoot]
	public class PinMuxDesign : INotifyPropertyChanged {
		[XmlElement]
		public string ToolVersion { get; set; }

		/// <summary>
		/// String fields start empty rather than null, so an element missing from the XML leaves ""
		/// in place and ToString and the null checks still work.
		/// </summary>
		private string _Chip = string.Empty;
		[XmlElement]
		public string Chip {
			get { return _Chip; }
			set {
				_Chip = value;
				OnPropertyChanged("Chip");
			}
		}

		private string _Package = string.Empty;
		[XmlElement]
		public string Package {
			get { return _Package; }
			set {
				_Package = value;
				OnPropertyChanged("Package");
			}
		}

		private string _Board = string.Empty;
		[XmlElement]
		public string Board {
			get { return _Board; }
			set {
				_Board = value;
				OnPropertyChanged("Board");
			}
		}

		private string _BoardRevision = string.Empty;
		[XmlElement]
		public string BoardRevision {
			get { return _BoardRevision; }
			set {
				_BoardRevision = value;
				OnPropertyChanged("BoardRevision");
			}
		}

		private string _Version = string.Empty;
		[XmlElement]
		public string Version {
			get { return _Version; }
			set {
				_Version = value;
				OnPropertyChanged("Version");
			}
		}

		private string _Company = string.Empty;
		[XmlElement]
		public string Company {
			get { return _Company; }
			set {
				_Company = value;
				OnPropertyChanged("Company");
			}
		}

		private string _Contact = string.Empty;
		[XmlElement]
		public string Contact {
			get { return _Contact; }
			set {
				_Contact = value;
				OnPropertyChanged("Contact");
			}
		}

		private string _ContactEmail = string.Empty;
		[XmlElement]
		public string ContactEmail {
			get { return _ContactEmail; }
			set {
				_ContactEmail = value;
				OnPropertyChanged("ContactEmail");
			}
		}

		private string _Copyright = "/*\n * Copyright (C) 2012, [Your Company Here] All Rights Reserved.\n * IT IS EXPECTED THAT THIS TEXT BE REPLACED WITH THE BOARD SOFTWARE\n * PROVIDER'S COPYRIGHT INFORMATION. THIS TEXT WILL BE DISPLAYED AT \n * THE TOP OF ALL SOURCE FILES GENERATED FOR THIS BOARD DESIGN.\n*/\n";
		[XmlElement]
		public string Copyright {
			get { return _Copyright; }
			set {
				_Copyright = value;
				OnPropertyChanged("Copyright");
			}
		}

		private string _Description = string.Empty;
		[XmlElement]
		public string Description {
			get { return _Description; }
			set {
				_Description = value;
				OnPropertyChanged("Description");
			}
		}

		/// <summary>
		/// A named XmlElement on an array writes each item as a repeated SignalDesign child with no
		/// wrapper element; the array stays null when the XML has none.
		/// </summary>
		[XmlElement("SignalDesign")]
		public SignalDesign[] SignalDesigns { get; set; }

		/// <summary>
		/// The element name VoltageSetting differs from the property name, so XML files use
		/// VoltageSetting.
		/// </summary>
		[XmlElement("VoltageSetting")]
		public PowerSetting[] PowerSettings { get; set; }

		public event PropertyChangedEventHandler PropertyChanged;
		/// <summary>
		/// Copying the delegate to a local first means an unsubscribe between the null check and
		/// the call cannot cause a NullReferenceException.
		/// </summary>
		protected void OnPropertyChanged(string name) {
			PropertyChangedEventHandler handler = PropertyChanged;
			if(handler != null) {
				handler(this, new PropertyChangedEventArgs(name));
			}
		}

		/// <summary>
		/// Only spaces are removed, and Chip and Package are always joined even when empty. For
		/// example, Chip "C", Package "P", Board "Dev Kit", BoardRevision "", Version "1 2" gives
		/// "C_P_DevKit_r12".
		/// </summary>
		public override string ToString() {
			string s = Chip + "_" + Package;
			if(!string.IsNullOrEmpty(Board)) {
				s += string.Format("_{0}", Board.Replace(" ", ""));
			}
			if(!string.IsNullOrEmpty(BoardRevision)) {
				s += string.Format("_{0}", BoardRevision.Replace(" ", ""));
			}
			if(!string.IsNullOrEmpty(Version)) {
				s += string.Format("_r{0}", Version.Replace(" ", ""));
			}

			return s;
		}
	}

	/// <summary>
	/// Unlike OldSignalDesign, Comment is stored as a child element and there is no AltMode.
	/// </summary>
	public class SignalDesign {
		[XmlAttribute]
		public string Name { get; set; }
		[XmlAttribute]
		public string Alias { get; set; }
		[XmlAttribute]
		public string NativeInstance { get; set; }
		[XmlAttribute]
		public string Instance { get; set; }
		[XmlAttribute]
		public string InstanceAlias { get; set; }
		[XmlAttribute]
		public bool IsChecked { get; set; }
		[XmlElement]
		public string Comment { get; set; }
		[XmlElement]
		public RouteInfo Routing { get; set; }
		[XmlElement("Register")]
		public RegisterDesign[] Registers { get; set; }
	}

	public class RegisterDesign {
		/// <summary>
		/// XmlSerializer needs this parameterless constructor to create instances while reading.
		/// </summary>
		public RegisterDesign() {

		}
		public RegisterDesign(string name, string address, string value) {
			Name = name;
			Address = address;
			ValueStr = value;
		}

		[XmlAttribute]
		public string Name { get; set; }
		[XmlAttribute]
		public string Address { get; set; }
		/// <summary>
		/// The getter writes Value as 0x plus eight uppercase hex digits, so 26 becomes
		/// "0x0000001A". The setter strips only a lowercase "0x" prefix and parses the rest as hex,
		/// so "0x1A" and "1a" both give 26. A null string throws, and more than 32 bits of digits
		/// overflow uint.Parse.
		/// </summary>
		[XmlAttribute("Value")]
		public string ValueStr {
			get {
				return string.Format("0x{0:X8}", Value);
			}
			set {
				Value = value.StartsWith("0x") ? uint.Parse(value.Substring(2), System.Globalization.NumberStyles.HexNumber) : uint.Parse(value, System.Globalization.NumberStyles.HexNumber);
			}
		}

		/// <summary>
		/// Value itself is ignored by XML, so it round-trips only through the hex Value attribute
		/// produced by ValueStr.
		/// </summary>
		[XmlIgnore]
		public uint Value { get; set; }
	}

	public class PowerSetting : INotifyPropertyChanged {
		public PowerSetting() {

		}

		public PowerSetting(string name, double voltage) {
			Name = name;
			Voltage = voltage;
		}

		[XmlAttribute]
		public string Name { get; set; }

		/// <summary>
		/// Only Voltage raises PropertyChanged; changing Name notifies nothing.
		/// </summary>
		private double _Voltage;
		[XmlAttribute]
		public double Voltage {
			get { return _Voltage; }
			set {
				_Voltage = value;
				OnPropertyChanged("Voltage");
			}
		}

		/// <summary>
		/// A linear scan returns the first setting whose Name matches key exactly, with ordinal and
		/// case-sensitive comparison. When nothing matches it returns 0.0, which cannot be told
		/// apart from a real 0 V setting. A null array throws.
		/// </summary>
		public static double GetVoltage(PowerSetting[] settings, string key) {

			foreach(var ps in settings) {
				if(ps.Name == key) {
					return ps.Voltage;
				}
			}

			return 0.0;
		}

		public event PropertyChangedEventHandler PropertyChanged;
		protected void OnPropertyChanged(string name) {
			PropertyChangedEventHandler handler = PropertyChanged;
			if(handler != null) {
				handler(this, new PropertyChangedEventArgs(name));
			}
		}

		/// <summary>
		/// F3 gives three decimals, so Name "A" with Voltage 1.8 shows as "A: 1.800".
		/// </summary>
		public override string ToString() {
			return string.Format("{0}: {1:F3}", this.Name, this.Voltage);
		}
	}
	#endregion

	#region 2012-06-12 (IP Rev. 3.3.0)
	/// <summary>
	/// The root name is set explicitly to PinMuxDesign, so this type reads XML that shares its root
	/// element with the current layout.
	/// </summary>
	[XmlRoot("PinMuxDesign")]
	public class OldPinMuxDesign : INotifyPropertyChanged {
		[XmlElement]
		public string ToolVersion { get; set; }

		private string _Chip = string.Empty;
		[XmlElement]
		public string Chip {
			get { return _Chip; }
			set {
				_Chip = value;
				OnPropertyChanged("Chip");
			}
		}

		private string _Board = string.Empty;
		[XmlElement]
		public string Board {
			get { return _Board; }
			set {
				_Board = value;
				OnPropertyChanged("Board");
			}
		}

		private string _BoardRevision = string.Empty;
		[XmlElement]
		public string BoardRevision {
			get { return _BoardRevision; }
			set {
				_BoardRevision = value;
				OnPropertyChanged("BoardRevision");
			}
		}

		private string _Version = string.Empty;
		[XmlElement]
		public string Version {
			get { return _Version; }
			set {
				_Version = value;
				OnPropertyChanged("Version");
			}
		}

		private string _Company = string.Empty;
		[XmlElement]
		public string Company {
			get { return _Company; }
			set {
				_Company = value;
				OnPropertyChanged("Company");
			}
		}

		private string _Contact = string.Empty;
		[XmlElement]
		public string Contact {
			get { return _Contact; }
			set {
				_Contact = value;
				OnPropertyChanged("Contact");
			}
		}

		private string _ContactEmail = string.Empty;
		[XmlElement]
		public string ContactEmail {
			get { return _ContactEmail; }
			set {
				_ContactEmail = value;
				OnPropertyChanged("ContactEmail");
			}
		}

		private string _Copyright = "/*\n * Copyright (C) 2012, [Your Company Here] All Rights Reserved.\n * IT IS EXPECTED THAT THIS TEXT BE REPLACED WITH THE BOARD SOFTWARE\n * PROVIDER'S COPYRIGHT INFORMATION. THIS TEXT WILL BE DISPLAYED AT \n * THE TOP OF ALL SOURCE FILES GENERATED FOR THIS BOARD DESIGN.\n*/\n";
		[XmlElement]
		public string Copyright {
			get { return _Copyright; }
			set {
				_Copyright = value;
				OnPropertyChanged("Copyright");
			}
		}

		private string _Description = string.Empty;
		[XmlElement]
		public string Description {
			get { return _Description; }
			set {
				_Description = value;
				OnPropertyChanged("Description");
			}
		}

		/// <summary>
		/// Signal designs can appear both nested under each Peripheral and at top level in
		/// SignalDesigns.
		/// </summary>
		[XmlElement("Peripheral")]
		public PeripheralDesign[] Peripherals { get; set; }

		[XmlElement("SignalDesign")]
		public OldSignalDesign[] SignalDesigns { get; set; }

		[XmlElement("VoltageSetting")]
		public PowerSetting[] PowerSettings { get; set; }

		public event PropertyChangedEventHandler PropertyChanged;
		protected void OnPropertyChanged(string name) {
			PropertyChangedEventHandler handler = PropertyChanged;
			if(handler != null) {
				handler(this, new PropertyChangedEventArgs(name));
			}
		}

		/// <summary>
		/// Unlike the current layout, the identifier has no Package part: it starts from Chip
		/// alone, then adds the board, revision and "_r" version parts the same way.
		/// </summary>
		public override string ToString() {
			string s = Chip;
			if(!string.IsNullOrEmpty(Board)) {
				s += string.Format("_{0}", Board.Replace(" ", ""));
			}
			if(!string.IsNullOrEmpty(BoardRevision)) {
				s += string.Format("_{0}", BoardRevision.Replace(" ", ""));
			}
			if(!string.IsNullOrEmpty(Version)) {
				s += string.Format("_r{0}", Version.Replace(" ", ""));
			}

			return s;
		}
	}

	public class PeripheralDesign {
		[XmlAttribute]
		public string Name { get; set; }
		[XmlAttribute]
		public string Alias { get; set; }
		[XmlAttribute]
		public bool IsExcluded { get; set; }
		[XmlElement("SignalDesign")]
		public OldSignalDesign[] SignalDesigns { get; set; }
	}

	public class OldSignalDesign {
		[XmlAttribute]
		public string Name { get; set; }
		[XmlAttribute]
		public string Alias { get; set; }
		[XmlAttribute]
		public string NativeInstance { get; set; }
		[XmlAttribute]
		public string Instance { get; set; }
		[XmlAttribute]
		public string InstanceAlias { get; set; }
		[XmlAttribute]
		public bool IsChecked { get; set; }
		[XmlElement]
		public RouteInfo Routing { get; set; }
		[XmlElement("AltMode")]
		public AltMode AltMode { get; set; }
		[XmlElement("Register")]
		public OldRegisterDesign[] Registers { get; set; }
	}

	/// <summary>
	/// This is the reverse of RegisterDesign: the numeric Value is the XML attribute and ValueStr
	/// is ignored, and there is no Address.
	/// </summary>
	public class OldRegisterDesign {
		public OldRegisterDesign() {

		}
		public OldRegisterDesign(string name, uint value) {
			Name = name;
			Value = value;
		}

		[XmlAttribute]
		public string Name { get; set; }
		[XmlIgnore]
		public string ValueStr {
			get {
				return string.Format("0x{0:X8}", Value);
			}
			set {
				Value = value.StartsWith("0x") ? uint.Parse(value.Substring(2), System.Globalization.NumberStyles.HexNumber) : uint.Parse(value, System.Globalization.NumberStyles.HexNumber);
			}
		}

		/// <summary>
		/// Stored as a decimal number in the XML, not in hex.
		/// </summary>
		[XmlAttribute]
		public uint Value { get; set; }
	}
	#endregion

	/// <summary>
	/// Describes one selectable function of a ball, holding its ball, power group, instance, port
	/// and input-select register, all as XML attributes; OldSignalDesign references it.
	/// </summary>
	public class AltMode {
		public AltMode() {

		}
		/// <summary>
		/// Comment is set to "" here, while PortAlias is left null; the parameterless constructor
		/// leaves every field null.
		/// </summary>
		public AltMode(string name, string ballNumber, string ballName, string powerGroup,
			string instance, string port, string inputSelectRegister) {
			Name = name;
			BallNumber = ballNumber;
			BallName = ballName;
			PowerGroup = powerGroup;
			Instance = instance;
			Port = port;
			InputSelectRegister = inputSelectRegister;
			Comment = string.Empty;
		}
		[XmlAttribute]
		public string Name { get; set; }
		[XmlAttribute]
		public string BallNumber { get; set; }
		[XmlAttribute]
		public string BallName { get; set; }
		[XmlAttribute]
		public string PowerGroup { get; set; }
		[XmlAttribute]
		public string Instance { get; set; }
		[XmlAttribute]
		public string Port { get; set; }
		[XmlAttribute]
		public string PortAlias { get; set; }
		[XmlAttribute]
		public string InputSelectRegister { get; set; }
		[XmlAttribute]
		public string Comment { get; set; }

		/// <summary>
		/// With a Name, Name "X", BallName "B" and BallNumber "7" gives "X - B (7)"; without one it
		/// gives "B (7)".
		/// </summary>
		public override string ToString() {
			// For showing alt-modes in a list
			if(string.IsNullOrEmpty(this.Name)) {
				return string.Format("{0} ({1})", this.BallName, this.BallNumber);
			}

			return string.Format("{0} - {1} ({2})", this.Name, this.BallName, this.BallNumber);
		}
	}
}
