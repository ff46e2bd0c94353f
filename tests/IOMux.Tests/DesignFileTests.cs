/*
 * Round-trips saved pin-mux designs through XmlSerializer and reads the two older layouts. The
 * current PinMuxDesign is written to a temporary file and read back, checking routing ids, hex
 * register text, power settings and the tool version. OldPinMuxDesign reads XML strings in the 3.3
 * layout, with signals at top level, and in the 3.0 layout, with signals nested under Peripheral
 * elements.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using EVDERIA;
using Xunit;

namespace IOMux.Tests
{
    public class DesignFileTests
    {
        /// <summary>
        /// Deserializes an XML string as T; the old-format strings below quote their attributes
        /// with single quotes.
        /// </summary>
        private static T Read<T>(string xml)
        {
            using (var reader = new StringReader(xml))
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
        }

        [Fact]
        public void SavedDesignReadsBackWithRoutingIdsAndHexRegisterValues()
        {
            // Routes are saved from the linked pad and mode, as SignalViewModel.CurrentRouting holds them.
            var routing = new RouteInfo(new ChipModel.PadNet { Id = "GPIO_4" }, new ChipModel.PadNet.Mode { Id = "GPIO_4_ALT4" }) { Ball = "C2" };
            var design = new PinMuxDesign { Chip = "i.MX6DQ", Package = "FCBGA21x21", Board = "Board", BoardRevision = "A" };
            design.ToolVersion = "IOMux Tool (IOMux.exe) version " + typeof(ChipModel).Assembly.GetName().Version;
            design.SignalDesigns = new[] { new SignalDesign {
                Name = "UART2_RX_DATA", NativeInstance = "uart2", Instance = "uart2", InstanceAlias = "console",
                IsChecked = true, Comment = "debug", Routing = routing,
                Registers = new[] { new RegisterDesign("IOMUXC_SW_PAD_CTL_PAD_GPIO_4", "0x020E03C4", "0x0001B0B1") } } };
            design.PowerSettings = new[] { new PowerSetting("NVCC_EIM", 3.3) };

            var file = Path.GetTempFileName() + ".xml";
            // Written indented with \n line ends; the file is checked as text before it is parsed
            // again.
            var settings = new XmlWriterSettings { Indent = true, NewLineChars = "\n" };
            using (var outStream = XmlWriter.Create(file, settings))
                new XmlSerializer(typeof(PinMuxDesign)).Serialize(outStream, design);
            // The register value is stored as the hex string given to RegisterDesign and read back
            // as a uint.
            Assert.Contains("Value=\"0x0001B0B1\"", File.ReadAllText(file));
            PinMuxDesign read;
            using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read))
                read = (PinMuxDesign)new XmlSerializer(typeof(PinMuxDesign)).Deserialize(stream);
            File.Delete(file);

            var signal = Assert.Single(read.SignalDesigns);
            Assert.Equal(new[] { "GPIO_4", "GPIO_4_ALT4", "C2" }, new[] { signal.Routing.PadNetId, signal.Routing.ModeId, signal.Routing.Ball });
            Assert.Equal("console", signal.InstanceAlias);
            Assert.Equal(0x0001B0B1u, signal.Registers[0].Value);
            Assert.Equal(3.3, PowerSetting.GetVoltage(read.PowerSettings, "NVCC_EIM"));
            // A supply with no setting reads as 0.0 rather than failing.
            Assert.Equal(0.0, PowerSetting.GetVoltage(read.PowerSettings, "NVCC_CSI"));

            // Opening refuses a design whose tool version is below 3.4.0.0.
            var version = new Version(read.ToolVersion.Substring(read.ToolVersion.LastIndexOf(' ') + 1));
            Assert.True(version >= new Version("3.4.0.0"));
        }

        [Fact]
        public void Version33DesignImportsSignalsWithAltModeAndDecimalRegisters()
        {
            // Version 3.3 files carry the route as an AltMode element with ball number, ball name
            // and port. Their register values are decimal, so 69680 is read as is.
            var design = Read<OldPinMuxDesign>(
                "<PinMuxDesign><ToolVersion>IOMux Tool (IOMux.exe) version 3.3.0.0</ToolVersion><Chip>i.MX6DQ</Chip><Board>b</Board>" +
                "<SignalDesign Name='UART1_TX_DATA' NativeInstance='uart1' Instance='uart1' InstanceAlias='console' IsChecked='true'>" +
                "<AltMode Name='ALT3' BallNumber='A2' BallName='CSI0_DAT10' Port='UART1_TX_DATA' Comment='tx' />" +
                "<Register Name='IOMUXC_SW_PAD_CTL_PAD_CSI0_DAT10' Value='69680' /></SignalDesign>" +
                "<VoltageSetting Name='NVCC_CSI' Voltage='1.8' /></PinMuxDesign>");

            var signal = Assert.Single(design.SignalDesigns);
            Assert.Equal("i.MX6DQ", design.Chip);
            Assert.Equal(new[] { "A2", "tx", "console" }, new[] { signal.AltMode.BallNumber, signal.AltMode.Comment, signal.InstanceAlias });
            Assert.Equal(69680u, signal.Registers[0].Value);
            Assert.Equal(1.8, PowerSetting.GetVoltage(design.PowerSettings, "NVCC_CSI"));
        }

        [Fact]
        public void Version30DesignImportsPeripherals()
        {
            // Version 3.0 files have no ToolVersion and nest each signal under a Peripheral, so
            // the top-level SignalDesigns stays null.
            var design = Read<OldPinMuxDesign>(
                "<PinMuxDesign><Chip>i.MX6SL</Chip><Peripheral Name='UART2' Alias='UART2'>" +
                "<SignalDesign><AltMode Name='ALT4' BallNumber='C2' Port='UART2.UART2_RX_DATA' Comment='' />" +
                "<Register Name='IOMUXC_UART2_UART_RX_DATA_SELECT_INPUT' Value='1' /></SignalDesign></Peripheral></PinMuxDesign>");

            Assert.Null(design.SignalDesigns);
            var peripheral = Assert.Single(design.Peripherals);
            // The peripheral name is compared lower-cased; the port carries the peripheral prefix
            // before the signal name, hence EndsWith.
            Assert.Equal("uart2", peripheral.Name.ToLower());
            var signal = Assert.Single(peripheral.SignalDesigns);
            Assert.EndsWith("UART2_RX_DATA", signal.AltMode.Port);
            Assert.Equal(new[] { "ALT4", "C2" }, new[] { signal.AltMode.Name, signal.AltMode.BallNumber });
            Assert.Equal(1u, signal.Registers[0].Value);
        }
    }
}
