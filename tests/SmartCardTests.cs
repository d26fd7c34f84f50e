using System.IO;
using Bridetia.Ralvovik.DeviceConnector.SmartCard;
using Xunit;

namespace Bridetia.Ralvovik.Tests
{
    /// <summary>
    /// WinSCard.GetCardNo through the PC/SC stand-in, whose reader names are files holding a UID.
    /// </summary>
    public class SmartCardTests
    {
        [Fact]
        public void CardOnTheReaderGivesItsUid()
        {
            string reader = Path.GetTempFileName();
            File.WriteAllText(reader, "04a1b2c3d4e5f6\n");

            Assert.Equal("04A1B2C3D4E5F6", new WinSCard().GetCardNo(reader));
            File.Delete(reader);
        }

        [Fact]
        public void ReaderWithoutCardGivesNull()
        {
            Assert.Null(new WinSCard().GetCardNo(Path.Combine(Path.GetTempPath(), "no-such-reader")));
        }
    }
}
