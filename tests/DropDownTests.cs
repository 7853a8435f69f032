/*
 * Confirms that GreekType and ZeroFullType, looked up by name in the CalvoriaOrderflow assembly,
 * give a string property a drop-down of values in a set order that still accepts typed text.
 */
using System.ComponentModel;
using System.Linq;
using Xunit;

namespace CalvoriaOrderflow.Tests
{
    public class DropDownTests
    {
        private class Properties
        {
            [TypeConverter("NinjaTrader.NinjaScript.Indicators.GreekType, CalvoriaOrderflow")]
            public string Greek { get; set; }

            [TypeConverter("NinjaTrader.NinjaScript.Indicators.ZeroFullType, CalvoriaOrderflow")]
            public string ZeroFull { get; set; }
        }

        [Theory]
        [InlineData("Greek", "gex,delta 0dte,gamma 0dte,charm 0dte,vanna 0dte,delta 1dte,gamma 1dte,charm 1dte,vanna 1dte")]
        [InlineData("ZeroFull", "zero,full,one")]
        public void OffersItsValuesAsAnOpenDropDown(string property, string values)
        {
            // If the type name can't be resolved, the property keeps the default string converter,
            // which offers no standard values, so the first assertion fails.
            TypeConverter converter = TypeDescriptor.GetProperties(typeof(Properties))[property].Converter;
            Assert.True(converter.GetStandardValuesSupported(null));
            Assert.False(converter.GetStandardValuesExclusive(null));
            Assert.Equal(values, string.Join(",", converter.GetStandardValues(null).Cast<string>()));
        }
    }
}
