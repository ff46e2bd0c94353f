/*
 * Maps a chip description XML document onto nested classes for XmlSerializer, then builds a
 * register model and a ball table on top of it. After deserialization, LinkPadsAndRegisters must
 * run so that every PadNet has Parent set. The lazy PadNet properties, the Register and Field
 * constructors and the ball table all go back through Parent or the chip to resolve string
 * references by id or name. Registers builds Register objects from the four raw register lists;
 * each Register builds its Fields, and each Field builds its selectable Values. A register's
 * number is split into its fields' values and packed back from them, and most derived lists are
 * computed on first read and then cached without ever being reset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using System.Data;
using System.ComponentModel;
using System.Reflection;

namespace EVDERIA
{
    #region IOMux Data models (mapped to XML)
    /// <summary>
    /// Root of the deserialized document: XmlSerializer fills the element lists, and the XmlIgnore
    /// members further down derive from them.
    /// </summary>
    [XmlRoot(ElementName = "chip")]
    public class ChipModel
    {
        /// <summary>
        /// Access modes for fields and registers; with no XmlEnum names, the XML text must match
        /// the member names exactly.
        /// </summary>
        public enum Access
        {
            /// <summary>
            /// Zero, so an unset Access reads as Undefined; PadFieldRef uses this to mean "take the
            /// access from the pad field declaration".
            /// </summary>
            Undefined = 0,
            RW = 1,
            RO = 2,
            ROZ = 3
        }

        /// <summary>
        /// Visibility tag; signal audiences are checked against Customer in CustomerModes, and
        /// input select register audiences in Registers.
        /// </summary>
        public enum Audience
        {
            [XmlEnum("customer")]
            Customer,
            [XmlEnum("internal")]
            Internal,
            [XmlEnum("sony")]
            Sony
        }

        /// <summary>
        /// Package layout read from connectionType: "pin" maps to Peripheral, where pins are
        /// numbered around the edge, and "ball" maps to Grid, where balls are named by row letters
        /// followed by a column number.
        /// </summary>
        public enum PinTypes
        {
            [XmlEnum("pin")]
            Peripheral,

            [XmlEnum("ball")]
            Grid
        }

        #region XML Mapped Objects

        /// <summary>
        /// Wrapper for the instances element; each instance child becomes one Instance.
        /// </summary>
        public class InstanceListT
        {
            [XmlElement(ElementName = "instance")]
            public List<Instance> Instances { get; set; }
        }

        public class Instance
        {
            [XmlAttribute(AttributeName = "name", DataType = "ID")]
            public string Name { get; set; }

            [XmlAttribute(AttributeName = "longName")]
            public string LongName { get; set; }

            [XmlAttribute(AttributeName = "audience")]
            public Audience Audience { get; set; }

            [XmlElement(ElementName = "alias")]
            public List<string> Aliases { get; set; }

            [XmlElement(ElementName = "signal")]
            public List<Signal> Signals { get; set; }

            /// <summary>
            /// XmlSerializer calls this constructor before applying attributes, so an instance
            /// without an audience attribute stays Customer, and the lists start empty rather than
            /// null.
            /// </summary>
            public Instance()
            {
                Audience = Audience.Customer;
                Aliases = new List<string>();
                Signals = new List<Signal>();
            }

            public Instance(string name) : this()
            {
                Name = name;
            }
        }

        /// <summary>
        /// A named signal of an instance; GetSignal and GetInstanceFromSignal find it by Name
        /// across all instances.
        /// </summary>
        public class Signal
        {
            [XmlAttribute(AttributeName = "name", DataType = "ID")]
            public string Name { get; set; }

            [XmlAttribute(AttributeName = "direction")]
            public string Direction { get; set; }

            [XmlAttribute(AttributeName = "audience")]
            public Audience Audience { get; set; }

            [XmlAttribute(AttributeName = "padNetRef")]
            public string PadNetRef { get; set; }

            [XmlElement(ElementName = "alias")]
            public List<string> Aliases { get; set; }

            [XmlElement(ElementName = "description")]
            public string Description { get; set; }

            [XmlElement(ElementName = "modeRef")]
            public List<ReferenceT> ModeRefs { get; set; }

            /// <summary>
            /// Same defaults as Instance: a missing audience attribute leaves the signal Customer,
            /// which CustomerModes then keeps.
            /// </summary>
            public Signal()
            {
                Audience = Audience.Customer;
                Aliases = new List<string>();
                ModeRefs = new List<ReferenceT>();
            }
        }

        public class PadNetListT
        {
            [XmlElement(ElementName = "padNet")]
            public List<PadNet> PadNets { get; set; }
        }

        /// <summary>
        /// A pad with its modes. The XmlIgnore properties resolve references lazily through Parent,
        /// which only LinkPadsAndRegisters sets, so none of them can be read before that call.
        /// </summary>
        public class PadNet
        {
            #region private members
            /// <summary>
            /// Caches for the lazy properties below; once filled they are never reset, so later
            /// changes to the chip are not reflected.
            /// </summary>
            private PowerGroup _PowerGroup = null;
            private List<PackageData.Connection> _Connections = null;
            private List<Signal> _Signals = null;
            private List<Register> _Registers = null;
            #endregion

            public PadNet()
            {
                Audience = Audience.Customer;
                SupplyRail = false;
            }

            #region XML @Attributes
            [XmlAttribute(AttributeName = "id", DataType = "ID")]
            public string Id { get; set; }

            [XmlAttribute(AttributeName = "name")]
            public string Name { get; set; }

            [XmlAttribute(AttributeName = "signalRef", DataType = "IDREF")]
            public string SignalRef { get; set; }

            [XmlAttribute(AttributeName = "powerGroupRef", DataType = "IDREF")]
            public string PowerGroupRef { get; set; }

            [XmlIgnore]
            public PowerGroup PowerGroup
            {
                // Supply rail pads skip the lookup and return null. Otherwise the one power group
                // whose padNetRef list names this Id is found and cached; Single throws when no
                // group, or more than one, lists the pad.
                get 
                {
                    if (_PowerGroup == null && !SupplyRail)
                    {
                        _PowerGroup = Parent.PowerGroupList.PowerGroups.Single(pg => pg.PadNetRefs.Any(p => p.Ref == Id));
                    }
                    return _PowerGroup;
                }
            }

            [XmlAttribute(AttributeName = "supplyRail")]
            public bool SupplyRail { get; set; }

            [XmlAttribute(AttributeName = "audience")]
            public Audience Audience { get; set; }
            #endregion

            [XmlElement(ElementName = "alias")]
            public List<string> Aliases { get; set; }

            [XmlElement(ElementName = "description")]
            public string Description { get; set; }

            [XmlElement(ElementName = "connectionRef")]
            public List<ReferenceT> ConnectionRefs { get; set; }

            /// <summary>
            /// One selectable function of a pad. Id is what MuxFieldModeValue.Ref and AffectedModes
            /// refer to, while Name is matched against ALT{n} labels in the ball table.
            /// </summary>
            public class Mode
            {
                [XmlAttribute(AttributeName = "id")]
                public string Id { get; set; }

                [XmlAttribute(AttributeName = "name")]
                public string Name { get; set; }

                [XmlAttribute(AttributeName = "signalRef", DataType = "IDREF")]
                public string SignalRef { get; set; }

                [XmlAttribute(AttributeName = "inputSelectRegisterRef", DataType = "IDREF")]
                public string InputSelectRegisterRef { get; set; }

                public override string ToString()
                {
                    return Id;
                }
            }

            [XmlElement(ElementName = "mode")]
            public List<Mode> Modes { get; set; }
            
            [XmlIgnore]
            public List<Mode> CustomerModes
            {
                get
                {
                    // Recomputed on every read: keeps the modes whose signal has the Customer
                    // audience, and GetSignal throws if a mode's SignalRef names no signal.
                    return Modes.FindAll(m => Parent.GetSignal(m.SignalRef).Audience == Audience.Customer);
                }
            }

            [XmlIgnore]
            public bool IsMuxed
            {
                // A pad counts as muxed when it has at least one mode of any audience; a null list
                // counts as not muxed.
                get { return Modes != null && Modes.Count != 0; }
            }

            [XmlIgnore]
            public List<PackageData.Connection> Connections
            {
                get 
                {
                    // Built once, from the package selected at first read. Each connectionRef must
                    // match exactly one connection Id there, or Single throws. The order follows
                    // ConnectionRefs, so Connections[0] is the first listed connection, which
                    // ToString and the ball table use.
                    if (_Connections == null)
                    {
                        _Connections = new List<PackageData.Connection>();
                        foreach (var connectionRef in ConnectionRefs)
                        {
                            _Connections.Add(
                                Parent.Package.ConnectionList.Connections.Single(c => c.Id == connectionRef.Ref)
                                );
                        }
                    }
                    return _Connections;
                }
            }

            // Only returns the customer signals
            [XmlIgnore]
            public List<Signal> Signals
            {
                get
                {
                    // With customer modes, this holds one signal per such mode, in mode order;
                    // without any, the pad's own SignalRef signal is the only entry.
                    if (_Signals == null)
                    {
                        _Signals = new List<Signal>();
                        if (CustomerModes != null && CustomerModes.Count > 0)
                        {
                            foreach (var mode in CustomerModes)
                            {
                                _Signals.Add(Parent.GetSignal(mode.SignalRef));
                            }
                        }
                        else
                        {
                            _Signals.Add(Parent.GetSignal(SignalRef));
                        }
                    }
                    return _Signals;
                }
            }

            [XmlIgnore]
            public List<Register> Registers 
            {
                get 
                {
                    if (_Registers == null)
                    {
                        // Reading the chip's Registers builds the whole register list on first
                        // use. Only registers whose AffectedPads include a pad with this Name are
                        // kept; the match is by name, not by object.
                        _Registers = Parent.Registers.FindAll(r => r.AffectedPads.Any(pn => pn.Name == Name));
                    }
                    return _Registers;
                }
            }

            [XmlIgnore]
            public string DefaultAltMode
            { 
                get
                {
                    // An unmuxed pad has no mode to report. For a muxed pad, the mux control
                    // register is found by the name pattern the Register mux constructor builds,
                    // and the MUX_MODE field's Reset gives the value name selected by the
                    // register's reset value.
                    if (!IsMuxed)
                        return null;
                   
                    Register muxReg = Registers.Find(r => r.Name.Contains("MUX_CTL_PAD_" + Name));
                    return muxReg.Fields.Find(f => f.Name == "MUX_MODE").Reset;
                }
            }

            /// <summary>
            /// Set only by LinkPadsAndRegisters; XmlSerializer ignores it.
            /// </summary>
            [XmlIgnore]
            public ChipModel Parent { get; set; }

            public override string ToString()
            {
                // Formats as ball, a dash, then the pad name, taking the ball from the first
                // connection, so the pad needs at least one connection.
                return string.Format("{0}-{1}", Connections[0].Ball, Name);
            }
        }

        /// <summary>
        /// A single ref attribute, used wherever a list of references to ids appears.
        /// </summary>
        public class ReferenceT
        {
            [XmlAttribute(AttributeName = "ref", DataType = "IDREF")]
            public string Ref { get; set; }
        }
        
        public class PowerGroupListT
        {
            [XmlElement(ElementName = "powerGroup")]
            public List<PowerGroup> PowerGroups { get; set; }
        }
        
        /// <summary>
        /// PadNetRefs lists the member pads; PadNet.PowerGroup searches these lists for its own Id.
        /// </summary>
        public class PowerGroup
        {
            [XmlAttribute(AttributeName = "id", DataType = "ID")]
            public string Id { get; set; }

            [XmlAttribute(AttributeName = "name")]
            public string Name { get; set; }

            [XmlAttribute(AttributeName = "signalRef", DataType = "IDREF")]
            public string SignalRef { get; set; }

            [XmlAttribute(AttributeName = "supplyRailRef", DataType = "IDREF")]
            public string SupplyRailRef { get; set; }

            [XmlElement(ElementName = "padNetRef")]
            public List<ReferenceT> PadNetRefs { get; set; }
        }

        /// <summary>
        /// Field layout declarations. The Field constructors look up an entry here by matching a
        /// field ref's Ref to Name, so each name must appear exactly once in its list.
        /// </summary>
        public class RegisterFieldListT
        {
            [XmlElement(ElementName = "muxField")]
            public List<MuxField> MuxFields { get; set; }

            [XmlElement(ElementName = "padField")]
            public List<PadField> PadFields { get; set; }
        }

        /// <summary>
        /// Declared layout of a mux field, with Offset and Width in bits; a MuxFieldRef may
        /// override Width and Description.
        /// </summary>
        public class MuxField
        {
            [XmlAttribute(AttributeName = "name", DataType = "ID")]
            public string Name { get; set; }

            [XmlAttribute(AttributeName = "longName")]
            public string LongName { get; set; }

            [XmlAttribute(AttributeName = "offset")]    
            public uint Offset { get; set; }

            [XmlAttribute(AttributeName = "width")]
            public uint Width { get; set; }

            [XmlAttribute(AttributeName = "access")]
            public Access Access { get; set; }

            [XmlElement(ElementName = "description")]
            public string Description { get; set; }
            
            [XmlElement(ElementName = "muxFieldValue")]
            public List<FieldValue> Values { get; set; }
        }

        /// <summary>
        /// Declared layout of a pad field; a PadFieldRef may override only its Access.
        /// </summary>
        public class PadField
        {
            [XmlAttribute(AttributeName = "name", DataType = "ID")]
            public string Name { get; set; }

            [XmlAttribute(AttributeName = "longName")]
            public string LongName { get; set; }

            [XmlAttribute(AttributeName = "offset")]
            public uint Offset { get; set; }

            [XmlAttribute(AttributeName = "width")]
            public uint Width { get; set; }

            [XmlAttribute(AttributeName = "access")]
            public Access Access { get; set; }

            [XmlElement(ElementName = "description")]
            public string Description { get; set; }

            [XmlElement(ElementName = "padFieldValue")]
            public List<FieldValue> Values { get; set; }
        }

        /// <summary>
        /// A named value a field can take; Value is the raw number held in the field's bits, before
        /// shifting by Offset.
        /// </summary>
        public class FieldValue
        {
            [XmlAttribute(AttributeName = "name")]
            public string Name { get; set; }

            [XmlAttribute(AttributeName = "description")]
            public string Description { get; set; }

            [XmlAttribute(AttributeName = "value")]
            public uint Value { get; set; }
        }

        public class RegisterListT
        {
            [XmlElement(ElementName = "iomuxc")]
            public IomuxRegisters IomuxRegisters { get; set; }
        }

        /// <summary>
        /// Holds the base address and the four raw register lists; every derived Register address
        /// is its own offset plus BaseAddress.
        /// </summary>
        public class IomuxRegisters
        {
            [XmlAttribute("base_address")]
            public string BaseAddressStr { get; set; }
            [XmlIgnore]
            public uint BaseAddress
            {
                get
                {
                    // Parsed as hexadecimal with or without a lowercase 0x prefix: "0x1000" and
                    // "1000" both give 4096. Only the lowercase prefix is removed before parsing.
                    return uint.Parse(BaseAddressStr.StartsWith("0x") ? BaseAddressStr.Substring(2) : BaseAddressStr,
                        System.Globalization.NumberStyles.HexNumber);
                }
            }

            [XmlElement(ElementName = "muxRegister")]
            public List<MuxRegister> MuxRegisters { get; set; }

            [XmlElement(ElementName = "padRegister")]
            public List<PadRegister> PadRegisters { get; set; }

            [XmlElement(ElementName = "groupRegister")]
            public List<GroupRegister> GroupRegisters { get; set; }

            [XmlElement(ElementName = "inputSelectRegister")]
            public List<InputSelectRegister> InputSelectRegisters { get; set; }
        }

        /// <summary>
        /// Raw mux control register for the pad named by padNetRef; its fields come from
        /// MuxFieldRefs.
        /// </summary>
        public class MuxRegister
        {
            [XmlAttribute(AttributeName = "padNetRef", DataType = "IDREF")]
            public string PadNetRef { get; set; }

            [XmlAttribute("address_offset")]
            public string AddressOffsetStr { get; set; }
            [XmlIgnore]
            public uint AddressOffset 
            { 
                // Same hexadecimal parse as BaseAddress, repeated on every read.
                get
                {
                    return uint.Parse(AddressOffsetStr.StartsWith("0x") ? AddressOffsetStr.Substring(2) : AddressOffsetStr,
                        System.Globalization.NumberStyles.HexNumber);  
                } 
            }

            [XmlAttribute(AttributeName = "width")]
            public uint Width { get; set; }

            [XmlAttribute(AttributeName = "access")]
            public Access Access { get; set; }

            [XmlAttribute("reset_value")]
            public string ResetValueStr { get; set; }
            [XmlIgnore]
            public uint ResetValue
            {
                get
                {
                    // The Register constructor copies this into both ResetValue and Value.
                    return uint.Parse(ResetValueStr.StartsWith("0x") ? ResetValueStr.Substring(2) : ResetValueStr,
                        System.Globalization.NumberStyles.HexNumber);
                }
            }

            [XmlElement(ElementName = "muxFieldRef")]
            public List<MuxFieldRef> MuxFieldRefs { get; set; }
        }
        
        /// <summary>
        /// Raw input select register; Registers keeps it only while Audience stays Customer, the
        /// default set here.
        /// </summary>
        public class InputSelectRegister
        {
            public InputSelectRegister()
            {
                Audience = Audience.Customer;
            }

            [XmlAttribute(AttributeName = "name", DataType = "ID")]
            public string Name { get; set; }

            [XmlAttribute("address_offset")]
            public string AddressOffsetStr { get; set; }
            [XmlIgnore]
            public uint AddressOffset
            {
                get
                {
                    return uint.Parse(AddressOffsetStr.StartsWith("0x") ? AddressOffsetStr.Substring(2) : AddressOffsetStr,
                        System.Globalization.NumberStyles.HexNumber);
                }
            }

            [XmlAttribute("width")]
            public uint Width { get; set; }

            [XmlAttribute("access")]
            public Access Access { get; set; }

            [XmlAttribute("reset_value")]
            public string ResetValueStr { get; set; }
            [XmlIgnore]
            public uint ResetValue
            {
                get
                {
                    return uint.Parse(ResetValueStr.StartsWith("0x") ? ResetValueStr.Substring(2) : ResetValueStr,
                        System.Globalization.NumberStyles.HexNumber);
                }
            }

            [XmlAttribute(AttributeName = "audience")]
            public Audience Audience { get; set; }
            
            [XmlElement(ElementName = "muxFieldRef")]
            public List<MuxFieldRef> MuxFieldRefs { get; set; }
        }

        /// <summary>
        /// Raw pad control register for the pad named by padNetRef; its fields come from
        /// PadFieldRefs.
        /// </summary>
        public class PadRegister
        {
            [XmlAttribute(AttributeName = "padNetRef", DataType = "IDREF")]
            public string PadNetRef { get; set; }

            [XmlAttribute("address_offset")]
            public string AddressOffsetStr { get; set; }
            [XmlIgnore]
            public uint AddressOffset
            {
                get
                {
                    return uint.Parse(AddressOffsetStr.StartsWith("0x") ? AddressOffsetStr.Substring(2) : AddressOffsetStr,
                        System.Globalization.NumberStyles.HexNumber);
                }
            }

            [XmlAttribute(AttributeName = "width")]
            public uint Width { get; set; }

            [XmlAttribute(AttributeName = "access")]
            public Access Access { get; set; }

            [XmlAttribute("reset_value")]
            public string ResetValueStr { get; set; }
            [XmlIgnore]
            public uint ResetValue
            {
                get
                {
                    return uint.Parse(ResetValueStr.StartsWith("0x") ? ResetValueStr.Substring(2) : ResetValueStr,
                        System.Globalization.NumberStyles.HexNumber);
                }
            }

            [XmlElement(ElementName = "padFieldRef")]
            public List<PadFieldRef> PadFieldRefs { get; set; }
        }
        
        /// <summary>
        /// Register shared by several pads, which are listed under each PadFieldRef rather than on
        /// the register itself.
        /// </summary>
        public class GroupRegister
        {
            [XmlAttribute(AttributeName = "name", DataType = "ID")]
            public string Name { get; set; }

            [XmlAttribute("address_offset")]
            public string AddressOffsetStr { get; set; }
            [XmlIgnore]
            public uint AddressOffset
            {
                get
                {
                    return uint.Parse(AddressOffsetStr.StartsWith("0x") ? AddressOffsetStr.Substring(2) : AddressOffsetStr,
                        System.Globalization.NumberStyles.HexNumber);
                }
            }

            [XmlAttribute(AttributeName = "group")]
            public string Group { get; set; }

            [XmlAttribute(AttributeName = "width")]
            public uint Width { get; set; }

            [XmlAttribute(AttributeName = "access")]
            public Access Access { get; set; }

            [XmlAttribute("reset_value")]
            public string ResetValueStr { get; set; }
            [XmlIgnore]
            public uint ResetValue
            {
                get
                {
                    return uint.Parse(ResetValueStr.StartsWith("0x") ? ResetValueStr.Substring(2) : ResetValueStr,
                        System.Globalization.NumberStyles.HexNumber);
                }
            }

            [XmlElement(ElementName = "padFieldRef")]
            public List<PadFieldRef> PadFieldRefs { get; set; }
        }

        /// <summary>
        /// Use of a declared mux field inside a register. A Width of zero, the value when the
        /// attribute is absent, means the declared width applies, and an empty description likewise
        /// falls back. A non-empty MuxFieldModeValues list replaces the declared values with one
        /// value per mode.
        /// </summary>
        public class MuxFieldRef
        {
            [XmlAttribute(AttributeName = "ref", DataType = "IDREF")]
            public string Ref { get; set; }

            [XmlAttribute(AttributeName = "description")]
            public string Description { get; set; }

            [XmlAttribute(AttributeName = "width")]
            public uint Width { get; set; }

            [XmlElement(ElementName = "muxFieldModeValue")]
            public List<MuxFieldModeValue> MuxFieldModeValues { get; set; }
        }

        /// <summary>
        /// Pairs a mode Id with the raw field value that selects that mode.
        /// </summary>
        public class MuxFieldModeValue
        {
            [XmlAttribute(AttributeName = "modeRef", DataType = "IDREF")]
            public string Ref { get; set; }

            [XmlAttribute(AttributeName = "value")]
            public uint Value { get; set; }
        }

        public class PadFieldRef
        {
            /// <summary>
            /// Undefined marks an absent access attribute, so the Field pad constructor falls back
            /// to the pad field's declared access.
            /// </summary>
            public PadFieldRef()
            {
                Access = ChipModel.Access.Undefined;
            }

            [XmlAttribute(AttributeName = "ref", DataType = "IDREF")]
            public string Ref { get; set; }

            [XmlAttribute(AttributeName = "access")]
            public Access Access { get; set; }
            
            /// <summary>
            /// "FIXED" and other non-empty group names select which Note the Field pad constructor
            /// writes.
            /// </summary>
            [XmlAttribute(AttributeName = "group")]
            public string Group { get; set; }

            [XmlElement(ElementName = "padNetRef")]
            public List<ReferenceT> PadNetRefs { get; set; }
        }

        public class PackageListT
        {
            [XmlElement(ElementName = "package")]
            public List<PackageData> Packages { get; set; }
        }

        /// <summary>
        /// One package variant: maps connection ids and ball names to pads, and turns ball names
        /// into row and column positions.
        /// </summary>
        public class PackageData
        {
            public class ConnectionListT
            {
                [XmlElement(ElementName = "connection")]
                public List<Connection> Connections { get; set; }
            }

            public class Connection
            {
                [XmlAttribute("id")]
                public string Id { get; set; }
                
                [XmlAttribute("ball")]
                public string Ball { get; set; }
                
                [XmlAttribute("padNetRef")]
                public string PadNetRef { get; set; }
            }

            public PackageData()
            {
                // Without a connectionType attribute, a package is treated as Grid.
                PinType = PinTypes.Grid;
            }
           
            [XmlAttribute(AttributeName = "name", DataType = "ID")]
            public string Name { get; set; }

            [XmlAttribute(AttributeName = "longName")]
            public string LongName { get; set; }
            
            [XmlAttribute(AttributeName = "connectionType")]
            public PinTypes PinType { get; set; }

            /// <summary>
            /// The length attribute gives Rows and the width attribute gives Columns; for
            /// peripheral packages these are the pin counts along each pair of sides that Row and
            /// Column use.
            /// </summary>
            [XmlAttribute(AttributeName = "length")]
            public int Rows { get; set; }
            [XmlAttribute(AttributeName = "width")]
            public int Columns { get; set; }
            [XmlIgnore]
            public int PadCount { get { return Rows * Columns; } }

            [XmlElement(ElementName = "connections")]
            public ConnectionListT ConnectionList { get; set; }
      
            public int RowIndex(string ballNumber)
            {
                // Starting at 1 skips the empty first BallRows entry, so grid rows are 1-based:
                // the row "AB" of ball "AB12" stops at index 22. Peripheral rows are already
                // numbers from Row.
                int index = 1;
                string row = Row(ballNumber);

                if (PinType == PinTypes.Grid)
                {
                    while (BallRows[index] != row)
                        ++index;
                }
                else
                {
                    index = Convert.ToInt32(row);
                }
                return index;
            }

            public string Row(string ballNumber)
            {
                string row = string.Empty;

                if (PinType == PinTypes.Grid)
                {
                    // The empty do-while moves i past each leading letter and one more: for "AB12"
                    // the test fails at '1' with i = 3, so Substring(0, 2) keeps "AB".
                    int i=0;
                    do
                    { }
                    while (char.IsLetter(ballNumber, i++));
                    row = ballNumber.Substring(0, i - 1);    
                }
                else
                {
                    // Pins are numbered around the edge. With Rows 10 and Columns 8, pins 1-10 are
                    // rows 1-10, pins 11-18 sit on row 11, pins 19-28 climb from row 10 back to
                    // row 1, and later pins sit on row 0.
                    int ballnr = int.Parse(ballNumber);
                    row = (ballnr <= Rows ? ballnr :
                              ballnr <= (Rows + Columns) ? Rows + 1 :
                              ballnr <= (2 * Rows + Columns) ? (Rows + 1) - (ballnr - (Rows + Columns)) :
                              0)
                              .ToString();
                }
                return row;
            }
            
            public int ColumnIndex(string ballNumber)
            {
                // Converts Column's text to a number; for grid balls that is the digits after the
                // row letters.
                return Convert.ToInt32(Column(ballNumber));
            }

            public string Column(string ballNumber)
            {
                string column = string.Empty;

                if (PinType == PinTypes.Grid)
                {
                    // The same letter scan as in Row leaves i one past the first digit, so
                    // Substring(i - 1) keeps the digits: "AB12" gives "12".
                    int i=0;
                    do 
                    {}
                    while (char.IsLetter(ballNumber, i++));
                    column = ballNumber.Substring(i - 1);
                }
                else
                {
                    int ballnr = int.Parse(ballNumber);
                    // Pairs with Row for the same pin. With Rows 10 and Columns 8, pins 1-10 are
                    // column 0, pin 14 is column 4, pins 19-28 are column 9, and pin 30 is column
                    // 2*18-30+1 = 7.
                    column = (ballnr <= Rows ? 0 :
                              ballnr <= (Rows + Columns) ? ballnr - Rows :
                              ballnr <= (2 * Rows + Columns) ? Columns + 1 :
                              2 * (Rows + Columns) - ballnr + 1)
                              .ToString();
                }
                return column;
            }
        }
        #endregion // XML Mapped Objects

        #region Data Classes
        /// <summary>
        /// Row labels in table order; index 0 is empty, so a label's index is its 1-based row
        /// number, which RowIndex relies on.
        /// </summary>
        [XmlIgnore]
        public static string[] BallRows = { "", "A", "B", "C", "D", "E", "F", "G", "H", "J", "K", "L", "M", "N", "P", "R",
                                                "T", "U", "V", "W", "Y", "AA", "AB", "AC", "AD", "AE" }; //no "I"
        /// <summary>
        /// Fixed leading columns of BallTable; the ALT mode columns are appended after these.
        /// </summary>
        private static string[] BallTableColumns = { "BALL", "PAD NAME", "POWER GROUP", "DEFAULT MODE" };
        private List<Register> _Registers;
        private PackageData _Package;
        /// <summary>
        /// Empty until BallTable first runs; its column count doubles as the "already built" flag.
        /// </summary>
        private DataTable _BallTable = new DataTable();

        /// <summary>
        /// Register built at run time from one raw register entry. Its numeric Value is not stored:
        /// the getter packs the selected values of its Fields, and the setter splits a number back
        /// into field values. Name and AffectedPads are set before the Fields are created, because
        /// the Field and Value constructors read them.
        /// </summary>
        public class Register : INotifyPropertyChanged
        {
            /// <summary>
            /// Mask indexed by a field's bit length: entry n has the low n bits set, for n from 0
            /// to 8, so length 3 gives 0x7.
            /// </summary>
            public readonly uint[] FieldMask = { 0x00000000, 0x00000001, 0x00000003, 0x00000007, 0x0000000f, 
                                             0x0000001f, 0x0000003f, 0x0000007f, 0x000000ff};
            public Register()
            {
                Fields = new List<Field>();
                AffectedPads = new List<PadNet>();
                AffectedModes = new List<string>();
            }

            public Register(ChipModel.MuxRegister muxReg, ChipModel chip) : this()
            {
                // AffectedModes lists the pad's customer modes, so IsAffected matches modes
                // exactly for mux registers.
                PadNet pn = chip.GetPadNet(muxReg.PadNetRef);
                
                AffectedPads.Add(pn);
                foreach (PadNet.Mode mode in pn.CustomerModes)
                {
                    AffectedModes.Add(mode.Id);
                }
                
                // This name pattern is matched elsewhere by string: DefaultAltMode, BallTable and
                // the mux Value constructor look for MUX_CTL_PAD text, so changing it breaks those
                // lookups.
                Name = "IOMUXC_SW_MUX_CTL_PAD_" + AffectedPads[0].Name;
                // Absolute address is the offset plus the block base: a base of 0x1000 and an
                // offset of 0x24 give 0x1024.
                Address = muxReg.AddressOffset + chip.RegisterList.IomuxRegisters.BaseAddress;
                Length = muxReg.Width;
                Group = null;
                foreach (MuxFieldRef mfr in muxReg.MuxFieldRefs)
                {
                    this.Fields.Add(new Field(mfr, chip, this));
                }
                // ResetValue is set first, then the Value setter distributes the reset bits to
                // each field's selected value.
                this.Value = ResetValue = muxReg.ResetValue;
            }

            public Register(ChipModel.PadRegister padReg, ChipModel chip) : this()
            {
                // No modes are recorded, so IsAffected falls back to matching pad names as
                // prefixes.
                AffectedPads.Add(chip.GetPadNet(padReg.PadNetRef));

                // The Field pad constructor checks this name for SW_PAD_CTL_PAD to choose its
                // group note.
                Name = "IOMUXC_SW_PAD_CTL_PAD_" + AffectedPads[0].Name;
                Address = padReg.AddressOffset + chip.RegisterList.IomuxRegisters.BaseAddress;
                Length = padReg.Width;
                Group = null;
                foreach (PadFieldRef pfr in padReg.PadFieldRefs)
                {
                    this.Fields.Add(new Field(pfr, chip, this));
                }
                this.Value = ResetValue = padReg.ResetValue;
            }
            
            public Register(ChipModel.GroupRegister groupReg, ChipModel chip) : this()
            {
                // Collects every pad named under every pad field ref; a pad listed under several
                // refs is added once per listing. These pads must be in place before the fields
                // are built, since a group field's Note lists them.
                foreach (var pfr in groupReg.PadFieldRefs)
                    foreach (var pnr in pfr.PadNetRefs)
                        AffectedPads.Add(chip.GetPadNet(pnr.Ref));

                Name = groupReg.Name;
                Address = groupReg.AddressOffset + chip.RegisterList.IomuxRegisters.BaseAddress;
                Length = groupReg.Width;
                Group = groupReg.Group;

                foreach (PadFieldRef pfr in groupReg.PadFieldRefs)
                {
                    Fields.Add(new Field(pfr, chip, this));
                }
                Value = ResetValue = groupReg.ResetValue;
            }

            public Register(ChipModel.InputSelectRegister inputSelectReg, ChipModel chip) : this()
            {
                // Each mode value adds its mode Id and the pad that owns that mode, so both lists
                // gain one entry per mode value.
                foreach(var mfr in inputSelectReg.MuxFieldRefs)
                    foreach (var mode in mfr.MuxFieldModeValues)
                    {
                        AffectedModes.Add(mode.Ref);
                        AffectedPads.Add(chip.GetPadNetFromMode(mode.Ref));
                    }

                Name = inputSelectReg.Name;
                Address = inputSelectReg.AddressOffset + chip.RegisterList.IomuxRegisters.BaseAddress;
                Length = inputSelectReg.Width;
                Group = null;
                foreach (MuxFieldRef mfr in inputSelectReg.MuxFieldRefs)
                {
                    this.Fields.Add(new Field(mfr, chip, this));
                }
                Value = ResetValue = inputSelectReg.ResetValue;
            }

            /// <summary>
            /// The new lists hold the same PadNet objects, each Field is rebuilt through its copy
            /// constructor, and Value is taken from the source's current field values.
            /// </summary>
            public Register(ChipModel.Register oldReg) : this()
            {
                Name = oldReg.Name;
                Address = oldReg.Address;
                Length = oldReg.Length;
                ResetValue = oldReg.ResetValue;
                Group = oldReg.Group;

                foreach (var ap in oldReg.AffectedPads)
                {
                    AffectedPads.Add(ap);
                }
                AffectedModes.AddRange(oldReg.AffectedModes);
                foreach (var f in oldReg.Fields)
                {
                    this.Fields.Add(new Field(f));
                }
                ResetValue = oldReg.ResetValue;
                Value = oldReg.Value;
            }

            public string Name { get; private set; }
            public uint Address { get; private set; }
            /// <summary>
            /// Eight hex digits after a 0x prefix, e.g. 0x00001024.
            /// </summary>
            public string AddressStr { get { return string.Format("0x{0:X8}", Address); } }
            public uint Length { get; private set; }
            public uint ResetValue { get; private set; }
            public List<PadNet> AffectedPads { get; private set; }
            public List<string> AffectedModes { get; private set; }
            public string Group { get; private set; }

            public List<Field> Fields { get; private set; }
            public uint Value
            {
                get
                {
                    // Each field's value is masked to its length, shifted to its offset and ORed
                    // in: a 3-bit field at offset 0 holding 5 and a 1-bit field at offset 4
                    // holding 1 give 0x15.
                    uint value = 0;
                    foreach (var field in Fields)
                    {
                        value |= (field.Value.FieldValue & FieldMask[field.Length]) << field.Offset;
                    }
                    return value;
                }
                set
                {
                    foreach (var field in Fields)
                    {
                        // Shift binds tighter than &, so the mask is moved to the field's
                        // position, the bits are taken, and the result is shifted back down: from
                        // 0x15, a 1-bit field at offset 4 gets (0x15 & 0x10) >> 4 = 1.
                        uint compFieldValue = (value & FieldMask[field.Length] << field.Offset) >> field.Offset;
                        // The field takes the first listed value with that raw number, or null if
                        // none matches. Passing false keeps the field from writing back into this
                        // setter and recursing.
                        field.SetFieldValue(field.Values.Find(v => v.FieldValue == compFieldValue), false);
                    }
                    // Raised once for the register after every field has been visited.
                    OnPropertyChanged("Value");
                }
            }
            public string ValueStr
            {
                get { return string.Format("0x{0:X8}", Value); }
            }
            public bool IsAffected(string modeRef)
            {
                // Registers with recorded modes match mode ids exactly. Other registers count a
                // mode reference as affected when it begins with any affected pad's name, so a pad
                // named P1 matches every reference starting with "P1".
                if (AffectedModes.Count > 0)
                {
                    return AffectedModes.Contains(modeRef);
                }
                else
                {
                    return AffectedPads.Any(p => modeRef.StartsWith(p.Name));
                }
            }
            public Field this[string fieldName]
            {
                get
                {
                    // Returns null when no field has that name; BallTable checks for this before
                    // reading MUX_MODE.
                    return Fields.Find(f => f.Name == fieldName);
                }
            }
            public override string ToString()
            {
                return Name;
            }

            /// <summary>
            /// Raised only from the Value setter, with the property name "Value".
            /// </summary>
            public event PropertyChangedEventHandler PropertyChanged;
            protected virtual void OnPropertyChanged(string prop)
            {
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs(prop));
                }
            }
        }

        /// <summary>
        /// One bit field of a register, with its selectable Values; the selected Value is kept
        /// here, and the register's number is derived from all of its fields.
        /// </summary>
        public class Field : INotifyPropertyChanged
        {
            private Value _Value;
            /// <summary>
            /// Stays ROZ only for a field made with the parameterless constructor; every other
            /// constructor overwrites it.
            /// </summary>
            private Access _Access = Access.ROZ;
            public Field()
            {
                Values = new List<Value>();
            }

            public Field(MuxFieldRef muxFieldRef, ChipModel chip, Register register) : this()
            {
                // Looks up the declared mux field named by the ref; Single throws if it is missing
                // or duplicated.
                var mux = chip.RegisterFieldList.MuxFields.Single(f => f.Name == muxFieldRef.Ref);

                Name = mux.Name;
                LongName = mux.LongName;
                Offset = (int)mux.Offset;
                // A ref width of zero means none was given, so ref width 0 with a declared width
                // of 3 gives Length 3.
                Length = muxFieldRef.Width == 0 ? mux.Width : muxFieldRef.Width;
                Access = mux.Access;
                Description = string.IsNullOrEmpty(muxFieldRef.Description) ? mux.Description : muxFieldRef.Description;
                Register = register;
                GroupControlRegister = null;
                Note = null;
                
                // Mode values receive this field's register, so they can word their name and
                // description by register kind.
                if (muxFieldRef.MuxFieldModeValues != null && muxFieldRef.MuxFieldModeValues.Count > 0)
                {
                    foreach (MuxFieldModeValue mv in muxFieldRef.MuxFieldModeValues)
                    {
                        Values.Add(new Value(mv, chip, Register));
                    }
                }
                else
                {
                    foreach (FieldValue fv in mux.Values)
                    {
                        Values.Add(new Value(fv, chip));
                    }
                }
            }

            public Field(PadFieldRef padFieldRef, ChipModel chip, Register register) : this()
            {
                // Looks up the declared pad field named by the ref; Single throws if it is missing
                // or duplicated.
                var pad = chip.RegisterFieldList.PadFields.Single(f => f.Name == padFieldRef.Ref);
                Name = pad.Name;
                LongName = pad.LongName;
                Offset = (int)pad.Offset;
                Length = pad.Width;
                // An Undefined access on the ref means the attribute was absent, so the declared
                // access applies.
                Access = (padFieldRef.Access == Access.Undefined) ? pad.Access : padFieldRef.Access;
                Description = pad.Description;
                Register = register;
                GroupControlRegister = padFieldRef.Group;

                // The note depends on the group and on the register's name; a group on a register
                // whose name matches neither pattern gets no note.
                if (!string.IsNullOrEmpty(GroupControlRegister))
                {
                    if (padFieldRef.Group == "FIXED")
                    {
                        Note = "Read Only Field\nThe value of this field is fixed and cannot be changed.";
                    }
                    else if (Register.Name.Contains("SW_PAD_CTL_PAD"))
                    {
                        // The group register name is built from the group text with the same
                        // prefix the group registers are expected to carry.
                        string groupRegName = "IOMUXC_SW_PAD_CTL_GRP_" + padFieldRef.Group;
                        Note = string.Format("This field can be configured using the {0} register.\n" +
                            "Note: The value of this field does not reflect the vaule of the {0} register.", groupRegName);
                    }
                    else if (Register.Name.Contains("SW_PAD_CTL_GRP"))
                    {
                        // Builds a comma-separated pad list and trims the trailing separator, so
                        // pads A and B give "A, B".
                        string padNames = string.Empty;
                        foreach (var p in Register.AffectedPads)
                        {
                            padNames += p.Name + ", ";
                        }
                        padNames = padNames.TrimEnd(',', ' ');
                        Note = string.Format("This field affects all of the following pads of group {0}:\n{1}", 
                            padFieldRef.Group, padNames);
                    }
                }

                // Pad fields always use the declared values, because pad field refs carry no value
                // list.
                foreach (FieldValue fv in pad.Values)
                {
                    Values.Add(new Value(fv, chip));
                }
            }

            /// <summary>
            /// Copies the settings and makes new Value objects, but keeps the source field's
            /// Register reference. Assigning Value goes through SetFieldValue with updateRegister
            /// true, so when the source has a selected value, that register's Value is recomputed
            /// and its change raised.
            /// </summary>
            public Field(Field oldField) : this()
            {
                Name = oldField.Name;
                LongName = oldField.LongName;
                Offset = oldField.Offset;
                Length = oldField.Length;
                Access = oldField.Access;
                Description = oldField.Description;
                Register = oldField.Register;
                GroupControlRegister = oldField.GroupControlRegister;
                Note = oldField.Note;
                foreach (Value v in oldField.Values)
                {
                    Values.Add(new Value(v));
                }
                Value = oldField.Value;
            }

            public string Name { get; private set; }

            public string LongName { get; private set; }

            public int Offset { get; private set; }

            public uint Length { get; private set; }

            public string GroupControlRegister { get; private set; }

            public string Description { get; private set; }
           
            public ChipModel.Register Register { get; private set; }

            public List<Value> Values { get; private set; }

            public string Reset
            {
                get
                {
                    // Takes this field's bits from the register's reset value, the same way the
                    // Value setter does. A field with a single value returns that value's name
                    // without comparing.
                    uint resetValue = (Register.ResetValue & Register.FieldMask[Length] << Offset) >> Offset;
                    if (Values.Count == 1)
                        return Values[0].Name;
                    return Values.Find(val => val.FieldValue == resetValue).Name;
                }
            }

            public Access Access
            {
                get
                {
                    // Only when the running assembly is named IOMux and this is a MUX_MODE field,
                    // the register with the same name is looked up in the main window's current
                    // chip data. If that register is not this field's register, compared by
                    // reference, the field reports RO; otherwise the stored access is returned.
                    if (Assembly.GetExecutingAssembly().GetName().Name == "IOMux" && Name == "MUX_MODE")
                    {
                        Register r = ((IOMux.MainWindow)System.Windows.Application.Current.MainWindow).CurrentChipData.Registers
                            .Find(reg => reg.Name == Register.Name);

                        if (Register != r)
                        {
                            return Access.RO;
                        }
                    }
                    return _Access;
                }
                private set
                {
                    _Access = value;
                }              
            }

            [XmlIgnore]
            public bool IsWritable
            {
                // Of the Access names, only RW contains an uppercase W, so only RW fields are
                // writable.
                get { return Access.ToString().Contains('W'); }
            }

            /// <summary>
            /// Explanatory text from the pad field constructor; it is null when no note applies.
            /// </summary>
            [XmlElement]
            public string Note { get; set; }

            [XmlIgnore]
            public Value Value 
            { 
                get 
                {
                    // Chosen lazily as the value whose name equals Reset, so a field that was
                    // never set reflects the register's reset value.
                    if (_Value == null)
                    {
                        _Value = Values.Find(v => v.Name == Reset);
                    }
                    return _Value; 
                }
                set 
                {
                    // Setting from outside always pushes the change back into the register.
                    SetFieldValue(value, true);
                }
            }

            public void SetFieldValue(Value value, bool updateRegister)
            {
                // Compared by reference: assigning the object already selected changes nothing and
                // raises no event.
                if (value != _Value)
                {
                    _Value = value;
                    OnPropertyChanged("Value");
                    if (updateRegister)
                    {
                        // Reading packs all the fields; writing that number back redistributes it
                        // and raises the register's Value change.
                        Register.Value = Register.Value; // update underlying register - if this is in the register that's making sure it's the last one
                    }
                }
            }

            public Value this[string valueName]
            {
                get
                {
                    // Returns null when no value has that name.
                    return Values.Find(val => val.Name == valueName);
                }
            }
            
            public override string ToString()
            {
                // A one-bit field at offset 4 shows as "NAME [4]"; a three-bit field at offset 4
                // shows as "NAME [6:4]".
                return string.Format("{0} [{1}]", Name, 
                    Length == 1 ? Offset.ToString() :
                    string.Format("{0}:{1}", Offset + Length - 1, Offset));
            }

            #region INotifyPropertyChanged Members

            public event PropertyChangedEventHandler PropertyChanged;
            protected virtual void OnPropertyChanged(string prop)
            {
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs(prop));
                }
            }

            #endregion
        }

        /// <summary>
        /// A selectable option of a field: Name is shown to the user, and FieldValue is the raw
        /// number stored in the field's bits.
        /// </summary>
        public class Value
        {
            public Value()
            {

            }

            public Value(MuxFieldModeValue muxValue, ChipModel chip, Register register)
            {
                // Resolves the mode, its pad, its signal and that signal's instance; each lookup
                // uses Single and throws on a missing or duplicated reference.
                PadNet.Mode mode = chip.GetMode(muxValue.Ref);
                PadNet pn = chip.GetPadNetFromMode(muxValue.Ref);
                Signal signal = chip.GetSignal(mode.SignalRef);
                Instance instance = chip.GetInstanceFromSignal(mode.SignalRef);


                FieldValue = muxValue.Value;
                // Mux control registers label values by mode name; other registers, such as input
                // select registers, label them by mode reference and describe the pad.
                if (register.Name.Contains("SW_MUX_CTL_PAD"))
                {
                    Name = mode.Name;
                    Description = "Select instance: " + instance.Name + " signal: " + signal.Name;
                }
                else
                {
                    Name = muxValue.Ref;
                    Description = string.Format("Select signal {0} {1} as input from pad {2}({3}).",
                        instance.Name, signal.Name, pn.Name, mode.Name);
                }
            }

            public Value(FieldValue value, ChipModel chip)
            {
                // Copies the declared name, raw value and description.
                Name = value.Name;
                FieldValue = value.Value;
                Description = value.Description;
            }

            public Value(Value oldValue)
            {
                // Makes a separate Value with the same three settings, so the copy can be changed
                // without touching the source.
                Name = oldValue.Name;
                FieldValue = oldValue.FieldValue;
                Description = oldValue.Description;
            }

            public string Name { get; set; }
            public uint FieldValue { get; set; }
            public string Description { get; set; }
            public override string ToString()
            {
                return string.Format("{0} ({1})", Name, FieldValue);
            }
        }
        #endregion // Data Classes

        [XmlAttribute(AttributeName = "description")]
        public string Description { get; set; }

        [XmlAttribute(AttributeName = "version")]
        public string Version { get; set; }

        /// <summary>
        /// Source of every Signal and Instance lookup below.
        /// </summary>
        [XmlElement(ElementName = "instances")]
        public InstanceListT InstanceList { get; set; }

        [XmlElement(ElementName = "padNets")]
        public PadNetListT PadNetList { get; set; }

        [XmlElement(ElementName = "powerGroups")]
        public PowerGroupListT PowerGroupList { get; set; }

        /// <summary>
        /// Field declarations that the Field constructors resolve refs against.
        /// </summary>
        [XmlElement(ElementName = "functional_properties_declarations")]
        public RegisterFieldListT RegisterFieldList { get; set; }

        [XmlElement(ElementName = "registers")]
        public RegisterListT RegisterList { get; set; }

        [XmlElement(ElementName = "packages")]
        public PackageListT PackageList { get; set; }

        [XmlIgnore]
        public List<Register> Registers 
        {
            get
            {
                // Built once, in the order mux, pad, group, then customer input select registers;
                // this order is what PadNet.Registers and BallTable see. Pads must already have
                // Parent set, since the mux constructor reads CustomerModes.
                if (_Registers == null)
                {
                    _Registers = new List<Register>();
                    foreach (MuxRegister mr in RegisterList.IomuxRegisters.MuxRegisters)
                    {
                        _Registers.Add(new Register(mr, this));
                    }
                    foreach (PadRegister pr in RegisterList.IomuxRegisters.PadRegisters)
                    {
                        _Registers.Add(new Register(pr, this));
                    }
                    foreach (GroupRegister gr in RegisterList.IomuxRegisters.GroupRegisters)
                    {
                        _Registers.Add(new Register(gr, this));
                    }

                    foreach (InputSelectRegister isr in RegisterList.IomuxRegisters.InputSelectRegisters)
                    {
                        if (isr.Audience == Audience.Customer)
                        {
                            _Registers.Add(new Register(isr, this));
                        }
                    }
                }
                return _Registers;
            }
        }

        [XmlIgnore]
        public List<PadNet> PadNets
        {
            get
            {
                return PadNetList.PadNets;
            }
        }

        [XmlIgnore]
        public PackageData Package
        {
            get
            {
                if (_Package == null)
                {
                    // Assigning through the setter rather than the backing field means the first
                    // package's connections get sorted too.
                    Package = PackageList.Packages[0]; // by default select the first variation
                }
                return _Package;
            }

            set
            {
                // Stores the package, then sorts its connection list in place by Id with a
                // culture-aware string comparison.
                _Package = value;
                _Package.ConnectionList.Connections.Sort((a, b) => string.Compare(a.Id, b.Id)); // if "E1 < E10" then "E2 > E10"
            }
        }

        [XmlIgnore]
        public int MuxablePadCount
        {
            // Counts raw mux register entries, one per mux-controlled pad, rather than Register
            // objects.
            get { return RegisterList.IomuxRegisters.MuxRegisters.Count; }
        }

        public override string ToString()
        {
            return Description;
        }

        public void LinkPadsAndRegisters()
        {
            // Must run after deserialization and before any PadNet lazy property, Registers or
            // BallTable is read, since they all reach the chip through Parent; the loop only sets
            // Parent on each pad.
            foreach (PadNet p in this.PadNets)
            {
                p.Parent = this;
            }
        }

        public PadNet GetPadNet(string fromRef)
        {
            // Single throws if no pad, or more than one, has this Id.
            return PadNets.Single(pn => pn.Id == fromRef);
        }
        
        public PadNet GetPadNetFromBall(string ballName)
        {
            // Two lookups: the ball name must match exactly one connection in the current Package,
            // and that connection's padNetRef must match exactly one pad.
            string padID = Package.ConnectionList.Connections.Single(c => c.Ball == ballName).PadNetRef;
            return PadNets.Single(pn => pn.Id == padID);
        }
        
        public PadNet GetPadNetFromMode(string modeRef)
        {
            // The mode Id must belong to exactly one pad.
            return PadNets.Single(pn => pn.Modes.Any(m => m.Id == modeRef));
        }
        
        public Signal GetSignal(string fromRef)
        {
            // Searches the signals of all instances together, so a signal name must be unique
            // across instances.
            return InstanceList.Instances.SelectMany(i => i.Signals).Single(s => s.Name == fromRef);
        }
        
        public Instance GetInstanceFromSignal(string signal)
        {
            // Exactly one instance must own a signal with this name.
            return InstanceList.Instances.Single(i => i.Signals.Any(s => s.Name == signal));
        }

        public PadNet.Mode GetMode(string fromRef)
        {
            // Mode ids must be unique across all pads for Single to succeed.
            return PadNets.SelectMany(pn => pn.Modes).Single(m => m.Id == fromRef);
        }

        [XmlIgnore]
        public List<PadNet.Mode> this[string ballNumber]
        {
            get
            {
                // Modes of the pad at a ball, in XML order, including modes that are not Customer.
                return GetPadNetFromBall(ballNumber).Modes;
            }
        }

        [XmlIgnore]
        public DataTable BallTable
        {
            get
            {
                // Built once, on first read; later changes to pads or registers do not show.
                if (_BallTable.Columns.Count == 0)
                {
                    foreach (string col in BallTableColumns)
                    {
                        _BallTable.Columns.Add(col, typeof(string));
                    }
                    // The ALT column count follows the widest MUX_MODE field among mux control
                    // registers: 2 bits give 4 columns, 3 bits give 8, and any other width gives
                    // 10. Registers without MUX_MODE are skipped, and with none at all there are
                    // no ALT columns.
                    int maxAlt = 0;
                    foreach (Register r in Registers.Where(r => r.Name.Contains("SW_MUX_CTL_PAD")))
                    {
                        if (r["MUX_MODE"] != null)
                        {
                            if (r["MUX_MODE"].Length == 2)
                                maxAlt = Math.Max(maxAlt, 4);
                            else if (r["MUX_MODE"].Length == 3)
                                maxAlt = Math.Max(maxAlt, 8);
                            else
                                maxAlt = Math.Max(maxAlt, 10);
                        }
                    }
                    for (int i = 0; i < maxAlt; ++i)
                    {
                        _BallTable.Columns.Add(string.Format("ALT{0} MODE", i), typeof(string));
                    }
                    var rowvalues = new List<string>();
                    foreach (PadNet pn in PadNets)
                    {
                        // The ball comes from the pad's first connection.
                        rowvalues.Add(string.IsNullOrEmpty(pn.Connections[0].Ball) ? string.Empty : pn.Connections[0].Ball);
                        rowvalues.Add(string.IsNullOrEmpty(pn.Name) ? string.Empty : pn.Name);
                        // Supply rail pads have no power group, so their cell stays empty.
                        rowvalues.Add((pn.PowerGroup != null && !string.IsNullOrEmpty(pn.PowerGroup.Name) ? pn.PowerGroup.Name
                            : string.Empty));
                        rowvalues.Add(string.IsNullOrEmpty(pn.DefaultAltMode) ? string.Empty : pn.DefaultAltMode);
                        if (pn.IsMuxed)
                        {
                            List<PadNet.Mode> modes = pn.CustomerModes;
                            // For each ALT index, the customer mode named ALT{i} fills the cell as
                            // instance.signal; SingleOrDefault throws if two customer modes share
                            // that name.
                            for (int i = 0; i < maxAlt; ++i)
                            {
                                PadNet.Mode m = modes.SingleOrDefault(mode => mode.Name == string.Format("ALT{0}", i));
                                if (m != null)
                                {
                                    Signal sig = GetSignal(m.SignalRef);
                                    Instance instance = GetInstanceFromSignal(m.SignalRef);
                                    rowvalues.Add(string.Format("{0}.{1}", instance.Name, sig.Name));
                                }
                                else
                                {
                                    rowvalues.Add(string.Empty);
                                }
                            }
                        }
                        else
                        {
                            // Unmuxed pads get empty ALT cells so that every row has as many cells
                            // as there are columns.
                            for (int i = 0; i < maxAlt; ++i)
                            {
                                rowvalues.Add(string.Empty);
                            }
                        }
                        // BallTable returns the same table here because its columns already exist;
                        // the list is then cleared and reused for the next pad.
                        BallTable.Rows.Add(rowvalues.ToArray());
                        rowvalues.Clear();
                    }
                }
                return _BallTable;
            }
        }
    }
    #endregion
}
