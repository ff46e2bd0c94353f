/*
 * Checks the text helpers behind the tree and the property grid: the logical string order, the
 * enum helper's checked conversion, and the converters that show enums and numbers with hex and
 * read that text back. Converters that need the edited property's type get it through
 * PropertyContext, which wraps a property of the small Edited class.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using Utils;
using Xunit;

namespace IOMux.Tests
{
    public class UtilsTests
    {
        [Fact]
        public void StringLogicalComparerOrdersDigitsAsNumbers()
        {
            var names = new[] { "SPI10", "spi2", "SPI1", "I2C3", "SPI", "UART1_TX" };
            // Letters compare without case and digit runs as numbers: SPI sorts before SPI1
            // because it is shorter, and spi2 before SPI10 since 2 < 10.
            Assert.Equal(new[] { "I2C3", "SPI", "SPI1", "spi2", "SPI10", "UART1_TX" },
                names.OrderBy(n => n, StringLogicalComparer.Default).ToArray());
            // As the CustomSort of the tree's converters it compares the items' text.
            Assert.True(StringLogicalComparer.Default.Compare((object)new PowerSetting("NVCC_SD2", 0), new PowerSetting("NVCC_SD10", 0)) < 0);
        }

        [Fact]
        public void SafeConvertToEnumAcceptsNamesAndMemberNumbersOnly()
        {
            CodeStyles style;
            Assert.True(EnumHelper<CodeStyles>.SafeConvertToEnum("ExpandedFields", out style));
            Assert.Equal(CodeStyles.ExpandedFields, style);
            // A number is accepted only if it names a member: 3 as a long gives FullComments,
            // while 7 fails and leaves the default. A value of another kind, such as a DateTime,
            // throws.
            Assert.True(EnumHelper<CodeStyles>.SafeConvertToEnum(3L, out style));
            Assert.Equal(CodeStyles.FullComments, style);
            Assert.False(EnumHelper<CodeStyles>.SafeConvertToEnum(7, out style));
            Assert.Equal(default(CodeStyles), style);
            Assert.False(EnumHelper<CodeStyles>.SafeConvertToEnum("Fancy", out style));
            Assert.Throws<ArgumentException>(() => EnumHelper<CodeStyles>.SafeConvertToEnum(DateTime.Now, out style));
        }

        [Fact]
        public void EnumConverterExRoundTripsItsHexText()
        {
            var converter = new EnumConverterEx(typeof(DataViewMode));
            // The text is the member name, then its value as eight hex digits in parentheses.
            var text = (string)converter.ConvertTo(null, CultureInfo.InvariantCulture, DataViewMode.Comments, typeof(string));
            Assert.Equal("Comments (0x00000001)", text);
            Assert.Equal(DataViewMode.Comments, converter.ConvertFrom(null, CultureInfo.InvariantCulture, text));
        }

        public class Edited
        {
            public uint Word { get; set; }
            public sbyte Small { get; set; }
        }

        private class PropertyContext : ITypeDescriptorContext
        {
            /// <summary>
            /// Only PropertyDescriptor carries information, giving the converter the property's
            /// type; the other members return null or do nothing.
            /// </summary>
            public PropertyContext(string property) { PropertyDescriptor = TypeDescriptor.GetProperties(typeof(Edited))[property]; }
            public PropertyDescriptor PropertyDescriptor { get; private set; }
            public IContainer Container { get { return null; } }
            public object Instance { get { return null; } }
            public bool OnComponentChanging() { return true; }
            public void OnComponentChanged() { }
            public object GetService(Type serviceType) { return null; }
        }

        [Fact]
        public void DecimalConverterExReadsHexAndDecimalIntoThePropertyType()
        {
            var converter = new DecimalConverterEx();
            var word = new PropertyContext("Word");
            // 1234 is 0x4D2, shown in hex and then as grouped decimal; both the full text and the
            // parenthesized decimal alone read back.
            var text = (string)converter.ConvertTo(word, CultureInfo.InvariantCulture, 1234u, typeof(string));
            Assert.Equal("0x000004D2 (1,234)", text);
            Assert.Equal(1234u, converter.ConvertFrom(word, CultureInfo.InvariantCulture, text));
            Assert.Equal(1234u, converter.ConvertFrom(word, CultureInfo.InvariantCulture, "(1,234)"));
            // Hex text is read as a bit pattern of the property's type, so 0xFF in an sbyte
            // property gives -1.
            Assert.Equal((sbyte)-1, converter.ConvertFrom(new PropertyContext("Small"), CultureInfo.InvariantCulture, "0xFF"));
        }

        [Fact]
        public void ByteFormatConverterRoundTripsScaledSizes()
        {
            var converter = new ByteFormatConverter();
            // Sizes from bytes up to GB must round-trip in the current culture; 1572864 is 1.5 ×
            // 1024², shown as 1.5 MB with the exact count after it.
            foreach (long size in new[] { 512L, 1536L, 1572864L, 3221225472L })
            {
                var text = (string)converter.ConvertTo(null, CultureInfo.CurrentCulture, size, typeof(string));
                Assert.Equal(size, converter.ConvertFrom(null, CultureInfo.CurrentCulture, text));
            }
            Assert.Equal("1.5 MB (1,572,864 bytes)", converter.ConvertTo(null, CultureInfo.InvariantCulture, 1572864L, typeof(string)));
        }
    }
}
