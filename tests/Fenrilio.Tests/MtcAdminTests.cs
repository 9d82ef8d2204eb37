using fenrilio.mtc.admin.Model;
using fenrilio.mtc.core.controllers.data.model;
using System.Globalization;
using System.Threading;
using Xunit;

namespace Fenrilio.Tests
{
    public class MtcAdminTests
    {
        [Fact]
        public void PersonItemReadsTheServiceTemperatureWithADecimalPoint()
        {
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            try
            {
                var item = new PersonItem(new Person { Id = "4012345", Name = "Ana", Temperature = "36.7", CondType = 1 });

                Assert.Equal(36.7m, item.Temperature);
                Assert.Equal(4012345L, item.Id);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }
    }
}
