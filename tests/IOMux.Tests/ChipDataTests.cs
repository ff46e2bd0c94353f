/*
 * Checks the chip databases and code headers that are packed into IOMux.exe as WPF resources. The
 * Resources property reads the assembly's g.resources once into a static dictionary. ResourceText
 * looks a file up in it, and LoadChip deserializes a chip file and links it before any test looks
 * at it. The tests then check the loaded ChipModel: tree order, ball table, ball grid and header
 * defines for three chips, field packing of single registers, pad modes and the registers they
 * touch, and how PackageData places balls and pins.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Resources;
using System.Xml.Serialization;
using EVDERIA;
using Xunit;

namespace IOMux.Tests
{
    public class ChipDataTests
    {
        /// <summary>
        /// Built on first use and then kept for every later test in the class; null until that
        /// first access.
        /// </summary>
        private static Dictionary<string, byte[]> _Resources;

        /// <summary>
        /// The WPF resources of the built IOMux.exe, keyed as Application.GetResourceStream finds
        /// them: the lower-cased path of the relative Uri.
        /// </summary>
        private static Dictionary<string, byte[]> Resources
        {
            get
            {
                if (_Resources == null)
                {
                    _Resources = new Dictionary<string, byte[]>();
                    // Opens the compiled WPF resource set of the assembly that holds ChipModel;
                    // disposing the reader also closes that stream.
                    using (var reader = new ResourceReader(typeof(ChipModel).Assembly.GetManifestResourceStream("IOMux.g.resources")))
                    {
                        foreach (DictionaryEntry entry in reader)
                        {
                            // Only entries whose value is a Stream are kept, each copied into a
                            // byte array so its bytes outlive the reader.
                            var stream = entry.Value as Stream;
                            if (stream == null) continue;
                            var bytes = new MemoryStream();
                            stream.CopyTo(bytes);
                            _Resources.Add((string)entry.Key, bytes.ToArray());
                        }
                    }
                }
                return _Resources;
            }
        }

        private static string ResourceText(string uri)
        {
            byte[] bytes;
            // Keys are lower-case, so the path is lower-cased before lookup; a missing resource
            // fails the test with the path in its message.
            Assert.True(Resources.TryGetValue(uri.ToLowerInvariant(), out bytes), uri + " is not a resource of IOMux.exe");
            return new StreamReader(new MemoryStream(bytes)).ReadToEnd();
        }

        internal static ChipModel LoadChip(string file)
        {
            // Chip files sit under chipData/; LinkPadsAndRegisters runs before the chip is
            // returned, so every test sees a linked chip, and PadNet.Registers is read below.
            var chip = (ChipModel)new XmlSerializer(typeof(ChipModel)).Deserialize(new StringReader(ResourceText("chipData/" + file)));
            chip.LinkPadsAndRegisters();
            return chip;
        }

        /// <summary>
        /// Each row pairs a chip description, which must equal the file's Description, with the
        /// folder of that chip's generated C code under codeResources.
        /// </summary>
        [Theory]
        [InlineData("i.MX6DQ", "imx6dq")]
        [InlineData("i.MX6SDL", "imx6sdl")]
        [InlineData("i.MX6SL", "imx6sl")]
        public void ChipFileLoadsIntoEveryViewAndItsHeadersDefineEveryRegister(string description, string codeFolder)
        {
            var chip = LoadChip(description + ".chipdata.xml");
            Assert.Equal(description, chip.Description);

            // The overview ruler maps onto the file order, so instances and signals stand in the tree's order.
            var byName = Utils.StringLogicalComparer.Default;
            // Only Customer-audience instances and signals are checked, and both must already
            // stand in StringLogicalComparer order, e.g. SPI2 before SPI10.
            var instances = chip.InstanceList.Instances.Where(i => i.Audience == ChipModel.Audience.Customer).ToList();
            Assert.Equal(instances.Select(i => i.Name).OrderBy(n => n, byName), instances.Select(i => i.Name));
            foreach (var signals in instances.Select(i => i.Signals.Where(s => s.Audience == ChipModel.Audience.Customer).Select(s => s.Name).ToList()))
                Assert.Equal(signals.OrderBy(n => n, byName), signals);

            // Every field decodes its register's word, as code generation needs.
            Assert.NotEmpty(chip.Registers);
            Assert.All(chip.Registers.SelectMany(r => r.Fields), f => Assert.NotNull(f.Value));

            var table = chip.BallTable;
            // One table row per pad net; a muxed pad's row holds its default mode and, under the
            // column named after each customer mode plus " MODE", the instance name and signal
            // joined by a dot.
            Assert.Equal(chip.PadNets.Count, table.Rows.Count);
            foreach (var pad in chip.PadNets.Where(p => p.IsMuxed))
            {
                var row = table.Rows.Cast<System.Data.DataRow>().Single(r => (string)r["PAD NAME"] == pad.Name);
                Assert.Equal(pad.DefaultAltMode, row["DEFAULT MODE"]);
                foreach (var mode in pad.CustomerModes)
                    Assert.Equal(chip.GetInstanceFromSignal(mode.SignalRef).Name + "." + mode.SignalRef, row[mode.Name + " MODE"]);
            }

            // The ball diagram asks for the pad of every grid position.
            var package = chip.Package;
            // Rows and columns count from 1; a ball name is the row letters from
            // ChipModel.BallRows followed by the column number.
            for (int row = 1; row <= package.Rows; row++)
                for (int column = 1; column <= package.Columns; column++)
                    Assert.NotNull(chip.GetPadNetFromBall(ChipModel.BallRows[row] + column));

            // Every register needs its write macro and a BV_ define for each named field value;
            // the trailing space keeps one value name from matching as the prefix of a longer one.
            Assert.Contains("HW_REG32_WR", ResourceText("codeResources/" + codeFolder + "/registers/regs.h"));
            var header = ResourceText("codeResources/" + codeFolder + "/registers/regsiomuxc.h");
            foreach (var register in chip.Registers)
            {
                Assert.Contains("#define HW_" + register.Name + "_WR(v)", header);
                foreach (var field in register.Fields)
                    foreach (var value in field.Values)
                        Assert.Contains("#define BV_" + register.Name + "_" + field.Name + "__" + value.Name + " ", header);
            }
        }

        private static ChipModel.Register Register(ChipModel chip, string name)
        {
            return chip.Registers.Single(r => r.Name == name);
        }

        [Fact]
        public void RegisterValuePacksAndSpreadsItsFields()
        {
            var chip = LoadChip("i.MX6DQ.chipdata.xml");
            var pad = Register(chip, "IOMUXC_SW_PAD_CTL_PAD_EIM_D26");
            Assert.Equal(0x00011030u, pad.Value);
            Assert.Equal("OHM_40", pad["DSE"].Reset);

            // Writing the word spreads it into the fields; setting DSE alone then changes only its
            // bits, so 0x19 becomes 0x39, and ValueStr shows eight hex digits.
            pad.Value = 0x00000019;
            Assert.Equal(new[] { "FAST", "OHM_80", "DISABLED", "DISABLED" }, pad.Fields.Select(f => f.Value.Name).ToArray());
            pad["DSE"].Value = pad["DSE"]["OHM_34"];
            Assert.Equal(0x00000039u, pad.Value);
            Assert.Equal("0x00000039", pad.ValueStr);

            // MUX_MODE 2 names no mode of this pad: the field falls back to its reset mode.
            var mux = Register(chip, "IOMUXC_SW_MUX_CTL_PAD_CSI0_DAT10");
            // MUX_MODE 2 gives way to reset mode 5 while the 0x10 bit stays, so 0x12 reads back as
            // 0x15 with SION still ENABLED.
            mux.Value = 0x00000012;
            Assert.Equal(0x00000015u, mux.Value);
            Assert.Equal("ENABLED", mux["SION"].Value.Name);
        }

        [Fact]
        public void PadsKnowTheirDefaultModeAndTheRegistersTheirModesUse()
        {
            var chip = LoadChip("i.MX6DQ.chipdata.xml");
            Assert.Equal("ALT5", chip.GetPadNet("PAD_CSI0_DAT10").DefaultAltMode);
            Assert.Equal("ALT0", chip.GetPadNet("PAD_GPIO_4").DefaultAltMode);
            // A pad without muxing has no default mode.
            Assert.Null(chip.GetPadNet("PAD_BOOT_MODE0").DefaultAltMode);

            // IsAffected takes a pad mode id (pad name, "_ALT" and the number): this daisy
            // register is touched by GPIO_4 in ALT4 but not ALT0, and the CSI group register by a
            // CSI pad mode but not an EIM one.
            var daisy = Register(chip, "IOMUXC_UART2_UART_RX_DATA_SELECT_INPUT");
            Assert.Equal("EIM_D27_ALT4", daisy["DAISY"].Reset);
            Assert.True(daisy.IsAffected("GPIO_4_ALT4"));
            Assert.False(daisy.IsAffected("GPIO_4_ALT0"));

            var group = Register(chip, "IOMUXC_SW_PAD_CTL_GRP_CSI");
            Assert.True(group.IsAffected("CSI0_DAT11_ALT3"));
            Assert.False(group.IsAffected("EIM_D26_ALT4"));
            Assert.Contains(group, chip.GetPadNet("PAD_CSI0_DAT10").Registers);
        }

        [Fact]
        public void PackagesPlaceGridBallsAndPeripheralPins()
        {
            var grid = new ChipModel.PackageData { Rows = 22, Columns = 22 };
            // A ball name splits into row letters and column digits; AB is row 22 and J is row 9.
            Assert.Equal(new[] { "AB", "12" }, new[] { grid.Row("AB12"), grid.Column("AB12") });
            Assert.Equal(new[] { 22, 12 }, new[] { grid.RowIndex("AB12"), grid.ColumnIndex("AB12") });
            Assert.Equal(9, grid.RowIndex("J1"));

            // Pins count down the left, along the bottom, up the right and back along the top.
            var pins = new ChipModel.PackageData { PinType = ChipModel.PinTypes.Peripheral, Rows = 10, Columns = 8 };
            // With 10 rows and 8 columns: pins 1-10 run down column 0, pins 11-18 along row 11,
            // pins 19-28 up column 9 and pins 29-36 leftward along row 0. Pin 22 is fourth up the
            // right side (row 7), and pin 33 is fifth along the top (column 4).
            var places = new[] { 3, 15, 22, 33 }.Select(p => new[] { pins.RowIndex(p.ToString()), pins.ColumnIndex(p.ToString()) });
            Assert.Equal(new[] { new[] { 3, 0 }, new[] { 11, 5 }, new[] { 7, 9 }, new[] { 0, 4 } }, places.ToArray());
        }
    }
}
