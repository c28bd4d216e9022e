/*
 * Checks that MD5Complete.GetMD5File gives the expected lowercase hex digest for a three-byte file
 * and an empty string once that file is deleted.
 */
using System.IO;
using QuanoFen;
using Xunit;

namespace QuanoFen.Tests
{
    public class MD5CompleteTests
    {
        [Fact]
        public void GivesTheDigestInTheFormOfTheServerXml_AndNoneThatMatchesForAMissingFile()
        {
            string FilePath = Path.GetTempFileName();
            File.WriteAllText(FilePath, "abc");
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", MD5Complete.GetMD5File(FilePath));
            File.Delete(FilePath);
            Assert.Equal("", MD5Complete.GetMD5File(FilePath));
        }
    }
}
